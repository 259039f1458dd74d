namespace Selbevex.Core;

/// <summary>Where a clip sits and what part of its content it plays: what clip edits change and restore.</summary>
internal readonly record struct ClipPlacement(int Bar, int LengthBars, int StartTick, int LengthTicks, int Slice, int ContentOffsetTicks, double? TempoRatio)
{
    public static ClipPlacement Of(LoopClip clip) =>
        new(clip.Bar, clip.LengthBars, clip.StartTick, clip.LengthTicks, clip.Slice, clip.ContentOffsetTicks, clip.TempoRatio);

    public void ApplyTo(LoopClip clip)
    {
        clip.Bar = Bar;
        clip.LengthBars = LengthBars;
        clip.StartTick = StartTick;
        clip.LengthTicks = LengthTicks;
        clip.Slice = Slice;
        clip.ContentOffsetTicks = ContentOffsetTicks;
        clip.TempoRatio = TempoRatio;
    }
}

/// <summary>Puts a clip on a channel.</summary>
public sealed class AddClipEdit(Guid channelId, LoopClip clip) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public LoopClip Clip { get; } = clip;
    public string Description => Clip.Sample is not null ? "add sample clip" : "add clip";

    public void Do(Song song) => EditTargets.AddNew(EditTargets.Channel(song, ChannelId).Clips, Clip, c => c.Id, "clip");

    public void Undo(Song song) => EditTargets.Channel(song, ChannelId).Clips.Remove(Clip);
}

public sealed class DeleteClipEdit(Guid clipId, Guid channelId) : IEdit
{
    private LoopClip? removed;
    private int index;

    public Guid ClipId { get; } = clipId;
    public Guid ChannelId { get; } = channelId;
    public string Description => "delete clip";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        removed = EditTargets.Clip(channel, ClipId);
        index = EditTargets.Take(channel.Clips, removed);
    }

    public void Undo(Song song) => EditTargets.Restore(EditTargets.Channel(song, ChannelId).Clips, removed!, index);
}

/// <summary>Moves a clip to another bar (and tick), on the same or another channel.</summary>
public sealed class MoveClipEdit(Guid clipId, Guid fromChannelId, int fromBar, Guid toChannelId, int toBar, int fromTick, int toTick) : IEdit
{
    private int index;

    public Guid ClipId { get; } = clipId;
    public Guid FromChannelId { get; } = fromChannelId;
    public Guid ToChannelId { get; } = toChannelId;
    public int FromBar { get; } = fromBar;
    public int ToBar { get; } = toBar;
    /// <summary>The stored start ticks, -1 where the clip sits on its bar.</summary>
    public int FromTick { get; } = fromTick;
    public int ToTick { get; } = toTick;
    public string Description => FromChannelId == ToChannelId ? "move clip" : "move clip to another channel";

    public void Do(Song song)
    {
        var from = EditTargets.Channel(song, FromChannelId);
        var to = EditTargets.Channel(song, ToChannelId);
        var clip = EditTargets.Clip(from, ClipId);
        index = EditTargets.Take(from.Clips, clip);
        clip.Bar = ToBar;
        clip.StartTick = ToTick;
        to.Clips.Add(clip);
    }

    public void Undo(Song song)
    {
        var to = EditTargets.Channel(song, ToChannelId);
        var clip = EditTargets.Clip(to, ClipId);
        to.Clips.Remove(clip);
        clip.Bar = FromBar;
        clip.StartTick = FromTick;
        EditTargets.Restore(EditTargets.Channel(song, FromChannelId).Clips, clip, index);
    }
}

/// <summary>Changes a clip's length from its end; with tempo ratios given, the content stretches with it.</summary>
public sealed class ResizeClipEdit(Guid clipId, Guid channelId, int oldLengthBars, int newLengthBars, int oldLengthTicks, int newLengthTicks,
    double? oldTempoRatio = null, double? newTempoRatio = null) : IEdit
{
    private ClipPlacement before;

    public Guid ClipId { get; } = clipId;
    public Guid ChannelId { get; } = channelId;
    public int OldLengthBars { get; } = oldLengthBars;
    public int NewLengthBars { get; } = newLengthBars;
    public int OldLengthTicks { get; } = oldLengthTicks;
    public int NewLengthTicks { get; } = newLengthTicks;
    public double? OldTempoRatio { get; } = oldTempoRatio;
    public double? NewTempoRatio { get; } = newTempoRatio;
    public string Description => OldTempoRatio is null && NewTempoRatio is null ? "resize clip" : "stretch clip";

    public void Do(Song song)
    {
        var clip = EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);
        before = ClipPlacement.Of(clip);
        clip.LengthBars = NewLengthBars;
        clip.LengthTicks = NewLengthTicks;
        if (OldTempoRatio is not null || NewTempoRatio is not null) clip.TempoRatio = NewTempoRatio;
    }

    public void Undo(Song song) => before.ApplyTo(EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId));
}

