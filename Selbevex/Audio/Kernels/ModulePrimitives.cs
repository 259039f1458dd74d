/*
 * Declares the stereo "2"-family effect module types and the kernels that run them. Types() yields
 * one ModuleType per effect, pairing a kernel factory with a port list that begins with an audio
 * input and ends with an audio output, plus any meters and editor kind. Each kernel reads its
 * knobs once per Process call through P and On. It then loops over the frame count, reading
 * Node.InL/InR and writing Node.OutL/OutR at the same index, and reports meter values after the
 * loop. The delay, crusher and loudness kernels keep state between calls; where a Reset is
 * present, it clears that state.
 */
using Selbevex.Core;

namespace Selbevex.Audio.Kernels;

// The module primitives that module UIs are built on (the "2" family): their ports and DSP.

internal static class ModulePrimitives
{
    /// <summary>
    /// Because this is an iterator, the local helpers and the meter array are built only when the
    /// sequence is enumerated, and each enumeration builds fresh ModuleType objects.
    /// </summary>
    public static IEnumerable<ModuleType> Types()
    {
        PortDescriptor In() => new() { Id = ChainMath.AudioIn, Name = "In", Direction = PortDirection.Input, Rate = PortRate.Audio };
        PortDescriptor Out() => new() { Id = ChainMath.AudioOut, Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio };
        // K makes a plain knob with only id, name, range and default set, so direction, rate and
        // kind keep the descriptor's own defaults.
        PortDescriptor K(string id, string name, float min, float max, float def) => new() { Id = id, Name = name, Min = min, Max = max, Default = def };
        // S makes a two-state switch whose stored value, 0 or 1, is also the index of its Off or
        // On label.
        PortDescriptor S(string id, string name, bool on = false) =>
            new() { Id = id, Name = name, Max = 1, Default = on ? 1 : 0, Kind = PortKind.Switch, Choices = ["Off", "On"] };
        // T makes every type here an Effect in the Effects category and frames the given ports as
        // In, the controls, then Out, so callers pass only the controls.
        ModuleType T(string id, string title, Func<Kernel> create, PortDescriptor[] ports, MeterDescriptor[]? meters = null, UiElementKind? editor = null) => new()
        {
            Id = id, Title = title, Category = "Effects", Role = ModuleRole.Effect, Create = create,
            Descriptor = new ModuleDescriptor { Id = id, Name = title, Ports = [In(), .. ports, Out()], Meters = meters ?? [], EditorKind = editor },
        };
        // Step-lamp peak meters with a -60 dB floor; Gain2Kernel fills them from each block's
        // peak.
        var level = new MeterDescriptor[]
        {
            new() { Id = "levelL", Name = "Level L", Kind = MeterKind.StepLamp, FloorDb = -60 },
            new() { Id = "levelR", Name = "Level R", Kind = MeterKind.StepLamp, FloorDb = -60 },
        };
        // Division is an index into the standard tempo divisions, so its maximum is that table's
        // length minus one.
        yield return T("fx.delay2", "Two-sided delay", () => new Delay2Kernel(),
        [
            K("time", "Time", 0.001f, 5, 0.25f), S("sync", "Sync"), K("division", "Division", 0, Dsp.TempoDivision.Standard.Length - 1, 7),
            K("feedback", "Feedback", 0, 0.98f, 0.4f), K("tone", "Tone", -1, 1, 0), K("lowCut", "Low cut", 20, 2000, 20),
            K("highCut", "High cut", 1000, 20000, 20000), S("pingPong", "Ping-pong"), K("width", "Width", 0, 1, 1),
            K("offset", "Offset", -1, 1, 0), K("ratio", "Ratio", 0.25f, 4, 1), K("crosstalk", "Crosstalk", 0, 1, 0),
        ], editor: UiElementKind.DelayTaps);
        // The level meters go in as the meters argument; this is the only type that uses them.
        yield return T("fx.gain2", "Gain", () => new Gain2Kernel(),
            [K("gain", "Gain", -60, 30, 0), K("pan", "Pan", -1, 1, 0), S("invertL", "Invert L"), S("invertR", "Invert R"), S("mono", "Mono")], level);
        // Width runs to 2, so the side signal can be doubled as well as removed.
        yield return T("fx.stereo2", "Stereo", () => new Stereo2Kernel(),
            [K("mid", "Mid", 0, 1, 1), K("width", "Width", 0, 2, 1), K("pan", "Pan", -1, 1, 0), S("swap", "Swap")],
            [new MeterDescriptor { Id = "correlation", Name = "Correlation", Kind = MeterKind.LevelRight },
             new MeterDescriptor { Id = "balance", Name = "Balance", Kind = MeterKind.LevelLeft }], UiElementKind.StereoField);
        yield return T("fx.ringmod2", "Ring mod", () => new RingModKernel(),
            [K("frequency", "Frequency", 1, 20000, 440), K("bias", "Bias", 0, 1, 0), K("rectify", "Rectify", -1, 1, 0), K("spread", "Spread", 0, 1, 0)]);
        yield return T("fx.phasedist", "Phase distortion", () => new PhaseDistortionKernel(),
            [K("drive", "Drive", 0, 1, 0.5f), K("normalize", "Normalise", 0, 1, 0.5f), K("tone", "Tone", 20, 20000, 640), K("bias", "Bias", -180, 180, 0),
             K("spread", "Spread", 0, 90, 0)], editor: UiElementKind.WavePreview);
        // Rate and bits default to the top of their ranges; Crush2Kernel also clamps rate to the
        // engine rate.
        yield return T("fx.crush", "Crush", () => new Crush2Kernel(),
            [K("rate", "Rate", 100, 44100, 44100), K("bits", "Bits", 1, 16, 16), S("antiAlias", "Anti-alias", true)], editor: UiElementKind.WavePreview);
        // Makes one knob per entry of ChannelMixerModule.Amounts, each from -1 to 1. The first and
        // fourth default to 1 and the others to 0. With ChannelMatrixKernel's order (L from L, L
        // from R, R from L, R from R), a fresh module passes audio through unchanged.
        yield return T("fx.chmix", "Channel matrix", () => new ChannelMatrixKernel(),
            ChannelMixerModule.Amounts.Select((id, i) => K(id, ChannelMixerModule.Names[i], -1, 1, i is 0 or 3 ? 1 : 0)).ToArray(), editor: UiElementKind.ChannelMatrix);
        // The measurement value is an index from 0 to 2 into its three labels; its default comes
        // from LoudnessAnalyserModule.
        yield return T("fx.loudness", "Loudness", () => new LoudnessKernel(),
            [new PortDescriptor { Id = "measurement", Name = "Target", Max = 2, Default = LoudnessAnalyserModule.DefaultMeasurement, Kind = PortKind.Choice,
                Choices = ["Momentary", "Short-term", "Integrated (EBU R 128)"] }],
            [new MeterDescriptor { Id = "momentary", Name = "Momentary", Kind = MeterKind.StepLamp, FloorDb = -60 },
             new MeterDescriptor { Id = "shortTerm", Name = "Short-term", Kind = MeterKind.StepLamp, FloorDb = -60 },
             new MeterDescriptor { Id = "integrated", Name = "Integrated", Kind = MeterKind.Parameter, FloorDb = -60 }], UiElementKind.Loudness);
    }
}

