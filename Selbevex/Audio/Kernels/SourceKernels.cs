/*
 * Instrument modules for the audio graph, each reading its settings through P, Choice, On and Mod
 * once per block in Process. The oscillator, sample player and noise source write stereo audio
 * scaled by the voice's velocity, and they clear their outputs first, so an off or voiceless
 * source is silent. The filter and gain modules transform InL/InR, while the envelope, LFO and
 * control modules write control values into Ctl. Decoded tables, samples and fonts are cached
 * against the identity or key of their source and rebuilt only when that changes. The drum and
 * SoundFont modules keep their own sounding notes and report Busy while any remain.
 */
using Selbevex.Audio.Dsp;
using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Audio.Kernels;

// The instrument-side module types: per-voice sources, envelopes, filters and gains; the controls and LFOs that
// drive parameters; and the note consumers that keep their own voices.

/// <summary>osc.wave: saw, pulse, triangle, sine or a wavetable, with unison.</summary>
internal sealed class OscillatorKernel : Kernel
{
    /// <summary>
    /// One phase per unison voice, in cycles 0..1; the unison choice is clamped to 1..16, so the
    /// voice index stays inside this array.
    /// </summary>
    private readonly double[] phases = new double[16];
    private float[][]? table;
    /// <summary>
    /// The ImportedWavetable array that table was decoded from, compared by reference so decoding
    /// happens only when a different array appears.
    /// </summary>
    private byte[]? tableSource;

    public override void NoteOn(int key, float pitch, float velocity)
    {
        // Staggers the starting phases so unison voices do not begin in step, for example voice 3
        // starts at 0.411 and voice 8 at 0.096.
        for (var u = 0; u < phases.Length; u++) phases[u] = u * 0.137 % 1;
    }

    public override void Process(int frames)
    {
        Array.Clear(Node.OutL, 0, frames);
        Array.Clear(Node.OutR, 0, frames);
        if (!On("on") || Voice is null) return;
        var wave = Choice("wave");
        // Wave 5 plays the imported table and wave 4 the designed one; when that table is missing,
        // frames2 is null and the shape mapping below sends both to shape 0.
        var frames2 = wave == 5 ? Table() : wave == 4 ? Designed() : null;
        var level = P("level") * Voice.Velocity;
        var levelMod = Mod("level.mod");
        var pitchMod = Mod("pitch.mod");
        var note = Voice.Pitch + P("semitones") + P("cents") / 100;
        var unison = Math.Clamp(Choice("unison"), 1, 16);
        var detune = P("detune");
        var spread = P("spread");
        var pulseWidth = P("pulse_width");
        // Maps wave choices 0, 1 and 2 to Waves shapes 1, 2 and 3; every other choice uses shape
        // 0.
        var shape = wave switch { 0 => 1, 1 => 2, 2 => 3, _ => 0 };
        var framePos = P("frame");
        for (var u = 0; u < unison; u++)
        {
            // Spreads voices evenly from -1 to 1: unison 3 gives -1, 0 and 1, and a single voice
            // sits at 0.
            var offset = unison == 1 ? 0 : (u / (double)(unison - 1) - 0.5) * 2;
            // Outer voices are tuned detune/2 semitones away, so detune is the full spread between
            // the lowest and highest voice.
            var hz = Waves.NoteHz(note + offset * detune * 0.5);
            var dt = hz / Rate;
            var pan = (float)(offset * spread);
            // Only the side away from the pan loses level; pan 0.5 gives left 0.5 and right 1.
            var (gl, gr) = (Math.Min(1, 1 - pan), Math.Min(1, 1 + pan));
            // Dividing by the square root keeps the summed power about level: four voices play at
            // half gain each.
            var gain = level / MathF.Sqrt(unison);
            for (var i = 0; i < frames; i++)
            {
                // Pitch modulation is in semitones, so +12 doubles the phase step for that frame.
                var step = pitchMod is null ? dt : dt * Math.Pow(2, pitchMod[i] / 12);
                float x = frames2 is not null ? Lookup(frames2, framePos, phases[u]) : Waves.Sample(shape, phases[u], pulseWidth, step);
                var g = levelMod is null ? gain : gain * levelMod[i];
                Node.OutL[i] += x * g * gl;
                Node.OutR[i] += x * g * gr;
                phases[u] += step;
                // Wraps the phase back into 0..1 after each advance.
                if (phases[u] >= 1) phases[u] -= 1;
            }
        }
    }

