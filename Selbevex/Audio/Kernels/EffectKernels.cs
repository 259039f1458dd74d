/*
 * Holds the sample-by-sample processing behind the effect devices. Each kernel reads its controls
 * through the base helpers P, Choice, On and Mod at the start of a block, caches filter
 * coefficients where it can, then loops over the frames from Node.InL/InR into Node.OutL/OutR.
 * Several kernels serve more than one device and branch on Node.Type.Id; ids starting with
 * "stock." get fixed or simplified controls. Filters, followers, delay lines and phases live in
 * fields across blocks, with delay lines allocated on the first Process, and Reset overrides clear
 * that state. Checksum fingerprints a parameter dictionary so the EQ, shaper and crossover rebuild
 * coefficients only on change.
 */
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio.Kernels;

// The built-in effects' primitives (BuiltInEffects) and the stock devices' (StockEffects), each reading its
// controls' ports in plain values.

internal sealed class FilterKernel : Kernel
{
    /// <summary>
    /// Four biquad slots per channel, so the steepest slope runs four cascaded sections; slots
    /// beyond the current stage count keep their settings but are not run.
    /// </summary>
    private readonly Biquad[] l = new Biquad[4], r = new Biquad[4];
    /// <summary>
    /// Last applied (type, cutoff, resonance, gain, stages). The starting type of -1 makes the
    /// first comparison differ for any non-negative choice, and Item5 is the stage count the sample
    /// loop runs.
    /// </summary>
    private (int, float, float, float, int) set = (-1, 0, 0, 0, 0);

    public override void Process(int frames)
    {
        var type = Choice("type");
        var cutoff = P("cutoff");
        var q = P("resonance");
        var gain = P("gain");
        // Slope choices 0 to 3 give 1 to 4 cascaded sections, while types 4 and up (the shelves
        // and the peak) always use one. Example: slope 2 runs three sections.
        var stages = type >= 4 ? 1 : Math.Clamp(Choice("slope") + 1, 1, 4);
        var mod = Mod("cutoff.mod");
        // The modulation's first value moves cutoff by up to five octaves each way: 0.2 doubles it
        // and -1 divides it by 32. Only one value per block is read, so the cutoff steps at block
        // edges.
        if (mod is not null) cutoff *= MathF.Pow(2, mod[0] * 5);
        // Coefficients are recomputed only when one of the five values changes, so a steady block
        // skips all eight Set calls.
        if (set != (type, cutoff, q, gain, stages))
        {
            set = (type, cutoff, q, gain, stages);
            var shape = type switch
            {
                1 => Biquad.Shape.BandPass, 2 => Biquad.Shape.HighPass, 3 => Biquad.Shape.Notch, 4 => Biquad.Shape.LowShelf,
                5 => Biquad.Shape.Peak, 6 => Biquad.Shape.HighShelf, _ => Biquad.Shape.LowPass,
            };
            if (type >= 4) stages = 1;
            for (var s = 0; s < 4; s++) { l[s].Set(shape, cutoff, q, gain, Rate); r[s].Set(shape, cutoff, q, gain, Rate); }
        }
        // Drive 0 gives a factor of 1, which skips the saturation below; drive 1 gives 9.
        var drive = 1 + P("drive") * 8;
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            // Dividing by tanh(drive) keeps an input of ±1 at ±1. Example: drive 5 and a = 0.2
            // give tanh(1)/tanh(5) ≈ 0.762.
            if (drive > 1) { a = MathF.Tanh(a * drive) / MathF.Tanh(drive); b = MathF.Tanh(b * drive) / MathF.Tanh(drive); }
            // The bound is the cached stage count, so it always matches the sections configured at
            // the last change.
            for (var s = 0; s < set.Item5; s++) { a = l[s].Run(a); b = r[s].Run(b); }
            Node.OutL[i] = a; Node.OutR[i] = b;
        }
    }

    /// <summary>
    /// Clears the history of all four slots per channel, unused ones included.
    /// </summary>
    public override void Reset() { for (var s = 0; s < 4; s++) { l[s].Reset(); r[s].Reset(); } }
}

/// <summary>A four-pole ladder low-pass with tanh stages.</summary>
internal sealed class LadderKernel : Kernel
{
    /// <summary>
    /// One four-value state per channel, one value per pole; s[3] is both the output and the source
    /// of the resonance feedback.
    /// </summary>
    private readonly float[] sl = new float[4], sr = new float[4];

    public override void Process(int frames)
    {
        var cutoff = P("cutoff");
        if (Mod("cutoff.mod") is { } mod) cutoff *= MathF.Pow(2, mod[0] * 5);
        // One-pole coefficient from the cutoff held to 20 Hz..0.45 × Rate, the fraction each pole
        // moves towards its input per sample. Example at 48 kHz and 1 kHz: 1 − exp(−0.1309) ≈
        // 0.123.
        var g = (float)(1 - Math.Exp(-2 * Math.PI * Math.Clamp(cutoff, 20, Rate * 0.45) / Rate));
        // Resonance scales the feedback from the last pole into the input, up to a gain of 3.9 at
        // resonance 1.
        var k = P("resonance") * 3.9f;
        // Drive scales the input before the tanh stages, and the output is divided by its square
        // root, so a drive factor of 4 halves the output.
        var drive = 1 + P("drive") * 6;
        // Topology choice 0 selects the variant that scales each previous pole's state by 1.3
        // before its tanh.
        var diode = Choice("topology") == 0;
        for (var i = 0; i < frames; i++)
        {
            Node.OutL[i] = Run(sl, Node.InL[i] * drive, g, k, diode) / MathF.Sqrt(drive);
            Node.OutR[i] = Run(sr, Node.InR[i] * drive, g, k, diode) / MathF.Sqrt(drive);
        }
    }

    private static float Run(float[] s, float x, float g, float k, bool diode)
    {
        // The input minus k times the last pole is saturated, so the first pole's drive term stays
        // within ±1 however large the resonance or input gets.
        var u = MathF.Tanh(x - k * s[3]);
        for (var p = 0; p < 4; p++)
        {
            // Each pole moves by g times the difference between the saturated previous stage (the
            // saturated input for pole 0) and its own saturated state. Poles update in order, so
            // pole p reads pole p−1's value from this same sample.
            s[p] += g * ((p == 0 ? u : MathF.Tanh(s[p - 1] * (diode ? 1.3f : 1))) - MathF.Tanh(s[p]));
            // A NaN state is set back to 0 so one bad sample cannot keep the channel silent from
            // then on.
            if (float.IsNaN(s[p])) s[p] = 0;
        }
        return s[3];
    }

    public override void Reset() { Array.Clear(sl); Array.Clear(sr); }
}

internal sealed class CombKernel : Kernel
{
    private DelayLine? l, r;

    public override void Process(int frames)
    {
        // Capacity Rate/20 + 4 samples holds the longest delay, one period at the 20 Hz floor on
        // pitch: 2404 samples at 48 kHz.
        l ??= new DelayLine((int)(Rate / 20) + 4);
        r ??= new DelayLine((int)(Rate / 20) + 4);
        // Pitch is floored at 20 Hz so the period fits the line.
        var hz = Math.Max(20, P("pitch"));
        // Polarity 1 negates the feedback, which moves the comb's peaks from every multiple of the
        // pitch to the odd multiples of half the pitch.
        var sign = Choice("polarity") == 1 ? -1f : 1f;
        // The delay is one period of the pitch in samples, often not a whole number: 48000/440 ≈
        // 109.1.
        var dl = Rate / hz;
        // Stereo is in semitones: the right comb's pitch is raised by 2^(stereo/12), so 12 puts it
        // an octave up at half the delay.
        var dr = Rate / (hz * Math.Pow(2, P("stereo") / 12));
        const float feedback = 0.85f;
        for (var i = 0; i < frames; i++)
        {
            // Reading before pushing means the read sees only earlier samples, making a feedback
            // comb with a gain of 0.85 per period.
            var yl = Node.InL[i] + sign * feedback * l.Read(dl);
            var yr = Node.InR[i] + sign * feedback * r.Read(dr);
            l.Push(yl); r.Push(yr);
            // At a comb peak the feedback builds the level towards 1/(1 − 0.85) ≈ 6.7 times the
            // input; the 0.4 scale brings that to about 2.7.
            Node.OutL[i] = yl * 0.4f; Node.OutR[i] = yr * 0.4f;
        }
    }

    /// <summary>
    /// Null-conditional because the lines exist only after the first Process.
    /// </summary>
    public override void Reset() { l?.Clear(); r?.Clear(); }
}

internal sealed class FormantKernel : Kernel
{
    /// <summary>
    /// f[0] and f[1] are the left channel's two formant band-passes, f[2] and f[3] the right's,
    /// with the same settings.
    /// </summary>
    private readonly Biquad[] f = new Biquad[4];
    private Biquad lowL, lowR, highL, highR;
    /// <summary>
    /// Last applied (vowel after modulation, shift, q); the starting vowel of -1 makes the first
    /// comparison differ for any other vowel.
    /// </summary>
    private (float, float, float) set = (-1, 0, 0);

