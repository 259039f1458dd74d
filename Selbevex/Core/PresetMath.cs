namespace Selbevex.Core;

/// <summary>Presets: which device type they fit, and their values captured from and applied to devices.</summary>
public static class PresetMath
{
    /// <summary>A component's slot: its type, and which of that type it is when the device has several.</summary>
    public static string SlotKey(string moduleTypeId, int occurrence) =>
        occurrence == 0 ? moduleTypeId : moduleTypeId + "#" + occurrence;

    /// <summary>Each component's slot, in component order.</summary>
    public static Dictionary<Guid, string> ComponentSlots(IEnumerable<ModuleInstance> components)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var slots = new Dictionary<Guid, string>();
        foreach (var component in components)
        {
            var n = seen.GetValueOrDefault(component.ModuleTypeId);
            seen[component.ModuleTypeId] = n + 1;
            slots[component.Id] = SlotKey(component.ModuleTypeId, n);
        }
        return slots;
    }

    /// <summary>The type a device's presets are filed under: its definition's, else its own name's.</summary>
    public static string ResolveTargetTypeId(ChainDevice device) =>
        device.SourceDefinitionId is { } id ? "user." + id.ToString("N") : "device." + device.Name.Trim().ToLowerInvariant();

    /// <summary>Every component's values, sub-devices' under "sub{index}/".</summary>
    public static Dictionary<string, Dictionary<string, float>> CaptureValues(ChainDevice device)
    {
        var values = new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal);
        Capture(device, "", values);
        return values;
    }

    private static void Capture(ChainDevice device, string prefix, Dictionary<string, Dictionary<string, float>> into)
    {
        var slots = ComponentSlots(device.Components);
        foreach (var component in device.Components)
            into[prefix + slots[component.Id]] = new Dictionary<string, float>(component.Params, StringComparer.Ordinal);
        for (var i = 0; i < device.SubDevices.Count; i++)
            Capture(device.SubDevices[i], prefix + "sub" + i + "/", into);
    }

    /// <summary>
    /// Sets every value the preset holds on the component in the same slot. A slot the preset names starts
    /// from the definition's values where one is given, so the preset wholly decides it.
    /// </summary>
    public static void ApplyValues(ChainDevice device, Preset preset, bool descendNested, ModuleDefinition? definition = null) =>
        Apply(device, preset, descendNested, definition, "");

    private static void Apply(ChainDevice device, Preset preset, bool descend, ModuleDefinition? definition, string prefix)
    {
        var slots = ComponentSlots(device.Components);
        var defaults = definition is null ? null : ComponentSlots(definition.Components);
        foreach (var component in device.Components)
        {
            if (!preset.Values.TryGetValue(prefix + slots[component.Id], out var values)) continue;
            if (defaults is not null && definition!.Components.FirstOrDefault(c => defaults[c.Id] == slots[component.Id]) is { } original)
                foreach (var (key, value) in original.Params) component.Params[key] = value;
            foreach (var (key, value) in values) component.Params[key] = value;
        }
        if (!descend) return;
        for (var i = 0; i < device.SubDevices.Count; i++)
            Apply(device.SubDevices[i], preset, true, null, prefix + "sub" + i + "/");
    }
}

/// <summary>A preset's sub-device recipe, run on a device before its values are set.</summary>
public static class PresetRestructure
{
    /// <summary>
    /// Replaces the device's sub-devices with fresh copies of the preset's. A sub-device built from a definition
    /// that neither the song nor the module has is kept bypassed, and its name added to <paramref name="missing"/>.
    /// A preset without sub-devices leaves the device's own. Returns whether the sub-devices were replaced.
    /// </summary>
    public static bool Apply(ChainDevice device, Preset preset, IEnumerable<ModuleDefinition>? definitions, List<string>? missing = null)
    {
        if (preset.Devices.Count == 0) return false;
        var known = new HashSet<Guid>((definitions ?? []).Select(d => d.Id));
        device.SubDevices.Clear();
        foreach (var recipe in preset.Devices)
        {
            var sub = SongSerializer.CloneValue(recipe);
            sub.Id = Guid.NewGuid();
            if (sub.SourceDefinitionId is { } id && !known.Contains(id))
            {
                sub.BypassReason = "not-installed";
                missing?.Add(sub.Name);
            }
            device.SubDevices.Add(sub);
        }
        return true;
    }
}
