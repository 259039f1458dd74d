/*
 * Compiles a device's components and wires into a graph of nodes, and runs that graph one block at
 * a time. The constructor resolves each component to a module type; a user module is compiled
 * recursively into an inner CompiledDevice. It then builds a node and a global kernel for each
 * component. Link sorts the wires into audio, parameter and modulation inputs, Order sorts the
 * nodes so feeders run first, and Classify splits them into before, per-voice and after lists and
 * picks the nodes that take device input and those that feed the output. Per-voice kernels are
 * created last because they need that split. NoteOn, NoteOff and Retune change the VoiceState pool
 * that the per-voice kernels are bound to. Process runs the before nodes, then each active voice,
 * then the after nodes, and sums the output nodes.
 */
using System.Diagnostics;
using Selbevex.Core;

namespace Selbevex.Audio.Kernels;

/// <summary>
/// One device compiled for playing: its components as nodes in wire order, split into the parts that run once
/// before the voices, once per sounding voice, and once after them.
/// </summary>
internal sealed class CompiledDevice
{
    /// <summary>
    /// Polyphony is clamped to 1..32 voices.
    /// </summary>
    private const int MaxVoices = 32;
    private readonly List<Node> nodes = [];
    private readonly List<Node> before = [], voiceNodes = [], after = [];
    private readonly List<Node> noteConsumers = [];
    private readonly List<Node> outputs = [];
    private readonly List<Node> inputTakers = [];
    /// <summary>
    /// Stays empty when no node is per voice; NoteOn then reaches only the note consumers.
    /// </summary>
    private VoiceState[] voices = [];
    /// <summary>
    /// Rises with every NoteOn and stamps the voice it starts; the lowest stamp marks the oldest
    /// voice, which is taken when none is free.
    /// </summary>
    private long voiceOrder;
    private ModuleInstance? voiceSettings;
    /// <summary>
    /// NaN means no note has played yet, so the first note after construction or Reset never
    /// glides.
    /// </summary>
    private float lastPitch = float.NaN;
    /// <summary>
    /// Also holds the nodes of inner devices, added with TryAdd so they never replace this device's
    /// own entries.
    /// </summary>
    public readonly Dictionary<Guid, Node> ByModule = [];
    public readonly List<CompiledDevice> Inner = [];

    public CompiledDevice(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires, int maxVoices, KernelContext context,
        List<string> warnings, string owner, ChainDevice? device = null, int depth = 0)
    {
        Context = context;
        // When a crossover is present, fx.chain and util.bandgain components get no node here; the
        // crossover kernel instead gets a ChainRunner that compiles and runs a chain component
        // when it is asked to.
        var korben = components.Any(c => c.ModuleTypeId == "fx.crossover");
        foreach (var component in components)
        {
            if (component.ModuleTypeId == "voice.settings") voiceSettings = component;
            var type = TypeOf(component, context, warnings, owner, depth, out var inner);
            if (type is null) continue;
            // Passive components get no node; Link still routes wires from content items by
            // looking them up among the components.
            if (type.Role == ModuleRole.Passive || (korben && component.ModuleTypeId is "fx.chain" or "util.bandgain")) continue;
            var node = new Node(component, type, context);
            nodes.Add(node);
            ByModule[component.Id] = node;
            if (inner is not null)
            {
                Inner.Add(inner);
                foreach (var (id, innerNode) in inner.ByModule) ByModule.TryAdd(id, innerNode);
            }
            // Every node gets a global kernel, even one Classify later makes per voice; per-voice
            // nodes run only through their Voices kernels.
            node.Global = Make(node, inner, device, warnings, owner, depth);
        }
        Link(wires, components, warnings, owner);
        Order(warnings, owner);
        Classify();
        // E.g. polyphony 64 becomes 32 and 0 becomes 1; without a voice.settings value the
        // maxVoices argument is used.
        var polyphony = voiceSettings is { } settings && settings.Params.TryGetValue("polyphony", out var p) ? (int)p : maxVoices;
        if (voiceNodes.Count > 0)
        {
            voices = new VoiceState[Math.Clamp(polyphony, 1, MaxVoices)];
            for (var v = 0; v < voices.Length; v++) voices[v] = new VoiceState { Index = v };
            foreach (var node in voiceNodes)
            {
                // One kernel per voice slot, each bound to that slot's VoiceState.
                node.Voices = new Kernel[voices.Length];
                for (var v = 0; v < voices.Length; v++)
                {
                    var kernel = node.Type.Create!();
                    kernel.Node = node;
                    kernel.Context = context;
                    kernel.Voice = voices[v];
                    node.Voices[v] = kernel;
                }
            }
        }
    }