    public override void Process(int frames)
    {
        var vowel = P("vowel");
        // Modulation is added to vowel and the sum clamped to 0..1; without modulation vowel is
        // used as the control gives it.
        if (Mod("vowel.mod") is { } mod) vowel = Math.Clamp(vowel + mod[0], 0, 1);
        var now = (vowel, P("shift"), P("q"));
        if (set != now)
        {
            set = now;
            // FormantVowels.At supplies the two formant frequencies for this vowel position and
            // shift, shared by both channels.
            var (f1, f2) = FormantVowels.At(vowel, now.Item2);
            f[0].Set(Biquad.Shape.BandPass, f1, now.Item3, 0, Rate); f[1].Set(Biquad.Shape.BandPass, f2, now.Item3, 0, Rate);
            f[2].Set(Biquad.Shape.BandPass, f1, now.Item3, 0, Rate); f[3].Set(Biquad.Shape.BandPass, f2, now.Item3, 0, Rate);
            // The low and high bands use fixed 200 Hz and 4 kHz corners with Q 0.7; the right
            // filters take the left's settings by assignment.
            lowL.Set(Biquad.Shape.LowPass, 200, 0.7, 0, Rate); lowR = lowL;
            highL.Set(Biquad.Shape.HighPass, 4000, 0.7, 0, Rate); highR = highL;
        }
        bool lows = On("lows"), highs = On("highs");
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            // The two formant outputs are summed and doubled, while the optional low and high
            // bands are added unscaled from the dry input.
            var yl = (f[0].Run(a) + f[1].Run(a)) * 2;
            var yr = (f[2].Run(b) + f[3].Run(b)) * 2;
            // While a switch is off its filter is not run, so its state stays where it was until
            // it is switched on again.
            if (lows) { yl += lowL.Run(a); yr += lowR.Run(b); }
            if (highs) { yl += highL.Run(a); yr += highR.Run(b); }
            Node.OutL[i] = yl; Node.OutR[i] = yr;
        }
    }
}

/// <summary>A feed-forward compressor with a soft knee; the stock compressor and the Dynamics' upper band share it.</summary>
internal sealed class CompressorKernel : Kernel
{
    /// <summary>
    /// gainDb is the smoothed gain in decibels; it starts at 0 and every target is a reduction, so
    /// it stays at or below 0 and makeup is added separately.
    /// </summary>
    private Follower follower;
    private float gainDb;

    public override void Process(int frames)
    {
        var threshold = P("threshold");
        // Ratio is floored at 1 so 1 − 1/ratio stays in 0..1 and the law never expands.
        var ratio = Math.Max(1, P("ratio"));
        var knee = P("knee");
        // Attack and release times become per-sample smoothing fractions used in the gain step
        // below.
        var attack = OnePole.For(P("attack"), Rate);
        var release = OnePole.For(P("release"), Rate);
        var rms = On("rms");
        // Auto makeup restores half the reduction a 0 dB signal would get: threshold −20 and ratio
        // 4 give 20 × 0.75 × 0.5 = 7.5 dB.
        var makeup = On("auto_makeup") ? -threshold * (1 - 1 / ratio) * 0.5f : 0;
        float peakIn = 0, maxReduction = 0;
        for (var i = 0; i < frames; i++)
        {
            // Detection is stereo-linked: the louder channel's magnitude drives one gain applied
            // to both.
            var x = Math.Max(MathF.Abs(Node.InL[i]), MathF.Abs(Node.InR[i]));
            var level = Db.FromGain(follower.Run(x, 1, 1, rms));
            var target = -Reduction(level, threshold, ratio, knee);
            // A falling target (more reduction) is approached at the attack rate, a rising one at
            // the release rate.
            gainDb += (target - gainDb) * (target < gainDb ? attack : release);
            var g = Db.ToGain(gainDb + makeup);
            Node.OutL[i] = Node.InL[i] * g;
            Node.OutR[i] = Node.InR[i] * g;
            peakIn = Math.Max(peakIn, x);
            // The meters report the block's peak input in dB and its largest reduction as a
            // positive number.
            maxReduction = Math.Max(maxReduction, -gainDb);
        }
        Meter("in", Db.FromGain(peakIn));
        Meter("gr", maxReduction);
        Meter("threshold", threshold);
    }

    /// <summary>Decibels taken off a level by a compressor of this threshold, ratio and knee width.</summary>
    public static float Reduction(float levelDb, float threshold, float ratio, float knee)
    {
        var over = levelDb - threshold;
        // Inside the knee a quadratic joins the zero line to the full-ratio line. Example:
        // threshold −20, ratio 4, knee 6, level −18: over 2, x 5, 0.75 × 25 / 12 ≈ 1.56 dB; at
        // over 3 it reaches 2.25, matching the line.
        if (knee > 0 && Math.Abs(over) <= knee / 2)
        {
            var x = over + knee / 2;
            return (1 - 1 / ratio) * x * x / (2 * knee);
        }
        // Above the knee the reduction is the overshoot times 1 − 1/ratio: level −10 with
        // threshold −20 and ratio 4 loses 7.5 dB. Below the threshold nothing is taken.
        return over > 0 ? over * (1 - 1 / ratio) : 0;
    }

    public override void Reset() { follower.Reset(); gainDb = 0; }
}

internal sealed class GateKernel : Kernel
{
    private Follower follower;
    private float gain;
    /// <summary>
    /// Samples of hold left, counted down only while the level is below the close point.
    /// </summary>
    private long holdLeft;
    private bool open;
    private DelayLine? al, ar;

    /// <summary>
    /// The look-ahead in samples, which is the delay the output audio carries.
    /// </summary>
    public override int Latency => (int)Math.Round(P("lookahead") * Rate);

    public override void Process(int frames)
    {
        // Capacity of 11 ms plus four samples bounds the look-ahead the reads below can reach.
        al ??= new DelayLine((int)(Rate * 0.011) + 4);
        ar ??= new DelayLine((int)(Rate * 0.011) + 4);
        var openAt = P("threshold");
        // Hysteresis: the gate opens at threshold but closes only below threshold − tolerance.
        // Example: −40 and 6 open at −40 dB and close below −46 dB.
        var closeAt = openAt - P("tolerance");
        // Attack and release are floored at 0.1 ms before conversion.
        var attack = OnePole.For(Math.Max(0.0001f, P("attack")), Rate);
        var release = OnePole.For(Math.Max(0.0001f, P("release")), Rate);
        var hold = (long)(P("hold") * Rate);
        // Range is the closed gain in decibels, turned into the linear floor the gain falls to.
        var floor = Db.ToGain(P("range"));
        var flip = On("flip");
        // Look-ahead in samples, at least one.
        var look = Math.Max(1, P("lookahead") * Rate);
        // The detector's attack uses a fixed 0.5 ms time, while its release follows the gate's
        // release.
        var fast = OnePole.For(0.0005, Rate);
        for (var i = 0; i < frames; i++)
        {
            var level = Db.FromGain(follower.Run(Math.Max(MathF.Abs(Node.InL[i]), MathF.Abs(Node.InR[i])), fast, release, false));
            // Reaching the threshold refills the hold. On the next line holdLeft-- compares before
            // decrementing, so with a hold of 3 the gate closes on the fourth sample below
            // closeAt.
            if (level >= openAt) { open = true; holdLeft = hold; }
            else if (level < closeAt && holdLeft-- <= 0) open = false;
            // Flip inverts the gate: open != flip is true when open and not flipped, or when
            // closed and flipped.
            var target = open != flip ? 1 : floor;
            // Attack is used when the gain rises, release when it falls, so with flip the roles
            // follow the gain's direction rather than the gate state.
            gain += (target - gain) * (target > gain ? attack : release);
            // The detector reads the current input while the output reads look samples back, so
            // the gain moves before the delayed audio reaches it.
            al.Push(Node.InL[i]); ar.Push(Node.InR[i]);
            Node.OutL[i] = al.Read(look) * gain;
            Node.OutR[i] = ar.Read(look) * gain;
        }
        // Reports the state after the block's last sample.
        Meter("open", open ? 1 : 0);
    }

    public override void Reset() { follower.Reset(); gain = 0; open = false; al?.Clear(); ar?.Clear(); }
}

/// <summary>Upward/downward expansion below Low and compression above High.</summary>
internal sealed class DynamicsKernel : Kernel
{
    private Follower follower;
    private float gainDb;

    public override void Process(int frames)
    {
        // Ratios are floored at 0.05 so 1/ratio stays finite. A low ratio below 1 makes the term
        // below negative and boosts quiet signals, while one above 1 cuts them.
        float low = P("low"), high = P("high"), lowRatio = Math.Max(0.05f, P("low_ratio")), highRatio = Math.Max(0.05f, P("high_ratio"));
        var knee = P("knee");
        // The input gain is applied before detection, so it shifts the signal against fixed
        // thresholds; the output gain is applied after.
        var input = Db.ToGain(P("input"));
        var output = Db.ToGain(P("output"));
        var attack = OnePole.For(P("attack"), Rate);
        var release = OnePole.For(P("release"), Rate);
        float reduction = 0;
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i] * input, b = Node.InR[i] * input;
            var level = Db.FromGain(follower.Run(Math.Max(MathF.Abs(a), MathF.Abs(b)), 1, 1, false));
            // Above high the compressor's law applies, knee included, with high_ratio as its
            // ratio.
            var target = -CompressorKernel.Reduction(level, high, highRatio, knee);
            // Below low the gain changes by the shortfall times 1 − 1/lowRatio. Example: low −40
            // and level −50 cut 5 dB at ratio 2 and add 10 dB at ratio 0.5.
            if (level < low) target -= (low - level) * (1 - 1 / lowRatio);
            // The target is held to −60..+24 dB, so upward expansion of near silence has a bound.
            target = Math.Clamp(target, -60, 24);
            gainDb += (target - gainDb) * (target < gainDb ? attack : release);
            var g = Db.ToGain(gainDb) * output;
            Node.OutL[i] = a * g; Node.OutR[i] = b * g;
            // The meter keeps the deepest cut from a starting 0, so boosts do not show.
            reduction = Math.Max(reduction, -gainDb);
        }
        Meter("gr", reduction);
    }

    public override void Reset() { follower.Reset(); gainDb = 0; }
}

