using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The host side of Glue and Convert: the core already decided what each selected group
/// becomes (Selbevex.Core/Sequencing/ClipGlue.cs — geometry, splicing, per-clip unit edits); this
/// renders the source audio and lays that decision out into song edits. A group of adjacent pattern
/// clips stays live patterns unless audio is involved; any group containing sample audio becomes one
/// grid-locked sample clip, pattern members rendered THROUGH Emit like Convert does — a pattern and a
/// sample clip covering the same audio must sound identical. Glue always darns the gap between merged
/// clips — a group renders its whole span, including any space between the first clip's start and the
/// second clip's content.
/// </summary>
public static class ClipGlueService
{
    /// <summary>The host's audio materials: the renderer (which is what knows which WaveBank entries
    /// are resident and what they decode to) plus the bar and rate stamped onto new clips.</summary>
    public sealed class RenderSource
    {
        public required NaiveSongRenderer Renderer { get; init; }
        /// <summary>
        /// This default applies only when the caller does not set a rate.
        /// </summary>
        public int SampleRate { get; init; } = 44100;

        /// <summary>Frames per bar at the song's tempo and rate, as the renderer reports it.</summary>
        public int BarFrames => Renderer.BarFrames;
    }

    /// <summary>One channel's run of adjacent clips to combine — a pure function of the selection, so the
    /// title-bar menu labels from the exact grouping Ctrl+J is about to act on.</summary>
    public sealed class Group
    {
        public Group(Channel channel, List<LoopClip> clips)
        {
            Channel = channel;
            Clips = clips;
            // Kind is computed once, here. Changing Clips afterwards leaves it stale.
            Kind = ClipGlue.KindOf(clips);
        }

        public Channel Channel { get; }
        /// <summary>
        /// This list is the caller's list itself, not a copy.
        /// </summary>
        public List<LoopClip> Clips { get; } // timeline order within the group
        public ClipGlueKind Kind { get; }
    }

    /// <summary>Selected clips in timeline order, one group per channel, each clip once.</summary>
    public static List<Group> GroupByChannel(IEnumerable<(Channel Channel, LoopClip Clip)> selected)
        => [.. selected
            .Where(s => s.Channel != null && s.Clip != null && (s.Clip.PatternId != null || s.Clip.Sample != null))
            .GroupBy(s => s.Channel)
            .Select(g => new Group(g.Key,
                [.. g.Select(s => s.Clip).Distinct().OrderBy(ClipPlacementMath.EffectiveStartTick)]))];

    /// <summary>
    /// Convert candidates, each at most once, in the selection's own order — the single
    /// walk both the Converted count and the sweep use (a clip that already plays a sample is skipped).
    /// </summary>
    public static List<(Channel Channel, LoopClip Clip)> Convertible(IEnumerable<(Channel Channel, LoopClip Clip)> selected)
        => [.. selected
            .Where(s => s.Channel != null && s.Clip != null
                && s.Clip.PatternId != null && s.Clip.Sample == null)
            .Distinct()];

    /// <summary>
    /// This uses the same grouping GlueAsync gets, so the menu enables Glue exactly when a group
    /// would do something.
    /// </summary>
    public static bool CanGlue(IEnumerable<(Channel Channel, LoopClip Clip)> selected)
        => GroupByChannel(selected).Any(g => g.Kind != ClipGlueKind.Nothing);

    public static string GlueLabel(bool canGlue)
        => canGlue ? "Glue" : "Glue (select two or more clips)";

    /// <summary>The title-bar label for Convert.</summary>
    public static string ConvertLabel(int convertible)
        => convertible > 1 ? $"Convert to sample clip ({convertible} clips)" : "Convert to sample clip";

