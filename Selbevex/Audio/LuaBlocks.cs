/*
 * Runs a user's Lua script as an audio component. LuaBlockRuntime loads the script under
 * MoonSharp's soft sandbox, wraps fixed-size LuaBuffer blocks as userdata and gives the script a
 * dsp table of C# helpers. Process fills a shared ctx table for each block and calls the script's
 * process function. LuaComponent loads a script once per source string to build its port list from
 * the declared controls and accepted formats. LuaKernel rebuilds the runtime whenever the source
 * string instance changes, passes the node's stereo input and the note gate in, and copies outputs
 * 1 and 2 and the first control output back to the node.
 */
using System.Globalization;
using System.Text;
using MoonSharp.Interpreter;
using Selbevex.Audio.Kernels;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>An audio block a Lua script is handed: a handle the dsp helpers work on, in C#.</summary>
public sealed class LuaBuffer
{
    /// <summary>
    /// Sized to the largest block. The helpers loop over the runtime's current frame count, not
    /// over this buffer's own Frames.
    /// </summary>
    internal float[] Data = new float[KernelContext.Block];
    /// <summary>
    /// Process sets this on the runtime's eight buffers for each block. A buffer from dsp.buffer
    /// takes the count current when it is made.
    /// </summary>
    internal int Frames;
}

/// <summary>
/// A Lua script component's runtime: the script returns a table with its <c>controls</c> (p1..p8) and a
/// <c>process(ctx)</c> run once per block; <c>ctx</c> carries four input and four output buffers, the params, the note
/// (pitch, gate, velocity), the tempo and the carried file, and <c>dsp</c> holds the helpers that do the sample work.
/// A script that fails records why in <see cref="Error"/> and then outputs silence.
/// </summary>
public sealed class LuaBlockRuntime : IDisposable
{
    public const int Channels = 4;
    private readonly Script script;
    private readonly DynValue? process;
    /// <summary>
    /// Allocated once and reused for every block. Each block's handle tables wrap these same
    /// objects again.
    /// </summary>
    private readonly LuaBuffer[] inputs = Enumerable.Range(0, Channels).Select(_ => new LuaBuffer()).ToArray();
    private readonly LuaBuffer[] outputs = Enumerable.Range(0, Channels).Select(_ => new LuaBuffer()).ToArray();
    private readonly Table context;
    private readonly int sampleRate;
    /// <summary>
    /// Read by the helper closures each time they are called, so every helper works on the current
    /// block's length.
    /// </summary>
    private int frames;
    /// <summary>
    /// The last file array seen, compared by reference rather than by content, so a new array is
    /// decoded only when the reference changes.
    /// </summary>
    private byte[]? fileSource;
    private string fileText = "";

    /// <summary>
    /// The type must be registered with MoonSharp before UserData.Create can wrap a LuaBuffer. The
    /// static constructor does this once, before first use.
    /// </summary>
    static LuaBlockRuntime() => UserData.RegisterType<LuaBuffer>();

    public LuaBlockRuntime(string source, int sampleRate)
    {
        // A floor of 1 keeps the oscillator's hz / sampleRate and the filter and envelope
        // coefficients finite.
        this.sampleRate = Math.Max(1, sampleRate);
        script = new Script(CoreModules.Preset_SoftSandbox);
        // Set before DoString so the chunk's top-level code can already call the helpers.
        script.Globals["dsp"] = Helpers();
        context = new Table(script);
        try
        {
            // A null source runs as an empty chunk. That chunk returns nil, which fails the table
            // check below and sets Error.
            var result = script.DoString(source ?? "");
            if (result.Type != DataType.Table || result.Table.Get("process").Type != DataType.Function)
                Error = "The script must return a table with a process(ctx) function";
            else
            {
                process = result.Table.Get("process");
                // Controls are optional. When the table is absent, Describe adds no p ports.
                Controls = result.Table.Get("controls").Type == DataType.Table ? result.Table.Get("controls").Table : null;
                // Only string entries count as formats; any other values in accepts are ignored.
                Accepts = result.Table.Get("accepts").Type == DataType.Table
                    ? result.Table.Get("accepts").Table.Values.Where(v => v.Type == DataType.String).Select(v => v.String).ToArray()
                    : [];
            }
        }
        catch (InterpreterException ex) { Error = ex.DecoratedMessage ?? ex.Message; }
    }

    /// <summary>Why the script does not run; null while it does.</summary>
    public string? Error { get; private set; }

    /// <summary>The script's declared controls (p1..p8: name, default, min, max, unit).</summary>
    internal Table? Controls { get; }

    /// <summary>The file formats the script says it reads.</summary>
    internal string[] Accepts { get; } = [];

    /// <summary>The control outputs the last block set (ctx.controlOutputs[1..4]).</summary>
    public float[] ControlOutputs { get; } = new float[Channels];