/// <summary>A look-ahead-free brickwall limiter: instant attack, smooth release, hard ceiling.</summary>
internal sealed class LimiterKernel : Kernel
{
    /// <summary>
    /// Linear gain, 1 at rest; it drops at once and recovers at the release rate.
    /// </summary>
    private float gain = 1;

    public override void Process(int frames)
    {
        // Stock limiters have no input or output trims and read their ceiling from a control of
        // their own.
        bool stock = Node.Type.Id.StartsWith("stock.", StringComparison.Ordinal);
        var input = stock ? 1 : Db.ToGain(P("input"));
        var output = stock ? 1 : Db.ToGain(P("output"));
        var ceiling = Db.ToGain(stock ? P("ceiling") : P("threshold"));
        var release = OnePole.For(Math.Max(0.001f, P("release")), Rate);
        var least = 1f;
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i] * input, b = Node.InR[i] * input;
            var peak = Math.Max(MathF.Abs(a), MathF.Abs(b));
            // need is the gain that brings this sample's peak exactly to the ceiling: ceiling 0.9
            // and peak 1.2 give 0.75.
            var need = peak > ceiling ? ceiling / peak : 1;
            // A lower need is taken at once; a higher one is approached by the release fraction
            // per sample.
            gain = need < gain ? need : gain + (need - gain) * release;
            // The output trim comes after the clamp, so it moves the final level above or below
            // the ceiling.
            Node.OutL[i] = Math.Clamp(a * gain, -ceiling, ceiling) * output;
            Node.OutR[i] = Math.Clamp(b * gain, -ceiling, ceiling) * output;
            least = Math.Min(least, gain);
        }
        // Reports the deepest gain of the block as positive decibels of reduction.
        Meter("gr", -Db.FromGain(least));
    }

    public override void Reset() => gain = 1;
}

internal sealed class TransientKernel : Kernel
{
    private Follower fast, slow;

    public override void Process(int frames)
    {
        var speed = P("speed");
        // The fast follower's time runs from 0.5 ms at speed 1 to 4.5 ms at speed 0, the slow
        // one's from 20 ms to 120 ms.
        var fa = OnePole.For(0.0005 + (1 - speed) * 0.004, Rate);
        var sa = OnePole.For(0.02 + (1 - speed) * 0.1, Rate);
        float attack = P("attack"), sustain = P("sustain");
        var clip = On("clip");
        for (var i = 0; i < frames; i++)
        {
            var x = Math.Max(MathF.Abs(Node.InL[i]), MathF.Abs(Node.InR[i]));
            var f = fast.Run(x, fa, fa, false);
            var s = slow.Run(x, sa, sa, false);
            // The decibel difference between the envelopes is positive as a sound starts and the
            // fast one leads, and negative as it decays; the 1e-6 offsets keep both levels above
            // zero.
            var diff = Db.FromGain(f + 1e-6f) - Db.FromGain(s + 1e-6f);
            // Attack scales rising differences and sustain falling ones at half weight, each
            // capped at 24 dB, so a positive sustain lifts the tail. Example: attack 0.5 and a 10
            // dB lead give +5 dB.
            var db = diff > 0 ? attack * Math.Min(diff, 24) : sustain * Math.Min(-diff, 24) * 0.5f;
            var g = Db.ToGain(Math.Clamp(db, -24, 24));
            float a = Node.InL[i] * g, b = Node.InR[i] * g;
            if (clip) { a = Math.Clamp(a, -1, 1); b = Math.Clamp(b, -1, 1); }
            Node.OutL[i] = a; Node.OutR[i] = b;
        }
    }

    public override void Reset() { fast.Reset(); slow.Reset(); }
}

/// <summary>The Compactor: a fast limiter that holds its reduction, bounded by Range.</summary>
internal sealed class CompactorKernel : Kernel
{
    private Follower follower;
    private float gainDb;
    private long held;

    public override void Process(int frames)
    {
        var threshold = P("threshold");
        // Attack is floored at 50 µs.
        var attack = OnePole.For(Math.Max(0.00005f, P("attack")), Rate);
        var release = OnePole.For(P("release"), Rate);
        var hold = (long)(P("hold") * Rate);
        var range = P("range");
        var rms = Choice("mode") == 1;
        float most = 0;
        for (var i = 0; i < frames; i++)
        {
            // In mode 1 the follower gets a release fraction of 0.01 and its RMS flag; otherwise 1
            // and no RMS.
            var level = Db.FromGain(follower.Run(Math.Max(MathF.Abs(Node.InL[i]), MathF.Abs(Node.InR[i])), 1, rms ? 0.01f : 1, rms));
            // The target reduction is the overshoot held to 0..range. Example: threshold −10,
            // level −4 and range 3 give −3 dB rather than −6.
            var target = -Math.Clamp(level - threshold, 0, range);
            // Deepening the reduction uses attack and restarts the hold; recovery waits until held
            // has counted past zero, then uses release.
            if (target < gainDb) { gainDb += (target - gainDb) * attack; held = hold; }
            else if (held-- <= 0) gainDb += (target - gainDb) * release;
            var g = Db.ToGain(gainDb);
            Node.OutL[i] = Node.InL[i] * g; Node.OutR[i] = Node.InR[i] * g;
            most = Math.Max(most, -gainDb);
        }
        Meter("gr", most);
    }

    public override void Reset() { follower.Reset(); gainDb = 0; held = 0; }
}

/// <summary>The Delay and the stock Delay: feedback, tone, ducking and ping-pong.</summary>
internal sealed class DelayKernel : Kernel
{
    private DelayLine? l, r;
    private OnePole toneL, toneR;
    private Follower duck;

    public override void Process(int frames)
    {
        // Capacity just over five seconds, so a 5 s time still fits after the clamp below.
        l ??= new DelayLine((int)(Rate * 5.1));
        r ??= new DelayLine((int)(Rate * 5.1));
        bool stock = Node.Type.Id.StartsWith("stock.", StringComparison.Ordinal);
        // Sync uses the tempo division picked by note at the current tempo; stock delays always
        // use time.
        double seconds = !stock && On("sync") ? TempoDivision.FromIndex(P("note")).Seconds(Context.Bpm) : P("time");
        // Delay in samples, held between 1 and two short of capacity.
        var delay = Math.Clamp(seconds * Rate, 1, l.Capacity - 2);
        // Feedback is capped at 0.98 so repeats always die away.
        var feedback = Math.Clamp(P("feedback"), 0, 0.98f);
        var tone = stock ? 0 : P("tone");
        var duckAmount = stock ? 0 : P("duck");
        var pingPong = !stock && On("ping_pong");
        var mix = stock ? P("mix") : 1;
        // Below 0, tone sets a low-pass falling from 20 kHz: −0.5 gives 2 kHz and −1 gives 200 Hz.
        // From 0 up it sets the low-pass that Tone subtracts, a high-pass from 20 Hz at 0 to 2 kHz
        // at 1.
        var coefficient = tone < 0 ? OnePole.ForHz(20000 * MathF.Pow(0.01f, -tone), Rate) : OnePole.ForHz(20 * MathF.Pow(100, tone), Rate);
        var release = OnePole.For(0.25, Rate);
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            var el = (float)l.Read(delay);
            var er = (float)r.Read(delay);
            // Tone filtering comes before the echo is fed back, so each repeat passes through it
            // again and grows darker or thinner.
            el = Tone(ref toneL, el, tone, coefficient);
            er = Tone(ref toneR, er, tone, coefficient);
            // Ping-pong feeds the mono input and the right echo into the left line and only the
            // left echo into the right, so repeats alternate sides.
            if (pingPong) { l.Push((a + b) * 0.5f + er * feedback); r.Push(el * feedback); }
            else { l.Push(a + el * feedback); r.Push(b + er * feedback); }
            var level = duck.Run(Math.Max(MathF.Abs(a), MathF.Abs(b)), 1, release, false);
            // Ducking takes the dry envelope times 4 × duck off the echo level. Example: envelope
            // 0.25 and duck 1 silence the echoes, while duck 0 leaves them whole.
            var ducked = 1 - Math.Clamp(level * 4 * duckAmount, 0, 1);
            // Stock delays crossfade dry and wet by mix; the others keep the dry signal whole and
            // add the ducked echo.
            Node.OutL[i] = stock ? a * (1 - mix) + el * mix : a + el * ducked;
            Node.OutR[i] = stock ? b * (1 - mix) + er * mix : b + er * ducked;
        }
    }

    /// <summary>Below 0 a low-pass closing towards 200 Hz, above 0 a high-pass opening towards 2 kHz.</summary>
    private static float Tone(ref OnePole state, float x, float tone, float coefficient) =>
        tone < 0 ? state.Run(x, coefficient) : x - state.Run(x, coefficient);

    public override void Reset() { l?.Clear(); r?.Clear(); toneL.State = toneR.State = 0; duck.Reset(); }
}

/// <summary>Two delays, the right one's time the left's times Ratio, crossing into each other.</summary>
internal sealed class DualDelayKernel : Kernel
{
    private DelayLine? l, r;
    private OnePole toneL, toneR;
    private Follower duck;