    /// <summary>
    /// Returns null when there is no source or it decodes to no frames, so Process falls back to a
    /// plain shape.
    /// </summary>
    private float[][]? Table()
    {
        var source = Instance.ImportedWavetable;
        if (source is null) return null;
        if (!ReferenceEquals(source, tableSource))
        {
            tableSource = source;
            table = ImportedWavetableCodec.Decode(source);
        }
        return table is { Length: > 0 } ? table : null;
    }

    /// <summary>
    /// Regenerates the designed table only when the recipe's key string changes.
    /// </summary>
    private float[][]? Designed()
    {
        if (WavetableDesign.Read(Instance) is not { } recipe) return null;
        var key = WavetableGenerator.Key(recipe);
        if (designedTable is null || designedKey != key)
        {
            designedKey = key;
            designedTable = WavetableGenerator.Generate(recipe);
        }
        return designedTable;
    }

    private string? designedKey;
    private float[][]? designedTable;

    private static float Lookup(float[][] frames, float position, double phase)
    {
        // Position 0..1 picks a point between frames: with 5 frames, 0.6 gives f = 2.4, mixing 60%
        // of frame 2 with 40% of frame 3.
        var f = Math.Clamp(position, 0, 1) * (frames.Length - 1);
        var i0 = (int)f;
        var i1 = Math.Min(frames.Length - 1, i0 + 1);
        var a = Read(frames[i0], phase);
        return i1 == i0 ? a : a + (Read(frames[i1], phase) - a) * (f - i0);
    }

    private static float Read(float[] frame, double phase)
    {
        if (frame.Length == 0) return 0;
        // Linear interpolation within one cycle; the modulo makes the last sample blend into the
        // first.
        var x = phase * frame.Length;
        var i = (int)x;
        var frac = (float)(x - i);
        var a = frame[i % frame.Length];
        var b = frame[(i + 1) % frame.Length];
        return a + (b - a) * frac;
    }
}

/// <summary>osc.sample: the component's own sample, pitched from its root note, looped or one-shot.</summary>
internal sealed class SamplePlayerKernel : Kernel
{
    /// <summary>
    /// Read position in source frames, fractional, so pitch ratios that are not whole numbers play
    /// smoothly.
    /// </summary>
    private double position;
    private DecodedAudio? audio;
    /// <summary>
    /// The LuaFile or content item id the cached audio came from.
    /// </summary>
    private object? source;

    public override void NoteOn(int key, float pitch, float velocity) => position = 0;

    public override void Process(int frames)
    {
        Array.Clear(Node.OutL, 0, frames);
        Array.Clear(Node.OutR, 0, frames);
        if (!On("on") || Voice is null || Sample() is not { } s || s.FrameCount == 0) return;
        // The speed is the interval from the root note combined with the two sample rates: pitch
        // 72 on root 60 is 2×, and a 44100 Hz sample at 48000 Hz becomes 2 × 0.91875 = 1.8375
        // frames per output frame.
        var ratio = Math.Pow(2, (Voice.Pitch - P("root") + P("semitones")) / 12) * s.SampleRate / Rate;
        var loop = On("loop");
        var gain = P("level") * Voice.Velocity / 32768f;
        for (var i = 0; i < frames; i++)
        {
            // The end is FrameCount - 1 because interpolation reads at + 1. A loop subtracts the
            // length to keep the fractional offset; a one-shot stops writing and leaves the rest
            // of the block cleared.
            if (position >= s.FrameCount - 1)
            {
                if (!loop) break;
                position -= s.FrameCount - 1;
            }
            var at = (int)position;
            var frac = (float)(position - at);
            Node.OutL[i] = (s.Left[at] + (s.Left[at + 1] - s.Left[at]) * frac) * gain;
            Node.OutR[i] = (s.Right[at] + (s.Right[at + 1] - s.Right[at]) * frac) * gain;
            position += ratio;
        }
    }