/// <summary>
/// A stereo feedback delay with one line per side, filtered echoes, cross-feed between the sides
/// and a width control on the wet signal; the dry input is always added at unity.
/// </summary>
internal sealed class Delay2Kernel : Kernel
{
    /// <summary>
    /// Created on the first Process call, once Rate is known; each holds Rate × 10.2 samples, and
    /// the read delay is clamped below that.
    /// </summary>
    private DelayLine? l, r;
    /// <summary>
    /// One-pole states for each side's top-cut stage and low-cut stage.
    /// </summary>
    private OnePole lowL, lowR, highL, highR;

    public override void Process(int frames)
    {
        l ??= new DelayLine((int)(Rate * 10.2));
        r ??= new DelayLine((int)(Rate * 10.2));
        // Computes the per-side times in seconds from Time, Sync, Division and the context tempo,
        // then splits them into left and right by Ratio and Offset.
        var (left, right) = Delay2Module.SideSeconds(Delay2Module.EffectiveSeconds(P("time"), On("sync"), P("division"), Context.Bpm), P("ratio"), P("offset"));
        // Converts to samples and keeps the value between 1 and capacity minus 2; at 48 kHz a 0.25
        // s side reads 12000 samples back.
        var dl = Math.Clamp(left * Rate, 1, l.Capacity - 2);
        var dr = Math.Clamp(right * Rate, 1, r.Capacity - 2);
        // Feedback is clamped again, so the fed-back echo is always scaled by less than 1 whatever
        // value the port holds.
        var feedback = Math.Clamp(P("feedback"), 0, 0.98f);
        // cross is the share of each line's feed that comes from the other side's echo: 0 keeps
        // the sides apart and 1 swaps them completely. Ping-pong forces 1 and ignores Crosstalk.
        var cross = On("pingPong") ? 1 : Math.Clamp(P("crosstalk"), 0, 1);
        var width = Math.Clamp(P("width"), 0, 1);
        var hp = OnePole.ForHz(P("lowCut"), Rate);
        // Tone lowers the top cutoff only when negative: 20000 × 0.05^(−tone) gives 20000 Hz at 0,
        // about 4472 Hz at −0.5 and 1000 Hz at −1, and High cut wins whenever it is lower.
        var lp = OnePole.ForHz(Math.Min(P("highCut"), 20000 * MathF.Pow(0.05f, Math.Max(0, -P("tone")))), Rate);
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            // Echoes are read and filtered before the new input is pushed, so the feedback uses
            // what each line already held.
            var el = Filter((float)l.Read(dl), ref lowL, ref highL, lp, hp);
            var er = Filter((float)r.Read(dr), ref lowR, ref highR, lp, hp);
            l.Push(a + feedback * (el * (1 - cross) + er * cross));
            r.Push(b + feedback * (er * (1 - cross) + el * cross));
            // Width scales each echo's distance from their mean: 0 sends the same mono echo to
            // both outputs, and 1 keeps the echoes as they left the lines.
            var mid = (el + er) * 0.5f;
            Node.OutL[i] = a + mid + (el - mid) * width;
            Node.OutR[i] = b + mid + (er - mid) * width;
        }
    }

    /// <summary>
    /// Runs the echo through the low stage at lp, then returns that result minus the high stage's
    /// response to it at hp; both cutoffs act only on the wet signal.
    /// </summary>
    private static float Filter(float x, ref OnePole low, ref OnePole high, float lp, float hp)
    {
        var y = low.Run(x, lp);
        return y - high.Run(y, hp);
    }

    /// <summary>
    /// Clears both lines, if they exist yet, and zeroes all four filter states.
    /// </summary>
    public override void Reset() { l?.Clear(); r?.Clear(); lowL.State = lowR.State = highL.State = highR.State = 0; }
}

