using Selbevex.Core;

namespace Selbevex.Audio.Kernels;

/// <summary>What every kernel of a graph shares: the rate, the tempo and where the song is.</summary>
internal sealed class KernelContext
{
    public const int Block = 64;

    public double Rate = 44100;
    /// <summary>Quarter notes a minute.</summary>
    public double Bpm = 120;
    public int BarFrames = 88200;
    public int BeatsPerBar = 4;
    /// <summary>The song position, in quarter notes, at the start of the block being processed.</summary>
    public double SongQuarters;
    public GraphServices? Services;
    /// <summary>The pitch of the last note the channel played, for kernels that track it.</summary>
    public float? LastNote;
    public IReadOnlyList<ModuleDefinition>? Definitions;
    /// <summary>Whether the audio of this block goes to <see cref="AudioTaps"/>, for the channel and at the stream frame below.</summary>
    public bool Taps;
    public Guid ChannelId;
    public long StreamFrame;
    /// <summary>Parameter values automation sets this block, by component and parameter.</summary>
    public readonly Dictionary<(Guid Module, string Param), float> Overrides = [];

    public double QuartersPerFrame => Bpm / 60.0 / Rate;
}

/// <summary>One playing note of an instrument device.</summary>
internal sealed class VoiceState
{
    public int Index;
    public bool Active;
    public bool Gate;
    public float Pitch;
    public float TargetPitch;
    public float Velocity;
    public long Order;
    public int Key;
    public long FramesSinceOff;
}

/// <summary>
/// The DSP of one module type. A kernel reads its node's mixed audio input and parameters and writes its node's
/// output buffers, <paramref name="frames"/> (at most <see cref="KernelContext.Block"/>) at a time.
/// </summary>
internal abstract class Kernel
{
    public Node Node = null!;
    public KernelContext Context = null!;
    public VoiceState? Voice;

    protected ModuleInstance Instance => Node.Instance;
    protected double Rate => Context.Rate;

    public abstract void Process(int frames);

    /// <summary>A note started on this kernel's voice (per-voice kernels) or on the device (note consumers).</summary>
    public virtual void NoteOn(int key, float pitch, float velocity) { }

    public virtual void NoteOff(int key) { }

    /// <summary>Whether the kernel still makes sound after its note was released.</summary>
    public virtual bool Sounding => false;

    /// <summary>Frames the kernel delays its audio by, to look ahead.</summary>
    public virtual int Latency => 0;

    /// <summary>Whether a note consumer has anything left ringing.</summary>
    public virtual bool Busy => false;

    public virtual void Reset() { }

    /// <summary>The kernel's readings for the UI, by meter id.</summary>
    public Dictionary<string, float>? Meters;

    protected void Meter(string id, float value) => (Meters ??= new(StringComparer.Ordinal))[id] = value;

    protected float P(string id) => Node.Param(id);

    protected bool On(string id) => Node.Param(id) >= 0.5f;

    protected int Choice(string id) => (int)MathF.Round(Node.Param(id));

    /// <summary>The summed modulation wired into a port this block, or null when nothing is wired there.</summary>
    protected float[]? Mod(string port) => Node.ModBuffer(port);

    /// <summary>Copies input to output unchanged.</summary>
    protected void Pass(int frames)
    {
        Array.Copy(Node.InL, Node.OutL, frames);
        Array.Copy(Node.InR, Node.OutR, frames);
    }
}

/// <summary>A link from another node's output into a port of this node.</summary>
internal sealed record Link(Node From, string FromPort, string ToPort, Wire Wire);

/// <summary>One component of a compiled device: its kernels and the buffers between it and its neighbours.</summary>
internal sealed class Node
{
    public Node(ModuleInstance instance, ModuleType type, KernelContext context)
    {
        Instance = instance;
        Type = type;
        Context = context;
    }

    public readonly ModuleInstance Instance;
    public readonly ModuleType Type;
    public readonly KernelContext Context;
    public Kernel? Global;
    public Kernel[]? Voices;
    /// <summary>The content component wired into this node's content port, if any.</summary>
    public ModuleInstance? ContentFrom;
    public bool PerVoice;
    public bool AfterVoices;
    /// <summary>Whether the device's own input feeds this node's audio input.</summary>
    public bool TakesDeviceInput;
    public bool FeedsDeviceOutput;
    /// <summary>Wired from the device's input bank, or to its output bank.</summary>
    public bool FromBank, ToBank;

    public readonly List<Link> AudioInputs = [];
    public readonly List<Link> ParamInputs = [];
    public readonly List<Link> ModInputs = [];

    public readonly float[] InL = new float[KernelContext.Block], InR = new float[KernelContext.Block];
    public readonly float[] OutL = new float[KernelContext.Block], OutR = new float[KernelContext.Block];
    public readonly float[] SumL = new float[KernelContext.Block], SumR = new float[KernelContext.Block];
    /// <summary>The control outputs: the first ("out", "value", "x") and the second ("y").</summary>
    public readonly float[] Ctl = new float[KernelContext.Block], Ctl2 = new float[KernelContext.Block];
    private readonly Dictionary<string, float[]> mods = new(StringComparer.Ordinal);
    private readonly HashSet<string> modsFilled = new(StringComparer.Ordinal);
    private int modFrames;

    /// <summary>The output buffer of an audio port as a reader downstream sees it (the voices' sum when per-voice).</summary>
    public (float[] L, float[] R) AudioOut(bool fromVoiceSide) => PerVoice && !fromVoiceSide ? (SumL, SumR) : (OutL, OutR);

    public float[] ControlOut(string port) => port is "y" or "out2" ? Ctl2 : Ctl;

    /// <summary>A parameter's value now: automation first, then a control wire, then the component's own value.</summary>
    public float Param(string id)
    {
        if (Context.Overrides.Count > 0 && Context.Overrides.TryGetValue((Instance.Id, id), out var automated)) return automated;
        foreach (var link in ParamInputs)
            if (string.Equals(link.ToPort, id, StringComparison.Ordinal))
                return Scale(link.Wire, link.From.ControlOut(link.FromPort)[0]);
        if (Instance.Params.TryGetValue(id, out var value)) return value;
        return Type.Default(id);
    }

    /// <summary>Whether a parameter is set by something other than the component's stored value.</summary>
    public bool IsDriven(string id) =>
        Context.Overrides.ContainsKey((Instance.Id, id)) || ParamInputs.Exists(l => string.Equals(l.ToPort, id, StringComparison.Ordinal));

    public void BeginBlock(int frames)
    {
        modsFilled.Clear();
        modFrames = frames;
    }

    public float[]? ModBuffer(string port)
    {
        if (ModInputs.Count == 0) return null;
        if (modsFilled.Contains(port)) return mods[port];
        float[]? sum = null;
        foreach (var link in ModInputs)
        {
            if (!string.Equals(link.ToPort, port, StringComparison.Ordinal)) continue;
            if (sum is null)
            {
                if (!mods.TryGetValue(port, out sum)) mods[port] = sum = new float[KernelContext.Block];
                Array.Clear(sum, 0, modFrames);
            }
            var source = link.From.ControlOut(link.FromPort);
            for (var i = 0; i < modFrames; i++) sum[i] += Scale(link.Wire, source[i]);
        }
        if (sum is null) return null;
        modsFilled.Add(port);
        return sum;
    }

    private static float Scale(Wire wire, float v) =>
        wire.ScaleMin is { } min && wire.ScaleMax is { } max ? min + v * (max - min) : v;

    public Kernel? KernelFor(VoiceState? voice) => PerVoice && voice is not null && Voices is not null ? Voices[voice.Index] : Global;
}
