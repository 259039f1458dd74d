using System.Collections.Immutable;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Chopping one drum loop into a kit: the markers where it is cut (detected ones that follow the settings, and ones
/// the user pinned, added or moved), each change an undo step of the chop's own, and the grouping of the slices into
/// the pads of a kit, worked out from a snapshot so it can run off the UI thread.
/// </summary>
public sealed class DrumChopSession
{
    /// <summary>Pads a kit has; hits past them keep playing from the clip.</summary>
    public const int KitPads = CapacitorModule.Pads;

    /// <summary>Where a marker comes from: the detection (moves with the settings), a pin, or the user's hand.</summary>
    public enum MarkerKind
    {
        Detected = 0,
        Pinned = 1,
        Manual = 2,
    }

    /// <summary>The chop's settings: the detection's, whether one-off sounds get pads, and whether hand-placed markers snap to the hit.</summary>
    public sealed record ChopSettings(DrumLoopDecomposer.Settings Detection, bool KeepOneOffs, bool SnapToAttack)
    {
        public static ChopSettings Default { get; } = new(DrumLoopDecomposer.Settings.Default, true, true);
    }

    /// <summary>One cut: its frame (of the wave bank entry) and where it comes from.</summary>
    public sealed class Marker
    {
        internal Marker(long frame, MarkerKind kind, int onset)
        {
            Frame = frame;
            Kind = kind;
            Onset = onset;
        }

        public long Frame { get; }
        public MarkerKind Kind { get; }
        /// <summary>The detected onset the marker is or replaced; -1 for one added by hand.</summary>
        internal int Onset { get; }
    }

    /// <summary>The chop as it stood when grouping was asked for: what <see cref="Group"/> works from.</summary>
    public sealed class GroupingInput
    {
        internal GroupingInput(int version, ChopSettings settings, long[] cuts)
        {
            Version = version;
            Settings = settings;
            Cuts = cuts;
        }

        internal int Version { get; }
        internal ChopSettings Settings { get; }
        /// <summary>The cuts, in frames from the region's start.</summary>
        internal long[] Cuts { get; }
    }

    /// <summary>One pad of the kit: its place (0 up), a name from its sound, and how many hits it plays.</summary>
    public sealed record Pad(int Index, string Name, int Hits);

    /// <summary>How closely the kit plays the loop back: what is left of the loop's energy once the kit's take is taken from it, in dB.</summary>
    public sealed record Rebuild(double ResidualDb);

    /// <summary>
    /// The slices grouped into pads, for one version of the chop. <see cref="PadOfChop"/> has one entry per slice
    /// (the stretch before the first marker, then one after each): the pad, -1 when the slice is left out of the kit,
    /// -2 when it keeps playing from the clip.
    /// </summary>
    public sealed class Grouping
    {
        internal Grouping(int version, long[] cuts, int[] padOfChop, int[] layerOfChop, int[] sourceOfPad, IReadOnlyList<Pad> pads, Rebuild result)
        {
            Version = version;
            Cuts = cuts;
            PadOfChop = padOfChop;
            LayerOfChop = layerOfChop;
            SourceOfPad = sourceOfPad;
            Pads = pads;
            Result = result;
        }

        public int Version { get; }
        public int[] PadOfChop { get; }
        public IReadOnlyList<Pad> Pads { get; }
        public Rebuild Result { get; }
        internal long[] Cuts { get; }
        /// <summary>A second pad a stacked hit plays with its own, or -1.</summary>
        internal int[] LayerOfChop { get; }
        /// <summary>The slice whose sound each pad plays.</summary>
        internal int[] SourceOfPad { get; }
    }

    /// <summary>The part of the chop that undo takes back: the settings, the user's markers and the detected ones removed.</summary>
    private sealed record State(ChopSettings Settings, ImmutableList<UserMarker> User, ImmutableHashSet<int> Removed);

    /// <summary>A marker the user placed or pinned, in frames from the region's start.</summary>
    private readonly record struct UserMarker(long Frame, MarkerKind Kind, int Onset);

    private readonly DrumLoopDecomposer.Analysis analysis;
    private readonly StateHistory<State> history = new();
    private State state;
    private List<Marker> markers = [];

    /// <summary>
    /// Starts a chop of the analysed region, which starts at <paramref name="regionStart"/> of its entry and plays at
    /// <paramref name="bpm"/>. Cues already inside the region come in as pinned markers.
    /// </summary>
    public DrumChopSession(DrumLoopDecomposer.Analysis analysis, long regionStart, double bpm, IEnumerable<long> cueFrames, ChopSettings settings)
    {
        this.analysis = analysis;
        RegionStart = regionStart;
        Bpm = bpm > 0 ? bpm : 120;
        var user = cueFrames
            .Select(f => f - regionStart)
            .Where(f => f > 0 && f < analysis.Frames)
            .Distinct()
            .Select(f => new UserMarker(f, MarkerKind.Pinned, -1));
        state = new State(settings ?? ChopSettings.Default, [.. user], []);
        ReadMarkers();
    }

    /// <summary>The loop's tempo from its length: <paramref name="regionTicks"/> (192 a bar) played over <paramref name="regionFrames"/>.</summary>
    public static double LoopBpm(double regionTicks, long regionFrames, int sampleRate, int beatsPerBar)
    {
        if (regionTicks <= 0 || regionFrames <= 0 || sampleRate <= 0) return 120;
        var beats = regionTicks / LoopClip.TicksPerBar * Math.Max(1, beatsPerBar);
        return beats * 60 / (regionFrames / (double)sampleRate);
    }

    public double Bpm { get; }
    public long RegionStart { get; }
    public long RegionEnd => RegionStart + analysis.Frames;
    public ChopSettings Settings => state.Settings;
    /// <summary>Counts every change, undo and redo included.</summary>
    public int Version { get; private set; }
    /// <summary>The markers, in frame order.</summary>
    public IReadOnlyList<Marker> Markers => markers;
    public int PinnedCount => markers.Count(m => m.Kind == MarkerKind.Pinned);
    public bool CanUndo => history.CanUndo;
    public bool CanRedo => history.CanRedo;
    /// <summary>What <see cref="Undo"/> takes back; null when nothing.</summary>
    public string? UndoDescription => history.UndoDescription;

    private long SixteenthFrames => (long)Math.Max(1, analysis.SampleRate * 60 / Bpm / 4);

    /// <summary>New settings; <paramref name="record"/> false folds them into the last step (a slider still moving).</summary>
    public void SetSettings(ChopSettings settings, bool record)
    {
        if (settings is null || settings == state.Settings) return;
        if (record || !history.CanUndo) Change("change the chop settings", state with { Settings = settings });
        else Apply(state with { Settings = settings });
    }

    /// <summary>A marker by hand at <paramref name="frame"/> (of the entry), on the hit's attack when snapping.</summary>
    public void Add(long frame)
    {
        if (frame <= RegionStart || frame >= RegionEnd) return;
        var at = Snap(frame - RegionStart);
        if (markers.Any(m => Math.Abs(m.Frame - RegionStart - at) < EnvelopeTolerance)) return;
        Change("add a marker", state with { User = state.User.Add(new UserMarker(at, MarkerKind.Manual, -1)) });
    }

    /// <summary>Moves a marker to <paramref name="frame"/>; it becomes the user's, no longer following the settings.</summary>
    public void Move(int index, long frame)
    {
        if (index < 0 || index >= markers.Count || frame <= RegionStart || frame >= RegionEnd) return;
        var marker = markers[index];
        var at = Snap(frame - RegionStart);
        if (at == marker.Frame - RegionStart) return;
        var user = Without(state.User, marker).Add(new UserMarker(at, MarkerKind.Manual, marker.Onset));
        Change("move a marker", state with { User = user });
    }

    /// <summary>Removes a marker; a detected one stays away whatever the settings.</summary>
    public void Remove(int index)
    {
        if (index < 0 || index >= markers.Count) return;
        var marker = markers[index];
        var removed = marker.Onset >= 0 ? state.Removed.Add(marker.Onset) : state.Removed;
        Change("remove a marker", state with { User = Without(state.User, marker), Removed = removed });
    }

    /// <summary>Holds a marker where it is, whatever the settings.</summary>
    public void Pin(int index)
    {
        if (index < 0 || index >= markers.Count || markers[index].Kind == MarkerKind.Pinned) return;
        var marker = markers[index];
        var user = Without(state.User, marker).Add(new UserMarker(marker.Frame - RegionStart, MarkerKind.Pinned, marker.Onset));
        Change("pin a marker", state with { User = user });
    }

    /// <summary>Lets the settings decide a pinned or hand-placed marker again: it stays only where a hit is detected.</summary>
    public void Unpin(int index)
    {
        if (index < 0 || index >= markers.Count || markers[index].Kind == MarkerKind.Detected) return;
        var marker = markers[index];
        var removed = marker.Onset >= 0 ? state.Removed.Remove(marker.Onset) : state.Removed;
        Change("unpin a marker", state with { User = Without(state.User, marker), Removed = removed });
    }

    /// <summary>Pins every detected marker.</summary>
    public void PinAll()
    {
        var detected = markers.Where(m => m.Kind == MarkerKind.Detected).ToList();
        if (detected.Count == 0) return;
        var user = state.User.AddRange(detected.Select(m => new UserMarker(m.Frame - RegionStart, MarkerKind.Pinned, m.Onset)));
        Change("pin every marker", state with { User = user });
    }

    /// <summary>Drops every pin, hand-placed marker and removal: the markers are what the settings detect.</summary>
    public void Reset()
    {
        if (state.User.IsEmpty && state.Removed.IsEmpty) return;
        Change("reset the markers", state with { User = [], Removed = [] });
    }

    public void Undo()
    {
        if (history.Undo(state) is { } before) Apply(before);
    }

    public void Redo()
    {
        if (history.Redo(state) is { } after) Apply(after);
    }

    /// <summary>The markers as cues (unnamed), in frame order.</summary>
    public List<SampleCue> MarkersAsCues() => markers.Select(m => new SampleCue(m.Frame, null)).ToList();

    /// <summary>A snapshot of the chop for <see cref="Group"/>.</summary>
    public GroupingInput CaptureGroupingInput() =>
        new(Version, state.Settings, markers.Select(m => m.Frame - RegionStart).ToArray());

    /// <summary>
    /// Groups the slices of the snapshot into pads: each hit joins the pad whose sound its own matches within the
    /// match setting (louder hits first, so a pad plays its loudest hit), a one-off that two repeating pads together
    /// explain is played as that layer, and the kit keeps the repeating drums first, then one-offs while pads are free.
    /// </summary>
    public Grouping Group(GroupingInput input, CancellationToken token)
    {
        var detection = input.Settings.Detection;
        var cuts = input.Cuts;
        var slices = cuts.Length + 1;
        var starts = new long[slices];
        var ends = new long[slices];
        for (var i = 0; i < slices; i++)
        {
            starts[i] = i == 0 ? 0 : cuts[i - 1];
            ends[i] = i == slices - 1 ? analysis.Frames : cuts[i];
        }
        var prints = new float[slices][];
        var energy = new double[slices];
        var centroid = new double[slices];
        for (var i = 0; i < slices; i++)
        {
            token.ThrowIfCancellationRequested();
            prints[i] = DrumLoopDecomposer.Fingerprint(analysis, starts[i], ends[i], out energy[i], out centroid[i]);
        }
        var loudest = energy.Length == 0 ? 0 : energy.Max();

        // Hits into groups, loudest first: the first of a group is the sound its pad plays.
        var groups = new List<List<int>>();
        foreach (var slice in Enumerable.Range(0, slices).Where(i => energy[i] > loudest * 1e-5).OrderByDescending(i => energy[i]))
        {
            token.ThrowIfCancellationRequested();
            var best = -1;
            var bestResidual = double.MaxValue;
            for (var g = 0; g < groups.Count; g++)
            {
                var residual = DrumLoopDecomposer.Residual(prints[slice], prints[groups[g][0]]);
                if (residual < bestResidual) { bestResidual = residual; best = g; }
            }
            if (best >= 0 && bestResidual <= detection.DuplicateResidual) groups[best].Add(slice);
            else groups.Add([slice]);
        }

        // A one-off that is two repeating drums at once plays as those two.
        var folded = new Dictionary<int, (List<int> Primary, List<int> Layer)>();
        if (detection.LayerFoldCeiling > 0)
        {
            var repeating = groups.Where(g => g.Count > 1).ToList();
            foreach (var group in groups.Where(g => g.Count == 1).ToList())
            {
                token.ThrowIfCancellationRequested();
                var hit = group[0];
                var best = (Residual: double.MaxValue, A: (List<int>?)null, B: (List<int>?)null, GainA: 0.0, GainB: 0.0);
                for (var a = 0; a < repeating.Count; a++)
                    for (var b = a + 1; b < repeating.Count; b++)
                    {
                        var r = DrumLoopDecomposer.LayerResidual(prints[hit], prints[repeating[a][0]], prints[repeating[b][0]], out var ga, out var gb);
                        if (r < best.Residual) best = (r, repeating[a], repeating[b], ga * Math.Sqrt(energy[repeating[a][0]]), gb * Math.Sqrt(energy[repeating[b][0]]));
                    }
                if (best.A is null || best.B is null || best.Residual > detection.LayerFoldCeiling) continue;
                groups.Remove(group);
                folded[hit] = best.GainA >= best.GainB ? (best.A, best.B) : (best.B, best.A);
            }
        }
        var layered = folded.ToDictionary(f => f.Key, f => (Primary: groups.IndexOf(f.Value.Primary), Layer: groups.IndexOf(f.Value.Layer)));

        // The kit: repeating drums first (most hits first), then one-offs while pads are free.
        var order = Enumerable.Range(0, groups.Count)
            .OrderByDescending(g => groups[g].Count > 1)
            .ThenByDescending(g => groups[g].Count)
            .ThenBy(g => groups[g].Min())
            .ToList();
        var kept = order
            .Where(g => groups[g].Count > 1 || input.Settings.KeepOneOffs)
            .Take(KitPads)
            .OrderBy(g => centroid[groups[g][0]])
            .ToList();
        var padOfGroup = Enumerable.Repeat(-1, groups.Count).ToArray();
        var pads = new List<Pad>();
        var sourceOfPad = new int[kept.Count];
        var names = new Dictionary<string, int>();
        foreach (var g in kept)
        {
            var baseName = DrumName(centroid[groups[g][0]]);
            names[baseName] = names.GetValueOrDefault(baseName) + 1;
            var name = names[baseName] == 1 ? baseName : baseName + " " + names[baseName];
            padOfGroup[g] = pads.Count;
            sourceOfPad[pads.Count] = groups[g][0];
            pads.Add(new Pad(pads.Count, name, groups[g].Count + layered.Count(l => l.Value.Primary == g || l.Value.Layer == g)));
        }

        var padOfChop = Enumerable.Repeat(-1, slices).ToArray();
        var layerOfChop = Enumerable.Repeat(-1, slices).ToArray();
        for (var g = 0; g < groups.Count; g++)
            foreach (var slice in groups[g])
                padOfChop[slice] = padOfGroup[g] >= 0 ? padOfGroup[g]
                    : groups[g].Count > 1 || input.Settings.KeepOneOffs ? -2 : -1;
        foreach (var (slice, (primary, layer)) in layered)
        {
            padOfChop[slice] = padOfGroup[primary] >= 0 ? padOfGroup[primary] : -2;
            layerOfChop[slice] = padOfGroup[primary] >= 0 ? padOfGroup[layer] : -1;
        }

        var grouping = new Grouping(input.Version, cuts, padOfChop, layerOfChop, sourceOfPad, pads, new Rebuild(0));
        token.ThrowIfCancellationRequested();
        var rebuilt = RenderMono(grouping);
        return new Grouping(input.Version, cuts, padOfChop, layerOfChop, sourceOfPad, pads,
            new Rebuild(LoopDsp.ResidualDb(analysis.Mono, rebuilt)));
    }

    /// <summary>One pass of the loop as the kit plays it: each slice by its pad (and layer), the clip's own audio where a slice stays with the clip.</summary>
    public SampleAudio RenderKit(Grouping grouping)
    {
        var frames = (int)analysis.Frames;
        var left = new float[frames];
        var right = new float[frames];
        Render(grouping, (slice, from, to, gain, at) =>
        {
            for (var i = 0; i < to - from; i++)
            {
                left[at + i] += analysis.Left[from + i] * gain(i);
                right[at + i] += analysis.Right[from + i] * gain(i);
            }
        });
        return new SampleAudio(left.Select(v => LoopDsp.ToShort(v)).ToArray(), right.Select(v => LoopDsp.ToShort(v)).ToArray(), analysis.SampleRate);
    }

    /// <summary>Which pad a piece of the clip cut at the markers plays on: by the slice it starts at; none for a slice without a pad.</summary>
    public Func<SampleClipSlicing.Piece, SampleCuePads.PadAssignment?> Assigner(Grouping grouping)
    {
        var starts = new long[grouping.Cuts.Length + 1];
        for (var i = 1; i < starts.Length; i++) starts[i] = grouping.Cuts[i - 1];
        var regionStart = RegionStart;
        var frames = analysis.Frames;
        return piece =>
        {
            var frame = piece.StartFrame - regionStart;
            if (frame < -EnvelopeTolerance || frame >= frames) return null;
            var nearest = 0;
            for (var i = 1; i < starts.Length; i++)
                if (Math.Abs(starts[i] - frame) < Math.Abs(starts[nearest] - frame)) nearest = i;
            var pad = grouping.PadOfChop[nearest];
            return pad >= 0 && pad < grouping.Pads.Count ? new SampleCuePads.PadAssignment(pad, grouping.Pads[pad].Name) : null;
        };
    }

    /// <summary>Frames within which two cuts are the same cut (one envelope block either side).</summary>
    private const int EnvelopeTolerance = LoopDsp.EnvelopeBlock * 2;

    private float[] RenderMono(Grouping grouping)
    {
        var mono = new float[analysis.Frames];
        Render(grouping, (slice, from, to, gain, at) =>
        {
            for (var i = 0; i < to - from; i++) mono[at + i] += analysis.Mono[from + i] * gain(i);
        });
        return mono;
    }

    /// <summary>
    /// Walks the kit's take of the loop: for each slice, the stretch of the loop's audio that sounds there (the pad's
    /// hit, the layer's, or the slice itself), cut at the slice's end with a short fade.
    /// </summary>
    private void Render(Grouping grouping, Action<int, int, int, Func<int, float>, int> copy)
    {
        var cuts = grouping.Cuts;
        long Start(int slice) => slice == 0 ? 0 : cuts[slice - 1];
        long End(int slice) => slice == cuts.Length ? analysis.Frames : cuts[slice];
        var fade = Math.Max(1, analysis.SampleRate / 500);
        void Play(int source, int slice)
        {
            var at = (int)Start(slice);
            var length = (int)Math.Min(End(slice) - at, End(source) - Start(source));
            var from = (int)Start(source);
            var cut = length < End(source) - Start(source);
            copy(slice, from, from + length, i => cut && i >= length - fade ? (length - i) / (float)fade : 1f, at);
        }
        for (var slice = 0; slice <= cuts.Length; slice++)
        {
            var pad = grouping.PadOfChop[slice];
            if (pad == -2) Play(slice, slice);
            else if (pad >= 0) Play(grouping.SourceOfPad[pad], slice);
            if (pad >= 0 && grouping.LayerOfChop[slice] is >= 0 and var layer) Play(grouping.SourceOfPad[layer], slice);
        }
    }

    /// <summary>A name for a drum from where its sound's weight sits.</summary>
    private static string DrumName(double centroidHz) => centroidHz switch
    {
        < 350 => "Kick",
        < 3000 => "Snare",
        < 6500 => "Perc",
        _ => "Hat",
    };

    /// <summary>The attack under a hand-placed frame when snapping is on (frames from the region's start).</summary>
    private long Snap(long frame) =>
        state.Settings.SnapToAttack ? Math.Clamp(analysis.SnapToAttack(frame), 1, analysis.Frames - 1) : frame;

    /// <summary>The user's markers less the one <paramref name="marker"/> is, when it is the user's.</summary>
    private ImmutableList<UserMarker> Without(ImmutableList<UserMarker> user, Marker marker) =>
        marker.Kind == MarkerKind.Detected ? user : user.RemoveAll(u => u.Frame == marker.Frame - RegionStart);

    private void Change(string what, State next)
    {
        history.Record(what, state);
        Apply(next);
    }

    private void Apply(State next)
    {
        state = next;
        Version++;
        ReadMarkers();
    }

    /// <summary>
    /// The markers from the state: the user's, then the detected onsets strong enough for the threshold, strongest
    /// first, each kept only when it is at least the minimum gap from every marker already kept and the region's start.
    /// </summary>
    private void ReadMarkers()
    {
        var detection = state.Settings.Detection;
        var gap = Math.Max(1, (long)(detection.MinGapSixteenths * SixteenthFrames));
        var kept = state.User.Select(u => (u.Frame, u.Kind, u.Onset)).ToList();
        var owned = state.User.Where(u => u.Onset >= 0).Select(u => u.Onset).ToHashSet();
        var taken = kept.Select(k => k.Frame).Append(0).ToList();
        var onsets = analysis.Onsets;
        foreach (var index in Enumerable.Range(0, onsets.Count).OrderByDescending(i => onsets[i].Strength))
        {
            var onset = onsets[index];
            if (onset.Strength < detection.OnsetThreshold) break;
            if (owned.Contains(index) || state.Removed.Contains(index)) continue;
            if (onset.Frame <= 0 || onset.Frame >= analysis.Frames - EnvelopeTolerance) continue;
            if (taken.Any(f => Math.Abs(f - onset.Frame) < gap)) continue;
            kept.Add((onset.Frame, MarkerKind.Detected, index));
            taken.Add(onset.Frame);
        }
        markers = kept.OrderBy(k => k.Frame).Select(k => new Marker(RegionStart + k.Frame, k.Kind, k.Onset)).ToList();
    }
}