    /// <param name="mixedAsSample">The Mixed Audio question was answered "Sample clip": a selection mixing
    /// patterns and samples is asked first because the answer changes what sounds. When false, a glue
    /// containing such a group is declined; the caller asks, it never guesses.</param>
    /// <summary>
    /// Glue, as far as the host can go: the Selbevex.Core geometry/splice/unit-edit decisions plus the
    /// audio rendering they need — pattern clips through Emit, the same "a pattern and a sample clip
    /// covering the same audio sound identical" discipline Convert holds itself to. Any group touching
    /// sample audio becomes one grid-locked sample clip whatever else is in it; pattern-only groups stay
    /// live patterns.
    /// </summary>
    public static async Task<(IEdit edit, string? failure, int glued)> GlueAsync(Song song,
        IReadOnlyList<Group> groups, bool mixedAsSample, RenderSource source,
        IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        var edits = new List<IEdit>();
        int glued = 0;

        var work = groups.Where(g => g.Kind != ClipGlueKind.Nothing).ToList();
        if (work.Count == 0)
            return (null!, "Select two or more clips on one channel to glue them", 0);

        // A declined mixed group declines the whole glue, even when other groups could go ahead.
        // The caller has to ask the Mixed Audio question first and call again with the answer.
        if (!mixedAsSample && work.Any(g => g.Kind == ClipGlueKind.Mixed))
            return (null!, "Can't glue pattern and sample clips together", 0);

        // One pass over the clips of every group that renders audio decides the whole glue: a single bank
        // entry the renderer hasn't loaded yet fails the request before anything is touched.
        string? missing = MissingAudio(work.Where(g => g.Kind != ClipGlueKind.PatternGlue).SelectMany(g => g.Clips), source);
        // This check runs before any group renders, so a clip that is still loading leaves the
        // song untouched and costs no render work. Pattern-only groups are excluded because they
        // never read bank PCM.
        if (missing != null) return (null!, missing, 0);

        int done = 0;
        foreach (var group in work)
        {
            // Cancelling throws rather than returning the edits made so far. Nothing reaches the
            // song until the composite edit is returned.
            cancellationToken.ThrowIfCancellationRequested();
            if (group.Kind == ClipGlueKind.PatternGlue)
            {
                // Pattern-only groups stay live: one new pattern the clips reference — never rendered to audio.
                var (pattern, clip) = ClipGlue.GluePatterns(song, group.Clips);
                edits.AddRange(ClipGlue.PatternGlueEdits(group.Channel, group.Clips, pattern, clip));
            }
            else
            {
                edits.AddRange(await SampleGlueEditsAsync(song, group, source, cancellationToken));
            }
            glued++;
            done++;
            // Progress is counted in groups, not clips: after 2 of 4 groups it reports 0.5.
            progress?.Report((float)done / work.Count);
        }
        // All groups go into one composite edit, so a single undo reverts the whole glue.
        return (new CompositeEdit("glue clips", edits), null, glued);
    }

    /// <summary>
    /// One grid-locked sample clip covering the group: sample members are rendered together,
    /// pattern members render THROUGH Emit, and the mix is laid back down over the group's span.
    /// </summary>
    private static async Task<List<IEdit>> SampleGlueEditsAsync(Song song, Group group, RenderSource source,
        CancellationToken cancellationToken)
    {
        var renders = new List<ClipAudio>();
        var samples = group.Clips.Where(c => c.Sample != null).ToList();
        // The group's full span, including gaps between clips, sets where the glued clip starts
        // and the length it starts from.
        var (start, end) = ClipGlue.Span(group.Clips);
        if (samples.Count > 0)
        {
            var (sampleStart, sampleEnd) = ClipGlue.Span(samples);
            ClipAudio sampleMix = await ClipAudioRender.SampleClipsAsync(samples, sampleStart, sampleEnd,
                source.SampleRate, source.BarFrames, source.Renderer.TryGetBankEntryPcm,
                song.TimeStretch, song.PitchEngine ?? "signalsmith-lite", cancellationToken);
            renders.Add(sampleMix);
        }
        foreach (var clip in group.Clips.Where(c => c.Sample == null && c.PatternId != null))
        {
            var pattern = song.Patterns.Find(p => p.Id == clip.PatternId);
            // A clip whose pattern is gone adds no audio. It is still in group.Clips, so the edits
            // below still replace it.
            if (pattern == null) continue;
            renders.Add(await RenderPatternAsync(song, group.Channel, pattern, clip, source, cancellationToken));
        }
        var mixed = ClipAudioRender.Mix(renders);
        // The final length comes from the mixed audio, starting from the group's span, so a tail
        // running past the last clip can extend it.
        int lengthTicks = ClipAudioRender.LengthTicksFor(mixed, start, end - start, source.BarFrames);
        // The name comes from the first clip in timeline order.
        var (entry, gluedClip) = SampleClipFor(mixed, start, lengthTicks, source, GluedName(song, group.Clips.First()));
        return ClipGlue.SampleReplaceEdits(group.Channel, group.Clips, entry, gluedClip);
    }