/// <summary>
/// Moves a clip's start edge: its bar, tick and length, and where given, the slice or content offset that keeps
/// its content in place and the tempo ratio of a stretch. A null new value leaves that part as it is.
/// </summary>
public sealed class ResizeClipStartEdit(Guid clipId, Guid channelId, int oldBar, int oldLengthBars, int newBar, int newLengthBars,
    int oldStartTick, int oldLengthTicks, int newStartTick, int newLengthTicks,
    int? oldSliceTicks = null, int? newSliceTicks = null, int? oldContentOffsetTicks = null, int? newContentOffsetTicks = null,
    double? oldTempoRatio = null, double? newTempoRatio = null) : IEdit
{
    private ClipPlacement before;

    public Guid ClipId { get; } = clipId;
    public Guid ChannelId { get; } = channelId;
    public int OldBar { get; } = oldBar;
    public int NewBar { get; } = newBar;
    public int OldLengthBars { get; } = oldLengthBars;
    public int NewLengthBars { get; } = newLengthBars;
    public int OldStartTick { get; } = oldStartTick;
    public int NewStartTick { get; } = newStartTick;
    public int OldLengthTicks { get; } = oldLengthTicks;
    public int NewLengthTicks { get; } = newLengthTicks;
    public int? OldSliceTicks { get; } = oldSliceTicks;
    public int? NewSliceTicks { get; } = newSliceTicks;
    public int? OldContentOffsetTicks { get; } = oldContentOffsetTicks;
    public int? NewContentOffsetTicks { get; } = newContentOffsetTicks;
    public double? OldTempoRatio { get; } = oldTempoRatio;
    public double? NewTempoRatio { get; } = newTempoRatio;

    public string Description =>
        OldBar == NewBar && OldStartTick == NewStartTick && NewContentOffsetTicks is not null ? "slip clip" : "resize clip start";

    public void Do(Song song)
    {
        var clip = EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);
        before = ClipPlacement.Of(clip);
        clip.Bar = NewBar;
        clip.LengthBars = NewLengthBars;
        clip.StartTick = NewStartTick;
        clip.LengthTicks = NewLengthTicks;
        if (NewSliceTicks is { } slice) clip.Slice = slice;
        if (NewContentOffsetTicks is { } offset) clip.ContentOffsetTicks = offset;
        if (OldTempoRatio is not null || NewTempoRatio is not null) clip.TempoRatio = NewTempoRatio;
    }

    public void Undo(Song song) => before.ApplyTo(EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId));
}

/// <summary>
/// Sets what a sample clip plays, on it and on every clip linked to the same sample definition; a new content
/// offset goes on this clip only. The source is copied, so later changes to the caller's don't reach the song.
/// Successive changes of the same clip coalesce.
/// </summary>
public sealed class SetSampleClipEdit(Guid channelId, Guid clipId, SampleClipSource sample, int? newOffsetTicks = null, string? description = null)
    : ICoalescingEdit
{
    private SampleClipSource sample = SongSerializer.CloneValue(sample);
    private int? newOffsetTicks = newOffsetTicks;
    private List<(LoopClip Clip, SampleClipSource? Sample)> before = [];
    private int offsetBefore;

    public Guid ChannelId { get; } = channelId;
    public Guid ClipId { get; } = clipId;
    public string Description { get; } = description ?? "edit sample clip";

    public void Do(Song song)
    {
        var clip = EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);
        var linked = clip.SampleDefinitionId is { } definition
            ? song.Channels.SelectMany(c => c.Clips).Where(c => c.SampleDefinitionId == definition && c.Sample is not null).ToList()
            : [];
        if (!linked.Contains(clip)) linked.Add(clip);
        before = linked.Select(c => (c, c.Sample)).ToList();
        offsetBefore = clip.ContentOffsetTicks;
        foreach (var target in linked) target.Sample = SongSerializer.CloneValue(sample);
        if (newOffsetTicks is { } offset) clip.ContentOffsetTicks = offset;
    }

    public void Undo(Song song)
    {
        foreach (var (clip, was) in before) clip.Sample = was;
        if (before.Find(b => b.Clip.Id == ClipId).Clip is { } own) own.ContentOffsetTicks = offsetBefore;
    }

    public bool TryCoalesce(IEdit next)
    {
        if (next is not SetSampleClipEdit other || other.ClipId != ClipId || other.ChannelId != ChannelId || other.Description != Description)
            return false;
        sample = other.sample;
        newOffsetTicks = other.newOffsetTicks ?? newOffsetTicks;
        return true;
    }
}

