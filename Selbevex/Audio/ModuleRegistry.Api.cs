using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

public static partial class ModuleRegistry
{
    /// <summary>One settable input of a component, as faces, lanes and module UIs offer it.</summary>
    public sealed class ExposedParam
    {
        public required ModuleInstance Component { get; init; }
        public required string PortId { get; init; }
        public required PortDescriptor Desc { get; init; }
        public string Label { get; init; } = "";
        /// <summary>The component the input belongs to, as a person reads it.</summary>
        public string OwnerLabel { get; init; } = "";
    }

    /// <summary>The types the module editor offers: each built-in type by category, with its title.</summary>
    public static IEnumerable<(string Category, string TypeId, string Title)> Catalog =>
        ModuleTypes.Every.Where(t => !t.Internal).OrderBy(t => t.Category, StringComparer.Ordinal).Select(t => (t.Category, t.Id, t.Title));

    /// <summary>The channel's notes source in the wires view and an instrument's input bank: pitch, gate, velocity.</summary>
    public static PortDescriptor[] NotesPorts { get; } =
    [
        new() { Id = "notes.pitch", Name = "Pitch", Direction = PortDirection.Output, Kind = PortKind.Modulation, Min = 0, Max = 127, Default = 60 },
        new() { Id = "notes.gate", Name = "Gate", Direction = PortDirection.Output, Kind = PortKind.Modulation },
        new() { Id = "notes.velocity", Name = "Velocity", Direction = PortDirection.Output, Kind = PortKind.Modulation },
    ];

    /// <summary>The channel's level, left and right, as modulation for other devices.</summary>
    public static PortDescriptor[] VuPorts { get; } =
    [
        new() { Id = "vu.left", Name = "Level L", Direction = PortDirection.Output, Kind = PortKind.Modulation },
        new() { Id = "vu.right", Name = "Level R", Direction = PortDirection.Output, Kind = PortKind.Modulation },
    ];

    /// <summary>The channel bus the devices' audio ends in.</summary>
    public static PortDescriptor[] BusPorts { get; } =
        [new() { Id = ChainMath.AudioIn, Name = "Bus", Direction = PortDirection.InControl, Rate = PortRate.Audio }];

    /// <summary>An effect device's input bank, inside its graph: the audio coming in.</summary>
    public static PortDescriptor[] DeviceAudioInBankPorts { get; } =
        [new() { Id = ChainMath.AudioIn, Name = "Audio in", Direction = PortDirection.Output, Rate = PortRate.Audio }];

    /// <summary>A device's output bank, inside its graph: the audio going out.</summary>
    public static PortDescriptor[] DeviceOutBankPorts { get; } =
        [new() { Id = ChainMath.AudioOut, Name = "Audio out", Direction = PortDirection.Input, Rate = PortRate.Audio }];

    /// <summary>A device's dry/wet, as a lane or a control drives it.</summary>
    public static PortDescriptor DeviceMixPort { get; } =
        new() { Id = "device.mix", Name = "Mix", Min = 0, Max = 1, Default = 1, Rate = PortRate.Control };

    /// <summary>A send's level, as a lane or a control drives it.</summary>
    public static PortDescriptor SendLevelPort { get; } =
        new() { Id = "send.level", Name = "Send level", Min = 0, Max = 1, Default = 0.5f, Rate = PortRate.Control };

    /// <summary>A custom port of a device as a port: audio or control, in or out.</summary>
    public static PortDescriptor CustomBankPort(CustomPort port) => new()
    {
        Id = ChainMath.CustomPortId(port.Id),
        Name = string.IsNullOrEmpty(port.Name) ? (port.IsInput ? "Input" : "Output") : port.Name,
        Direction = port.IsInput ? PortDirection.Output : PortDirection.Input,
        Rate = port.IsAudio ? PortRate.Audio : PortRate.Control,
        Kind = port.IsAudio ? PortKind.Continuous : PortKind.Modulation,
    };

    /// <summary>A device's ports as the channel's wires view shows them: audio in and out, then its custom ports.</summary>
    public static ModuleDescriptor DeviceDescriptor(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions)
    {
        var ports = new List<PortDescriptor>
        {
            new() { Id = ChainMath.AudioIn, Name = "In", Direction = PortDirection.InControl, Rate = PortRate.Audio },
            new() { Id = ChainMath.AudioOut, Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio },
        };
        foreach (var port in device.CustomPorts)
            ports.Add(new PortDescriptor
            {
                Id = ChainMath.CustomPortId(port.Id), Name = port.Name,
                Direction = port.IsInput ? PortDirection.InControl : PortDirection.Output,
                Rate = port.IsAudio ? PortRate.Audio : PortRate.Control,
            });
        return new ModuleDescriptor { Id = "device", Name = DeviceDisplayName(device, definitions), Ports = ports };
    }