/// <summary>
/// A gain, balance, polarity and mono stage that meters each output channel's peak in dB for every
/// processed block.
/// </summary>
internal sealed class Gain2Kernel : Kernel
{
    public override void Process(int frames)
    {
        var g = Db.ToGain(P("gain"));
        var (gl, gr) = Gain2Module.Balance(P("pan"));
        // Polarity flips before the mono sum, so inverting one of two identical channels cancels
        // them: a = b = 1 with Invert L gives (−1 + 1) × 0.5 = 0.
        float il = On("invertL") ? -1 : 1, ir = On("invertR") ? -1 : 1;
        var mono = On("mono");
        float peakL = 0, peakR = 0;
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i] * il, b = Node.InR[i] * ir;
            if (mono) a = b = (a + b) * 0.5f;
            // The pan gains from Gain2Module.Balance multiply after the dB gain.
            Node.OutL[i] = a * g * gl;
            Node.OutR[i] = b * g * gr;
            // Peaks are taken after gain and pan and restart from 0 each call, so the meters show
            // only this block's output.
            peakL = Math.Max(peakL, MathF.Abs(Node.OutL[i]));
            peakR = Math.Max(peakR, MathF.Abs(Node.OutR[i]));
        }
        Meter("levelL", Db.FromGain(peakL));
        Meter("levelR", Db.FromGain(peakR));
    }
}