    public override void Process(int frames)
    {
        l ??= new DelayLine((int)(Rate * 5.2));
        r ??= new DelayLine((int)(Rate * 5.2));
        // Delay2Module turns time, sync, note and tempo into seconds and splits them into left and
        // right times by ratio.
        var (left, right) = Delay2Module.SideSeconds(Delay2Module.EffectiveSeconds(P("time"), On("sync"), P("note"), Context.Bpm), P("ratio"), 0);
        var dl = Math.Clamp(left * Rate, 1, l.Capacity - 2);
        var dr = Math.Clamp(right * Rate, 1, r.Capacity - 2);
        var feedback = Math.Clamp(P("feedback"), 0, 0.98f);
        var cross = P("crosstalk");
        var spread = P("spread");
        var tone = P("tone");
        // Tone only darkens here: below 0 the low-pass falls from 20 kHz towards 200 Hz, and from
        // 0 up it stays at 20 kHz.
        var lp = OnePole.ForHz(tone < 0 ? 20000 * MathF.Pow(0.01f, -tone) : 20000, Rate);
        var duckAmount = P("duck");
        var release = OnePole.For(0.25, Rate);
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            var el = toneL.Run((float)l.Read(dl), lp);
            var er = toneR.Run((float)r.Read(dr), lp);
            // Crosstalk mixes each line's feedback between its own echo and the other's: 0 keeps
            // them apart and 1 swaps them on every repeat.
            l.Push(a + feedback * (el * (1 - cross) + er * cross));
            r.Push(b + feedback * (er * (1 - cross) + el * cross));
            var level = duck.Run(Math.Max(MathF.Abs(a), MathF.Abs(b)), 1, release, false);
            var ducked = 1 - Math.Clamp(level * 4 * duckAmount, 0, 1);
            // Spread scales each echo's distance from their mid: 0 gives mono echoes and 1 leaves
            // them as they are.
            var mid = (el + er) * 0.5f;
            Node.OutL[i] = a + (mid + (el - mid) * spread) * ducked;
            Node.OutR[i] = b + (mid + (er - mid) * spread) * ducked;
        }
    }

    public override void Reset() { l?.Clear(); r?.Clear(); toneL.State = toneR.State = 0; duck.Reset(); }
}

internal sealed class ReverbKernel : Kernel
{
    private Reverb? reverb;

    public override void Process(int frames)
    {
        reverb ??= new Reverb(Rate);
        bool stock = Node.Type.Id.StartsWith("stock.", StringComparison.Ordinal);
        var decay = Math.Max(0.1f, P("decay"));
        var size = stock ? BuiltInEffects.PlateSizeFor(P("size")) : BuiltInEffects.PlateSizeFor(P("size"));
        // The combs' loop gain that falls 60 dB in Decay seconds at their mean length.
        var loop = 0.036 * size;
        // Example with a size of 1: a loop of 0.036 s and a decay of 2 s give 10^(−0.054) ≈ 0.883
        // per pass; the result is capped at 0.985.
        var feedback = (float)Math.Clamp(Math.Pow(10, -3 * loop / decay), 0, 0.985);
        // Stock reverbs use a fixed damping of 0.3 and full width; damping is scaled by 0.7 before
        // it reaches the reverb.
        var damp = stock ? 0.3f : P("damping");
        var width = stock ? 1 : P("width");
        var mix = stock ? P("mix") : 1;
        for (var i = 0; i < frames; i++)
        {
            var (wl, wr) = reverb.Run(Node.InL[i], Node.InR[i], feedback, damp * 0.7f, size);
            // Width scales the wet side signal around its mid, so 0 collapses the tail to mono.
            var mid = (wl + wr) * 0.5f;
            wl = mid + (wl - mid) * width;
            wr = mid + (wr - mid) * width;
            // Stock reverbs crossfade dry and wet by mix; the others output only the wet signal.
            Node.OutL[i] = stock ? Node.InL[i] * (1 - mix) + wl * mix : wl;
            Node.OutR[i] = stock ? Node.InR[i] * (1 - mix) + wr * mix : wr;
        }
    }

    public override void Reset() => reverb?.Clear();
}

/// <summary>The modulated-delay family: Chorus, Flanger, Ensemble and the stock Chorus.</summary>
internal sealed class ChorusKernel : Kernel
{
    private DelayLine? l, r;
    private double phase;
    private float fbL, fbR;

    public override void Process(int frames)
    {
        // 120 ms of capacity covers the longest read.
        l ??= new DelayLine((int)(Rate * 0.12));
        r ??= new DelayLine((int)(Rate * 0.12));
        var id = Node.Type.Id;
        double baseDelay, depth, rate, spread, feedback, mix = 1;
        int voices;
        // Each device sets a base delay and depth in seconds, an LFO rate in Hz, a stereo offset,
        // feedback and a voice count; only the stock chorus has a mix.
        switch (id)
        {
            case "fx.flanger":
                baseDelay = P("delay"); depth = P("depth") * P("delay"); rate = P("rate"); spread = P("stereo"); feedback = P("feedback"); voices = 1;
                break;
            case "fx.ensemble":
                // Ensemble: three voices at a fixed 12 ms and 0.7 Hz, with detune setting the
                // depth from 0.5 ms upward.
                baseDelay = 0.012; depth = 0.004 * P("detune") + 0.0005; rate = 0.7; spread = P("spread"); feedback = 0; voices = 3;
                break;
            case "stock.chorus":
                baseDelay = 0.008; depth = 0.006 * P("depth"); rate = P("rate"); spread = 1; feedback = 0; voices = 2; mix = P("mix");
                break;
            default:
                // Depth scales the delay, capped at 20 ms, so a long delay sweeps by at most 20
                // ms.
                baseDelay = P("delay"); depth = P("depth") * Math.Min(P("delay"), 0.02); rate = P("rate"); spread = P("spread"); feedback = P("feedback");
                voices = Math.Clamp(Choice("voices"), 1, 4);
                break;
        }
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            // Feedback is the previous sample's averaged wet signal.
            l.Push(a + fbL * (float)feedback);
            r.Push(b + fbR * (float)feedback);
            float wl = 0, wr = 0;
            for (var v = 0; v < voices; v++)
            {
                // Voices are spaced evenly around the LFO cycle: three voices sit a third of a
                // cycle apart.
                var p = phase + v / (double)voices;
                var sl = Math.Sin(2 * Math.PI * p);
                // The right LFO runs up to a quarter cycle ahead, scaled by spread.
                var sr = Math.Sin(2 * Math.PI * (p + 0.25 * spread));
                // Each voice's delay sweeps from baseDelay to baseDelay + depth seconds, converted
                // to samples.
                wl += (float)l.Read((baseDelay + depth * (0.5 + 0.5 * sl)) * Rate);
                wr += (float)r.Read((baseDelay + depth * (0.5 + 0.5 * sr)) * Rate);
            }
            wl /= voices; wr /= voices;
            fbL = wl; fbR = wr;
            // The stock chorus crossfades by mix; the others mix dry and wet at 0.7 each.
            Node.OutL[i] = (float)(a * (id == "stock.chorus" ? 1 - mix : 0.7) + wl * (id == "stock.chorus" ? mix : 0.7));
            Node.OutR[i] = (float)(b * (id == "stock.chorus" ? 1 - mix : 0.7) + wr * (id == "stock.chorus" ? mix : 0.7));
            phase += rate / Rate;
            if (phase >= 1) phase -= 1;
        }
    }

    public override void Reset() { l?.Clear(); r?.Clear(); fbL = fbR = 0; }
}

internal sealed class PhaserKernel : Kernel
{
    private readonly float[] zl = new float[12], zr = new float[12];
    private double phase;
    private float fbL, fbR;

    public override void Process(int frames)
    {
        // Order choices give 2, 4 and so on up to 12 all-pass stages.
        var stages = Math.Clamp((Choice("order") + 1) * 2, 2, 12);
        var centre = P("centre");
        var depth = P("depth");
        var rate = P("rate");
        var spread = P("spread");
        var feedback = P("feedback");
        for (var i = 0; i < frames; i++)
        {
            // The sweep moves the centre up to 2 × depth octaves each way: depth 1 swings it from
            // a quarter to four times centre.
            var fl = centre * Math.Pow(2, depth * 2 * Math.Sin(2 * Math.PI * phase));
            var fr = centre * Math.Pow(2, depth * 2 * Math.Sin(2 * Math.PI * (phase + spread * 0.25)));
            var cl = Coefficient(fl);
            var cr = Coefficient(fr);
            var yl = AllPasses(zl, Node.InL[i] + fbL * feedback, cl, stages);
            var yr = AllPasses(zr, Node.InR[i] + fbR * feedback, cr, stages);
            // Feedback uses the previous sample's all-pass output.
            fbL = yl; fbR = yr;
            // Averaging the dry and all-passed signals cancels where their phases are opposite,
            // which makes the notches.
            Node.OutL[i] = (Node.InL[i] + yl) * 0.5f;
            Node.OutR[i] = (Node.InR[i] + yr) * 0.5f;
            phase += rate / Rate;
            if (phase >= 1) phase -= 1;
        }
    }

    private float Coefficient(double hz)
    {
        // First-order all-pass coefficient through tan prewarping: at a quarter of the rate t = 1
        // and c = 0, and lower frequencies give negative c.
        var t = Math.Tan(Math.PI * Math.Clamp(hz, 20, Rate * 0.45) / Rate);
        return (float)((t - 1) / (t + 1));
    }

    private static float AllPasses(float[] z, float x, float c, int stages)
    {
        for (var s = 0; s < stages; s++)
        {
            // Each stage computes y = c·x + z and stores z = x − c·y, its output feeding the next.
            var y = c * x + z[s];
            z[s] = x - c * y;
            if (float.IsNaN(z[s])) z[s] = 0;
            x = y;
        }
        return x;
    }

    public override void Reset() { Array.Clear(zl); Array.Clear(zr); fbL = fbR = 0; }
}