    private DecodedAudio? Sample()
    {
        // The LuaFile takes precedence over the content item, and Equals compares ids by value, so
        // the same item is not decoded again.
        object? now = Instance.LuaFile ?? (object?)Node.ContentFrom?.ContentItemId;
        if (Equals(now, source)) return audio;
        source = now;
        audio = Instance.LuaFile is { } file ? ComponentAudio.Decode(file)
            : Node.ContentFrom is { ContentItemId: { } item } content ? ComponentAudio.FromContent(Context.Services?.Content, content.ContentPackId, item)
            : null;
        return audio;
    }
}

/// <summary>osc.noise: white noise tilted darker or brighter by Color (-1..1).</summary>
internal sealed class NoiseKernel : Kernel
{
    /// <summary>
    /// A fixed seed makes each instance's noise sequence repeat from the same start.
    /// </summary>
    private readonly Random random = new(11);
    private OnePole tiltL, tiltR;

    public override void Process(int frames)
    {
        Array.Clear(Node.OutL, 0, frames);
        Array.Clear(Node.OutR, 0, frames);
        if (!On("on") || Voice is null) return;
        var color = Math.Clamp(P("color"), -1, 1);
        // Negative color low-passes from 20000 Hz down to 400 Hz at -1. Positive color sets a
        // corner of 200 × 100^color, that is 2000 Hz at 0.5 and 20000 Hz at 1. The filters run
        // only when color is not 0.
        var coefficient = OnePole.ForHz(color < 0 ? 20000 * MathF.Pow(0.02f, -color) : 200 * MathF.Pow(100, color), Rate);
        var gain = P("level") * Voice.Velocity;
        for (var i = 0; i < frames; i++)
        {
            var a = (float)(random.NextDouble() * 2 - 1);
            var b = (float)(random.NextDouble() * 2 - 1);
            if (color < 0) { a = tiltL.Run(a, coefficient); b = tiltR.Run(b, coefficient); }
            else if (color > 0) { a -= tiltL.Run(a, coefficient); b -= tiltR.Run(b, coefficient); }
            Node.OutL[i] = a * gain;
            Node.OutR[i] = b * gain;
        }
    }
}

/// <summary>filter.svf: low-, band-, high-pass or notch, its cutoff moved by an envelope and the key.</summary>
internal sealed class SvfKernel : Kernel
{
    private Svf l, r;

    public override void Process(int frames)
    {
        // Switched off, the filter hands its input on unchanged through Pass.
        if (!On("on")) { Pass(frames); return; }
        var type = Choice("type");
        var cutoff = P("cutoff");
        // Keytrack scales the cutoff around note 60: note 72 with keytrack 1 doubles it.
        if (Voice is not null) cutoff *= MathF.Pow(2, P("keytrack") * (Voice.Pitch - 60) / 12);
        var mod = Mod("cutoff.mod");
        var amount = P("env_amount");
        // Damping is the inverse of resonance, with resonance floored at 0.1 so k never exceeds
        // 10.
        var k = 1 / Math.Max(0.1f, P("resonance"));
        // Drive 0 leaves the signal untouched; drive 1 multiplies the input by 9 before tanh
        // saturation.
        var drive = 1 + P("drive") * 8;
        var g = Svf.G(cutoff, Rate);
        for (var i = 0; i < frames; i++)
        {
            // Modulation recomputes the coefficient every 16 frames rather than every frame. It is
            // measured in octaves: mod 0.5 with amount 0.25 is one octave, doubling the cutoff,
            // and an amount of 0 counts as 1.
            if (mod is not null && (i & 15) == 0)
                g = Svf.G(cutoff * Math.Pow(2, mod[i] * (amount == 0 ? 1 : amount) * 8), Rate);
            float a = Node.InL[i], b = Node.InR[i];
            if (drive > 1) { a = MathF.Tanh(a * drive); b = MathF.Tanh(b * drive); }
            Node.OutL[i] = Pick(l.Run(a, g, k), type, a, k);
            Node.OutR[i] = Pick(r.Run(b, g, k), type, b, k);
        }
    }

