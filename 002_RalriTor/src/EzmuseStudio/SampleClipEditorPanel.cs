using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

/// <summary>
/// Edits one sample clip: its waveform at the top, and what the render should do with it underneath.
/// </summary>
public sealed partial class SampleClipEditorPanel
{
    /// <summary>
    /// Every cue change goes through here. The callback edits a cloned sample, so the clip itself
    /// stays untouched until the history applies the edit. When there are no cues yet, the callback
    /// gets a fresh empty list.
    /// </summary>
    private void ChangeCues(string description, Action<List<SampleCue>> change)
    {
        if (Resolve(model.Song) is not (var channel, var clip)
         || shownAudio is null) return;
        var sample = clip.Sample.Clone();
        var cues = sample.Cues ?? [];
        change(cues);
        // Normalize runs before the comparison, so a change that normalizes back to the current
        // cues adds no undo step.
        sample.Cues = SampleEditMapping.Normalize(cues, shownAudio.Frames);
        if (SampleClipSource.SameCues(sample, clip.Sample)) return;
        // Breaking coalescing on both sides keeps this edit as its own undo step, never merged
        // with its neighbours.
        history.BreakCoalescing();
        history.Do(new SetSampleClipEdit(channel.Id, clip.Id, sample, description: description));
        history.BreakCoalescing();
        // Clearing lastValues makes the view refresh even though no value it compares may differ.
        lastValues = ""; // the region set has changed under the view
    }
    /// <summary>Start the played sample region at a cue.</summary>
    private void StartClipAtCue(int index)
    {
        if (Resolve(model.Song) is not (var channel, var clip)
         || shownAudio is null) return;
        if (clip.Sample.Cues is not { } cues || index >= cues.Count) return;
        var sample = clip.Sample;
        var frames = shownAudio.Frames;
        var regionStart = SampleClipMath.ResolvedRegionStart(sample, frames);
        var regionEnd = SampleClipMath.ResolvedRegionEnd(sample, frames);
        var introStart = SampleClipMath.HasIntro(sample, frames)
                             ? SampleClipMath.ResolvedIntroStart(sample, frames) : regionStart;
        // The Max keeps the clamp range valid when regionEnd - 1 falls below introStart, for
        // example with an empty region.
        var start = Math.Clamp(cues[index].Frame, introStart, Math.Max(introStart, regionEnd - 1));
        // When the clip is reversed, playback runs from the region end, so the distance is
        // measured back from there.
        var played = sample.Reverse ? regionEnd - start : start - introStart;
        // Frames played are scaled to region ticks. For example, with a region of 0..48000 frames,
        // 768 ticks and a cue at 12000, the offset is 12000 / 48000 * 768 = 192. A zero-length
        // region gives 0 rather than dividing by zero.
        var offset = regionEnd > regionStart ? (int)Math.Round(
            (double)played / (regionEnd - regionStart) * SampleClipMath.RegionTicks(sample)) : 0;
        history.BreakCoalescing();
        // The sample itself is passed unchanged; only the offset moves.
        history.Do(new SetSampleClipEdit(channel.Id, clip.Id, sample,
            newOffsetTicks: offset, description: "start clip at cue"));
        history.BreakCoalescing();
    }
    /// <summary>Select one cue's stretch, up to the next cue or the end of the sample.</summary>
    private void SelectFromCue(int index)
    {
        // The uint cast rejects negative indexes as well as indexes that are too large.
        if (wave is null || (uint)index >= wave.Cues.Count) return;
        wave.SelectionStart = wave.Cues[index];
        // The last cue's stretch runs to the end of the sample.
        wave.SelectionEnd = index + 1 < wave.Cues.Count ? wave.Cues[index + 1] : wave.Frames;
        wave.Cursor = wave.SelectionStart;
        lastValues = "";
    }

    /// <summary>
    /// Drag the intro's start: below the loop start it marks where the clip first plays
    /// from; at or past the loop start it removes the intro.
    /// </summary>
    private void HandleIntroDrag(long frame, bool final)
    {
        if (wave is null) return;
        // While dragging, only the view moves, and -1 shows no intro. Frames before 0 clamp to 0.
        wave.IntroStart = frame < wave.LoopStart ? Math.Max(0, frame) : -1;
        draggingIntro = !final;
        lastValues = "";
        // Only the release writes to the history, so a whole drag is one undo step.
        if (final)
            SetIntro(frame < wave.LoopStart ? Math.Max(0, frame) : (long?)null, "move intro");
    }