/// <summary>The Trance Gate: an ADSR per step of the pattern at the chosen resolution, with swing.</summary>
internal sealed class TranceGateKernel : Kernel
{
    /// <summary>
    /// Step lengths in quarter notes, from an eighth (0.5) through triplets down to a sixty-fourth
    /// (0.0625).
    /// </summary>
    private static readonly double[] StepQuarters = [0.5, 1.0 / 3, 0.25, 1.0 / 6, 0.125, 1.0 / 12, 0.0625];
    private float env;
    private int lastStep = -1;

    public override void Process(int frames)
    {
        // StepPattern.Read gets the instance's pattern for the chosen slot and is also given the
        // module's default for that slot.
        var pattern = StepPattern.Read(Instance, Choice("pattern"), TranceGateModule.DefaultPattern(Choice("pattern")));
        var stepQ = StepQuarters[Math.Clamp(Choice("resolution"), 0, StepQuarters.Length - 1)];
        var swing = P("swing");
        var depth = P("depth");
        var sustain = P("sustain");
        var attack = OnePole.For(P("attack"), Rate);
        var decay = OnePole.For(P("decay"), Rate);
        var release = OnePole.For(P("release"), Rate);
        var perFrame = Context.QuartersPerFrame;
        for (var i = 0; i < frames; i++)
        {
            // Song position of this frame in quarter notes.
            var q = Context.SongQuarters + i * perFrame;
            // Steps are grouped in pairs and swing moves the boundary inside each pair. Example:
            // stepQ 0.25 and swing 0.6 give pairs of 0.5 quarters split at 0.3, so q 0.35 is step
            // 1 and 25% into it; swing 0.5 gives even steps.
            var pair = Math.Floor(q / (2 * stepQ));
            var inPair = q - pair * 2 * stepQ;
            var split = 2 * stepQ * swing;
            var step = (int)(pair * 2 + (inPair < split ? 0 : 1));
            var into = inPair < split ? inPair / split : (inPair - split) / (2 * stepQ - split);
            // The double modulo wraps negative step numbers into the pattern too.
            var index = ((step % pattern.Length) + pattern.Length) % pattern.Length;
            var state = pattern[index];
            var on = state != StepState.Off;
            if (step != lastStep) lastStep = step;
            var next = pattern[(index + 1) % pattern.Length];
            // A gate closes at the end of its step unless the next step is a tie.
            var gateEnds = next != StepState.Tie;
            // On steps aim for full level for their first 10%, then sustain; tie steps hold full
            // level.
            float target = on ? (into < 0.1 || state == StepState.Tie ? 1 : sustain) : 0;
            // In the last 15% of a step the target drops to 0 when the gate ends, leaving a gap
            // before the next step.
            if (on && gateEnds && into > 0.85) target = 0;
            // Attack when rising, decay when falling during an on step, release during an off
            // step.
            var coefficient = target > env ? attack : on ? decay : release;
            env += (target - env) * coefficient;
            // Depth blends from unity gain at 0 to the bare envelope at 1.
            var g = 1 - depth + depth * env;
            Node.OutL[i] = Node.InL[i] * g;
            Node.OutR[i] = Node.InR[i] * g;
        }
        Meter("step", lastStep < 0 ? 0 : lastStep % Math.Max(1, pattern.Length));
        Meter("gate", Db.FromGain(env));
    }

    public override void Reset() { env = 0; lastStep = -1; }
}

/// <summary>The Distortion's seven shapes, the stock Saturator and the Shaper's drawn curve.</summary>
internal sealed class DistortionKernel : Kernel
{
    private Biquad dcL, dcR;
    private bool dcSet;
    private List<ShaperCurve.Point>? points;
    private float[]? tangents;
    private double shaperKey = double.NaN;

    public override void Process(int frames)
    {
        var id = Node.Type.Id;
        // The 10 Hz high-pass blocks the DC that asymmetric shapes produce; it is configured once,
        // with the right side taking the left's settings.
        if (!dcSet) { dcL.Set(Biquad.Shape.HighPass, 10, 0.7, 0, Rate); dcR = dcL; dcSet = true; }
        if (id == "fx.shaper") { Shaper(frames); return; }
        int type;
        float drive, bias, spread = 0, mix = 1;
        if (id == "stock.saturator")
        {
            // Stock saturator: a character above 0.5 picks the asymmetric shape and otherwise
            // tanh; character also sets a bias up to 0.2, and the drive control times 30 gives the
            // decibels.
            type = P("character") > 0.5f ? 6 : 1;
            drive = Db.ToGain(P("drive") * 30);
            bias = P("character") * 0.2f;
            mix = P("mix");
        }
        else
        {
            type = Choice("type");
            drive = Db.ToGain(P("drive"));
            bias = P("bias");
            spread = P("spread");
        }
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            // Subtracting Shape(bias) keeps silence at zero output. Spread drives the left harder
            // and the right softer, by up to half each way.
            var yl = Shape(type, a * drive * (1 + spread * 0.5f) + bias) - Shape(type, bias);
            var yr = Shape(type, b * drive * (1 - spread * 0.5f) + bias) - Shape(type, bias);
            // Dividing by √drive tempers the level rise for drives above 1: drive 16 divides by 4.
            yl = dcL.Run(yl) / MathF.Sqrt(Math.Max(1, drive));
            yr = dcR.Run(yr) / MathF.Sqrt(Math.Max(1, drive));
            Node.OutL[i] = a * (1 - mix) + yl * mix;
            Node.OutR[i] = b * (1 - mix) + yr * mix;
        }
    }

    /// <summary>
    /// Type 0 and any unlisted type use x/(1+|x|). Type 5 rounds to steps of 1/8, and type 6 takes
    /// negative input at half drive scaled by 1.5.
    /// </summary>
    internal static float Shape(int type, float x) => type switch
    {
        1 => MathF.Tanh(x),
        2 => Fold(x),
        3 => MathF.Sin(x * MathF.PI / 2),
        4 => Math.Clamp(x, -1, 1),
        5 => MathF.Round(x * 8) / 8,
        6 => x >= 0 ? MathF.Tanh(x) : MathF.Tanh(x * 0.5f) * 1.5f,
        _ => x / (1 + MathF.Abs(x)),
    };

    internal static float Fold(float x)
    {
        // Triangle fold with period 4 that keeps the output within ±1: 1.5 maps to 0.5 and 3 to
        // −1. The adjustment handles the negative remainders of %.
        var y = (x + 1) % 4;
        if (y < 0) y += 4;
        return y < 2 ? y - 1 : 3 - y;
    }

    private void Shaper(int frames)
    {
        // Any parameter change, not only the curve points, rebuilds points and tangents. The NaN
        // start forces a build on the first block, since NaN compares unequal to everything.
        var key = Checksum.Of(Instance.Params, null);
        if (points is null || key != shaperKey)
        {
            shaperKey = key;
            points = ShaperCurve.Read(Instance);
            tangents = ShaperCurve.Tangents(points);
        }
        var drive = Db.ToGain(P("drive"));
        var overflow = Choice("overflow");
        var dc = On("dc_filter");
        for (var i = 0; i < frames; i++)
        {
            var yl = Curve(Node.InL[i] * drive, overflow);
            var yr = Curve(Node.InR[i] * drive, overflow);
            // The shaper uses the same DC filters as the distortion path, and only when dc_filter
            // is on.
            Node.OutL[i] = dc ? dcL.Run(yl) : yl;
            Node.OutR[i] = dc ? dcR.Run(yr) : yr;
        }
    }

    private float Curve(float x, int overflow)
    {
        // Overflow handles input beyond ±1: 0 clamps, 1 folds, and 2 wraps into [−1, 1), so 1.5
        // becomes −0.5.
        if (x > 1 || x < -1)
        {
            x = overflow switch
            {
                1 => Fold(x),
                2 => ((x + 1) % 2 + 2) % 2 - 1,
                _ => Math.Clamp(x, -1, 1),
            };
        }
        // With fewer than two points the curve is the identity.
        return points!.Count < 2 ? x : ShaperCurve.Evaluate(points, tangents!, x);
    }
}

/// <summary>A frequency shifter: the signal's analytic pair from a Hilbert all-pass network, mixed by a quadrature oscillator.</summary>
internal sealed class FrequencyShiftKernel : Kernel
{
    // Two chains of four second-order all-passes whose outputs stay 90 degrees apart over the audio band.
    private static readonly double[] A = [0.6923878, 0.9360654322959, 0.9882295226860, 0.9987488452737];
    private static readonly double[] B = [0.4021921162426, 0.8561710882420, 0.9722909545651, 0.9952884791278];
    /// <summary>
    /// Eight all-pass stages per channel with four history values each: x[n−1], x[n−2], y[n−1],
    /// y[n−2].
    /// </summary>
    private readonly double[] stateL = new double[32], stateR = new double[32];
    private double phase;
    private double delayedL, delayedR;

    public override void Process(int frames)
    {
        var shift = P("shift");
        for (var i = 0; i < frames; i++)
        {
            // Analytic gives the in-phase and quadrature branches, each channel with its own state
            // and delayed sample.
            var (il, ql) = Analytic(stateL, Node.InL[i], ref delayedL);
            var (ir, qr) = Analytic(stateR, Node.InR[i], ref delayedR);
            var c = Math.Cos(2 * Math.PI * phase);
            var s = Math.Sin(2 * Math.PI * phase);
            Node.OutL[i] = (float)(il * c - ql * s);
            Node.OutR[i] = (float)(ir * c - qr * s);
            phase += shift / Rate;
            // Subtracting the floor keeps phase in [0, 1) for negative shifts too: −0.01 becomes
            // 0.99.
            phase -= Math.Floor(phase);
        }
    }

