using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// One recording pass of automation: what each touched control did while the song played, as runs of points
/// over the lane's existing ones. The channel's automation mode decides a run's end: in Touch a run ends when the
/// control is let go, in Latch and Write it holds the last value until playback stops. Read (and None) record
/// nothing.
/// </summary>
public sealed class AutomationPass
{
    /// <summary>How long after the last change, with the mouse up, a Touch run counts as let go.</summary>
    private const long ReleaseMs = 400;

    private const float Epsilon = 1e-6f;

    /// <summary>What was recorded for one control.</summary>
    public sealed class Take
    {
        internal Take(AutomationTarget target, AutomationMode mode, float value, IReadOnlyList<AutomationPoint>? points)
        {
            Target = target;
            Mode = mode;
            Value = value;
            LaneExisted = points != null;
            OriginalPoints = points?.Select(Copy).ToList() ?? new List<AutomationPoint>();
        }

        public AutomationTarget Target { get; }

        /// <summary>The automation mode of the channel when the control was first touched.</summary>
        public AutomationMode Mode { get; internal set; }

        /// <summary>Whether the lane was there before the pass; a new one is made when the pass is committed.</summary>
        public bool LaneExisted { get; }

        /// <summary>The lane's points before the pass.</summary>
        public List<AutomationPoint> OriginalPoints { get; }

        /// <summary>The finished runs, in the order written.</summary>
        public List<List<AutomationPoint>> Runs { get; } = new();

        /// <summary>The run being written now; null between runs.</summary>
        public List<AutomationPoint>? Current { get; internal set; }

        /// <summary>The control's value as last seen.</summary>
        public float Value { get; internal set; }

        internal bool Changed;
        internal long LastChangeMs;
    }

    private readonly List<Take> takes = new();

    /// <summary>Every control the pass watches or has recorded.</summary>
    public IReadOnlyList<Take> Takes => takes;

    /// <summary>Whether nothing has been written yet.</summary>
    public bool IsEmpty => takes.All(t => t.Runs.Count == 0 && t.Current == null);

    /// <summary>The lane of <paramref name="channel"/> that drives <paramref name="target"/>, or null.</summary>
    public static AutomationLane? FindLane(Channel channel, AutomationTarget target)
        => channel?.AutomationLanes.Find(l => l.ModuleInstanceId == target.ModuleInstanceId
            && string.Equals(l.ParamId, target.ParamId, StringComparison.Ordinal));

    /// <summary>Watches a control of a Touch channel from the start of playback, so a change made outside the edit history is recorded too.</summary>
    public void Arm(AutomationTarget target, float value, double beat, IReadOnlyList<AutomationPoint>? points)
    {
        if (Find(target) == null) takes.Add(new Take(target, AutomationMode.Touch, value, points));
    }

    /// <summary>A control was moved from <paramref name="from"/> to <paramref name="to"/> at <paramref name="beat"/>.</summary>
    public void Touch(AutomationTarget target, AutomationMode mode, float from, float to, double beat, long nowMs,
        IReadOnlyList<AutomationPoint>? points)
    {
        if (mode is AutomationMode.Read or AutomationMode.None) return;
        var take = Find(target);
        if (take == null)
        {
            take = new Take(target, mode, from, points);
            takes.Add(take);
        }
        take.Mode = mode;
        if (take.Current == null) take.Current = new List<AutomationPoint> { Point(beat, from) };
        Append(take.Current, beat, to);
        take.Value = to;
        take.Changed = false;
        take.LastChangeMs = nowMs;
    }

    /// <summary>The control's value now, as read from the device; a change is written at the next <see cref="Tick"/>.</summary>
    public void SetValue(AutomationTarget target, float value)
    {
        var take = Find(target);
        if (take == null || Math.Abs(take.Value - value) <= Epsilon) return;
        take.Value = value;
        take.Changed = true;
    }

    /// <summary>Once a frame while playing: writes the values that changed, and ends the Touch runs that were let go.</summary>
    public void Tick(double beat, bool mouseDown, long nowMs)
    {
        foreach (var take in takes)
        {
            if (take.Changed)
            {
                take.Changed = false;
                take.LastChangeMs = nowMs;
                take.Current ??= new List<AutomationPoint>();
                Append(take.Current, beat, take.Value);
            }
            if (take.Current == null) continue;
            if (take.Mode == AutomationMode.Touch && !mouseDown && nowMs - take.LastChangeMs >= ReleaseMs)
                EndRun(take, beat);
        }
    }

