using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Reads a melodic loop as notes one sample could play: by its attacks (onsets, each note's pitch by YIN), by its held
/// pitches (a YIN pitch track cut into notes by a Viterbi pass) or by its periodicity (the same over an autocorrelation
/// track), and, on Auto, by whichever of the three rebuilds the loop closest.
/// </summary>
public static class MelodicLoopDecomposer
{
    /// <summary>Shortest note that can become the instrument.</summary>
    private const double MinInstrumentSeconds = 0.08;
    /// <summary>Longest stretch of a note the instrument keeps.</summary>
    private const double MaxInstrumentSeconds = 2;
    private const double MinHz = 40;
    private const double MaxHz = 2000;
    private const int LowestMidi = 24;
    private const int HighestMidi = 108;

    /// <summary>Which reading of the loop to keep.</summary>
    public enum NoteReader
    {
        Auto = 0,
        Attacks = 1,
        Pitch = 2,
        Periodicity = 3,
    }

    /// <summary>How far the notes read can be trusted.</summary>
    public enum Trust
    {
        /// <summary>The pitch track agrees with the notes.</summary>
        Consistent = 0,
        /// <summary>Much of the notes' time the pitch heard is not the note's: check them.</summary>
        PitchesDisagree = 1,
        /// <summary>No notes were found.</summary>
        NoNotes = 2,
    }

    /// <summary>
    /// The reading's settings: how quiet a struck note may be below the loudest (dB), how murky its pitch may be (the
    /// YIN aperiodicity, 0..1), how far off the sixteenth grid it may land (0.5 is anywhere), how long a held pitch must
    /// last to be a note, how much a held note resists changing pitch, and which reader's notes to keep.
    /// </summary>
    public sealed record Settings(double MinEnergyDb, double MaxTwm, double MaxGridDeviation, double MinHoldSeconds,
        double PitchJumpCost, NoteReader Reader)
    {
        public static Settings Default { get; } = new(-24, 0.6, 0.25, 0.12, 1.0, NoteReader.Auto);
    }

    /// <summary>A note read from the loop, in frames from the region's start; velocity 0..1 of the loudest note.</summary>
    public readonly record struct DetectedNote(long Start, long End, int Midi, float Velocity);

    /// <summary>One note of the loop cut out to play every note: its audio (at the loudest note's level) and its pitch.</summary>
    public sealed class InstrumentSample(short[] left, short[] right, int sampleRate, int rootMidi)
    {
        public short[] Left { get; } = left;
        public short[] Right { get; } = right;
        public int SampleRate { get; } = sampleRate;
        public int RootMidi { get; } = rootMidi;
    }

    /// <summary>
    /// A reading: the reader it came from ("onset", "sustain" or "autocorrelation"), its notes, the sample that plays
    /// them (null when no note rings long enough), how far the notes played by it are from the loop, and the verdict.
    /// </summary>
    public sealed class Result(string frontEnd, IReadOnlyList<DetectedNote> notes, InstrumentSample? instrument, double residualDb, Trust verdict)
    {
        public string FrontEnd { get; } = frontEnd;
        public IReadOnlyList<DetectedNote> Notes { get; } = notes;
        public InstrumentSample? Instrument { get; } = instrument;
        public double ResidualDb { get; } = residualDb;
        public Trust Verdict { get; } = verdict;
    }

    /// <summary>What every reading works from, measured once: the loop, its onsets, and per hop its level and two pitch readings.</summary>
    internal sealed class Track
    {
        public required short[] Left { get; init; }
        public required short[] Right { get; init; }
        public required float[] Mono { get; init; }
        public required int SampleRate { get; init; }
        public required double Bpm { get; init; }
        public required int Hop { get; init; }
        public required double[] LevelDb { get; init; }
        public required LoopDsp.PitchReading[] Yin { get; init; }
        public required LoopDsp.PitchReading[] Periodicity { get; init; }
        public required List<LoopDsp.Onset> Onsets { get; init; }
        public required float[] Envelope { get; init; }
        public long Frames => Mono.Length;
        public double LoudestDb => LevelDb.Length == 0 ? -150 : LevelDb.Max();
    }

    /// <summary>Measures the loop (its two sides from its first frame) for reading.</summary>
    internal static Track Measure(short[] left, short[] right, int sampleRate, double bpm, CancellationToken token)
    {
        var rate = Math.Max(1, sampleRate);
        var mono = LoopDsp.Mono(left, right);
        var window = 1;
        while (window < rate * 0.046) window <<= 1;
        var hop = window / 4;
        var hops = mono.Length / hop + 1;
        var level = new double[hops];
        var yin = new LoopDsp.PitchReading[hops];
        var periodicity = new LoopDsp.PitchReading[hops];
        for (var h = 0; h < hops; h++)
        {
            if ((h & 15) == 0) token.ThrowIfCancellationRequested();
            var start = h * hop - window / 2;
            double sum = 0;
            for (var i = Math.Max(0, start); i < Math.Min(mono.Length, start + window); i++) sum += mono[i] * mono[i];
            level[h] = sum <= 1e-12 ? -150 : 10 * Math.Log10(sum / window);
            if (level[h] < -90) { yin[h] = periodicity[h] = new LoopDsp.PitchReading(0, 1); continue; }
            yin[h] = LoopDsp.Yin(mono, start, window, rate, MinHz, MaxHz);
            periodicity[h] = LoopDsp.Autocorrelation(mono, start, window, rate, MinHz, MaxHz);
        }
        var envelope = LoopDsp.Envelope(mono);
        var onsets = LoopDsp.Onsets(mono, rate, envelope, token);
        return new Track
        {
            Left = left, Right = right, Mono = mono, SampleRate = rate, Bpm = bpm > 0 ? bpm : 120, Hop = hop,
            LevelDb = level, Yin = yin, Periodicity = periodicity, Onsets = onsets, Envelope = envelope,
        };
    }

    /// <summary>Reads the measured loop with the settings' reader; on Auto, every reader, keeping the closest rebuild.</summary>
    internal static Result Read(Track track, Settings settings, CancellationToken token)
    {
        var readers = settings.Reader switch
        {
            NoteReader.Attacks => ["onset"],
            NoteReader.Pitch => ["sustain"],
            NoteReader.Periodicity => ["autocorrelation"],
            _ => new[] { "onset", "sustain", "autocorrelation" },
        };
        Result? best = null;
        foreach (var frontEnd in readers)
        {
            token.ThrowIfCancellationRequested();
            var notes = frontEnd switch
            {
                "onset" => ByAttacks(track, settings),
                "sustain" => ByHeldPitch(track, track.Yin, 0.35, settings, token),
                _ => ByHeldPitch(track, track.Periodicity, 0.4, settings, token),
            };
            var instrument = PickInstrument(track, notes);
            var residual = instrument is null ? 0 : LoopDsp.SpectralResidualDb(track.Mono, RenderMono(track.Frames, track.SampleRate, notes, instrument), token);
            var result = new Result(frontEnd, notes, instrument, residual, Verdict(track, notes));
            if (best is null || (result.Notes.Count > 0 && (best.Notes.Count == 0 || result.ResidualDb < best.ResidualDb))) best = result;
        }
        return best!;
    }

    /// <summary>
    /// The notes by attacks: every onset whose pitch is clear enough, loud enough and near enough the grid starts a
    /// note, which lasts to the next one or until it has died away.
    /// </summary>
    private static List<DetectedNote> ByAttacks(Track track, Settings settings)
    {
        var rate = track.SampleRate;
        var sixteenth = rate * 60 / track.Bpm / 4;
        var onsets = track.Onsets.Where(o => o.Strength >= 0.04).OrderBy(o => o.Frame).ToList();
        var candidates = new List<(long Frame, int Midi, double LevelDb)>();
        for (var i = 0; i < onsets.Count; i++)
        {
            var on = onsets[i].Frame;
            var next = i + 1 < onsets.Count ? onsets[i + 1].Frame : track.Frames;
            var readings = Hops(track, on + (long)(0.02 * rate), Math.Min(next, on + (long)(0.2 * rate)))
                .Select(h => track.Yin[h]).Where(r => r.Hz > 0 && r.Aperiodicity < 0.95).ToList();
            if (readings.Count == 0)
                readings = Hops(track, on, next).Select(h => track.Yin[h]).Where(r => r.Hz > 0 && r.Aperiodicity < 0.95).ToList();
            if (readings.Count == 0) continue;
            var twm = Median(readings.Select(r => r.Aperiodicity));
            if (twm > settings.MaxTwm) continue;
            if (settings.MaxGridDeviation < 0.5)
            {
                var position = on / sixteenth;
                if (Math.Abs(position - Math.Round(position)) > settings.MaxGridDeviation) continue;
            }
            var midi = (int)Math.Round(Median(readings.Select(r => LoopDsp.Midi(r.Hz))));
            var levelDb = Hops(track, on, Math.Min(next, on + (long)(0.1 * rate))).Select(h => track.LevelDb[h]).DefaultIfEmpty(-150).Max();
            candidates.Add((on, Math.Clamp(midi, 0, 127), levelDb));
        }
        if (candidates.Count == 0) return [];
        var loudest = candidates.Max(c => c.LevelDb);
        var kept = candidates.Where(c => c.LevelDb >= loudest + settings.MinEnergyDb).ToList();
        var notes = new List<(long Start, long End, int Midi)>();
        for (var i = 0; i < kept.Count; i++)
        {
            var end = i + 1 < kept.Count ? kept[i + 1].Frame : track.Frames;
            notes.Add((kept[i].Frame, DiesAway(track, kept[i].Frame, end), kept[i].Midi));
        }
        return WithVelocities(track, notes);
    }

    /// <summary>
    /// The notes by held pitch: a Viterbi pass over the pitch track, each frame's cost how far its reading is from a
    /// note (an octave off costs less), a change of note costing the pitch-hold setting; each run of one note that
    /// lasts long enough is a note, split again where a strong attack re-strikes it.
    /// </summary>
    private static List<DetectedNote> ByHeldPitch(Track track, LoopDsp.PitchReading[] readings, double maxAperiodicity, Settings settings, CancellationToken token)
    {
        var hops = readings.Length;
        if (hops == 0) return [];
        const int States = HighestMidi - LowestMidi + 2; // 0 is silence
        const double SilenceCost = 3, DropoutCost = 3, VoicingChange = 2;
        var jump = settings.PitchJumpCost * 3;
        var floor = track.LoudestDb - 40;
        var cost = new double[States];
        var next = new double[States];
        var back = new byte[hops, States];
        for (var h = 0; h < hops; h++)
        {
            if ((h & 63) == 0) token.ThrowIfCancellationRequested();
            var r = readings[h];
            var voiced = r.Hz > 0 && r.Aperiodicity <= maxAperiodicity && track.LevelDb[h] >= floor;
            var m = voiced ? LoopDsp.Midi(r.Hz) : 0;
            double Observe(int s)
            {
                if (s == 0) return voiced ? SilenceCost : 0;
                if (!voiced) return DropoutCost;
                var note = LowestMidi + s - 1;
                var d = m - note;
                return Math.Min(Math.Min(d * d, 9), Math.Min((d - 12) * (d - 12), (d + 12) * (d + 12)) + 1.5);
            }
            if (h == 0)
            {
                for (var s = 0; s < States; s++) cost[s] = Observe(s);
                continue;
            }
            var bestNote = 1;
            for (var s = 2; s < States; s++) if (cost[s] < cost[bestNote]) bestNote = s;
            for (var s = 0; s < States; s++)
            {
                double from;
                int origin;
                if (s == 0)
                {
                    (from, origin) = cost[0] <= cost[bestNote] + VoicingChange ? (cost[0], 0) : (cost[bestNote] + VoicingChange, bestNote);
                }
                else
                {
                    (from, origin) = (cost[s], s);
                    if (cost[bestNote] + jump < from) (from, origin) = (cost[bestNote] + jump, bestNote);
                    if (cost[0] + VoicingChange < from) (from, origin) = (cost[0] + VoicingChange, 0);
                }
                next[s] = from + Observe(s);
                back[h, s] = (byte)origin;
            }
            (cost, next) = (next, cost);
        }
        var path = new int[hops];
        path[hops - 1] = Array.IndexOf(cost, cost.Min());
        for (var h = hops - 1; h > 0; h--) path[h - 1] = back[h, path[h]];

        var rate = track.SampleRate;
        var minHold = (long)(settings.MinHoldSeconds * rate);
        var notes = new List<(long Start, long End, int Midi)>();
        for (var h = 0; h < hops;)
        {
            var run = h;
            while (run < hops && path[run] == path[h]) run++;
            if (path[h] != 0)
            {
                var start = Math.Max(0, h * (long)track.Hop - track.Hop / 2);
                start = Math.Clamp(LoopDsp.Attack(track.Envelope, start, track.Hop), 0, track.Frames - 1);
                var end = Math.Min(track.Frames, (run - 1) * (long)track.Hop + track.Hop / 2);
                var midi = LowestMidi + path[h] - 1;
                if (end - start >= minHold)
                {
                    // A strong attack well inside the run strikes the note again.
                    var cuts = track.Onsets.Where(o => o.Strength >= 0.25 && o.Frame >= start + minHold && o.Frame <= end - minHold)
                        .Select(o => o.Frame).OrderBy(f => f).ToList();
                    var from = start;
                    foreach (var cut in cuts.Where(c => c - start >= minHold))
                    {
                        if (cut - from < minHold) continue;
                        notes.Add((from, cut, midi));
                        from = cut;
                    }
                    notes.Add((from, end, midi));
                }
            }
            h = run;
        }
        return WithVelocities(track, notes);
    }

    /// <summary>The notes with velocities: each one's peak, as a share of the loudest note's.</summary>
    private static List<DetectedNote> WithVelocities(Track track, List<(long Start, long End, int Midi)> notes)
    {
        var peaks = notes.Select(n => Peak(track.Mono, n.Start, n.End)).ToList();
        var loudest = peaks.DefaultIfEmpty(0).Max();
        return notes.Select((n, i) => new DetectedNote(n.Start, Math.Max(n.Start + 1, n.End), n.Midi,
            loudest <= 0 ? 1 : (float)Math.Clamp(peaks[i] / loudest, 0.05, 1))).ToList();
    }

    /// <summary>Where a note that may last to <paramref name="end"/> has died away: 30 dB under its peak, at least 20 ms on.</summary>
    private static long DiesAway(Track track, long start, long end)
    {
        var hops = Hops(track, start, end).ToList();
        if (hops.Count == 0) return end;
        var peak = hops.Max(h => track.LevelDb[h]);
        var earliest = start + (long)(0.02 * track.SampleRate);
        var peaked = false;
        foreach (var h in hops)
        {
            if (track.LevelDb[h] >= peak - 0.5) peaked = true;
            var frame = h * (long)track.Hop;
            if (peaked && frame > earliest && track.LevelDb[h] < peak - 30) return Math.Min(end, frame);
        }
        return end;
    }

    /// <summary>Whether the notes' pitches hold up: the share of their voiced time where the pitch track hears another note.</summary>
    private static Trust Verdict(Track track, IReadOnlyList<DetectedNote> notes)
    {
        if (notes.Count == 0) return Trust.NoNotes;
        int heard = 0, disagree = 0;
        foreach (var note in notes)
            foreach (var h in Hops(track, note.Start, note.End))
            {
                var r = track.Yin[h];
                if (r.Hz <= 0 || r.Aperiodicity >= 0.25) continue;
                heard++;
                if (Math.Abs(LoopDsp.Midi(r.Hz) - note.Midi) > 1) disagree++;
            }
        return heard > 0 && disagree > heard * 0.4 ? Trust.PitchesDisagree : Trust.Consistent;
    }

    /// <summary>
    /// The note that becomes the instrument: the longest that rings at least 80 ms, its first two seconds, brought up
    /// to the loudest note's level so a note's velocity gives back its own level.
    /// </summary>
    internal static InstrumentSample? PickInstrument(short[] left, short[] right, int sampleRate, IEnumerable<DetectedNote> notes)
    {
        var min = (long)(MinInstrumentSeconds * sampleRate);
        var chosen = notes.Where(n => n.End - n.Start >= min).OrderByDescending(n => n.End - n.Start).ThenBy(n => n.Start).FirstOrDefault();
        if (chosen.End - chosen.Start < min) return null;
        var length = (int)Math.Min(Math.Min(chosen.End, Math.Min(left.Length, right.Length)) - chosen.Start, (long)(MaxInstrumentSeconds * sampleRate));
        if (length <= 0) return null;
        var gain = 1 / Math.Max(0.05, chosen.Velocity);
        var fade = Math.Max(1, sampleRate / 200);
        var l = new short[length];
        var r = new short[length];
        for (var i = 0; i < length; i++)
        {
            var g = gain * (i >= length - fade ? (length - i) / (double)fade : 1);
            l[i] = LoopDsp.ToShort(left[chosen.Start + i] * g);
            r[i] = LoopDsp.ToShort(right[chosen.Start + i] * g);
        }
        return new InstrumentSample(l, r, sampleRate, chosen.Midi);
    }

    private static InstrumentSample? PickInstrument(Track track, IReadOnlyList<DetectedNote> notes) =>
        PickInstrument(track.Left, track.Right, track.SampleRate, notes);

    /// <summary>
    /// The notes played by the instrument over <paramref name="frames"/>: each note the sample pitched from its root
    /// (linear interpolation), at the note's velocity, cut at the note's end with a short fade.
    /// </summary>
    internal static SampleAudio Render(long frames, int sampleRate, IEnumerable<DetectedNote> notes, InstrumentSample instrument)
    {
        var left = new float[frames];
        var right = new float[frames];
        Play(frames, sampleRate, notes, instrument, (at, l, r) => { left[at] += l; right[at] += r; });
        return new SampleAudio(left.Select(v => LoopDsp.ToShort(v)).ToArray(), right.Select(v => LoopDsp.ToShort(v)).ToArray(), sampleRate);
    }

    private static float[] RenderMono(long frames, int sampleRate, IEnumerable<DetectedNote> notes, InstrumentSample instrument)
    {
        var mono = new float[frames];
        Play(frames, sampleRate, notes, instrument, (at, l, r) => mono[at] += (l + r) / 65536f);
        return mono;
    }

    private static void Play(long frames, int sampleRate, IEnumerable<DetectedNote> notes, InstrumentSample instrument, Action<long, float, float> add)
    {
        var fade = Math.Max(1, sampleRate / 200);
        var available = Math.Min(instrument.Left.Length, instrument.Right.Length) - 1;
        if (available < 1) return;
        foreach (var note in notes)
        {
            var ratio = Math.Pow(2, (note.Midi - instrument.RootMidi) / 12.0) * instrument.SampleRate / sampleRate;
            var length = (long)Math.Min(Math.Min(note.End, frames) - note.Start, available / ratio);
            var cut = length < available / ratio - 1;
            for (long i = 0; i < length; i++)
            {
                var at = note.Start + i;
                if (at < 0) continue;
                var position = i * ratio;
                var index = (int)position;
                var frac = (float)(position - index);
                var gain = note.Velocity * (cut && i >= length - fade ? (length - i) / (float)fade : 1f);
                var l = instrument.Left[index] + (instrument.Left[index + 1] - instrument.Left[index]) * frac;
                var r = instrument.Right[index] + (instrument.Right[index + 1] - instrument.Right[index]) * frac;
                add(at, l * gain, r * gain);
            }
        }
    }

    /// <summary>The hops whose centres fall in the frames.</summary>
    private static IEnumerable<int> Hops(Track track, long from, long to)
    {
        var first = (int)Math.Max(0, (from + track.Hop - 1) / track.Hop);
        var last = (int)Math.Min(track.LevelDb.Length - 1, (to - 1) / track.Hop);
        for (var h = first; h <= last; h++) yield return h;
    }

    private static double Peak(float[] mono, long from, long to)
    {
        double peak = 0;
        for (var i = Math.Max(0, from); i < Math.Min(mono.Length, to); i++) peak = Math.Max(peak, Math.Abs(mono[i]));
        return peak;
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        return sorted.Count == 0 ? 0 : sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }
}