    /// <summary>Runs one block: the inputs are read, the outputs written, at most <see cref="KernelContext.Block"/> frames.</summary>
    public void Process(float[][] input, float[][] output, float[] parameters, int blockFrames, float pitch, float gate, float velocity,
        double bpm, byte[]? file, string? fileFormat)
    {
        // For example, 600 requested frames with a block size of 512 gives 512, and a negative
        // count gives 0.
        frames = Math.Clamp(blockFrames, 0, KernelContext.Block);
        for (var c = 0; c < Channels; c++)
        {
            inputs[c].Frames = outputs[c].Frames = frames;
            if (c < input.Length) Array.Copy(input[c], inputs[c].Data, Math.Min(frames, input[c].Length));
            // Cleared so a channel the script never writes comes out silent instead of repeating
            // the last block.
            Array.Clear(outputs[c].Data, 0, frames);
        }
        // Once Error is set the script is never called again, and the loop at the end silences the
        // output.
        if (process is not null && Error is null)
        {
            try
            {
                context["inputs"] = Handles(inputs);
                context["outputs"] = Handles(outputs);
                var p = new Table(script);
                // Builds keys p1..p8 when the kernel passes its eight parameters.
                for (var i = 0; i < parameters.Length; i++) p["p" + (i + 1).ToString(CultureInfo.InvariantCulture)] = parameters[i];
                context["params"] = p;
                context["frames"] = frames;
                context["sampleRate"] = sampleRate;
                context["pitch"] = pitch;
                context["gate"] = gate;
                context["velocity"] = velocity;
                context["bpm"] = bpm;
                context["fileFormat"] = fileFormat ?? "";
                context["fileBytes"] = file?.Length ?? 0;
                // Latin1 maps each byte to exactly one character in 0..255. The string's length
                // therefore equals fileBytes, and each character code is the byte's value.
                if (!ReferenceEquals(file, fileSource)) { fileSource = file; fileText = file is null ? "" : Encoding.Latin1.GetString(file); }
                context["fileData"] = fileText;
                // A fresh table for each block, so the script sees only the control values it sets
                // this time.
                var controls = new Table(script);
                context["controlOutputs"] = controls;
                script.Call(process, context);
                // A slot the script left empty or set to a non-number keeps its previous value, so
                // a control output holds across blocks.
                for (var c = 0; c < Channels; c++)
                    ControlOutputs[c] = controls.Get(c + 1).Type == DataType.Number ? (float)controls.Get(c + 1).Number : ControlOutputs[c];
            }
            catch (InterpreterException ex) { Error = ex.DecoratedMessage ?? ex.Message; }
        }
        // Writes at most Channels outputs and never more frames than the caller's array holds.
        for (var c = 0; c < Math.Min(Channels, output.Length); c++)
        {
            if (Error is not null) Array.Clear(output[c], 0, Math.Min(frames, output[c].Length));
            else Array.Copy(outputs[c].Data, output[c], Math.Min(frames, output[c].Length));
        }
    }

    private Table Handles(LuaBuffer[] buffers)
    {
        var table = new Table(script);
        // Lua arrays are 1-based, so ctx.inputs[1] is channel 0.
        for (var i = 0; i < buffers.Length; i++) table[i + 1] = UserData.Create(buffers[i]);
        return table;
    }