    /// <summary>A control the player held was let go at <paramref name="beat"/>: the Touch runs end there at once; Latch and Write ones hold.</summary>
    public void Release(double beat)
    {
        foreach (var take in takes)
            if (take.Mode == AutomationMode.Touch && take.Current != null) EndRun(take, beat);
    }

    /// <summary>Playback stopped at <paramref name="beat"/>: every run still open holds its last value to there and ends.</summary>
    public void Finish(double beat)
    {
        foreach (var take in takes)
            if (take.Current != null) EndRun(take, beat);
    }

    /// <summary>
    /// The lane's points with the take's runs written over them: points of the lane inside a run's span give way
    /// to the run's. With <paramref name="thinWrittenRuns"/>, a run's points that add nothing (within
    /// <paramref name="tolerance"/> of the line through their neighbours) are left out.
    /// </summary>
    public static List<AutomationPoint> Result(Take take, float tolerance, bool thinWrittenRuns)
    {
        var runs = take.Runs.ToList();
        if (take.Current is { Count: > 0 } current) runs.Add(current);
        var result = take.OriginalPoints.Select(Copy).ToList();
        foreach (var run in runs)
        {
            if (run.Count == 0) continue;
            double start = run[0].Beats, end = run[^1].Beats;
            result.RemoveAll(p => p.Beats >= start && p.Beats <= end);
            result.AddRange((thinWrittenRuns ? Thin(run, tolerance) : run).Select(Copy));
        }
        result.Sort((a, b) => a.Beats.CompareTo(b.Beats));
        return result;
    }

    /// <summary>The one undoable edit that commits the pass: each recorded lane's new points, a lane made where there was none; null when nothing was written.</summary>
    public IEdit? BuildEdit(Song song, Func<AutomationTarget, float> tolerance)
    {
        var edits = new List<IEdit>();
        foreach (var take in takes)
        {
            if (take.Runs.Count == 0 && take.Current == null) continue;
            var channel = song.Channels.Find(c => c.Id == take.Target.ChannelId);
            if (channel == null) continue;
            var points = Result(take, tolerance(take.Target), thinWrittenRuns: true);
            if (FindLane(channel, take.Target) is { } lane)
                edits.Add(new SetAutomationLanePointsEdit(channel.Id, lane.Id, take.OriginalPoints, points));
            else
                edits.Add(new AddAutomationLaneEdit(channel.Id, new AutomationLane
                {
                    ModuleInstanceId = take.Target.ModuleInstanceId,
                    ParamId = take.Target.ParamId,
                    Points = points,
                }));
        }
        return edits.Count switch
        {
            0 => null,
            1 => edits[0],
            _ => new CompositeEdit("record automation", edits),
        };
    }

    private Take? Find(AutomationTarget target) => takes.Find(t => t.Target == target);

    private static void EndRun(Take take, double beat)
    {
        Append(take.Current!, beat, take.Value);
        take.Runs.Add(take.Current!);
        take.Current = null;
    }

    /// <summary>Adds a point, moving time only forward: a point at the same beat as the last replaces its value.</summary>
    private static void Append(List<AutomationPoint> run, double beat, float value)
    {
        if (run.Count > 0 && beat <= run[^1].Beats)
        {
            run[^1].Value = value;
            return;
        }
        run.Add(Point(beat, value));
    }

    /// <summary>A run with the points that lie on the line between their neighbours left out.</summary>
    private static List<AutomationPoint> Thin(List<AutomationPoint> run, float tolerance)
    {
        if (run.Count <= 2) return run;
        var kept = new List<AutomationPoint> { run[0] };
        for (int i = 1; i < run.Count - 1; i++)
        {
            var before = kept[^1];
            var after = run[i + 1];
            double span = after.Beats - before.Beats;
            double t = span <= 0 ? 0 : (run[i].Beats - before.Beats) / span;
            float onLine = before.Value + (float)t * (after.Value - before.Value);
            if (Math.Abs(run[i].Value - onLine) > tolerance) kept.Add(run[i]);
        }
        kept.Add(run[^1]);
        return kept;
    }

    private static AutomationPoint Point(double beat, float value) => new() { Beats = beat, Value = value };

    private static AutomationPoint Copy(AutomationPoint p) => new() { Beats = p.Beats, Value = p.Value, Shape = p.Shape, Curve = p.Curve };
}