    public KernelContext Context { get; }

    /// <summary>Whether something in the device plays notes.</summary>
    public bool PlaysNotes => voiceNodes.Count > 0 || noteConsumers.Count > 0;

    /// <summary>Whether the device's input goes anywhere but straight through.</summary>
    public bool TakesInput => inputTakers.Count > 0;

    /// <summary>
    /// A device stays active while a voice sounds, a note consumer is busy, or an inner device is
    /// active.
    /// </summary>
    public bool IsActive => voices.Any(v => v.Active) || noteConsumers.Any(n => n.Global!.Busy) || Inner.Any(i => i.IsActive);

    public IEnumerable<Node> Nodes => nodes;

    /// <summary>Frames the device delays what goes through it: its slowest part's look-ahead.</summary>
    public int Latency => nodes.Select(n => n.Global?.Latency ?? 0).DefaultIfEmpty(0).Max();

    public IEnumerable<VoiceState> Voices => voices;

    private static ModuleType? TypeOf(ModuleInstance component, KernelContext context, List<string> warnings, string owner, int depth, out CompiledDevice? inner)
    {
        inner = null;
        if (ModuleTypes.Find(component.ModuleTypeId) is { } type) return type;
        if (ModuleRegistry.IsUserType(component.ModuleTypeId)
            && ModuleRegistry.FindDefinition(component.ModuleTypeId, context.Definitions) is { } definition)
        {
            // Each nested compile passes depth + 1, so a definition that contains itself stops
            // here with a warning instead of recursing without end.
            if (depth > 8)
            {
                warnings.Add($"{owner}: \"{definition.Name}\" nests too deep to play");
                return null;
            }
            inner = new CompiledDevice(definition.Components, definition.Wires, definition.MaxVoices, context, warnings, definition.Name, null, depth + 1);
            // A user module that plays notes gets the NoteConsumer role, so NoteOn reaches it
            // through noteConsumers.
            return new ModuleType
            {
                Id = component.ModuleTypeId, Title = definition.Name, Category = definition.Category,
                Role = inner.PlaysNotes ? ModuleRole.NoteConsumer : ModuleRole.Effect,
                Descriptor = ModuleRegistry.DefinitionDescriptor(definition, context.Definitions),
                Create = () => new NestedKernel(),
            };
        }
        warnings.Add($"{owner}: {(string.IsNullOrEmpty(component.Name) ? component.ModuleTypeId : component.Name)} is a module this build cannot play");
        return null;
    }

    private Kernel? Make(Node node, CompiledDevice? inner, ChainDevice? device, List<string> warnings, string owner, int depth)
    {
        if (node.Type.Create is null) return null;
        var kernel = node.Type.Create();
        kernel.Node = node;
        kernel.Context = Context;
        switch (kernel)
        {
            case NestedKernel nested:
                nested.Inner = inner;
                break;
            // Nested definitions are compiled with a null device, so their control kernels get no
            // Declared control.
            case ControlKernel control when device is not null:
                control.Declared = DeclaredControl(device, node.Instance);
                break;
            case CrossoverKernel crossover:
                crossover.Device = device;
                crossover.RunChain = ChainRunner(warnings, owner, depth);
                break;
            case ChainKernel chain:
                // Each chain device is compiled here, once; Owners stays index-aligned with
                // Devices for ChainKernel.Process.
                chain.Devices = node.Instance.Chain.Select(d => new CompiledDevice(d.Components, d.Wires, d.MaxVoices, Context, warnings, d.Name, d, depth + 1)).ToList();
                chain.Owners = node.Instance.Chain;
                break;
        }
        return kernel;
    }