    /// <summary>A component's type with the port units it has grown (a mixer's added inputs) among its ports.</summary>
    public static ModuleDescriptor? FindWithGrowth(ModuleInstance component, IReadOnlyList<ModuleDefinition>? definitions)
    {
        if (Find(component, definitions) is not { } descriptor) return null;
        if (descriptor.InputGrowth is null && descriptor.OutputGrowth is null) return descriptor;
        var ports = descriptor.Ports.ToList();
        foreach (var growth in new[] { descriptor.InputGrowth, descriptor.OutputGrowth })
        {
            if (growth is null) continue;
            for (var unit = growth.Declared + 1; unit <= growth.CountOf(component); unit++)
                ports.Add(new PortDescriptor
                {
                    Id = growth.PortOf(unit), Name = growth.UnitLabel(unit), Rate = PortRate.Audio,
                    Direction = growth.Direction == PortDirection.Output ? PortDirection.Output : PortDirection.Input,
                });
        }
        return new ModuleDescriptor
        {
            Id = descriptor.Id, Name = descriptor.Name, Ports = ports, Meters = descriptor.Meters, PrimaryPorts = descriptor.PrimaryPorts,
            EditorKind = descriptor.EditorKind, InputGrowth = descriptor.InputGrowth, OutputGrowth = descriptor.OutputGrowth,
        };
    }

    /// <summary>A fresh component of a type, its values at the type's defaults.</summary>
    public static ModuleInstance NewComponent(string typeId)
    {
        var component = new ModuleInstance { ModuleTypeId = typeId };
        if (ModuleTypes.Find(typeId) is { } type)
        {
            component.Name = type.Title;
            foreach (var port in type.Descriptor.Ports.Where(p => p.Direction == PortDirection.InControl && p.Kind != PortKind.Content))
                component.Params[port.Id] = port.Default;
            if (type.Role == ModuleRole.Control) { component.DisplayMin = 0; component.DisplayMax = 1; }
        }
        return component;
    }

    /// <summary>Whether a component may be copied within its device; a device has one voice section.</summary>
    public static bool CanDuplicate(ModuleInstance component) => component.ModuleTypeId != "voice.settings";

    /// <summary>A copy of the component under a new id, its values and files shared by value.</summary>
    public static ModuleInstance DuplicateComponent(ModuleInstance component)
    {
        var copy = SongSerializer.CloneValue(component);
        copy.Id = Guid.NewGuid();
        return copy;
    }

    /// <summary>A copy of the device under <paramref name="newId"/>, its components and wires re-identified.</summary>
    public static ChainDevice CopyDevice(ChainDevice device, Guid newId)
    {
        var copy = SongSerializer.CloneValue(device);
        copy.Id = newId;
        Reidentify(copy.Components, copy.Wires, device.Id, newId);
        return copy;
    }

    /// <summary>
    /// The device saved as a definition of its own: its components and wires, new ids throughout, named
    /// <paramref name="name"/>, carrying where it came from.
    /// </summary>
    public static ModuleDefinition SnapshotDevice(ChainDevice device, string name, ModuleOrigin? origin = null)
    {
        var components = SongSerializer.CloneValue(device.Components);
        var wires = SongSerializer.CloneValue(device.Wires);
        var definition = new ModuleDefinition
        {
            Name = name, Category = device.Category, MaxVoices = device.MaxVoices, Components = components, Wires = wires,
            Description = device.Description,
            Origin = origin is null ? null : SongSerializer.CloneValue(origin),
        };
        Reidentify(definition.Components, definition.Wires, device.Id, definition.Id);
        return definition;
    }

    private static void Reidentify(List<ModuleInstance> components, List<Wire> wires, Guid oldBank, Guid newBank)
    {
        var ids = new Dictionary<Guid, Guid> { [oldBank] = newBank };
        foreach (var component in components)
        {
            var fresh = Guid.NewGuid();
            ids[component.Id] = fresh;
            component.Id = fresh;
        }
        foreach (var wire in wires)
        {
            wire.Id = Guid.NewGuid();
            wire.FromModuleId = wire.FromModuleId is { } from ? ids.GetValueOrDefault(from, from) : null;
            wire.ToModuleId = wire.ToModuleId is { } to ? ids.GetValueOrDefault(to, to) : null;
        }
    }

    /// <summary>The definition first, then every user module it uses, however deep, each once.</summary>
    public static List<ModuleDefinition> CollectClosure(ModuleDefinition definition, IReadOnlyList<ModuleDefinition>? definitions)
    {
        var closure = new List<ModuleDefinition>();
        void Walk(ModuleDefinition d)
        {
            if (closure.Any(c => c.Id == d.Id)) return;
            closure.Add(d);
            foreach (var component in d.Components)
                if (FindDefinition(component.ModuleTypeId, definitions) is { } inner) Walk(inner);
        }
        Walk(definition);
        return closure;
    }