    /// <summary>
    /// Type 1 is band-pass, 2 high-pass, 3 notch (low plus high), and any other type low-pass.
    /// </summary>
    private static float Pick((float Low, float Band, float High) y, int type, float x, float k) => type switch
    {
        1 => y.Band,
        2 => y.High,
        3 => y.Low + y.High,
        _ => y.Low,
    };

    public override void Reset() { l.Reset(); r.Reset(); }
}

/// <summary>env.adsr: a linear-attack, exponential decay and release envelope on the voice's gate.</summary>
internal sealed class AdsrKernel : Kernel
{
    /// <summary>
    /// Stage numbers: 0 idle, 1 attack, 2 decay, 3 sustain, 4 release; Progress is how far through
    /// the current stage, 0..1.
    /// </summary>
    public int Stage;
    public float Progress;
    private float level;
    private float releaseFrom;
    private long inStage;

    public override void NoteOn(int key, float pitch, float velocity)
    {
        // Level is kept, so a retrigger ramps up from where the envelope already is.
        Stage = 1;
        inStage = 0;
    }

    public override void NoteOff(int key)
    {
        // Release starts from the current level, even partway through the attack, and a second
        // NoteOff is ignored.
        if (Stage is 0 or 4) return;
        Stage = 4;
        inStage = 0;
        releaseFrom = level;
    }

    public override bool Sounding => Stage != 0;

    public override void Process(int frames)
    {
        // Times in seconds become frames, with floors of 0.5 ms and 1 ms: a 0.01 s attack at 48000
        // Hz takes 480 frames, adding 1/480 per frame.
        var attack = Math.Max(0.0005, P("attack")) * Rate;
        var decay = Math.Max(0.001, P("decay")) * Rate;
        var sustain = Math.Clamp(P("sustain"), 0, 1);
        var release = Math.Max(0.001, P("release")) * Rate;
        for (var i = 0; i < frames; i++)
        {
            switch (Stage)
            {
                case 1:
                    level += (float)(1 / attack);
                    Progress = level;
                    if (level >= 1) { level = 1; Stage = 2; inStage = 0; }
                    break;
                case 2:
                    // After the full decay time exp(-5) ≈ 0.0067 of the distance to sustain
                    // remains, and the stage then settles exactly on sustain.
                    level = (float)(sustain + (1 - sustain) * Math.Exp(-5.0 * inStage / decay));
                    Progress = (float)Math.Min(1, inStage / decay);
                    if (inStage >= decay) { Stage = 3; inStage = 0; }
                    break;
                case 3:
                    level = sustain;
                    Progress = 1;
                    break;
                case 4:
                    level = (float)(releaseFrom * Math.Exp(-5.0 * inStage / release));
                    Progress = (float)Math.Min(1, inStage / release);
                    // Release ends at its time or once the level falls below 1e-4, whichever comes
                    // first.
                    if (inStage >= release || level < 1e-4f) { level = 0; Stage = 0; Progress = 0; }
                    break;
                default:
                    level = 0;
                    break;
            }
            // Counts frames spent in the stage; every stage change resets it to 0.
            inStage++;
            Node.Ctl[i] = level;
        }
    }

    /// <summary>
    /// Reset idles the envelope at zero without touching inStage or releaseFrom; the next NoteOn
    /// resets inStage.
    /// </summary>
    public override void Reset() { Stage = 0; level = 0; }
}

/// <summary>util.gain: a gain (times its modulation, an amplitude envelope for one) and a pan.</summary>
internal sealed class GainKernel : Kernel
{
    public override void Process(int frames)
    {
        var gain = P("gain");
        var (gl, gr) = UtilityKernel.Pan(P("pan"));
        var mod = Mod("gain.mod");
        for (var i = 0; i < frames; i++)
        {
            // Modulation multiplies the gain, so an envelope at 0 silences the signal.
            var g = mod is null ? gain : gain * mod[i];
            Node.OutL[i] = Node.InL[i] * g * gl;
            Node.OutR[i] = Node.InR[i] * g * gr;
        }
    }
}

