using System.Diagnostics;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;

namespace RalriTor.Data;

/// <summary>
/// Play a clip in time with the song.
///
/// The clip is stretched once - fit the tempo, keep the pitch - and looped from the bar.
/// </summary>
public static class PlayInTime
{
    /// <summary>
    /// Both are read from the user preferences on first use and kept here afterwards.
    /// </summary>
    static bool? enabled;
    static double? multiplier;

    public static event Action? Changed;

    /// <summary>The stretch algorithm the preview asks for.</summary>
    public const string PreviewAlgorithm = "signalsmith-lite";

    /// <summary>Turning it on and off; kept in the user preferences.</summary>
    public static bool Enabled
    {
        get => enabled ??= UserPreferences.PlayInTime;
        set
        {
            // Compared through the getter, so the stored preference is loaded first. Setting the
            // same value writes nothing and raises no Changed.
            if (Enabled == value) return;

            enabled = value;
            UserPreferences.PlayInTime = value;

            // Turning it off stops a loop that is already playing, whether or not that loop was
            // fitted.
            if (!value && LoopPreview.IsLooping) Stop();

            Changed?.Invoke();
        }
    }

    /// <summary>How many times the clip's bars the fitted loop lasts; kept in the user preferences.</summary>
    public static double Multiplier
    {
        get => multiplier ??= UserPreferences.PlayInTimeLength;
        set
        {
            // Normalised before the comparison, so two inputs that normalise alike raise no
            // Changed.
            var next = PreviewTiming.NormaliseMultiplier(value);
            if (Multiplier == next) return;

            multiplier = next;
            UserPreferences.PlayInTimeLength = next;
            Changed?.Invoke();
        }
    }

    /// <summary>What the last play did.</summary>
    public static Report? Last { get; private set; }

    /// <summary>
    /// Subscribed once for the life of the process. The handler measures how far the first loop top
    /// landed from its bar.
    /// </summary>
    static PlayInTime()
    {
        LoopPreview.LoopAudible += OnLoopAudible;
    }

    /// <summary>What a clip of the last play was, and how it was fitted.</summary>
    public sealed class Report
    {
        public string Key { get; init; } = "";
        public bool InTime { get; init; }
        public string Why { get; init; } = "";

        /// <summary>What the clip declares; 0 when it does not declare one.</summary>
        public double SourceBars { get; init; }

        public double Multiplier { get; init; }

        public int SourceFrames { get; init; }

        public int SourceRate { get; init; }

        public int TargetFrames { get; init; }

        public double Ratio { get; init; }

        public double SourceBpm { get; init; }

        public double SongBpm { get; init; }

        public bool KeepPitch { get; init; }

        /// <summary>Whether the song was playing when the fitted loop was submitted.</summary>
        public bool TransportPlaying { get; init; }

        /// <summary>The heard position, in bars, when the clip was chosen.</summary>
        public double ClickBars { get; init; }

        /// <summary>The heard position, in bars, when the fitted loop was submitted.</summary>
        public double SubmitBars { get; init; }

        /// <summary>Milliseconds from reading the phase to the stretched loop being ready.</summary>
        public double StretchMs { get; init; }

        public int BarFrames { get; init; }

        public double SourceHz { get; init; }

        public int StartOffsetFrames { get; init; }

        public double FittedHz { get; init; }

        /// <summary>The bar the loop is anchored to; NaN when the song was stopped.</summary>
        public double AnchorBar { get; init; }

        public string Algorithm { get; init; } = "";

        /// <summary>The heard position when the loop's top first became audible; NaN until then.</summary>
        public double HeardBarsAtLoopTop { get; set; } = double.NaN;

        /// <summary>How far the loop's top was off the bar, in milliseconds; NaN until measured.</summary>
        public double PhaseErrorMs { get; set; } = double.NaN;
    }