    /// <summary>Runs a band's chain component in place, compiling its devices the first time.</summary>
    private Func<ModuleInstance, (float[] L, float[] R, float[] OutL, float[] OutR), int, bool> ChainRunner(List<string> warnings, string owner, int depth)
    {
        // Cached by chain component id, so each band's chain is compiled on its first call and
        // reused after. The two scratch buffers are shared by every call and hold
        // KernelContext.Block frames.
        var compiled = new Dictionary<Guid, List<(ChainDevice Device, CompiledDevice Graph)>>();
        var scratchL = new float[KernelContext.Block];
        var scratchR = new float[KernelContext.Block];
        return (component, io, frames) =>
        {
            if (!compiled.TryGetValue(component.Id, out var chain))
                compiled[component.Id] = chain = component.Chain
                    .Select(d => (d, new CompiledDevice(d.Components, d.Wires, d.MaxVoices, Context, warnings, d.Name, d, depth + 1))).ToList();
            foreach (var (device, graph) in chain)
            {
                if (device.BypassReason is not null) continue;
                graph.Process(io.L, io.R, scratchL, scratchR, frames);
                Mix(device, graph, io.L, io.R, scratchL, scratchR, io.OutL, io.OutR, frames);
                // Each device's mixed output becomes the next device's dry input, read and written
                // in place in OutL and OutR.
                io = (io.OutL, io.OutR, io.OutL, io.OutR);
            }
            return true;
        };
    }

    /// <summary>The wet signal blended with the dry by the device's Mix, when the device processes its input.</summary>
    public static void Mix(ChainDevice device, CompiledDevice graph, float[] dryL, float[] dryR, float[] wetL, float[] wetR, float[] outL, float[] outR, int frames)
    {
        // Devices that take no input always pass their whole output and ignore automation;
        // otherwise an override under "device.mix" replaces the stored Mix. E.g. mix 0.25: out =
        // 0.75·dry + 0.25·wet.
        var mix = graph.TakesInput ? Math.Clamp(device.Mix, 0, 1) : 1;
        var overridden = graph.Context.Overrides.TryGetValue((device.Id, "device.mix"), out var automated);
        if (overridden && graph.TakesInput) mix = Math.Clamp(automated, 0, 1);
        for (var i = 0; i < frames; i++)
        {
            outL[i] = dryL[i] * (1 - mix) + wetL[i] * mix;
            outR[i] = dryR[i] * (1 - mix) + wetR[i] * mix;
        }
    }

    /// <summary>The built-in or stock control a "ctl.*" component of the device stands for.</summary>
    private static EffectControl? DeclaredControl(ChainDevice device, ModuleInstance component)
    {
        // A built-in declaration comes first; stock controls are looked up by name only for
        // devices not made from a definition.
        var controls = BuiltInEffects.For(device)?.Controls ?? StockEffects.ControlsOf(device.SourceDefinitionId is null ? device.Name : null);
        return controls.FirstOrDefault(c => string.Equals(c.Name, component.Name, StringComparison.Ordinal));
    }