/// <summary>Gives a sample clip a sample definition of its own, so editing it changes no clip it was linked to.</summary>
public sealed class MakeSampleClipUniqueEdit(Guid channelId, Guid clipId, Guid newDefinitionId) : IEdit
{
    private Guid? before;

    public Guid ChannelId { get; } = channelId;
    public Guid ClipId { get; } = clipId;
    public Guid NewDefinitionId { get; } = newDefinitionId;
    public string Description => "make clip unique";

    public void Do(Song song)
    {
        var clip = EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId);
        before = clip.SampleDefinitionId;
        clip.SampleDefinitionId = NewDefinitionId;
    }

    public void Undo(Song song) => EditTargets.Clip(EditTargets.Channel(song, ChannelId), ClipId).SampleDefinitionId = before;
}

/// <summary>Adds a pattern to the song, when it is not there yet, and a clip that plays it.</summary>
public sealed class AddPatternClipEdit(Guid channelId, Pattern pattern, LoopClip clip) : IEdit
{
    private bool addedPattern, addedFolder;

    public Guid ChannelId { get; } = channelId;
    public Pattern Pattern { get; } = pattern;
    public LoopClip Clip { get; } = clip;
    public string Description => "add pattern clip";

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        addedPattern = !song.Patterns.Exists(p => p.Id == Pattern.Id);
        if (addedPattern) song.Patterns.Add(Pattern);
        channel.Clips.Add(Clip);
        if (!addedPattern) return;
        addedFolder = channel.PatternFolders.Count == 0; // a new pattern goes into the channel's first bank tab
        if (addedFolder) channel.PatternFolders.Add(new PatternFolder { Name = "Default" });
        channel.PatternFolders[0].PatternIds.Add(Pattern.Id);
    }

    public void Undo(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        channel.Clips.Remove(Clip);
        if (!addedPattern) return;
        song.Patterns.Remove(Pattern);
        channel.PatternFolders[0].PatternIds.Remove(Pattern.Id);
        if (addedFolder) channel.PatternFolders.RemoveAt(0);
    }
}

/// <summary>Gives a pattern clip a copy of its pattern of its own, so editing it changes no other clip.</summary>
public sealed class MakePatternUniqueEdit(Guid channelId, Guid clipId, Pattern copy, Guid originalPatternId) : IEdit
{
    private readonly List<PatternFolder> folders = [];

    public Guid ChannelId { get; } = channelId;
    public Guid ClipId { get; } = clipId;
    public Pattern Copy { get; } = copy;
    public Guid OriginalPatternId { get; } = originalPatternId;
    public string Description => "make pattern unique";

    /// <summary>A copy of the pattern with new ids for it and its notes, named as its copy.</summary>
    public static Pattern CopyOf(Pattern pattern)
    {
        var copy = SongSerializer.DeepClone(pattern);
        copy.Id = Guid.NewGuid();
        foreach (var note in copy.Notes) note.Id = Guid.NewGuid();
        copy.Name = string.IsNullOrWhiteSpace(pattern.Name) ? "pattern copy" : pattern.Name + " copy";
        return copy;
    }

    public void Do(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        var clip = EditTargets.Clip(channel, ClipId);
        var original = EditTargets.Pattern(song, OriginalPatternId);
        song.Patterns.Insert(song.Patterns.IndexOf(original) + 1, Copy);
        clip.PatternId = Copy.Id;
        folders.Clear();
        foreach (var folder in channel.PatternFolders)
        {
            var at = folder.PatternIds.IndexOf(OriginalPatternId);
            if (at < 0) continue;
            folder.PatternIds.Insert(at + 1, Copy.Id);
            folders.Add(folder);
        }
    }

    public void Undo(Song song)
    {
        var channel = EditTargets.Channel(song, ChannelId);
        EditTargets.Clip(channel, ClipId).PatternId = OriginalPatternId;
        foreach (var folder in folders) folder.PatternIds.Remove(Copy.Id);
        song.Patterns.Remove(Copy);
    }
}