    /// <summary>Set where the intro starts (<c>null</c> removes it).</summary>
    private string? SetIntro(long? frame, string description)
    {
        // A null return means success; any string is a message for the user.
        if (Resolve(model.Song) is not (var channel, var clip)
         || shownAudio is null || history is null) return "no clip is being edited";
        // The intro must start before the loop does; anything else clears it.
        var sample = clip.Sample.Clone();
        // The loop start is read from the clone after RegionToFrames, and that same clone goes
        // into the edit.
        SampleClipMath.RegionToFrames(sample, shownAudio.Frames);
        var loopStart = SampleClipMath.ResolvedRegionStart(sample, shownAudio.Frames);
        sample.IntroStart = frame is long v and >= 0 && v < loopStart ? v : null;
        // When the intro is unchanged, no history entry is made.
        if (sample.IntroStart == clip.Sample.IntroStart) return null;
        history.BreakCoalescing();
        history.Do(new SetSampleClipEdit(channel.Id, clip.Id, sample,
                                         description: description));
        history.BreakCoalescing();
        lastValues = "";
        return null;
    }
    /// <summary>The toolbar entry point: the cursor, when it sits before the loop start.</summary>
    private string? SetIntroAtCursor()
        => wave is not null && wave.Cursor < wave.LoopStart
           ? SetIntro(wave.Cursor, "set intro")
           : "put the cursor before the loop first: the clip plays from there once, then loops";
    /// <summary>Name a cue: a label shown on its flag.</summary>
    private void AskCueName(int index)
    {
        if (wave is null || (uint)index >= wave.Cues.Count) return;
        // The names list may be shorter than the cues list. A cue without a name opens the prompt
        // blank.
        var current = index < wave.CueNames.Count ? wave.CueNames[index] : null;
        PromptModal.AskText(StaticResources.RootWindow, "Name cue",
            $"A name for cue {index + 1} (shown on its flag)", current ?? "", "Name",
            typed => RenameCue(index, typed));
    }
    /// <summary>Name or rename one cue (blank clears the name).</summary>
    private void RenameCue(int index, string name)
    {
        // A blank or whitespace-only answer clears the name.
        var trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        ChangeCues(trimmed is null ? "clear cue name" : "name cue", cues =>
        { if ((uint)index < (uint)cues.Count) cues[index].Name = trimmed; });
    }
    /// <summary>
    /// Slice a clip at every cue that falls inside what it plays, as one undoable edit.
    /// </summary>
    internal static string SliceAtCues(Song? song, EditHistory? history, Channel? channel,
                                       LoopClip? clip)
        => SliceAtCues(song, history, channel, clip, out _);
    private static string SliceAtCues(Song? song, EditHistory? history, Channel? channel,
                                      LoopClip? clip, out Guid? first)
    {
       first = null;
       if (song is null || history is null || channel is null
        || clip?.Sample is not { } sample) return "Pick a sample clip to slice";
       if (SongRepository.Renderer is not { } renderer
        || !renderer.TryGetBankEntryPcm(sample.EntryId, out var left, out var right, out var rate)
        || left.Length == 0) return "The sample is still loading";
       var edit = SampleClipSlicing.Edit(channel, clip,
                                         Math.Min(left.Length, right.Length));
       if (edit is null) return "No cue falls inside what this clip plays — add cues in the Clip editor first";
       history.BreakCoalescing();
       history.Do(edit);
       history.BreakCoalescing();
       var pieces = 0;
       foreach (var e in edit.Edits) if (e is AddClipEdit add)
        { first ??= add.Clip.Id; pieces++; }
       return $"Sliced into {pieces} clips at the cues";
    }