    /// <summary>The dsp library: buffers, copy, gain, multiply, mix, noteHz, and oscillator, envelope and filter objects.</summary>
    private Table Helpers()
    {
        var dsp = new Table(script);
        // ScriptRuntimeException is an InterpreterException. A wrong argument therefore reaches
        // the catch in Process and stops the script.
        LuaBuffer Buf(DynValue v) => v.ToObject<LuaBuffer>() ?? throw new ScriptRuntimeException("a buffer was expected");
        // Allocates a new block on every call.
        dsp["buffer"] = DynValue.NewCallback((_, _) => UserData.Create(new LuaBuffer { Frames = frames }));
        dsp["copy"] = DynValue.NewCallback((_, a) => { var from = Buf(a[0]); Array.Copy(from.Data, Buf(a[1]).Data, frames); return DynValue.Nil; });
        dsp["gain"] = DynValue.NewCallback((_, a) =>
        {
            var b = Buf(a[0]);
            var g = (float)a[1].Number;
            for (var i = 0; i < frames; i++) b.Data[i] *= g;
            return DynValue.Nil;
        });
        dsp["multiply"] = DynValue.NewCallback((_, a) =>
        {
            var target = Buf(a[0]);
            var by = Buf(a[1]);
            for (var i = 0; i < frames; i++) target.Data[i] *= by.Data[i];
            return DynValue.Nil;
        });
        dsp["mix"] = DynValue.NewCallback((_, a) =>
        {
            var target = Buf(a[0]);
            var from = Buf(a[1]);
            // The mix gain is optional and defaults to 1 when missing or not a number.
            var g = a.Count > 2 && a[2].Type == DataType.Number ? (float)a[2].Number : 1f;
            for (var i = 0; i < frames; i++) target.Data[i] += from.Data[i] * g;
            return DynValue.Nil;
        });
        dsp["noteHz"] = DynValue.NewCallback((_, a) => DynValue.NewNumber(Waves.NoteHz(a[0].Number)));
        dsp["oscillator"] = DynValue.NewCallback((_, a) =>
        {
            var shape = a.Count > 0 && a[0].Type == DataType.String ? a[0].String : "sine";
            // Any unknown or missing shape falls back to 0, the default branch, alongside "sine".
            var wave = shape switch { "saw" => 1, "square" => 2, "triangle" => 3, _ => 0 };
            // Captured by this oscillator's render closure, so each oscillator object keeps its
            // own phase across blocks.
            double phase = 0;
            var osc = new Table(script);
            osc["render"] = DynValue.NewCallback((_, b) =>
            {
                var hz = b[1].Number;
                var target = Buf(b[2]);
                // Cycles per sample: 440 Hz at 44100 gives about 0.00998, so one period spans
                // about 100 samples.
                var dt = hz / sampleRate;
                for (var i = 0; i < frames; i++)
                {
                    target.Data[i] = Waves.Sample(wave, phase, 0.5, dt);
                    // Keeps the phase in [0, 1) so it does not grow without bound over a long run.
                    phase = (phase + dt) % 1;
                }
                return DynValue.Nil;
            });
            return DynValue.NewTable(osc);
        });
        dsp["envelope"] = DynValue.NewCallback((_, _) =>
        {
            var level = 0f;
            var env = new Table(script);
            env["render"] = DynValue.NewCallback((_, b) =>
            {
                // Accepts a boolean or a number; a number counts as on at 0.5 and above.
                var gate = b[1].Type == DataType.Boolean ? (b[1].Boolean ? 1 : 0) : b[1].Number;
                // Attack and release times are floored at 0.0005 before the coefficient is
                // computed.
                var attack = OnePole.For(Math.Max(0.0005, b[2].Number), sampleRate);
                var release = OnePole.For(Math.Max(0.0005, b[3].Number), sampleRate);
                var target = Buf(b[4]);
                for (var i = 0; i < frames; i++)
                {
                    var goal = gate >= 0.5 ? 1f : 0f;
                    // One-pole glide toward the goal, using the attack coefficient while rising
                    // and the release coefficient while falling.
                    level += (goal - level) * (goal > level ? attack : release);
                    target.Data[i] = level;
                }
                return DynValue.Nil;
            });
            return DynValue.NewTable(env);
        });
        dsp["filter"] = DynValue.NewCallback((_, _) =>
        {
            // Each filter object keeps its own state across blocks.
            var svf = new Svf();
            var filter = new Table(script);
            filter["process"] = DynValue.NewCallback((_, b) =>
            {
                var target = Buf(b[1]);
                var g = Svf.G(b[2].Number, sampleRate);
                // k is 1/Q with Q floored at 0.1, so k is at most 10. The default Q of 0.707 gives
                // k of about 1.414.
                var k = 1 / Math.Max(0.1f, (float)(b.Count > 3 ? b[3].Number : 0.707));
                // Filters in place and keeps only the low-pass output.
                for (var i = 0; i < frames; i++) target.Data[i] = svf.Run(target.Data[i], g, k).Low;
                return DynValue.Nil;
            });
            return DynValue.NewTable(filter);
        });
        return dsp;
    }

    public void Dispose() => script.Globals.Clear();
}

/// <summary>A Lua script component's type: its ports from the controls the script declares.</summary>
public static class LuaComponent
{
    public const int Parameters = 8;

    /// <summary>A new script component's script: the audio through unchanged.</summary>
    public const string DefaultSource =
        "return {\n  process = function(ctx)\n    dsp.copy(ctx.inputs[1], ctx.outputs[1])\n    dsp.copy(ctx.inputs[2], ctx.outputs[2])\n  end\n}";

    /// <summary>The component's script; the pass-through script when it has none yet.</summary>
    public static string Source(ModuleInstance component) =>
        string.IsNullOrWhiteSpace(component.LuaSource) ? DefaultSource : component.LuaSource!;

    /// <summary>
    /// The component's ports: four audio-rate inputs and outputs (1 and 2 the stereo pair), the script's p1..p8 with
    /// their names and ranges, its first control output, and the file it reads in the formats it accepts.
    /// </summary>
    public static ModuleDescriptor For(ModuleInstance component) =>
        Described.GetValue(component.LuaSource ?? "", Describe);