    private static (double I, double Q) Analytic(double[] state, double x, ref double delayed)
    {
        var i = x;
        for (var k = 0; k < 4; k++) i = Stage(state, k, i, A[k] * A[k]);
        var q = x;
        for (var k = 0; k < 4; k++) q = Stage(state, k + 4, q, B[k] * B[k]);
        var outI = delayed;
        delayed = i;
        return (outI, q);
    }

    /// <summary>y[n] = a (x[n] + y[n-2]) - x[n-2].</summary>
    private static double Stage(double[] s, int k, double x, double a)
    {
        // Each stage owns four consecutive state slots starting at k × 4.
        var at = k * 4;
        var y = a * (x + s[at + 3]) - s[at + 1];
        s[at + 1] = s[at]; s[at] = x;
        s[at + 3] = s[at + 2]; s[at + 2] = y;
        return y;
    }

    public override void Reset() { Array.Clear(stateL); Array.Clear(stateR); delayedL = delayedR = 0; }
}

internal sealed class RingModKernel : Kernel
{
    private double phase;

    public override void Process(int frames)
    {
        var hz = P("frequency");
        // Modulation moves the frequency by up to four octaves each way.
        if (Mod("frequency.mod") is { } mod) hz *= MathF.Pow(2, mod[0] * 4);
        var bias = P("bias");
        var rectify = P("rectify");
        var spread = P("spread");
        for (var i = 0; i < frames; i++)
        {
            var c = Math.Sin(2 * Math.PI * phase);
            // The right carrier leads by up to a quarter cycle, scaled by spread.
            var cr = Math.Sin(2 * Math.PI * (phase + spread * 0.25));
            Node.OutL[i] = Node.InL[i] * Carrier(c, bias, rectify);
            Node.OutR[i] = Node.InR[i] * Carrier(cr, bias, rectify);
            phase += hz / Rate;
            phase -= Math.Floor(phase);
        }
    }

    private static float Carrier(double c, float bias, float rectify)
    {
        // Positive rectify blends the sine towards its magnitude (full-wave); negative rectify
        // blends it towards minus its magnitude, so −1 gives −|c|.
        var x = rectify > 0 ? c * (1 - rectify) + Math.Abs(c) * rectify : c * (1 + rectify) + Math.Abs(c) * rectify;
        // Bias blends the carrier towards a constant 1: 0 is plain ring modulation, 1 passes the
        // input unchanged, and 0.5 gives half of each.
        return (float)(x * (1 - bias) + bias);
    }
}

/// <summary>A two-grain pitch shifter: crossfaded read heads moving through a delay at the pitch ratio.</summary>
internal sealed class PitchShiftKernel : Kernel
{
    private DelayLine? l, r;
    private double position;
    /// <summary>
    /// A fixed seed, so jitter follows the same sequence from each new instance.
    /// </summary>
    private readonly Random random = new(7);
    private double jitterOffset;

    public override void Process(int frames)
    {
        l ??= new DelayLine((int)(Rate * 0.5));
        r ??= new DelayLine((int)(Rate * 0.5));
        // Pitch is in semitones: 12 gives a ratio of 2.
        var ratio = Math.Pow(2, P("pitch") / 12);
        // Grain held to 10–200 ms, in samples.
        var grain = Math.Clamp(P("grain"), 0.01, 0.2) * Rate;
        var jitter = P("jitter");
        for (var i = 0; i < frames; i++)
        {
            l.Push(Node.InL[i]);
            r.Push(Node.InR[i]);
            // The read position drifts by 1 − ratio samples per sample. Ratio 2 shrinks the delay
            // by one sample each sample, so the head reads at double speed, while ratio 0.5 grows
            // it by half a sample.
            position += 1 - ratio;
            // On passing either end the head jumps by a grain and draws a new jitter of up to half
            // a grain times jitter.
            if (position < 0) { position += grain; jitterOffset = random.NextDouble() * jitter * grain * 0.5; }
            if (position >= grain) { position -= grain; jitterOffset = random.NextDouble() * jitter * grain * 0.5; }
            // The +2 keeps each delay at least two samples; the second head sits half a grain
            // away.
            var d1 = position + 2 + jitterOffset;
            var d2 = (position + grain / 2) % grain + 2;
            // The windows are sin and, half a grain later, the magnitude of cos, so their squares
            // sum to 1 and each head is silent where it jumps.
            var w1 = (float)Math.Sin(Math.PI * position / grain);
            var w2 = (float)Math.Sin(Math.PI * ((position + grain / 2) % grain) / grain);
            Node.OutL[i] = (float)(l.Read(d1) * w1 + l.Read(d2) * w2);
            Node.OutR[i] = (float)(r.Read(d1) * w1 + r.Read(d2) * w2);
        }
    }

    public override void Reset() { l?.Clear(); r?.Clear(); position = 0; }
}

/// <summary>A tuned comb resonator; with Keytrack it follows the last note the channel played.</summary>
internal sealed class ResonatorKernel : Kernel
{
    private DelayLine? l, r;
    private Biquad dampL, dampR;
    private bool set;

    public override void Process(int frames)
    {
        // Capacity Rate/8 + 4 holds one period down to 8 Hz.
        l ??= new DelayLine((int)(Rate / 8) + 4);
        r ??= new DelayLine((int)(Rate / 8) + 4);
        if (!set) { dampL.Set(Biquad.Shape.LowPass, 8000, 0.7, 0, Rate); dampR = dampL; set = true; }
        var pitch = P("pitch");
        // With keytrack on and a last note in the context, that note replaces pitch.
        if (On("keytrack") && Context.LastNote is { } note) pitch = note;
        var delay = Rate / Waves.NoteHz(pitch);
        // Loop gain that falls 60 dB in decay seconds, with decay floored at 5 ms: a 100 Hz period
        // of 0.01 s and a decay of 1 s give 10^(−0.03) ≈ 0.933.
        var feedback = (float)Math.Pow(10, -3 * (delay / Rate) / Math.Max(0.005, P("decay")));
        var intensity = P("intensity");
        for (var i = 0; i < frames; i++)
        {
            // The 8 kHz low-pass inside the loop darkens each pass, so the highs die faster than
            // the fundamental.
            var yl = dampL.Run((float)l.Read(delay)) * feedback + Node.InL[i];
            var yr = dampR.Run((float)r.Read(delay)) * feedback + Node.InR[i];
            l.Push(yl); r.Push(yr);
            // Intensity crossfades the dry signal with the resonance at half scale.
            Node.OutL[i] = Node.InL[i] * (1 - intensity) + yl * intensity * 0.5f;
            Node.OutR[i] = Node.InR[i] * (1 - intensity) + yr * intensity * 0.5f;
        }
    }

    public override void Reset() { l?.Clear(); r?.Clear(); dampL.Reset(); dampR.Reset(); }
}

/// <summary>Plays each slice of Time backwards as the next one records, crossfaded at the seams.</summary>
internal sealed class ReverserKernel : Kernel
{
    private float[] recL = [], recR = [], playL = [], playR = [];
    private int at;
    private int length;

    public override void Process(int frames)
    {
        var seconds = On("sync") ? TempoDivision.FromIndex(P("note")).Seconds(Context.Bpm) : P("time");
        // Slice length held between 64 samples and 5 s.
        var want = Math.Clamp((int)(seconds * Rate), 64, (int)(Rate * 5));
        // A new length reallocates all four buffers, which drops the recorded audio and restarts
        // at 0.
        if (want != length)
        {
            length = want;
            recL = new float[length]; recR = new float[length]; playL = new float[length]; playR = new float[length];
            at = 0;
        }
        // The crossfade length is a fraction of half a slice, at least one sample.
        var fade = Math.Max(1, (int)(P("crossfade") * length / 2));
        for (var i = 0; i < frames; i++)
        {
            recL[at] = Node.InL[i]; recR[at] = Node.InR[i];
            // The play index runs from the end towards the start, so the previous slice plays
            // backwards while this one records.
            var back = length - 1 - at;
            // The window rises from 0 at each slice edge over fade samples: length 1000 and
            // crossfade 0.2 give a fade of 100, and at index 50 w is 0.5.
            var w = Math.Min(1f, Math.Min(at, length - 1 - at) / (float)fade);
            Node.OutL[i] = playL[back] * w;
            Node.OutR[i] = playR[back] * w;
            if (++at >= length)
            {
                // At the slice end the buffers just recorded become the play buffers and the old
                // play buffers are recorded over, so the output lags the input by one slice.
                at = 0;
                (recL, playL) = (playL, recL);
                (recR, playR) = (playR, recR);
            }
        }
    }

    public override void Reset() { Array.Clear(recL); Array.Clear(recR); Array.Clear(playL); Array.Clear(playR); at = 0; }
}

/// <summary>Tape Stop: while Play is off the tape slows to a halt over Stop time, and spins up over Start time when it is on again.</summary>
internal sealed class TapeStopKernel : Kernel
{
    private DelayLine? l, r;
    private double speed = 1, lag;