    private void Link(IReadOnlyList<Wire> wires, IReadOnlyList<ModuleInstance> components, List<string> warnings, string owner)
    {
        foreach (var wire in wires)
        {
            // Content items have no node; a wire from one only tells its consumer where its
            // content comes from.
            if (components.FirstOrDefault(c => c.Id == wire.FromModuleId) is { ModuleTypeId: "content.item" or "content.embedded" } content
                && ByModule.TryGetValue(wire.ToModuleId ?? Guid.Empty, out var consumer))
            {
                consumer.ContentFrom = content;
                continue;
            }
            var hasFrom = ByModule.TryGetValue(wire.FromModuleId ?? Guid.Empty, out var from);
            var hasTo = ByModule.TryGetValue(wire.ToModuleId ?? Guid.Empty, out var to);
            // A wire from or to no component is the device's own bank: its audio in, its audio out.
            if (!hasFrom && hasTo && wire.FromPortId == ChainMath.AudioIn && !components.Any(c => c.Id == wire.FromModuleId))
            {
                to!.FromBank = true;
                continue;
            }
            if (hasFrom && !hasTo && wire.ToPortId == ChainMath.AudioOut && !components.Any(c => c.Id == wire.ToModuleId))
            {
                from!.ToBank = true;
                continue;
            }
            if (!hasFrom || !hasTo) continue;
            // This drops wires to inner nodes merged into ByModule, so a wire links only this
            // device's own nodes.
            if (!nodes.Contains(from) || !nodes.Contains(to)) continue;
            var link = new Link(from, wire.FromPortId, wire.ToPortId, wire);
            var fromPort = from.Type.Descriptor.FindPort(wire.FromPortId);
            var toPort = to.Type.Descriptor.FindPort(wire.ToPortId);
            var audioOut = fromPort?.Rate == PortRate.Audio || wire.FromPortId == ChainMath.AudioOut;
            // The prefix test also counts numbered inputs such as the mixer's "in.2" style ports
            // as audio.
            var audioIn = toPort?.Rate == PortRate.Audio || wire.ToPortId.StartsWith(ChainMath.AudioIn, StringComparison.Ordinal);
            if (audioOut && audioIn) to.AudioInputs.Add(link);
            else if (audioOut != audioIn)
                warnings.Add($"{owner}: a wire joins audio to a control ({wire.FromPortId} → {wire.ToPortId}); it is left out");
            else if (wire.ToPortId.EndsWith(".mod", StringComparison.Ordinal) || toPort?.Kind == PortKind.Modulation)
                to.ModInputs.Add(link);
            else to.ParamInputs.Add(link);
        }
    }

    /// <summary>Orders the nodes so each runs after everything wired into it; a loop keeps its members' own order.</summary>
    private void Order(List<string> warnings, string owner)
    {
        // A topological sort: pending counts the distinct other nodes feeding each node, and
        // self-wires are left out.
        var pending = nodes.ToDictionary(n => n, n => n.AudioInputs.Concat(n.ParamInputs).Concat(n.ModInputs).Select(l => l.From).Where(f => f != n).Distinct().Count());
        var ordered = new List<Node>();
        var ready = new Queue<Node>(nodes.Where(n => pending[n] == 0));
        var done = new HashSet<Node>();
        while (ordered.Count < nodes.Count)
        {
            // When nothing is ready but nodes remain, a loop blocks them; the first unfinished
            // node is forced ready.
            if (ready.Count == 0)
            {
                var stuck = nodes.First(n => !done.Contains(n));
                warnings.Add($"{owner}: a feedback loop through {Label(stuck)} plays a block late");
                ready.Enqueue(stuck);
                pending[stuck] = 0;
            }
            var node = ready.Dequeue();
            // Skips a node that comes off the queue a second time.
            if (!done.Add(node)) continue;
            ordered.Add(node);
            foreach (var other in nodes)
            {
                // Each feeding node lowers the count once, however many wires it has into this
                // node, matching the distinct count.
                if (done.Contains(other) || pending[other] <= 0) continue;
                if (other.AudioInputs.Concat(other.ParamInputs).Concat(other.ModInputs).Any(l => l.From == node))
                    if (--pending[other] == 0) ready.Enqueue(other);
            }
        }
        nodes.Clear();
        nodes.AddRange(ordered);
    }

    private static string Label(Node node) => string.IsNullOrEmpty(node.Instance.Name) ? node.Type.Title : node.Instance.Name!;