    /// <summary>Whether a definition processes audio coming in (an effect) rather than making its own from notes.</summary>
    public static bool UsesAudioInputBank(ModuleDefinition definition) =>
        !definition.Components.Any(c => ModuleTypes.Find(c.ModuleTypeId)?.Role is ModuleRole.Voice or ModuleRole.NoteConsumer);

    /// <summary>A device's name: its own, else its definition's, else its first component's type.</summary>
    public static string DeviceDisplayName(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions)
    {
        if (!string.IsNullOrWhiteSpace(device.Name)) return device.Name;
        if (device.SourceDefinitionId is { } id && definitions?.FirstOrDefault(d => d.Id == id) is { } definition && !string.IsNullOrWhiteSpace(definition.Name))
            return definition.Name;
        return device.Components.Select(c => ComponentLabel(c, definitions)).FirstOrDefault() ?? "Device";
    }

    /// <summary>A component's name: its own, else its type's title or its user module's name.</summary>
    public static string ComponentLabel(ModuleInstance component, IReadOnlyList<ModuleDefinition>? definitions)
    {
        if (!string.IsNullOrWhiteSpace(component.Name)) return component.Name!;
        if (FindDefinition(component.ModuleTypeId, definitions) is { } definition) return definition.Name;
        return ModuleTypes.Find(component.ModuleTypeId)?.Title ?? Find(component.ModuleTypeId)?.Name ?? component.ModuleTypeId;
    }

    /// <summary>A port's name for a person: its name, or its id when it has none.</summary>
    public static string PortLabel(PortDescriptor desc) => string.IsNullOrWhiteSpace(desc.Name) ? desc.Id : desc.Name;

    /// <summary>The category a type files under ("Filters", "Effects"); "User" for user modules.</summary>
    public static string ComponentCategory(string moduleTypeId) =>
        IsUserType(moduleTypeId) ? "User" : ModuleTypes.Find(moduleTypeId)?.Category ?? "Other";

    /// <summary>A device's category: its own, else what its parts make it.</summary>
    public static string ResolveDeviceCategory(ChainDevice device)
    {
        if (!string.IsNullOrWhiteSpace(device.Category)) return device.Category;
        if (device.Kind is ChainDeviceKind.Instrument or ChainDeviceKind.Sampler or ChainDeviceKind.Generator) return "Instruments";
        var roles = device.Components.Select(c => ModuleTypes.Find(c.ModuleTypeId)?.Role).ToList();
        if (roles.Contains(ModuleRole.Voice) || roles.Contains(ModuleRole.NoteConsumer)) return "Instruments";
        return device.Components.Select(c => ComponentCategory(c.ModuleTypeId)).FirstOrDefault(c => c is not ("Controls" or "Other")) ?? "Effects";
    }

    /// <summary>Why an output cannot feed an input; null when it can.</summary>
    public static string? WhyIncompatible(PortDescriptor output, PortDescriptor input)
    {
        var outAudio = output.Rate == PortRate.Audio;
        var inAudio = input.Rate == PortRate.Audio;
        if (output.Kind == PortKind.Content || input.Kind == PortKind.Content)
            return output.Kind == input.Kind ? null : "Only a file output can feed a file input";
        if (outAudio && !inAudio) return "An audio output feeds audio inputs, not " + PortLabel(input);
        if (!outAudio && inAudio) return PortLabel(output) + " is a control signal; it cannot feed an audio input";
        return null;
    }

    /// <summary>
    /// Every settable input of the components: their controls' values and their types' inputs, less the ones a wire
    /// sets. A user module's exposed inner inputs count as its own. A choice control's value spans its display range;
    /// a knob's is the 0..1 position its scale reads (<see cref="ParamText.HoldsPosition"/>).
    /// </summary>
    public static IEnumerable<ExposedParam> ExposedParamPorts(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires,
        IReadOnlyList<ModuleDefinition>? definitions)
    {
        foreach (var component in components)
        {
            if (Find(component, definitions) is not { } descriptor) continue;
            var owner = ComponentLabel(component, definitions);
            var isControl = ModuleTypes.Find(component.ModuleTypeId)?.Role == ModuleRole.Control;
            foreach (var port in descriptor.Ports)
            {
                if (port.Direction != PortDirection.InControl || port.Kind == PortKind.Content) continue;
                if (wires.Any(w => w.ToModuleId == component.Id && string.Equals(w.ToPortId, port.Id, StringComparison.Ordinal))) continue;
                var desc = isControl && component.DisplayMax > component.DisplayMin && !ParamText.HoldsPosition(component)
                    ? new PortDescriptor
                    {
                        Id = port.Id, Name = port.Name, Min = component.DisplayMin, Max = component.DisplayMax, Default = port.Default,
                        Kind = port.Kind, Direction = port.Direction, Rate = port.Rate,
                    }
                    : port;
                yield return new ExposedParam
                {
                    Component = component, PortId = port.Id, Desc = desc,
                    Label = isControl && !string.IsNullOrWhiteSpace(component.Name) ? component.Name! : PortLabel(port),
                    OwnerLabel = owner,
                };
            }
        }
    }