    /// <summary>The song position, in bars, as it is heard now.</summary>
    public static double HeardBarsNow()
    {
        return HeardBarsAt(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    }

    /// <summary>The song position, in bars, as it was heard at the given stopwatch time.</summary>
    static double HeardBarsAt(double stopwatchSeconds)
    {
        // While the song is stopped the bridge position is used as it is, with no mapping from
        // heard frames.
        if (!SongAudioBridge.IsPlaying) return SongAudioBridge.PositionBars;

        var heard = SongAudioBridge.HeardStreamFrameAt(stopwatchSeconds);
        if (heard is double frame && frame >= 0
            && SongAudioBridge.CopyHeardSpans((long)Math.Floor(frame), 1, SpanBuffer) > 0
        )
        {
            var span = SpanBuffer[0];
            // The + 1 keeps a fractional frame inside the span's last frame. For example,
            // StreamFrame 1000 with Frames 512 accepts frames up to, but not including, 1513. With
            // SongFrame 192000, an offset of 48000 and BarFrames 96000, this gives 2.5 bars.
            if (span.BarFrames > 0 && frame >= span.StreamFrame && frame < span.StreamFrame + span.Frames + 1)
            {
                return (span.SongFrame + (frame - span.StreamFrame)) / span.BarFrames;
            }
        }

        return SongAudioBridge.PositionBars;
    }

    /// <summary>
    /// Reused on every call so reading the position allocates nothing; only element 0 is read.
    /// </summary>
    static readonly PlayheadSpan[] SpanBuffer = new PlayheadSpan[2];

    /// <summary>
    /// The recently fitted loops, keyed by what made them, so the same clip at the same target is
    /// not stretched again.
    /// </summary>
    static readonly List<(object Source, int From, int Count, int Target, bool KeepPitch, string Algorithm, short[] Left, short[] Right)> Fitted = new();
    /// <summary>
    /// When full, the oldest entry is dropped. A lookup does not move an entry, so eviction follows
    /// insertion order.
    /// </summary>
    const int FittedCapacity = 8;

    static string? fittingKey;
    /// <summary>
    /// Play and Stop both bump this. A fit still running holds the older value and must not submit
    /// once it differs.
    /// </summary>
    static int generation;

    static string? currentKey;

    /// <summary>How many bars a bank entry lasts; 0 when that is not known.</summary>
    public static double BankEntryBars(WaveBankEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A declared length wins. A loop entry that carries no PCM of its own counts as 4 bars.
        // Anything else returns 0, which Play reports as "tempo unknown".
        if (entry.DeclaredBars is double bars && bars > 0) return bars;
        if (!entry.LoopId.HasValue || entry.Pcm != null || entry.PcmWv != null) return 0;
        return 4;
    }

    /// <summary>Whether the clip is being fitted to the song and not playing yet.</summary>
    public static bool IsFitting(string key)
    {
        // A null key never counts as fitting, even while fittingKey is null.
        return key != null && fittingKey == key;
    }

    /// <summary>Whether the clip is the one looping now.</summary>
    public static bool IsLooping(string key)
    {
        return LoopPreview.IsLooping && currentKey == key;
    }

    /// <summary>
    /// Plays the clip, fitted to the song when play in time is on and the clip's length in bars is
    /// known; otherwise as it is.
    /// </summary>
    public static void Play(string key, short[] left, short[] right, int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        // Bumped first, so any fit still in flight finds itself stale and submits nothing.
        generation++;
        currentKey = key;
        fittingKey = null;

        var song = SequencerModel.Current().Song;
        // Frames both channels hold from `from`, capped by count. For example, left 1000, right
        // 900, from 100 and count 2000 give 800. The result is zero or negative when nothing is
        // left.
        var available = Math.Min(Math.Min(left.Length, right.Length) - Math.Max(0, from), count);
        // The first failing condition names the reason. `!(sourceBars > 0)` also catches NaN.
        var why = !Enabled ? "off"
            : song is null ? "no song"
            : !(sourceBars > 0) ? "tempo unknown"
            : available <= 0 ? "no audio"
            : "";

        if (why.Length > 0)
        {
            Last = new Report
            {
                Key = key,
                InTime = false,
                Why = why,
                SourceBars = sourceBars,
                SourceFrames = Math.Max(0, available),
                SourceRate = sampleRate,
            };
            LoopPreview.Play(left, right, from, count, sampleRate, source, key);
            return;
        }

        fittingKey = key;
        // Fire and forget: the generation ticket, not this task, decides whether its result is
        // used.
        _ = PlayInTimeAsync(generation, key, song, left, right, from, available, sampleRate, source, sourceBars);
    }

    public static void Toggle(string key, short[] left, short[] right, int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        if (IsLooping(key))
        {
            Stop();
            return;
        }

        Play(key, left, right, from, count, sampleRate, source, sourceBars);
    }

    public static void Stop()
    {
        generation++;
        currentKey = null;
        fittingKey = null;
        LoopPreview.Stop();
    }

    static async Task PlayInTimeAsync(int ticket, string key, Song song, short[] left, short[] right, int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        try { await PlayFittedAsync(ticket, key, song, left, right, from, count, sampleRate, source, sourceBars); }
        finally
        {
            // Cleared only while no newer Play or Stop has happened; otherwise a newer clip's
            // fitting flag would be wiped.
            if (ticket == generation) fittingKey = null;
        }
    }

    static async Task PlayFittedAsync(int ticket, string key, Song song, short[] left, short[] right, int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        var rate = SongAudioBridge.EngineRate;
        var barFrames = SongTiming.BarFrames(song, rate);
        var multiplier = Multiplier;
        var target = PreviewTiming.TargetFrames(sourceBars, multiplier, barFrames);

        // Read before the stretch, so the report can compare the position at the click with the
        // position at submission.
        var clickBars = HeardBarsNow();
        var clock = Stopwatch.StartNew();
        // The cache matches `left` by reference. A new array with the same samples misses and is
        // stretched again.
        var fitted = FindFitted(left, from, count, target, keepPitch: true, PreviewAlgorithm);
        if (fitted == null)
        {
            try
            {
                fitted = await Task.Run(() => PreviewStretch.Fit(
                    left, right, from, count, sampleRate, rate, target,
                    keepPitch: true,
                    PreviewAlgorithm
                ));
                // Only a successful stretch is cached. It stays cached even when the play has gone
                // stale by the time it returns.
                Remember(left, from, count, target, keepPitch: true, PreviewAlgorithm, fitted.Value.Left, fitted.Value.Right);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[preview] play in time: the stretch failed, playing as it is: {ex.Message}");
                // The unfitted fallback plays only if this is still the latest request.
                if (ticket == generation) LoopPreview.Play(left, right, from, count, sampleRate, source, key);
                return;
            }
        }

        var stretchMs = clock.Elapsed.TotalMilliseconds;
        // A stale request or an empty result plays nothing.
        if (ticket != generation || fitted.Value.Left.Length == 0)
        {
            return;
        }

        var transportPlaying = SongAudioBridge.IsPlaying;
        // The phase is read after the stretch, so the start offset matches the moment of
        // submission and not the click.
        var heard = HeardBarsNow();
        var start = PreviewTiming.PhaseOffsetFrames(heard, barFrames, fitted.Value.Left.Length, transportPlaying);

        Last = new Report
        {
            Key = key,
            InTime = true,
            SourceBars = sourceBars,
            Multiplier = multiplier,
            SourceFrames = count,
            SourceRate = sampleRate,
            TargetFrames = target,
            Ratio = PreviewTiming.StretchRatio((int)Math.Round(count * (double)rate / sampleRate), target),
            SourceBpm = PreviewTiming.SourceBpm(count, sampleRate, sourceBars, SongTiming.QuarterNotesPerBar(song)),
            SongBpm = song.Bpm,
            KeepPitch = true,
            TransportPlaying = transportPlaying,
            ClickBars = clickBars,
            SubmitBars = heard,
            Algorithm = PreviewAlgorithm,
            SourceHz = PreviewStretch.ZeroCrossingHz(left, sampleRate, from, count),
            // rate, not sampleRate: the fitted loop is at the engine rate.
            FittedHz = PreviewStretch.ZeroCrossingHz(fitted.Value.Left, rate),
            AnchorBar = transportPlaying ? PreviewTiming.PreviousBar(heard) : double.NaN,
            StartOffsetFrames = start,
            BarFrames = barFrames,
            StretchMs = stretchMs,
        };
        LoopPreview.PlayLooped(fitted.Value.Left, fitted.Value.Right, rate, start, source, key);
    }

    static void OnLoopAudible(double stopwatchSeconds)
    {
        var report = Last;
        // The loop top is measured once per report, and only when the song is playing and the loop
        // has an anchor bar.
        if (report is null || !report.InTime
            || !double.IsNaN(report.HeardBarsAtLoopTop)
            || !SongAudioBridge.IsPlaying
            || double.IsNaN(report.AnchorBar)
            || report.BarFrames <= 0
        ) return;

        var heard = HeardBarsAt(stopwatchSeconds);
        // How many bars the loop spans. For example, TargetFrames 192000 over BarFrames 48000
        // gives 4.
        var cycles = report.TargetFrames / (double)report.BarFrames;
        report.HeardBarsAtLoopTop = heard;
        // Bars are converted to milliseconds through engine frames. For example, 0.01 bar × 96000
        // frames × 1000 / 48000 Hz gives 20 ms.
        report.PhaseErrorMs = PreviewTiming.PhaseErrorBars(
            heard, report.AnchorBar, cycles
        ) * report.BarFrames * 1000 / SongAudioBridge.EngineRate;
    }

    static (short[] Left, short[] Right)? FindFitted(object source, int from, int count, int target, bool keepPitch, string algorithm)
    {
        foreach (var entry in Fitted)
        {
            if (entry.Source == source && entry.From == from && entry.Count == count && entry.Target == target
                && entry.KeepPitch == keepPitch && string.Equals(entry.Algorithm, algorithm, StringComparison.Ordinal))
            {
                return (entry.Left, entry.Right);
            }
        }

        return null;
    }

    static void Remember(object source, int from, int count, int target, bool keepPitch, string algorithm, short[] left, short[] right)
    {
        if (Fitted.Count >= FittedCapacity) Fitted.RemoveAt(0);
        Fitted.Add((source, from, count, target, keepPitch, algorithm, left, right));
    }
}