    public override void Process(int frames)
    {
        l ??= new DelayLine((int)(Rate * 4));
        r ??= new DelayLine((int)(Rate * 4));
        var play = On("play");
        // The start time applies while playing and the stop time otherwise, floored at 1 ms.
        var time = Math.Max(0.001, play ? P("start_time") : P("stop_time"));
        var curve = P("curve");
        // Speed changes by this much per sample, covering 0 to 1 in time seconds.
        var step = 1 / (time * Rate);
        for (var i = 0; i < frames; i++)
        {
            l.Push(Node.InL[i]); r.Push(Node.InR[i]);
            speed = Math.Clamp(speed + (play ? step : -step), 0, 1);
            // A curve above 0 raises speed to a power up to 4, so on a stop the shaped speed falls
            // away early (0.5 gives 0.0625); below 0 the mirrored shape keeps it high until late.
            var shaped = curve >= 0 ? Math.Pow(speed, 1 + curve * 3) : 1 - Math.Pow(1 - speed, 1 - curve * 3);
            // Lag grows by 1 − shaped per sample: at shaped 0 it grows by one, so the read point
            // stays on the same recorded sample and the tape stands still. Once playing at full
            // speed it shrinks by one per sample back to 0.
            lag = play && speed >= 1 ? Math.Max(0, lag - 1) : Math.Min(l.Capacity - 4, lag + 1 - shaped);
            // The output is muted only when stopped and not playing.
            Node.OutL[i] = (float)(l.Read(lag + 1) * (speed > 0 || play ? 1 : 0));
            Node.OutR[i] = (float)(r.Read(lag + 1) * (speed > 0 || play ? 1 : 0));
        }
    }

    public override void Reset() { l?.Clear(); r?.Clear(); speed = 1; lag = 0; }
}

/// <summary>Gain, Stereo, Haas and the channel matrix: the plain per-sample utilities.</summary>
internal sealed class UtilityKernel : Kernel
{
    private DelayLine? haas;

    public override void Process(int frames)
    {
        switch (Node.Type.Id)
        {
            case "fx.gain":
            {
                var g = Db.ToGain(P("gain"));
                // Gain modulation multiplies the fixed gain sample by sample from the mod buffer.
                if (Mod("gain.mod") is { } mod)
                    for (var i = 0; i < frames; i++) { Node.OutL[i] = Node.InL[i] * g * mod[i]; Node.OutR[i] = Node.InR[i] * g * mod[i]; }
                else
                    for (var i = 0; i < frames; i++) { Node.OutL[i] = Node.InL[i] * g; Node.OutR[i] = Node.InR[i] * g; }
                break;
            }
            case "stock.gain":
            {
                var (gl, gr) = Pan(P("pan"));
                // Stock gain is linear and combined with the pan law.
                var g = P("gain");
                for (var i = 0; i < frames; i++) { Node.OutL[i] = Node.InL[i] * g * gl; Node.OutR[i] = Node.InR[i] * g * gr; }
                break;
            }
            case "fx.stereo":
            case "stock.stereo":
            {
                var width = P("width");
                var midGain = Node.Type.Id == "fx.stereo" ? P("mid") : 1;
                var (gl, gr) = Pan(P("pan"));
                double corr = 0, el = 0, er = 0;
                for (var i = 0; i < frames; i++)
                {
                    // Mid/side: width scales the side and mid gain (fx.stereo only) the mid, so
                    // width 0 gives mono; pan is applied after.
                    var mid = (Node.InL[i] + Node.InR[i]) * 0.5f * midGain;
                    var side = (Node.InL[i] - Node.InR[i]) * 0.5f * width;
                    float a = (mid + side) * gl, b = (mid - side) * gr;
                    Node.OutL[i] = a; Node.OutR[i] = b;
                    corr += a * b; el += a * a; er += b * b;
                }
                // Correlation is Σab/√(Σa²·Σb²) over the block, from −1 for opposite channels to 1
                // for identical ones; a near-silent block reports 0.
                Meter("correlation", el > 1e-12 && er > 1e-12 ? (float)(corr / Math.Sqrt(el * er)) : 0);
                // Balance runs from −1 for the left alone to 1 for the right alone.
                Meter("balance", el + er > 1e-12 ? (float)((er - el) / (el + er)) : 0);
                break;
            }
            case "fx.haas":
            {
                // 110 ms of capacity for the Haas delay.
                haas ??= new DelayLine((int)(Rate * 0.11));
                var delay = Math.Max(1, P("delay") * Rate);
                // Channel 1 delays the right side and otherwise the left; the other side passes
                // untouched.
                var right = Choice("channel") == 1;
                for (var i = 0; i < frames; i++)
                {
                    var x = right ? Node.InR[i] : Node.InL[i];
                    haas.Push(x);
                    var y = (float)haas.Read(delay);
                    Node.OutL[i] = right ? Node.InL[i] : y;
                    Node.OutR[i] = right ? y : Node.InR[i];
                }
                break;
            }
            case "fx.channelmixer":
            {
                // A 2×2 matrix: each output is a weighted sum of both inputs.
                float ll = P("l_to_l"), rl = P("r_to_l"), lr = P("l_to_r"), rr = P("r_to_r");
                for (var i = 0; i < frames; i++)
                {
                    float a = Node.InL[i], b = Node.InR[i];
                    Node.OutL[i] = a * ll + b * rl;
                    Node.OutR[i] = a * lr + b * rr;
                }
                break;
            }
            default:
                // Any other id passes the signal through.
                Pass(frames);
                break;
        }
    }

    /// <summary>Constant-power pan gains for -1..1, unity at the centre.</summary>
    public static (float L, float R) Pan(float pan)
    {
        // The angle runs 0..π/2, and the √2 factor lifts the centre to unity. Example: pan 1 gives
        // left 0 and right √2 ≈ 1.414.
        var p = Math.Clamp(pan, -1, 1);
        var angle = (p + 1) * MathF.PI / 4;
        return (MathF.Cos(angle) * MathF.Sqrt(2), MathF.Sin(angle) * MathF.Sqrt(2));
    }

    public override void Reset() => haas?.Clear();
}

/// <summary>The EQs: three-band, the eight-band parametric, the three-band device and the stock filter.</summary>
internal sealed class EqKernel : Kernel
{
    /// <summary>
    /// Eight bands with four stage slots each; band b uses slots b × 4 to b × 4 + 3.
    /// </summary>
    private readonly Biquad[] l = new Biquad[8 * 4], r = new Biquad[8 * 4];
    private readonly int[] stages = new int[8];
    /// <summary>
    /// Per band: 0 filters left and right, 1 only the mid, 2 only the side.
    /// </summary>
    private readonly int[] channels = new int[8];
    private double key = double.NaN;

    public override void Process(int frames)
    {
        var id = Node.Type.Id;
        var now = Checksum.Of(Instance.Params, null);
        var bands = id switch { "fx.parametriceq" => 8, "stock.filter" => 1, _ => 3 };
        // Coefficients are rebuilt when the parameter checksum changes, and also on every block
        // while the node has parameter inputs or the context has overrides.
        if (now != key || Node.ParamInputs.Count > 0 || Context.Overrides.Count > 0)
        {
            key = now;
            for (var b = 0; b < bands; b++) Configure(id, b);
        }
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], c = Node.InR[i];
            for (var b = 0; b < bands; b++)
            {
                if (stages[b] == 0) continue;
                // In the mid/side modes the mid filters use the left slots and the side filters
                // the right slots.
                float mid = (a + c) * 0.5f, side = (a - c) * 0.5f;
                for (var s = 0; s < stages[b]; s++)
                {
                    switch (channels[b])
                    {
                        case 1: mid = l[b * 4 + s].Run(mid); break;
                        case 2: side = r[b * 4 + s].Run(side); break;
                        default: a = l[b * 4 + s].Run(a); c = r[b * 4 + s].Run(c); break;
                    }
                }
                // After a mid/side band the channels are rebuilt as L = mid + side and R = mid −
                // side.
                if (channels[b] != 0) { a = mid + side; c = mid - side; }
            }
            Node.OutL[i] = a; Node.OutR[i] = c;
        }
    }

    private void Configure(string id, int b)
    {
        Biquad.Shape shape;
        double hz, q = 0.707, gain = 0;
        var count = 1;
        channels[b] = 0;
        switch (id)
        {
            case "fx.parametriceq":
                var n = (b + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A band switched off gets zero stages and is skipped in the sample loop.
                if (!On("on_" + n)) { stages[b] = 0; return; }
                shape = Choice("type_" + n) switch
                {
                    1 => Biquad.Shape.LowShelf, 2 => Biquad.Shape.HighShelf, 3 => Biquad.Shape.HighPass, 4 => Biquad.Shape.LowPass,
                    5 => Biquad.Shape.Notch, _ => Biquad.Shape.Peak,
                };
                hz = P("freq_" + n); q = P("q_" + n); gain = P("gain_" + n);
                // High- and low-pass bands cascade 1 to 4 sections by slope; other shapes use one.
                count = shape is Biquad.Shape.HighPass or Biquad.Shape.LowPass ? Math.Clamp(Choice("slope_" + n) + 1, 1, 4) : 1;
                channels[b] = Choice("channels_" + n);
                break;
            case "fx.eq3":
                (shape, hz, gain, q) = b switch
                {
                    0 => (Biquad.Shape.LowShelf, P("lowFreq"), P("lowGain"), 0.707f),
                    1 => (Biquad.Shape.Peak, P("midFreq"), P("midGain"), P("midQ")),
                    _ => (Biquad.Shape.HighShelf, P("highFreq"), P("highGain"), 0.707f),
                };
                break;
            case "stock.filter":
                shape = Choice("kind") switch { 1 => Biquad.Shape.HighPass, 2 => Biquad.Shape.BandPass, 3 => Biquad.Shape.Notch, _ => Biquad.Shape.LowPass };
                // The stock filter's Q rises from 0.5 with resonance: 1 gives 12.5.
                hz = P("cutoff"); q = 0.5 + P("resonance") * 12;
                break;
            default:
                (shape, hz, gain) = b switch
                {
                    0 => (Biquad.Shape.LowShelf, (double)P("low_split"), (double)P("low")),
                    1 => (Biquad.Shape.Peak, Math.Sqrt(P("low_split") * P("high_split")), (double)P("mid")),
                    _ => (Biquad.Shape.HighShelf, (double)P("high_split"), (double)P("high")),
                };
                // The mid peak sits at the geometric mean of the splits with Q 0.5: splits of 200
                // and 2000 Hz put it near 632 Hz.
                q = b == 1 ? 0.5 : 0.707;
                break;
        }
        stages[b] = count;
        for (var s = 0; s < count; s++) { l[b * 4 + s].Set(shape, hz, q, gain, Rate); r[b * 4 + s].Set(shape, hz, q, gain, Rate); }
    }

    public override void Reset() { for (var i = 0; i < l.Length; i++) { l[i].Reset(); r[i].Reset(); } }
}