    private void Classify()
    {
        var fedBy = nodes.ToDictionary(n => n, n => n.AudioInputs.Concat(n.ParamInputs).Concat(n.ModInputs).Select(l => l.From).ToList());
        foreach (var node in nodes)
        {
            // Nodes are in wire order, so each feeder is classified first. A processor fed by a
            // per-voice node runs per voice too.
            node.PerVoice = node.Type.Role == ModuleRole.Voice
                || (node.Type.Role == ModuleRole.Processor && fedBy[node].Any(f => f.PerVoice));
        }
        foreach (var node in nodes)
            node.AfterVoices = !node.PerVoice && fedBy[node].Any(f => f.PerVoice || f.AfterVoices);
        foreach (var node in nodes)
        {
            if (node.PerVoice) voiceNodes.Add(node);
            else if (node.AfterVoices) after.Add(node);
            else before.Add(node);
            if (node.Type.Role == ModuleRole.NoteConsumer) noteConsumers.Add(node);
            // A node reads the device input when it is wired from the input, or when it is global
            // with an audio input and no audio wires.
            node.TakesDeviceInput = node.FromBank || (!node.PerVoice && node.Type.HasAudioIn && node.AudioInputs.Count == 0);
            if (node.TakesDeviceInput) inputTakers.Add(node);
        }
        var feeding = new HashSet<Node>(nodes.SelectMany(n => n.AudioInputs).Select(l => l.From));
        var banked = nodes.Any(n => n.ToBank);
        foreach (var node in nodes)
        {
            // Once any node is wired to the device output, only those nodes feed it. Otherwise
            // every audio node whose output feeds no audio input does, except controls and
            // modulators.
            node.FeedsDeviceOutput = banked ? node.ToBank : node.Type.HasAudioOut && !feeding.Contains(node)
                && node.Type.Role is not (ModuleRole.Control or ModuleRole.Modulator);
            if (node.FeedsDeviceOutput) outputs.Add(node);
        }
    }

    public void NoteOn(int key, float pitch, float velocity)
    {
        foreach (var consumer in noteConsumers) consumer.Global!.NoteOn(key, pitch, velocity);
        if (voices.Length == 0) return;
        var transpose = voiceSettings?.Params.GetValueOrDefault("transpose") ?? 0;
        var target = pitch + transpose;
        // A free voice if there is one, else the one with the lowest Order.
        var voice = voices.FirstOrDefault(v => !v.Active) ?? voices.MinBy(v => v.Order)!;
        // With glide on and an earlier note played, the voice starts at the last note's target
        // pitch and moves toward the new one in Process.
        var glide = voiceSettings is { } s && s.Params.GetValueOrDefault("glide") >= 0.5f && !float.IsNaN(lastPitch);
        voice.Active = true;
        voice.Gate = true;
        voice.Key = key;
        voice.TargetPitch = target;
        voice.Pitch = glide ? lastPitch : target;
        voice.Velocity = Math.Clamp(velocity, 0, 1);
        voice.Order = ++voiceOrder;
        voice.FramesSinceOff = 0;
        lastPitch = target;
        foreach (var node in voiceNodes)
        {
            var kernel = node.Voices![voice.Index];
            // Reset comes before NoteOn so a reused voice starts clean.
            kernel.Reset();
            kernel.NoteOn(key, target, velocity);
        }
    }

    public void NoteOff(int key)
    {
        foreach (var consumer in noteConsumers) consumer.Global!.NoteOff(key);
        foreach (var voice in voices)
        {
            // Only gated voices of the key are released; they stay active until Process sees
            // nothing still sounding.
            if (!voice.Active || !voice.Gate || voice.Key != key) continue;
            voice.Gate = false;
            foreach (var node in voiceNodes) node.Voices![voice.Index].NoteOff(key);
        }
    }

    /// <summary>Moves the held voices of <paramref name="key"/>, and those of the user modules inside, to <paramref name="pitch"/> at once.</summary>
    public void Retune(int key, float pitch)
    {
        var target = pitch + (voiceSettings?.Params.GetValueOrDefault("transpose") ?? 0);
        foreach (var voice in voices)
            if (voice.Active && voice.Gate && voice.Key == key) voice.Pitch = voice.TargetPitch = target;
        foreach (var inner in Inner) inner.Retune(key, pitch);
    }