    /// <summary>Whether any component has had its panel face chosen.</summary>
    public static bool HasPanelSelection(IReadOnlyList<ModuleInstance> components) => components.Any(c => c.InPanelPorts.Count > 0);

    /// <summary>
    /// The (component, port) pairs the device's panel face shows: the chosen ones, or until a choice is made, its
    /// controls, or else each component's first inputs.
    /// </summary>
    public static HashSet<(Guid ModuleId, string PortId)> PanelMarks(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions)
    {
        var marks = new HashSet<(Guid, string)>();
        if (HasPanelSelection(device.Components))
        {
            foreach (var component in device.Components)
                foreach (var port in component.InPanelPorts) marks.Add((component.Id, port));
            return marks;
        }
        var exposed = ExposedParamPorts(device.Components, device.Wires, definitions).ToList();
        var controls = exposed.Where(e => ModuleTypes.Find(e.Component.ModuleTypeId)?.Role == ModuleRole.Control).ToList();
        if (controls.Count > 0)
        {
            foreach (var e in controls) marks.Add((e.Component.Id, e.PortId));
            return marks;
        }
        foreach (var e in exposed)
            if (Find(e.Component, definitions)?.PrimaryPorts.Contains(e.PortId) == true) marks.Add((e.Component.Id, e.PortId));
        return marks;
    }

    /// <summary>The inputs the device's panel shows: the marked ones, or all of them in the advanced view.</summary>
    public static List<ExposedParam> PanelParamPorts(ChainDevice device, IReadOnlyList<ModuleDefinition>? definitions, bool advanced)
    {
        var exposed = ExposedParamPorts(device.Components, device.Wires, definitions).ToList();
        if (advanced) return exposed;
        var marks = PanelMarks(device, definitions);
        return exposed.Where(e => marks.Contains((e.Component.Id, e.PortId))).ToList();
    }

    /// <summary>
    /// Wires a channel needs so a clip trimmed at its start plays its content from the trim. The engine reads each
    /// clip's content offset itself, so no channel lacks any.
    /// </summary>
    public static List<(Wire Wire, Guid? DeviceId)> MissingNotesOffsetWires(Channel channel) => [];

    // --------------------------------------------------------------- new channels

    /// <summary>A channel for audio clips: no devices, its clips straight to its fader.</summary>
    public static Channel CreateAudioChannel(string name) => new() { Name = name, SourceChannelType = "audio" };

    /// <summary>A channel whose instrument plays its patterns as a plain synth voice (saw and sine, filtered).</summary>
    public static Channel CreateWaveChannel(string name)
    {
        var channel = new Channel { Name = name, SourceChannelType = "waves" };
        var device = DeviceFromDefinition(BifrostModule.BuildDefinition());
        device.Kind = ChainDeviceKind.Instrument;
        device.Name = "Waves";
        foreach (var osc in device.Components.Where(c => c.ModuleTypeId == "osc.wave").Take(2))
        {
            osc.Params["on"] = 1;
            osc.Params["level"] = 0.5f;
        }
        var second = device.Components.Where(c => c.ModuleTypeId == "osc.wave").ElementAt(1);
        second.Params["wave"] = 3;
        second.Params["semitones"] = -12;
        channel.Chain.Add(device);
        return channel;
    }

    /// <summary>A channel with the Bifrost synth, for notes from MIDI and the piano roll.</summary>
    public static Channel CreateSynthChannel(string name)
    {
        var channel = new Channel { Name = name, SourceChannelType = "synth" };
        var device = DeviceFromDefinition(BifrostModule.BuildDefinition());
        device.Kind = ChainDeviceKind.Instrument;
        channel.Chain.Add(device);
        return channel;
    }

    /// <summary>A channel with a SoundFont player reading the song's font <paramref name="soundFontId"/>.</summary>
    public static Channel CreateSoundFontChannel(string name, Guid soundFontId)
    {
        var player = NewComponent("gen.soundfont");
        player.SoundFontId = soundFontId;
        var device = new ChainDevice { Name = "SoundFont Player", Kind = ChainDeviceKind.Instrument, Category = "Instruments", Components = [player] };
        var channel = new Channel { Name = name, SourceChannelType = "soundfont" };
        channel.Chain.Add(device);
        return channel;
    }
}