    /// <summary>
    /// ConditionalWeakTable keys strings by reference. An equal string in a different instance is
    /// described again, and an entry drops once its key string is collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<string, ModuleDescriptor> Described = new();

    private static ModuleDescriptor Describe(string source)
    {
        var component = new ModuleInstance { LuaSource = source };
        // A temporary runtime used only to read Controls and Accepts; no blocks are processed, so
        // the fixed rate has no effect on the ports.
        using var runtime = new LuaBlockRuntime(component.LuaSource ?? "", 44100);
        var ports = new List<PortDescriptor>
        {
            new() { Id = ChainMath.AudioIn, Name = "In", Direction = PortDirection.Input, Rate = PortRate.Audio },
            new() { Id = ChainMath.AudioOut, Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio },
            new() { Id = "out", Name = "Control out", Direction = PortDirection.Output, Kind = PortKind.Modulation, Rate = PortRate.Control },
        };
        for (var i = 1; i <= Parameters; i++)
        {
            var id = "p" + i.ToString(CultureInfo.InvariantCulture);
            var control = runtime.Controls?.Get(id);
            // A p slot the script does not declare as a table gets no port.
            if (control is null || control.Type != DataType.Table) continue;
            var t = control.Table;
            // Missing or non-number fields fall back to min 0, max 1 and default 0.
            double Num(string key, double fallback) => t.Get(key).Type == DataType.Number ? t.Get(key).Number : fallback;
            ports.Add(new PortDescriptor
            {
                Id = id, Name = t.Get("name").Type == DataType.String ? t.Get("name").String : id,
                Min = (float)Num("min", 0), Max = (float)Num("max", 1), Default = (float)Num("default", 0), Rate = PortRate.Scalar,
            });
        }
        // Formats is empty when the script failed to load or declared no accepts.
        ports.Add(new PortDescriptor { Id = "content", Name = "File", Kind = PortKind.Content, Direction = PortDirection.InControl, Formats = runtime.Accepts });
        return new ModuleDescriptor { Id = "script.lua", Name = "Lua script", Ports = ports };
    }
}

/// <summary>script.lua: the component's script run per block on the device's audio and notes.</summary>
internal sealed class LuaKernel : Kernel
{
    private LuaBlockRuntime? runtime;
    private string? source;
    private float[] parameters = new float[LuaComponent.Parameters];
    /// <summary>
    /// Channels 3 and 4 are never written here, so the script always sees zeros on them.
    /// </summary>
    private readonly float[][] inputs = [new float[KernelContext.Block], new float[KernelContext.Block], new float[KernelContext.Block], new float[KernelContext.Block]];
    private readonly float[][] outputs = [new float[KernelContext.Block], new float[KernelContext.Block], new float[KernelContext.Block], new float[KernelContext.Block]];
    private float pitch = 60, gate, velocity;
    private int held;

    /// <summary>
    /// True while any note is held.
    /// </summary>
    public override bool Busy => held > 0;

    public override void NoteOn(int key, float notePitch, float noteVelocity)
    {
        pitch = notePitch;
        velocity = noteVelocity;
        gate = 1;
        // Counts overlapping notes; the key is ignored, so every NoteOn is matched by any NoteOff.
        held++;
    }

    public override void NoteOff(int key)
    {
        held = Math.Max(0, held - 1);
        // The gate stays open until the last held note is released. Pitch and velocity keep the
        // latest note's values.
        if (held == 0) gate = 0;
    }

    public override void Process(int frames)
    {
        // Compared by reference, so the runtime is rebuilt on the first block and whenever a new
        // source string instance is assigned.
        if (runtime is null || !ReferenceEquals(source, Instance.LuaSource))
        {
            source = Instance.LuaSource;
            runtime?.Dispose();
            // A blank source runs the pass-through DefaultSource.
            runtime = new LuaBlockRuntime(LuaComponent.Source(Instance), (int)Rate);
        }
        for (var i = 0; i < parameters.Length; i++) parameters[i] = P("p" + (i + 1).ToString(CultureInfo.InvariantCulture));
        Array.Copy(Node.InL, inputs[0], frames);
        Array.Copy(Node.InR, inputs[1], frames);
        var file = LuaComponentFiles.ForScript(Instance.LuaFile, null);
        runtime!.Process(inputs, outputs, parameters, frames, pitch, gate, velocity, Context.Bpm, file?.Data, file?.Format);
        Array.Copy(outputs[0], Node.OutL, frames);
        Array.Copy(outputs[1], Node.OutR, frames);
        // Only the first of the script's four control outputs reaches the node, held constant over
        // the whole block.
        Array.Fill(Node.Ctl, runtime.ControlOutputs[0], 0, frames);
    }

    public override void Reset()
    {
        // Drops held notes and closes the gate; pitch and velocity keep their last values.
        held = 0;
        gate = 0;
    }
}