    /// <summary>Sends a clip's cues to the pads; set by the panel's owner.</summary>
    internal Func<Channel, LoopClip, Task<string>>? SendCuesToPads { get; set; }
    /// <summary>Send the cues of the clip being edited to the pads.</summary>
    private void SendEditedCuesToPads()
    {
        if (Resolve(model.Song) is not (var channel, var clip)) { Report("no clip is being edited"); return; }
        SendCuesToPads?.Invoke(channel, clip);
    }
    /// <summary>Resolve the clip under edit and slice it, then go on editing the first new piece.</summary>
    private string SliceEdited()
    {
        if (Resolve(model.Song) is not (var channel, var clip)) return "no clip is being edited";
        var said = SliceAtCues(model.Song, history, channel, clip, out var first);
        // Clearing lastStructure forces the cards to rebuild for the new piece.
        if (first is Guid id) { editedClipId = id; lastStructure = ""; }
        return said;
    }

    /// <summary>Remove every wave nothing in the song uses, as one undoable edit.</summary>
    internal static string RemoveUnusedWaves(Song? song, EditHistory? history)
    {
        if (song is null || history is null) return "No song is open";
        // The report is taken before the edit, because its counts describe what the edit removes.
        var report = WaveBankPruning.Find(song);
        var kept = report.KeptForSlots > 0
            ? $" ({report.KeptForSlots} kept: a wave-bank instrument in this song can pick waves by slot number)" : "";
        var edit = WaveBankPruning.Edit(song);
        if (edit is null) return "No unused waves to remove" + kept;
        history.BreakCoalescing();
        history.Do(edit);
        history.BreakCoalescing();
        return $"Removed {report.Removable.Count} unused wave{(report.Removable.Count == 1 ? "" : "s")}, " +
               $"{report.Bytes / 1048576.0:0.0} MB{kept}";
    }
    /// <summary>The toolbar's one-click form.</summary>
    private string RemoveUnusedWaves() => RemoveUnusedWaves(model.Song, history);

    /// <summary>
    /// Empty messages are dropped so callers can pass through a successful empty result.
    /// </summary>
    private static void Report(string said) { if (!string.IsNullOrEmpty(said)) StatusBar.ShowTransient(said); }
    /// <summary>The height the current cards take at a panel width, wrapping them into rows.</summary>
    private float CardsHeight(float width)
    {
        var rows = 1;
        float x = 8, right = width - 12;
        var ws = melodyWanted ? MelodyCardWidths() : chopWanted ? ChopCardWidths() : CardWidths();
        foreach (var w in ws)
        {
            // The x > 8 test keeps a card wider than the row on its row rather than opening
            // endless new rows. At width 600, the right edge is 588: 212 and 360 fit on row one,
            // 132 wraps, then 292 joins it, giving 2 rows.
            if (x + w > right && x > 8) { rows++; x = 8; }
            x += w + 8;
        }
        return rows * (CardHeight + 8) + 8;
    }

    /// <summary>Widths of the standard cards, in order.</summary>
    private static IEnumerable<int> CardWidths() => [212, 360, 132, 292];

    /// <summary>Rebuild the settings cards for the clip being edited (or an explanation
    /// when there is none).</summary>
    private void BuildCards((Channel, LoopClip)? edited, float width)
    {
        // The syncs refer to the old elements, so they are dropped before the rebuild.
        syncs.Clear();
        openMenu?.Kill();
        openMenu = null;
        // The scroll position is saved before clearing and restored after rebuilding, so a rebuild
        // does not jump the view.
        var scroll = cards!.ScrollPosition;
        cards!.ClearChildren();
        if (edited is not (_, var clip))
        {
            var hint = MakeText(editedClipId is null
                ? "Double-click a sample clip on the timeline to edit it here"
                : "That clip is gone — double-click a sample clip on the timeline to edit it here",
                () => TextDim, Math.Max(100f, width - 20));
            hint.Set<PositionTrait>(new TVVector(10, 12));
            cards.AddChild(hint, "hint");
            return;
        }
        if (chopWanted) { BuildChopCards(width); cards.ScrollPosition = scroll; return; }
        if (melodyWanted) { BuildMelodyCards(width); cards.ScrollPosition = scroll; return; }
        var right = width - 12;
        float x = 8, top = 2, gutter = 8;
        var widths = CardWidths().ToArray();
        var build = new Action<FilledRectangleElement>[]
        {
            c => BuildSampleCard(c, clip),
            BuildPitchCard,
            BuildLevelCard,
            BuildFadesCard,
        };
        var titles = new[] { "Sample", "Pitch and stretch", "Level", "Fades — this clip only" };
        for (int i = 0; i < widths.Length; i++)
        {
            if (x + widths[i] > right && x > 8) { x = 8; top += CardHeight + gutter; }
            var card = Card(titles[i], x, top, widths[i]);
            cards.AddChild(card, $"card-{i}");
            build[i](card);
            x += widths[i] + gutter;
        }
        // The 8-pixel strip below the last row keeps a bottom margin inside the scrolled area.
        var foot = new FilledRectangleElement(0, (int)(top + CardHeight), 1, 8,
            new TVFillSolidColor(Color.Transparent));
        cards.AddChild(foot, "cards-foot");

        cards.ScrollPosition = scroll;
    }