    private static Task<ClipAudio> RenderPatternAsync(Song song, Channel channel, Pattern pattern, LoopClip clip,
        RenderSource source, CancellationToken cancellationToken)
        => ClipAudioRender.PatternClipAsync(channel, pattern, clip, source.SampleRate, source.BarFrames,
            song.ModuleDefinitions, source.Renderer.GraphServices, source.Renderer.BeatsPerBar,
            renderThroughEmit: true, cancellationToken);

    private static (WaveBankEntry entry, LoopClip clip) SampleClipFor(ClipAudio audio, int startTick,
        int lengthTicks, RenderSource source, string name)
    {
        // Pin the clip's own grid so its tempo tracking stays the glued clips'.
        var rendered = ClipAudioRender.LayOut(audio, startTick, lengthTicks, source.BarFrames, source.SampleRate);
        // The entry takes the rendered audio's own sample rate, which need not be
        // source.SampleRate.
        var entry = new WaveBankEntry { Name = name, SampleRate = rendered.SampleRate, PcmWv = SampleClipAudioEditor.Encode(rendered) };
        var clip = new LoopClip
        {
            Sample = ClipGlue.RenderedSource(entry.Id, rendered.Frames, ClipGlue.FramesPerTick(source.BarFrames)),
        };
        clip.Sample.PitchCorrection = false; // already at song pitch — no second correction
        // Placement uses the same start and length the audio was laid out for, so clip and audio
        // stay aligned.
        ClipGlue.Place(clip, startTick, lengthTicks);
        return (entry, clip);
    }

    private static string GluedName(Song song, LoopClip first)
        => ClipGlue.GluedName(first.Sample == null
            ? song.Patterns.Find(p => p.Id == first.PatternId)?.Name
            : song.WaveBank.Entries.Find(e => e.Id == first.Sample.EntryId)?.Name);

    /// <summary>
    /// Every sample entry the selected clips carry must be loaded before a glue renders
    /// them — rendering reads the renderer's resident PCM.
    /// </summary>
    private static string? MissingAudio(IEnumerable<LoopClip> clips, RenderSource source)
    {
        // A resident entry with zero PCM frames counts as still loading, the same as one the
        // renderer does not have.
        foreach (var clip in clips)
            if (clip.Sample != null && (!source.Renderer.TryGetBankEntryPcm(clip.Sample.EntryId,
                    out var pcm, out _, out _) || pcm.Length == 0))
                return "A sample in the selection is still loading — try again in a moment";
        return null;
    }

    /// <summary>
    /// Convert to sample clip: each live pattern clip in the selection renders THROUGH Emit into its own
    /// sample clip — exactly what Glue does quietly as part of every group it renders.
    /// Per clip, never merged: Convert makes new sources of what's there, one per pattern clip.
    /// </summary>
    public static async Task<(IEdit edit, string? failure, int converted)> ConvertAsync(Song song,
        IReadOnlyList<(Channel Channel, LoopClip Clip)> clips, RenderSource source,
        IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // An empty selection fails with guidance instead of producing an empty edit.
        if (clips.Count == 0)
            return (null!, "Select a pattern clip to convert it to a sample clip", 0);

        var edits = new List<IEdit>();
        int done = 0;
        foreach (var (channel, clip) in clips)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pattern = song.Patterns.Find(p => p.Id == clip.PatternId);
            // A clip whose pattern has been deleted is skipped. It is not converted, not counted,
            // and reports no progress.
            if (pattern == null) continue;
            // The clip's own start and natural length (ClipAudioRender.LengthTicksFor), starting from its
            // current length.
            var rendered = await RenderPatternAsync(song, channel, pattern, clip, source, cancellationToken);
            // Each converted clip keeps its own start. Its length is measured from its own render,
            // not from any neighbour.
            int startTick = ClipPlacementMath.EffectiveStartTick(clip);
            int lengthTicks = ClipAudioRender.LengthTicksFor(rendered, startTick,
                ClipPlacementMath.EffectiveLengthTicks(clip), source.BarFrames);
            var (entry, replacement) = SampleClipFor(rendered, startTick, lengthTicks, source,
                (string.IsNullOrWhiteSpace(pattern.Name) ? "Pattern" : pattern.Name.Trim()) + " (rendered)");
            edits.AddRange(ClipGlue.SampleReplaceEdits(channel, [clip], entry, replacement));
            done++;
            progress?.Report((float)done / clips.Count);
        }
        // If every clip was skipped, Convert reports a failure instead of returning an empty
        // composite edit.
        return edits.Count == 0
            ? (null!, "Nothing to convert", 0)
            : (new CompositeEdit("convert to sample clip", edits), null, done);
    }
}