/// <summary>mod.lfo: a free or tempo-synced low-frequency shape, 0..1 scaled by Depth.</summary>
internal sealed class LfoKernel : Kernel
{
    public double Phase;
    private readonly Random random = new(5);
    private float held;
    private List<LfoShape.Point>? points;
    /// <summary>
    /// NaN differs from every checksum, so the first custom-shape block always reads the points.
    /// </summary>
    private double pointsKey = double.NaN;

    public override void Process(int frames)
    {
        // A tick division takes precedence, then sync with its division index; a null division
        // means the LFO runs free.
        var division = LfoDivision.At(P("tick")) ?? (On("sync") ? TempoDivision.FromIndex(P("division")) : null);
        var depth = P("depth");
        var wave = Choice("wave");
        var mode = Choice("mode");
        var start = LfoParams.PhaseCycles(P("phase"));
        var beats = Math.Max(1e-6, division?.Beats ?? 1);
        // The phase step is in cycles per frame: synced, it is quarters per frame over quarters
        // per cycle; free, it is rate in Hz over the sample rate.
        var step = division is not null ? Context.QuartersPerFrame / beats : P("rate") / Rate;
        // a synced LFO is locked to the song's position; a free one counts cycles from its start
        if (division is not null) Phase = Context.SongQuarters / beats;
        if (wave == 5)
        {
            var key = Checksum.Of(Instance.Params, "l");
            // Re-reads the drawn shape only when the checksum of the parameters under "l" changes.
            if (key != pointsKey) { pointsKey = key; points = LfoShape.Read(Instance); }
        }
        for (var i = 0; i < frames; i++)
        {
            var p = LfoParams.ShapePosition(Phase, mode, start);
            var before = Phase;
            Phase += step;
            // Sample-and-hold picks a new value each time Phase crosses a whole cycle; in Once
            // mode it only does this within the first cycle.
            if (wave == 4 && Math.Floor(Phase) != Math.Floor(before) && (mode != LfoParams.Once || Phase < 1)) held = (float)random.NextDouble();
            float v = wave switch
            {
                1 => (float)(1 - Math.Abs(p * 2 - 1)),
                2 => (float)p,
                3 => p < 0.5 ? 1 : 0,
                4 => held,
                5 => LfoShape.ValueAt(points!, (float)p),
                _ => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * p)),
            };
            // Every shape lies in 0..1 before depth scales it. The default is a raised cosine
            // starting at 0, shape 1 is a triangle peaking at mid-cycle, 2 a rising ramp, and 3 a
            // square that is high for the first half.
            Node.Ctl[i] = v * depth;
        }
    }

    public override void Reset() => Phase = 0;
}

/// <summary>ctl.*: a control's plain value (or an XY pad's two) as the output every wired port reads.</summary>
internal sealed class ControlKernel : Kernel
{
    /// <summary>The declared control this component stands for, when its device was built from a declaration.</summary>
    public EffectControl? Declared;

    public override void Process(int frames)
    {
        // The XY pad writes x into Ctl and y into Ctl2; other controls fill only Ctl.
        if (Node.Type.Id == "ctl.xy")
        {
            Array.Fill(Node.Ctl, Plain(P("x")), 0, frames);
            Array.Fill(Node.Ctl2, Plain(P("y")), 0, frames);
            return;
        }
        Array.Fill(Node.Ctl, Plain(P("value")), 0, frames);
    }

    /// <summary>A stored position as the plain value the wired port takes.</summary>
    public float Plain(float position)
    {
        // A declared control maps the position itself; choices and toggles pass through raw;
        // others use the display range and curve, but only when that range is not empty.
        if (Declared is not null) return Declared.Value(position);
        if (Node.Type.Id is "ctl.choice" or "ctl.selector" or "ctl.toggle") return position;
        return Instance.DisplayMax > Instance.DisplayMin
            ? ControlCurves.Map(position, Instance.DisplayMin, Instance.DisplayMax, Instance.DisplayCurve)
            : position;
    }
}

/// <summary>drum.capacitor: sixteen pads from note 36 up, each one of the song's samples at its level and tune.</summary>
internal sealed class CapacitorKernel : Kernel
{
    /// <summary>
    /// One entry per sounding pad, each with its own read position, speed, gain and sample data.
    /// </summary>
    private readonly List<(int Pad, double Position, double Ratio, float Gain, short[] L, short[] R)> hits = [];