/// <summary>
/// Mid/side rescaling with a channel swap and balance, metering the output's correlation and
/// left–right energy balance.
/// </summary>
internal sealed class Stereo2Kernel : Kernel
{
    public override void Process(int frames)
    {
        var midGain = P("mid");
        var width = P("width");
        var (gl, gr) = Gain2Module.Balance(P("pan"));
        var swap = On("swap");
        double corr = 0, el = 0, er = 0;
        for (var i = 0; i < frames; i++)
        {
            // The swap comes first, so mid, side and pan all act on the exchanged channels.
            float a = swap ? Node.InR[i] : Node.InL[i], b = swap ? Node.InL[i] : Node.InR[i];
            var mid = (a + b) * 0.5f * midGain;
            // Width 0 leaves mono, 1 keeps the input image and 2 doubles the difference. For
            // example, a = 1 and b = 0 at width 2 give mid 0.5 and side 1, so the outputs are 1.5
            // and −0.5 before pan.
            var side = (a - b) * 0.5f * width;
            Node.OutL[i] = (mid + side) * gl;
            Node.OutR[i] = (mid - side) * gr;
            corr += Node.OutL[i] * Node.OutR[i];
            el += Node.OutL[i] * Node.OutL[i];
            er += Node.OutR[i] * Node.OutR[i];
        }
        // Correlation is the normalised product sum, from −1 for opposite channels to +1 for
        // channels identical up to gain. If either channel's energy is 1e-12 or less, it reports 0
        // rather than divide by almost nothing.
        Meter("correlation", el > 1e-12 && er > 1e-12 ? (float)(corr / Math.Sqrt(el * er)) : 0);
        // Balance is (R − L)/(R + L) over the block's energy: −1 for left only, +1 for right only,
        // and 0 when even or silent.
        Meter("balance", el + er > 1e-12 ? (float)((er - el) / (el + er)) : 0);
    }
}

/// <summary>
/// A sample-rate and bit-depth reducer with an optional low-pass ahead of the hold.
/// </summary>
internal sealed class Crush2Kernel : Kernel
{
    /// <summary>
    /// Fractional phase of the hold clock, carried from one call to the next.
    /// </summary>
    private double hold;
    /// <summary>
    /// The last captured values, repeated on every sample until the next capture.
    /// </summary>
    private float heldL, heldR;
    private Biquad aaL, aaR;
    /// <summary>
    /// The rate the anti-alias filters were last set for; −1 makes the first active use set them.
    /// </summary>
    private float aaHz = -1;