    public void Reset()
    {
        // voiceOrder keeps counting; only relative order matters.
        foreach (var voice in voices) { voice.Active = false; voice.Gate = false; }
        foreach (var node in nodes)
        {
            node.Global?.Reset();
            if (node.Voices is not null) foreach (var kernel in node.Voices) kernel.Reset();
        }
        lastPitch = float.NaN;
    }

    /// <summary>Runs the device over at most <see cref="KernelContext.Block"/> frames.</summary>
    public void Process(float[] inL, float[] inR, float[] outL, float[] outR, int frames)
    {
        foreach (var node in before) Run(node, node.Global, inL, inR, frames, voiceSide: false);
        if (voiceNodes.Count > 0)
        {
            // Each per-voice node's Sum buffers take the total of every voice's output for this
            // block.
            foreach (var node in voiceNodes) { Array.Clear(node.SumL, 0, frames); Array.Clear(node.SumR, 0, frames); }
            var glideTime = voiceSettings?.Params.GetValueOrDefault("glide_time") ?? 0;
            // The fraction of the remaining pitch distance covered per block. E.g. glide_time 0.1
            // s at 48000 Hz with 256 frames gives 256/4800 ≈ 0.053; a time of zero or less gives
            // 1, a jump.
            var glideStep = glideTime <= 0 ? 1f : (float)(frames / (glideTime * Context.Rate));
            foreach (var voice in voices)
            {
                if (!voice.Active) continue;
                // Snaps to the target once it is within this block's move plus 0.001, which always
                // holds when the step is 1.
                if (voice.Pitch != voice.TargetPitch)
                    voice.Pitch = Math.Abs(voice.TargetPitch - voice.Pitch) <= Math.Abs(voice.TargetPitch - voice.Pitch) * glideStep + 1e-3f
                        ? voice.TargetPitch : voice.Pitch + (voice.TargetPitch - voice.Pitch) * glideStep;
                // A voice stays active while its gate is held or any of its kernels still sounds.
                var sounding = voice.Gate;
                foreach (var node in voiceNodes)
                {
                    var kernel = node.Voices![voice.Index];
                    Run(node, kernel, inL, inR, frames, voiceSide: true);
                    sounding |= kernel.Sounding;
                    for (var i = 0; i < frames; i++) { node.SumL[i] += node.OutL[i]; node.SumR[i] += node.OutR[i]; }
                }
                if (!voice.Gate) voice.FramesSinceOff += frames;
                if (!sounding) voice.Active = false;
            }
        }
        foreach (var node in after) Run(node, node.Global, inL, inR, frames, voiceSide: false);
        Array.Clear(outL, 0, frames);
        Array.Clear(outR, 0, frames);
        foreach (var node in outputs)
        {
            var (l, r) = node.AudioOut(fromVoiceSide: false);
            for (var i = 0; i < frames; i++) { outL[i] += l[i]; outR[i] += r[i]; }
        }
        // A device that takes no input (an instrument) adds to what reaches it rather than silencing it.
        if (inputTakers.Count == 0)
            for (var i = 0; i < frames; i++) { outL[i] += inL[i]; outR[i] += inR[i]; }
    }