    public override bool Busy => hits.Count > 0;

    public override void NoteOn(int key, float pitch, float velocity)
    {
        // Pitch FirstNote + 2 gives pad 2, whose parameters are named "drum_3".
        var pad = (int)MathF.Round(pitch) - CapacitorModule.FirstNote;
        if (pad < 0 || pad >= CapacitorModule.Pads || Context.Services?.WaveBank is not { } bank) return;
        var name = "drum_" + (pad + 1);
        // The 0..1 setting picks one of 32 bank slots; 31.999 keeps 1.0 on slot 31, and 0.5 gives
        // slot 15.
        var slot = (int)MathF.Floor(Math.Clamp(P(name + "_sample"), 0, 1) * 31.999f);
        if (!bank.TryGetSlot(slot, out var left, out var right, out var rate) || left.Length == 0) return;
        // Tune 0..1 sets the playback speed from 0.5× to 2×.
        var tune = 0.5 + Math.Clamp(P(name + "_tune"), 0, 1) * 1.5;
        var velocityAmount = P("velocity");
        // The velocity setting blends between ignoring velocity and following it fully: amount 0.5
        // with velocity 0.2 gives 0.6. Dividing by 32768 brings the short samples to about ±1.
        var gain = P(name + "_level") * P("output_level") * (1 - velocityAmount + velocityAmount * velocity) / 32768f;
        // Retriggering a pad cuts off its previous hit.
        hits.RemoveAll(h => h.Pad == pad);
        hits.Add((pad, 0, tune * rate / Rate, gain, left, right));
    }

    public override void Process(int frames)
    {
        Array.Clear(Node.OutL, 0, frames);
        Array.Clear(Node.OutR, 0, frames);
        // Walking backwards lets RemoveAt drop finished hits without skipping the next one.
        for (var h = hits.Count - 1; h >= 0; h--)
        {
            var (pad, position, ratio, gain, left, right) = hits[h];
            for (var i = 0; i < frames; i++)
            {
                var at = (int)position;
                if (at >= left.Length - 1) break;
                var frac = (float)(position - at);
                Node.OutL[i] += (left[at] + (left[at + 1] - left[at]) * frac) * gain;
                Node.OutR[i] += (right[at] + (right[at + 1] - right[at]) * frac) * gain;
                position += ratio;
            }
            // The tuple is a value, so the advanced position has to be stored back into the list.
            if ((int)position >= left.Length - 1) hits.RemoveAt(h);
            else hits[h] = (pad, position, ratio, gain, left, right);
        }
    }

    public override void Reset() => hits.Clear();
}

/// <summary>gen.soundfont: the component's SoundFont, played by its own synthesizer on the chosen preset; an SFZ item plays through <see cref="SfzPlayer"/>.</summary>
internal sealed class SoundFontKernel : Kernel
{
    private MeltySynth.Synthesizer? synth;
    private SfzPlayer? sfz;
    private Guid? loadedFont;
    /// <summary>
    /// Remembers the MIDI note each key started, so NoteOff releases the same note.
    /// </summary>
    private readonly Dictionary<int, int> keys = [];
    /// <summary>
    /// (-1, -1) matches no real program, which forces the bank and program to be sent again on the
    /// next Process.
    /// </summary>
    private (int Bank, int Preset) program = (-1, -1);
    /// <summary>
    /// Scratch buffers sized to one block; frames must not exceed KernelContext.Block.
    /// </summary>
    private readonly float[] bufferL = new float[KernelContext.Block], bufferR = new float[KernelContext.Block];
    private int notesHeld;

    public override bool Busy => notesHeld > 0 || synth?.ActiveVoiceCount > 0 || sfz?.Sounding == true;

    public override void NoteOn(int key, float pitch, float velocity)
    {
        var s = Synth();
        if (s is null && sfz is null) return;
        // Rounds and clamps to MIDI range; velocity is kept at 1 or more so a quiet note is not
        // read as a note-off.
        var midi = Math.Clamp((int)MathF.Round(pitch), 0, 127);
        keys[key] = midi;
        s?.NoteOn(0, midi, Math.Clamp((int)MathF.Round(velocity * 127), 1, 127));
        sfz?.NoteOn(midi, velocity);
        notesHeld++;
    }