    public override void Process(int frames)
    {
        var rate = Math.Clamp(P("rate"), 100, (float)Rate);
        var bits = Math.Clamp(P("bits"), 1, 16);
        // Steps per unit: 16 bits give 32768 and 1 bit gives 1, so values round to multiples of
        // 1/levels.
        var levels = MathF.Pow(2, bits - 1);
        var antiAlias = On("antiAlias") && CrushModule.RateActive(rate);
        // The low-pass at 0.45 of the reduced rate is recomputed only when the rate changes; aaR
        // is assigned from aaL right after the set.
        if (antiAlias && aaHz != rate) { aaL.Set(Biquad.Shape.LowPass, rate * 0.45, 0.707, 0, Rate); aaR = aaL; aaHz = rate; }
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            if (antiAlias) { a = aaL.Run(a); b = aaR.Run(b); }
            // At rate 12000 and an engine rate of 48000, the clock gains 0.25 per sample, so a new
            // value is captured every fourth sample and held for the three between.
            hold += rate / Rate;
            if (hold >= 1 || !CrushModule.RateActive(rate))
            {
                // Only the whole part is removed, and the remainder carries over, so with
                // non-integer ratios such as 44100/48000 the capture spacing averages out.
                hold -= Math.Floor(hold);
                // BitsActive decides whether rounding applies; at 4 bits (levels 8), an input of
                // 0.3 becomes round(2.4)/8 = 0.25.
                heldL = CrushModule.BitsActive(bits) ? MathF.Round(a * levels) / levels : a;
                heldR = CrushModule.BitsActive(bits) ? MathF.Round(b * levels) / levels : b;
            }
            Node.OutL[i] = heldL;
            Node.OutR[i] = heldR;
        }
    }
}

/// <summary>
/// Mixes each output from both inputs through a 2×2 matrix read from the ChannelMixerModule.Amounts
/// ports.
/// </summary>
internal sealed class ChannelMatrixKernel : Kernel
{
    public override void Process(int frames)
    {
        // Coefficients are read once per block in Amounts order, and only the first four are used:
        // L from L, L from R, R from L, R from R.
        var k = ChannelMixerModule.Amounts.Select(P).ToArray();
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            Node.OutL[i] = a * k[0] + b * k[1];
            Node.OutR[i] = a * k[2] + b * k[3];
        }
    }
}

/// <summary>The loudness analyser: K-weighted momentary (400 ms) and short-term (3 s) loudness, gated integrated loudness, range and true peak while it plays.</summary>
internal sealed class LoudnessKernel : Kernel
{
    /// <summary>
    /// Each side passes the shelf and then the high-pass; the right filters are assigned from the
    /// left ones right after those are set.
    /// </summary>
    private Biquad shelfL, shelfR, highL, highR;
    /// <summary>
    /// Filters and ring are set up on the first Process call, when Rate is available.
    /// </summary>
    private bool set;
    /// <summary>
    /// Circular buffer of per-sample weighted power (left squared plus right squared), three
    /// seconds long; at is the next slot to write.
    /// </summary>
    private double[] ring = [];
    private int at;
    private double blockSum;
    /// <summary>
    /// Samples counted since the last 100 ms step.
    /// </summary>
    private int inBlock;
    /// <summary>
    /// One momentary power per step, kept for the whole run so the integrated gate can see all of
    /// them.
    /// </summary>
    private readonly List<double> blocks = [];
    /// <summary>
    /// One short-term power per step, used by Range.
    /// </summary>
    private readonly List<double> shortTerms = [];
    /// <summary>
    /// truePeak is the largest absolute input sample as a linear value; the maxima start at the
    /// −150 floor, so the first real reading replaces them.
    /// </summary>
    private float truePeak, maxMomentary = -150, maxShortTerm = -150;