    private static void Run(Node node, Kernel? kernel, float[] deviceL, float[] deviceR, int frames, bool voiceSide)
    {
        // Types without a Create method have no kernel and are skipped.
        if (kernel is null) return;
        node.BeginBlock(frames);
        if (node.Type.HasAudioIn)
        {
            // Device input is copied in; otherwise the audio inputs are summed. On the voice side
            // a per-voice feeder gives this voice's own output.
            if (node.TakesDeviceInput)
            {
                Array.Copy(deviceL, node.InL, frames);
                Array.Copy(deviceR, node.InR, frames);
            }
            else
            {
                Array.Clear(node.InL, 0, frames);
                Array.Clear(node.InR, 0, frames);
                foreach (var link in node.AudioInputs)
                {
                    var (l, r) = link.From.AudioOut(voiceSide && link.From.PerVoice);
                    for (var i = 0; i < frames; i++) { node.InL[i] += l[i]; node.InR[i] += r[i]; }
                }
            }
        }
        kernel.Process(frames);
        var context = node.Context;
        // Taps record global runs only, and an input tap only for nodes with an audio input, at
        // the stream frame of the block.
        if (context.Taps && !voiceSide && node.Type.HasAudioOut)
        {
            if (node.Type.HasAudioIn) AudioTaps.Write(context.ChannelId, node.Instance.Id, TapAddresses.In, node.InL, node.InR, frames, context.StreamFrame);
            AudioTaps.Write(context.ChannelId, node.Instance.Id, TapAddresses.Out, node.OutL, node.OutR, frames, context.StreamFrame);
        }
    }
}

/// <summary>A user module: the definition's own graph, its exposed parameters set from the component's values.</summary>
internal sealed class NestedKernel : Kernel
{
    public CompiledDevice? Inner;

    public override bool Busy => Inner?.IsActive ?? false;

    public override void NoteOn(int key, float pitch, float velocity) => Inner?.NoteOn(key, pitch, velocity);

    public override void NoteOff(int key) => Inner?.NoteOff(key);

    public override void Process(int frames)
    {
        // With no compiled inner device the component falls back to Pass.
        if (Inner is null) { Pass(frames); return; }
        // Parameters that name an inner module and port go into the shared Context.Overrides,
        // which the inner device reads since it is compiled with the same context. A driven value
        // wins over the stored one, and wired parameter links are then written on top.
        foreach (var (port, value) in Instance.Params)
            if (ChainMath.TryParseParamPortId(port, out var inner, out var innerPort))
                Context.Overrides[(inner, innerPort)] = Node.IsDriven(port) ? Node.Param(port) : value;
        foreach (var link in Node.ParamInputs)
            if (ChainMath.TryParseParamPortId(link.ToPort, out var inner, out var innerPort))
                Context.Overrides[(inner, innerPort)] = Node.Param(link.ToPort);
        Inner.Process(Node.InL, Node.InR, Node.OutL, Node.OutR, frames);
    }

    public override void Reset() => Inner?.Reset();
}

/// <summary>fx.chain: the devices the component holds, run in order.</summary>
internal sealed class ChainKernel : Kernel
{
    public List<CompiledDevice> Devices = [];
    public List<ChainDevice> Owners = [];
    private readonly float[] l = new float[KernelContext.Block], r = new float[KernelContext.Block];

    public override void Process(int frames)
    {
        // Each device not bypassed processes the node's output and is mixed back into it in place,
        // in chain order.
        Pass(frames);
        for (var d = 0; d < Devices.Count; d++)
        {
            if (Owners[d].BypassReason is not null) continue;
            Devices[d].Process(Node.OutL, Node.OutR, l, r, frames);
            CompiledDevice.Mix(Owners[d], Devices[d], Node.OutL, Node.OutR, l, r, Node.OutL, Node.OutR, frames);
        }
    }

    public override void Reset() { foreach (var d in Devices) d.Reset(); }
}

/// <summary>util.mixer: its inputs summed at one gain.</summary>
internal sealed class MixerKernel : Kernel
{
    /// <summary>
    /// Unit 1 is the plain audio-in port and unit 3 is that port with ".3" appended; Link counts
    /// both as audio by their prefix.
    /// </summary>
    public static string PortOf(int unit) => unit == 1 ? ChainMath.AudioIn : ChainMath.AudioIn + "." + unit;

    public override void Process(int frames)
    {
        // Run has already summed every audio input into InL and InR, so one gain scales the total.
        var gain = P("gain");
        for (var i = 0; i < frames; i++) { Node.OutL[i] = Node.InL[i] * gain; Node.OutR[i] = Node.InR[i] * gain; }
    }
}