    public override void NoteOff(int key)
    {
        // With no player loaded, the key is left in the map; an unknown key is ignored.
        if (synth is null && sfz is null || !keys.Remove(key, out var midi)) return;
        synth?.NoteOff(0, midi);
        sfz?.NoteOff(midi);
        notesHeld = Math.Max(0, notesHeld - 1);
    }

    public override void Process(int frames)
    {
        Array.Clear(Node.OutL, 0, frames);
        Array.Clear(Node.OutR, 0, frames);
        var s = Synth();
        if (s is null && sfz is null) return;
        var wanted = ((int)P("bank"), (int)P("preset"));
        if (s is not null && wanted != program)
        {
            program = wanted;
            // Bank select (controller 0), then program change, both on MIDI channel 0.
            s.ProcessMidiMessage(0, 0xB0, 0x00, Math.Clamp(wanted.Item1, 0, 127));
            s.ProcessMidiMessage(0, 0xC0, Math.Clamp(wanted.Item2, 0, 127), 0);
        }
        if (s is not null) s.Render(bufferL.AsSpan(0, frames), bufferR.AsSpan(0, frames));
        else
        {
            // The buffers are cleared before the SFZ player renders into them.
            Array.Clear(bufferL, 0, frames);
            Array.Clear(bufferR, 0, frames);
            sfz!.Render(bufferL.AsSpan(0, frames), bufferR.AsSpan(0, frames));
        }
        // Reads gain straight from the stored parameters, defaulting to 1 when none is set.
        var gain = Instance.Params.TryGetValue("gain", out var g) ? g : 1;
        for (var i = 0; i < frames; i++) { Node.OutL[i] = bufferL[i] * gain; Node.OutR[i] = bufferR[i] * gain; }
    }

    private MeltySynth.Synthesizer? Synth()
    {
        var id = Node.ContentFrom?.ContentItemId ?? Instance.SoundFontId;
        // Reloads when the content item or font id changes, dropping both players. The return
        // value is the SoundFont synthesizer, or null when an SFZ file plays instead.
        if ((synth is not null || sfz is not null) && id == loadedFont) return synth;
        loadedFont = id;
        synth = null;
        sfz = null;
        program = (-1, -1);
        if (id is not { } font) return null;
        if (Font(font) is { } parsed) return synth = new MeltySynth.Synthesizer(parsed.Font, (int)Rate);
        if (Node.ContentFrom is { } content && content.ContentItemId == font
            && SfzFile.FromContent(Context.Services?.Content, content.ContentPackId, font) is { } file)
            sfz = new SfzPlayer(file, Rate);
        return null;
    }

    /// <summary>The font: the song's, a module's own, or a content item's.</summary>
    private SoundFontFile? Font(Guid id)
    {
        try
        {
            // Lookup order is the song's fonts, then fonts carried by module definitions, then the
            // content item, which is cached in ContentModules.LoadedFonts. A parse failure yields
            // null.
            if (Context.Services?.SoundFonts?.Find(id) is { Data: { } songFont }) return SoundFontFile.Parse(songFont);
            foreach (var definition in Context.Definitions ?? [])
                if (definition.SoundFonts.Find(f => f.Id == id) is { Data: { } carried }) return SoundFontFile.Parse(carried);
            if (Node.ContentFrom is { } content && content.ContentItemId == id)
            {
                if (ContentModules.LoadedFonts.TryGetValue(id, out var loaded)) return loaded;
                if (Context.Services?.Content?.Load(content.ContentPackId, id) is { } bytes)
                    return ContentModules.LoadedFonts[id] = SoundFontFile.Parse(bytes);
            }
        }
        catch (InvalidDataException) { }
        return null;
    }

    public override void Reset()
    {
        synth?.Reset();
        sfz?.Reset();
        notesHeld = 0;
        // Clearing the program makes the next Process resend bank and preset.
        program = (-1, -1);
    }
}