    public override void Process(int frames)
    {
        if (!set)
        {
            shelfL.Set(Biquad.Shape.HighShelf, 1681.97, 0.7072, 3.9998, Rate); shelfR = shelfL;
            highL.Set(Biquad.Shape.HighPass, 38.135, 0.5003, 0, Rate); highR = highL;
            ring = new double[(int)(Rate * 3)];
            set = true;
        }
        // Samples per step: 4800 at a 48 kHz rate.
        var hop = (int)(Rate * 0.1);
        for (var i = 0; i < frames; i++)
        {
            var a = highL.Run(shelfL.Run(Node.InL[i]));
            var b = highR.Run(shelfR.Run(Node.InR[i]));
            // Left and right powers add into one sum, so the loudness is that of both channels
            // together.
            ring[at] = a * a + b * b;
            at = (at + 1) % ring.Length;
            truePeak = Math.Max(truePeak, Math.Max(MathF.Abs(Node.InL[i]), MathF.Abs(Node.InR[i])));
            // Audio passes through unchanged; this kernel only measures.
            Node.OutL[i] = Node.InL[i];
            Node.OutR[i] = Node.InR[i];
            // Each time hop samples have passed, it averages the last 400 ms and the whole 3 s
            // ring and stores both.
            if (++inBlock < hop) continue;
            inBlock = 0;
            var momentary = Mean((int)(Rate * 0.4));
            var shortTerm = Mean(ring.Length);
            blocks.Add(momentary);
            shortTerms.Add(shortTerm);
            maxMomentary = Math.Max(maxMomentary, Lufs(momentary));
            maxShortTerm = Math.Max(maxShortTerm, Lufs(shortTerm));
        }
        // Nothing is metered until the first full step has been taken.
        if (blocks.Count == 0) return;
        Meter("momentary", Lufs(blocks[^1]));
        Meter("shortTerm", Lufs(shortTerms[^1]));
        Meter("integrated", Integrated());
        Meter("range", Range());
        Meter("truePeak", Db.FromGain(truePeak));
        Meter("maxMomentary", maxMomentary);
        Meter("maxShortTerm", maxShortTerm);
    }

    /// <summary>
    /// Averages the most recent window entries, walking back from at. Slots not yet written are
    /// zero and still count, so during the first seconds the mean includes silence.
    /// </summary>
    private double Mean(int window)
    {
        double sum = 0;
        // Adding ring.Length before the modulo wraps the index; with at = 0 and k = 1, it reads
        // the last slot.
        for (var k = 1; k <= window; k++) sum += ring[(at - k + ring.Length) % ring.Length];
        return sum / window;
    }

    /// <summary>
    /// Converts mean power to LUFS with a −0.691 offset: power 1 gives −0.691 and power 0.1 gives
    /// −10.691, and power at or below 1e-15 returns the −150 floor.
    /// </summary>
    private static float Lufs(double power) => power <= 1e-15 ? -150 : (float)(-0.691 + 10 * Math.Log10(power));

    /// <summary>
    /// Two-stage gate over every momentary block since start or reset. It drops blocks at or below
    /// −70 LUFS, then drops those not above a threshold 10 LU under the mean of the rest, and
    /// reports the mean of what remains; if a stage leaves nothing, it reports −150.
    /// </summary>
    private float Integrated()
    {
        var gated = blocks.Where(p => Lufs(p) > -70).ToList();
        if (gated.Count == 0) return -150;
        // Means are taken over power and only then converted, so loud blocks weigh more than they
        // would in a mean of LUFS values.
        var relative = Lufs(gated.Average()) - 10;
        var kept = gated.Where(p => Lufs(p) > relative).ToList();
        return kept.Count == 0 ? -150 : Lufs(kept.Average());
    }

    /// <summary>
    /// Spread of short-term loudness. After a −70 LUFS gate and a relative gate 20 LU below the
    /// gated mean, it takes the sorted level at the 95th percentile minus the one at the 10th; it
    /// returns 0 when fewer than two levels survive.
    /// </summary>
    private float Range()
    {
        var gated = shortTerms.Where(p => Lufs(p) > -70).ToList();
        if (gated.Count < 2) return 0;
        var relative = Lufs(gated.Average()) - 20;
        var levels = gated.Select(Lufs).Where(l => l > relative).OrderBy(l => l).ToList();
        // Percentile indices are truncated: with 21 levels, they are entries 19 and 2.
        return levels.Count < 2 ? 0 : levels[(int)(0.95 * (levels.Count - 1))] - levels[(int)(0.1 * (levels.Count - 1))];
    }

    /// <summary>
    /// Clears the history, the peaks and the ring; the filter states, set flag, write position and
    /// step counter are left as they are.
    /// </summary>
    public override void Reset()
    {
        blocks.Clear();
        shortTerms.Clear();
        truePeak = 0;
        maxMomentary = maxShortTerm = -150;
        Array.Clear(ring);
    }
}