internal sealed class BitcrushKernel : Kernel
{
    private double hold;
    private float heldL, heldR;
    private Biquad aaL, aaR;
    private float aaHz = -1;
    private readonly Random random = new(3);

    public override void Process(int frames)
    {
        // The crushed sample rate is held between 100 Hz and the engine rate.
        var rate = Math.Clamp(P("rate"), 100, (float)Rate);
        // 2^(bits−1) levels per unit: 4 bits give 8, a step of 0.125.
        var levels = MathF.Pow(2, Math.Clamp(P("bits"), 1, 16) - 1);
        var dither = P("dither");
        var antiAlias = On("anti_alias");
        // The anti-alias low-pass sits at 0.45 × the crushed rate and is reconfigured when that
        // rate changes.
        if (antiAlias && aaHz != rate) { aaL.Set(Biquad.Shape.LowPass, rate * 0.45, 0.707, 0, Rate); aaR = aaL; aaHz = rate; }
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], b = Node.InR[i];
            if (antiAlias) { a = aaL.Run(a); b = aaR.Run(b); }
            // Sample-and-hold accumulator: at 48 kHz a rate of 12 kHz takes a new value every
            // fourth sample, and the output repeats in between.
            hold += rate / Rate;
            if (hold >= 1)
            {
                hold -= Math.Floor(hold);
                // One dither value of up to ±half a step, scaled by dither, is shared by both
                // channels.
                var d = (float)(random.NextDouble() - 0.5) * dither / levels;
                heldL = MathF.Round((a + d) * levels) / levels;
                heldR = MathF.Round((b + d) * levels) / levels;
            }
            Node.OutL[i] = heldL; Node.OutR[i] = heldR;
        }
    }
}

/// <summary>Phase Distortion: the signal's own low band bends the phase of a delay read, as Casio's phase distortion does.</summary>
internal sealed class PhaseDistortionKernel : Kernel
{
    private DelayLine? l, r;
    private OnePole lowL, lowR;

    public override void Process(int frames)
    {
        // 256 samples bound the read offsets below.
        l ??= new DelayLine(256);
        r ??= new DelayLine(256);
        var drive = P("drive");
        var normalise = P("normalise");
        var tone = OnePole.ForHz(P("tone"), Rate);
        // Bias and spread are in degrees, turned into half-cycles for the sine: a bias of 90
        // shifts it by a quarter cycle.
        var bias = P("bias") / 180f;
        var spread = P("spread") / 180f;
        for (var i = 0; i < frames; i++)
        {
            l.Push(Node.InL[i]); r.Push(Node.InR[i]);
            var ml = lowL.Run(Node.InL[i], tone);
            var mr = lowR.Run(Node.InR[i], tone);
            // Depth is drive × 64 samples, shrinking as the low band's level rises when normalise
            // is up.
            var depth = drive * 64 / (1 + normalise * 4 * Math.Abs((ml + mr) * 0.5f));
            // The read offset swings between 2 and 2 + 2 × depth samples; spread moves left and
            // right in opposite directions.
            Node.OutL[i] = (float)l.Read(2 + depth * (1 + Math.Sin(Math.PI * (ml + bias - spread))));
            Node.OutR[i] = (float)r.Read(2 + depth * (1 + Math.Sin(Math.PI * (mr + bias + spread))));
        }
    }

    public override void Reset() { l?.Clear(); r?.Clear(); lowL.State = lowR.State = 0; }
}

/// <summary>The stock compressor: the built-in compressor's law with its own controls.</summary>
internal sealed class StockCompressorKernel : Kernel
{
    private readonly CompressorKernel inner = new();

    public override void Process(int frames)
    {
        // The inner compressor takes this node and context on every block before it runs, and its
        // meters are then passed through.
        inner.Node = Node;
        inner.Context = Context;
        inner.Process(frames);
        Meters = inner.Meters;
    }

    public override void Reset() => inner.Reset();
}

/// <summary>Korben's crossover: five bands, each through its gain (mute, solo) and its own chain, summed, then the post chain.</summary>
internal sealed class CrossoverKernel : Kernel
{
    /// <summary>
    /// Four split points, each with four biquads per filter type: slots 0–1 cascade for the left
    /// channel, 2–3 for the right.
    /// </summary>
    private readonly Biquad[,] lp = new Biquad[4, 4], hp = new Biquad[4, 4];
    private double key = double.NaN;
    private List<ModuleInstance> gains = [];
    private readonly float[][] bandL = new float[KorbenModule.Bands][], bandR = new float[KorbenModule.Bands][];
    public ChainDevice? Device;
    public Func<ModuleInstance, (float[] L, float[] R, float[] OutL, float[] OutR), int, bool>? RunChain;

    public override void Process(int frames)
    {
        // Only keys starting with split count, so other controls do not trigger a rebuild; the
        // band gains are re-read at the same time.
        var now = Checksum.Of(Instance.Params, "split");
        if (now != key)
        {
            key = now;
            gains = Device is null ? [] : KorbenModule.BandGains(Device);
            for (var s = 0; s < 4; s++)
            {
                var split = P("split" + (s + 1));
                // Two Butterworth sections a side: a Linkwitz-Riley crossover that sums flat.
                lp[s, 0].Set(Biquad.Shape.LowPass, split, 0.7071, 0, Rate); lp[s, 1] = lp[s, 0]; lp[s, 2] = lp[s, 0]; lp[s, 3] = lp[s, 0];
                hp[s, 0].Set(Biquad.Shape.HighPass, split, 0.7071, 0, Rate); hp[s, 1] = hp[s, 0]; hp[s, 2] = hp[s, 0]; hp[s, 3] = hp[s, 0];
            }
        }
        // Band buffers are allocated once at the context's block size, so frames cannot exceed it.
        for (var b = 0; b < KorbenModule.Bands; b++) { bandL[b] ??= new float[KernelContext.Block]; bandR[b] ??= new float[KernelContext.Block]; }
        for (var i = 0; i < frames; i++)
        {
            float a = Node.InL[i], c = Node.InR[i];
            // At each split the low output becomes band s and the high output goes on to the next
            // split, leaving band 4 with what passes all four high-passes.
            for (var s = 0; s < 4; s++)
            {
                var lowA = lp[s, 1].Run(lp[s, 0].Run(a));
                var lowC = lp[s, 3].Run(lp[s, 2].Run(c));
                a = hp[s, 1].Run(hp[s, 0].Run(a));
                c = hp[s, 3].Run(hp[s, 2].Run(c));
                bandL[s][i] = lowA; bandR[s][i] = lowC;
            }
            bandL[4][i] = a; bandR[4][i] = c;
        }
        // The outputs are cleared before the bands are summed into them.
        Array.Clear(Node.OutL, 0, frames);
        Array.Clear(Node.OutR, 0, frames);
        var anySolo = false;
        // When any band gain is soloed, bands without solo are skipped.
        foreach (var g in gains) anySolo |= g.Params.GetValueOrDefault("solo") >= 0.5f;
        for (var b = 0; b < KorbenModule.Bands; b++)
        {
            // A band switch below 0.5 drops the band before gain, mute or solo are looked at.
            if (P("band" + (b + 1)) < 0.5f) continue;
            var gain = gains.ElementAtOrDefault(b);
            // Bands without a gain component play at level 1.
            var level = gain?.Params.GetValueOrDefault("gain", 1) ?? 1;
            if (gain is not null && (gain.Params.GetValueOrDefault("mute") >= 0.5f || (anySolo && gain.Params.GetValueOrDefault("solo") < 0.5f))) continue;
            // A band's own chain runs in place on its buffers before summing, and the post chain
            // runs in place on the summed output.
            if (Device is not null && KorbenModule.BandChainComponent(Device, b) is { } chain && RunChain is not null)
                RunChain(chain, (bandL[b], bandR[b], bandL[b], bandR[b]), frames);
            for (var i = 0; i < frames; i++) { Node.OutL[i] += bandL[b][i] * level; Node.OutR[i] += bandR[b][i] * level; }
        }
        if (Device is not null && KorbenModule.BandChainComponent(Device, KorbenModule.Bands) is { } post && RunChain is not null)
            RunChain(post, (Node.OutL, Node.OutR, Node.OutL, Node.OutR), frames);
    }

    public override void Reset()
    {
        for (var s = 0; s < 4; s++) for (var k = 0; k < 4; k++) { lp[s, k].Reset(); hp[s, k].Reset(); }
    }
}

/// <summary>A cheap fingerprint of a component's values, to tell when a kernel must recompute its coefficients.</summary>
internal static class Checksum
{
    /// <summary>
    /// Each value is weighted by its position in the dictionary's enumeration, plus a small term
    /// from its key length. With a prefix only matching keys add to the sum, though the position
    /// still counts every key. An empty dictionary gives 0.
    /// </summary>
    public static double Of(Dictionary<string, float> values, string? prefix)
    {
        double sum = 0;
        var k = 0;
        foreach (var (key, value) in values)
        {
            k++;
            if (prefix is not null && !key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            sum += value * (1 + k * 0.6180339887) + key.Length * 1e-3;
        }
        return sum;
    }
}