    /// <summary>A card whose title runs as a shaded header across its width.</summary>
    private FilledRectangleElement Card(string title, float x, float y, int width)
    {
        var theme = StaticResources.Theme;
        var box = new FilledRectangleElement((int)x, (int)y, width, CardHeight,
            new TVFillRoundedColor(() => StaticResources.Theme.SurfacePanel, 0,
                () => StaticResources.Theme.SurfaceBorder, 1));
        var header = new FilledRectangleElement(1, 1, width - 2, 18,
            new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader));
        box.AddChild(header, "header");
        var caption = MakeText(title, () => TextDim, width - 12);
        caption.Set<PositionTrait>(new TVVector(8, 0));
        header.AddChild(caption, "caption");
        return box;
    }

    private void BuildSampleCard(FilledRectangleElement card, LoopClip clip)
    {
        // Bars are the clip's own language: a clip is held to its length by stretching,
        // so its length only changes through an explicit choice from the menu.
        float y = 24;
        MenuRow(card, 8, y, "Fitted to", 60, 136,
            (s, _) => Bars(s.RegionTicks),
            "The musical length the loop is fitted to. The clip follows the tempo: "
            + "change the BPM and it still spans this many bars.",
            () => [
                ("Half as long (plays twice as fast)", c => c.RegionTicks = Math.Max(1, c.RegionTicks / 2)),
                ("Twice as long (plays half as fast)", c => c.RegionTicks = Math.Min(49152d, c.RegionTicks * 2)),
                ("A quarter bar shorter", c => c.RegionTicks = Math.Max(1, c.RegionTicks - 48)),
                ("A quarter bar longer", c => c.RegionTicks = c.RegionTicks + 48),
                ("Round to whole bars", c => c.RegionTicks = Math.Max(1, Math.Round(c.RegionTicks / 192d)) * 192),
                ("Its own speed at this tempo", c => c.RegionTicks = NaturalTicks(c)),
            ]);
        y += 24;
        // Tempo, read-only: what the sample declares and how sure that is.
        var tempoCap = MakeText("Tempo", () => TextDim, 58);
        tempoCap.Set<PositionTrait>(new TVVector(8, y + 2));
        card.AddChild(tempoCap, "tempo-label");
        var tempo = MakeText("", () => TextBright, 136);
        tempo.Set<PositionTrait>(new TVVector(68, y + 2));
        card.AddChild(tempo, "tempo-value");
        syncs.Add((s, _) =>
        {
            // The wave-bank entry is looked up on every sync, so the text follows changes to the
            // entry.
            var entry = model.Song?.WaveBank.Entries.Find(x => x.Id == s.EntryId);
            var text = entry?.SourceBpm is { } bpm
                ? $"{bpm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)} BPM " +
                  $"({(entry.BpmSource == BpmSource.Known ? "known" : entry.BpmSource.ToString().ToLowerInvariant())})"
                : entry?.DeclaredBars is { } bars
                    ? $"{bars.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} bars (declared)"
                    : "unknown";
            tempo.Set<TextTrait>(new TVText(text));
        });
        y += 24;
        SwitchRow(card, 8, y, "Reverse", 60,
            s => s.Reverse, (c, on) => c.Reverse = on,
            "Play the loop backwards. The audio itself is not changed; use "
            + "Reverse in the toolbar for that.");
        var instances = model.Song is null ? 1 : SampleClipLinks.InstanceCount(model.Song, clip);
        // The chip appears only when other clips share this one's data.
        if (instances > 1)
            Chip(card, 118, 1, 90, 16, "Make unique",
                $"Give this clip its own copy of everything shared, so it stops changing with the {instances - 1} other clip(s)",
                MakeUnique, "make-unique");
    }
}
