using System.Text.Json.Nodes;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The standalone editor for a sample clip, one clip at a time. Edits go through the
/// song's edit history, so undo steps through them with everything else.
/// </summary>
public sealed partial class SampleClipEditorPanel
{
    // The clip actions as the context menu lists them: the cue's own actions when a cue
    // was hit, otherwise the edits on the selection, the loop and the markers.
    private List<MenuItemModel> ContextItems(long frame, int cue)
    {
        var items = new List<MenuItemModel>();
        if (cue >= 0)
        {
            int index = cue;
            items.Add(Item("Start the clip at this cue", UIFont.Symbol.marker_exclamation, () => StartClipAtCue(index)));
            items.Add(Item("Select to the next cue", null, () => SelectFromCue(index)));
            items.Add(Item("Name this cue…", UIFont.Symbol.label, () => AskCueName(index)));
            // The name and cue lists are bounds-checked on their own, because the hit index can be
            // past either one.
            if (wave != null && index < wave.CueNames.Count && !string.IsNullOrEmpty(wave.CueNames[index]))
            {
                items.Add(Item("Clear its name", null, () => RenameCue(index, null)));
            }
            // An intro is offered only before the loop start, the same rule BindAudio uses to show
            // one.
            if (wave != null && index < wave.Cues.Count && wave.Cues[index] < wave.LoopStart)
            {
                // The frame is read when the menu is built, so the intro lands where the cue was
                // when the menu opened.
                long cueFrame = wave.Cues[index];
                items.Add(Item("Play from this cue once, then loop", null, () => SetIntro(cueFrame, "set intro")));
            }
            items.Add(Item("Remove this cue", UIFont.Symbol.times, () => RemoveCue(index)));
            items.Add(Item("Slice the clip at its cues", UIFont.Symbol.scissors, () => Report(SliceEdited())));
            items.Add(Item("Send cues to drum pads", UIFont.Symbol.keyboard, SendEditedCuesToPads));
            return items;
        }

        items.Add(Item("Cut", UIFont.Symbol.cut, Cut));
        items.Add(Item("Copy", UIFont.Symbol.copy, Copy));
        items.Add(Item("Paste", UIFont.Symbol.paste, Paste));
        items.Add(Live(Item("Paste over", UIFont.Symbol.paste, () => Run(SampleEditOp.PasteOver)), CanPasteOver));
        items.Add(Live(Item("Paste over repeating", UIFont.Symbol.arrows_rotate, () => Run(SampleEditOp.PasteRepeating)), CanPasteOver));
        items.Add(Item("Delete", UIFont.Symbol.times, () => Run(SampleEditOp.Delete)));
        items.Add(Live(Item(ClearAreaLabel, UIFont.Symbol.eraser, () => Run(SampleEditOp.SilenceArea)), HasSelection));
        items.Add(Item("Trim to selection", UIFont.Symbol.crop_simple, () => Run(SampleEditOp.Crop)));
        items.Add(Item("Reverse", UIFont.Symbol.down_left_and_up_right_to_center, () => Run(SampleEditOp.Reverse)));
        items.Add(new MenuItemModel { Text = "Gain", Icon = UIFont.Icon(UIFont.Symbol.volume_high), SubItems = GainItems() });
        items.Add(Item("Fade in", null, () => Run(SampleEditOp.FadeIn)));
        items.Add(Item("Fade out", null, () => Run(SampleEditOp.FadeOut)));
        items.Add(Item("Loop the selection", UIFont.Symbol.arrows_rotate, LoopSelection));
        long at = frame;
        items.Add(Item("Add a cue here", UIFont.Symbol.scissors, () => AddCueAt(at)));
        // An intro at or past the loop start would not be shown, so it is only offered before the
        // loop start.
        if (wave != null && at < wave.LoopStart)
        {
            items.Add(Item("Play from here once, then loop", UIFont.Symbol.marker_exclamation, () => SetIntro(at, "set intro")));
        }
        if (wave != null && wave.IntroStart >= 0)
        {
            items.Add(Item("Remove the intro", null, () => SetIntro(null, "remove intro")));
        }
        return items;
    }

    /// <summary>
    /// Puts a context menu up at a spot on the screen, taking down any menu this editor
    /// still has open first.
    /// </summary>
    private void ShowMenu(List<MenuItemModel> items, Vector2 screenPos, string name, int width)
    {
        // Only one menu from this editor is open at a time. Opening another first takes down the
        // one before it.
        openMenu?.Kill();
        openMenu = new FruitPopupMenu(items, width);
        openMenu.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
        StaticResources.RootWindow.AddChild(openMenu, name);
    }

    /// <summary>The cursor in the same coordinates the widgets lay out in.</summary>
    private static Vector2 MousePosition()
    {
        var mouse = StaticResources.InputManager.CurrentMouseState;
        return new Vector2(mouse.X, mouse.Y);
    }

    public void UpdateFrame()
    {
        // Nothing is laid out or synced until the window and its modal exist.
        if (!IsOpen || modal == null)
        {
            return;
        }

        // Title — kept current because the edited clip can change under the window.
        var edited = Resolve(model.Song);
        string title = TitleFor(edited);
        if (title != lastTitle)
        {
            lastTitle = title;
            modal.RetitleContent(content!, title);
        }

        // Layout — the window resizes freely, so the regions are resized to match every
        // frame, with the overview keeping a fixed height while the waveform takes
        // whatever is left.
        TVVector inner = content!.GetSize();
        // The minimums keep sizes positive while the window is being created or made very small.
        float w = Math.Max(1f, inner.X), h = Math.Max(40f, inner.Y);

        // The audio, the transient panels and the preview follow the edited clip every frame.
        BindAudio(edited);
        UpdateChop(edited);
        UpdateMelody(edited);

        UpdatePreview();

        // The cards get first cut at the height, up to half of it; the waveform takes the rest.
        string structure = Structure(edited, w);
        float cardsHeight = CardsHeight(w);
        // The space left after the 8 top margin, the 18 readout, the cards' share (at most half)
        // and a 16 gap. For example, h = 600 with 400 of cards gives 600 − 8 − 18 − 300 − 16 =
        // 258. It never goes below 84.
        float waveHeight = Math.Max(84f, h - 8 - 18 - Math.Min(cardsHeight, h * 0.5f) - 16);
        if (edited == null)
        {
            waveHeight = 0f;
        }
        // With no clip, the waveform and the overview take no height, and the cards start at the
        // top.
        float overviewHeight = edited == null ? 0f : 16f;

        wave!.Set<PositionTrait>(new TVVector(8, 8));
        wave.Set<SizeTrait>(new TVVector(Math.Max(1, w - 16), Math.Max(0, waveHeight - overviewHeight)));
        // The overview sits in the bottom 16 of the waveform's area, so the waveform itself is
        // shortened by that much.
        overview!.Set<PositionTrait>(new TVVector(8, 8 + waveHeight - overviewHeight));
        overview.Set<SizeTrait>(new TVVector(Math.Max(1, w - 16), overviewHeight));

        float readoutY = 8 + waveHeight + 2;
        readout!.Set<PositionTrait>(new TVVector(8, readoutY));
        readout.Set<SizeTrait>(new TVVector(Math.Max(1, w - 16), 18));

        float cardsY = edited == null ? 0f : readoutY + 18 + 2;
        cards!.Set<PositionTrait>(new TVVector(0, cardsY));
        cards.Set<SizeTrait>(new TVVector(w, Math.Max(1f, h - cardsY)));

        if (structure != lastStructure)
        {
            lastStructure = structure;
            // Freshly built cards hold no values yet. Clearing lastValues forces the Sync below on
            // the same frame.
            lastValues = null;
            BuildCards(edited, w);
        }

        // Between rebuilds only the values are synced, so moving a knob or the selection
        // updates the rows in place instead of recreating the widget under the cursor.
        string values = Values(edited) + ChopValues() + MelodyValues();
        if (values != lastValues)
        {
            lastValues = values;
            Sync(edited);
        }
    }

    /// <returns>The clip being edited, if it is one of the song's sample clips.</returns>
    private static (Channel Channel, LoopClip Clip)? Resolve(Song? song)
    {
        if (song == null || editedClipId == null)
        {
            return null;
        }

        foreach (Channel channel in song.Channels)
        {
            foreach (LoopClip clip in channel.Clips)
            {
                if (clip.Id == editedClipId)
                {
                    // The first clip with a matching id ends the search. If that clip has no
                    // sample, the result is null even if other clips exist.
                    return clip.Sample != null ? (channel, clip) : null;
                }
            }
        }

        return null;
    }

    private string TitleFor((Channel Channel, LoopClip Clip)? edited)
    {
        if (edited == null)
        {
            return BaseTitle;
        }

        var entry = model.Song?.WaveBank.Entries.Find(x => x.Id == edited.Value.Clip.Sample!.EntryId);
        int instances = model.Song == null ? 1 : SampleClipLinks.InstanceCount(model.Song, edited.Value.Clip);
        return $"Clip editor — {entry?.Name ?? "sample"}"
               + (instances > 1 ? $" ({instances} clips share it)" : "");
    }

    /// <summary>
    /// What sizes the cards: which clip they edit, how wide they are laid out, whether the
    /// engine preserves formants, whether the clip is shared and which transient panels are
    /// wanted. Ignores the value side: moving a knob or a selection must never rebuild the
    /// list under the cursor.
    /// </summary>
    private string Structure((Channel Channel, LoopClip Clip)? edited, float width)
    {
        if (edited == null)
        {
            // The width is truncated to whole pixels, so sub-pixel resizes do not rebuild the
            // cards. The missing clip's id is part of the key, so switching between two missing
            // clips still rebuilds.
            return $"none:{editedClipId}:{(int)width}";
        }

        SampleClipSource source = edited.Value.Clip.Sample!;
        Song? songNow = model.Song;
        // With no song loaded, the default engine name decides whether formants are preserved.
        bool formants = StretchAlgorithms.Resolve(source.Algorithm, songNow?.PitchEngine ?? "signalsmith-lite").PreservesFormants;
        int instances = songNow == null ? 1 : SampleClipLinks.InstanceCount(songNow, edited.Value.Clip);
        return $"{edited.Value.Clip.Id}:{(int)width}:{formants}:{instances > 1}:chop{chopWanted}:melody{melodyWanted}";
    }

    /// <summary>
    /// Every parameter value any row of the editor reports — including the song's engines,
    /// so a change made elsewhere shows up without reopening, and the loaded frame count.
    /// </summary>
    private string Values((Channel Channel, LoopClip Clip)? edited)
    {
        if (edited == null)
        {
            return "none";
        }

        SampleClipSource s = edited.Value.Clip.Sample!;
        Song? song = model.Song;
        var builder = new System.Text.StringBuilder();
        builder.Append(s.EntryId).Append(',').Append(s.RegionStart).Append(',').Append(s.RegionEnd).Append(',')
               .Append(s.RegionStartFraction).Append(',').Append(s.RegionEndFraction).Append(',')
               .Append(s.RegionTicks).Append(',').Append(s.PitchCents).Append(',').Append(s.PitchCorrection).Append(',')
               .Append(s.Algorithm).Append(',').Append(s.PreserveFormants).Append(',').Append(s.GainDb).Append(',')
               .Append(s.Pan).Append(',').Append(s.FadeInTicks).Append(',').Append(s.FadeOutTicks).Append(',')
               .Append((int)s.FadeInShape).Append(',').Append((int)s.FadeOutShape).Append(',')
               .Append(s.Reverse).Append(',').Append(edited.Value.Clip.ContentOffsetTicks).Append(',')
               .Append(edited.Value.Clip.LengthTicks).Append(',').Append(edited.Value.Clip.LengthBars).Append(',')
               .Append(song?.TimeStretch).Append(',').Append(song?.PitchEngine)
               .Append(',').Append(shownAudio?.Frames ?? -1).Append(",i").Append(s.IntroStart);
               // The cue list counts too — moving or naming one has to show on the strip.
        if (s.Cues != null)
        {
            foreach (SampleCue cue in s.Cues)
            {
                builder.Append(";c").Append(cue.Frame).Append(':').Append(cue.Name);
            }
        }
        // The waveform's own state counts too — the selection, the cursor and snapping.
        if (wave != null)
        {
            builder.Append('|').Append(wave.SelectionStart).Append(',').Append(wave.SelectionEnd).Append(',')
                   .Append(wave.Cursor).Append(',').Append(wave.SnapToZero);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Puts the edited clip's sample into the waveform and keeps the markers in step when
    /// the clip changes underneath.
    /// </summary>
    private void BindAudio((Channel Channel, LoopClip Clip)? edited)
    {
        if (edited == null)
        {
            wave!.Audio = null;
            shownAudio = null;
            shownClip = null;
            return;
        }

        SampleClipSource source = edited.Value.Clip.Sample!;

        // A different clip starts clean: the selection left on the previous sample must not
        // ride across into this one's view.
        if (shownClip != edited.Value.Clip.Id)
        {
            shownClip = edited.Value.Clip.Id;
            shownAudio = null;
            wave!.Audio = null;
            wave.SelectionStart = wave.SelectionEnd = wave.Cursor = 0;
        }

        var renderer = SongRepository.Renderer;
        if (renderer != null
            && renderer.TryGetBankEntryPcm(source.EntryId, out short[] left, out short[] right, out int rate)
            && left.Length > 0 && left.Length == right.Length)
        {
            // The `!=` on the arrays compares references. A new SampleAudio is built only when the
            // renderer hands over a different buffer or the entry changes, not on every frame.
            if (shownAudio == null || shownAudio.Left != left || shownEntry != source.EntryId)
            {
                shownAudio = new SampleAudio(left, right, rate);
                shownEntry = source.EntryId;
            }
        }
        else
        {
            shownAudio = null;
        }

        wave!.Audio = shownAudio;

        long frames = shownAudio?.Frames ?? 0;

        // The loop markers follow the clip — except mid-drag, where following would fight
        // the hand that is holding them.
        if (!draggingLoop)
        {
            wave.LoopStart = SampleClipMath.ResolvedRegionStart(source, frames);
            wave.LoopEnd = SampleClipMath.ResolvedRegionEnd(source, frames);
        }

        // The same rule for the intro and the cues: nothing follows while a marker is being
        // dragged, and an intro at or past the loop start isn't shown.
        if (!draggingIntro)
        {
            // A stored intro at or past the loop start is hidden, and −1 means none is shown.
            wave.IntroStart = source.IntroStart is long intro && intro < wave.LoopStart ? intro : -1;
        }
        if (!draggingCue)
        {
            wave.Cues = source.Cues is { Count: > 0 } cues ? cues.Select(c => c.Frame).ToList() : Array.Empty<long>();
            wave.CueNames = source.Cues is { Count: > 0 } named ? named.Select(c => c.Name).ToList() : Array.Empty<string>();
        }
        // Tinted with the clip's track row colour, so the clip reads as its row.
        wave.Tint = RowColour(edited.Value.Channel) * 0.9f;
        // This clamp runs after the audio swap, so a shorter sample or one that failed to load
        // pulls the selection and the cursor back inside it. With no audio, frames is 0 and all
        // three become 0.
        wave.SelectionStart = Math.Clamp(wave.SelectionStart, 0, frames);
        wave.SelectionEnd = Math.Clamp(wave.SelectionEnd, 0, frames);
        wave.Cursor = Math.Clamp(wave.Cursor, 0, frames);
    }

    /// <summary>The clip's track row colour, or the theme's selection accent when the row has none.</summary>
    private Color RowColour(Channel channel)
    {
        int track = model.Song?.Channels.IndexOf(channel) ?? -1;
        // If the index falls outside the colour table, or there is no table, the accent is used
        // instead.
        return track < 0 || model.RowColors == null || track >= model.RowColors.Length
            ? StaticResources.Theme.AccentSelection
            : model.RowColors[track];
    }

    /// <summary>
    /// Moves the preview marker along with the loop being auditioned, or hides it when
    /// nothing of this editor's is playing.
    /// </summary>
    private void UpdatePreview()
    {
        if (wave == null)
        {
            return;
        }

        long previous = wave.PreviewFrame;
        // The marker is placed by the audition's progress through its range. For example, from
        // 1000 over 4000 frames at progress 0.25 puts it at frame 2000. A value of −1 hides it.
        wave.PreviewFrame = previewSource != System.Guid.Empty && RalriTor.Audio.LoopPreview.TryGetProgress(previewSource, out float progress)
            ? previewFrom + (long)(progress * previewFrames)
            : -1;
        FollowPreview(previous, wave.PreviewFrame);
    }

    /// <summary>
    /// Keeps the waveform's view on the audition: when the playing frame leaves the view,
    /// the view moves with it. The decision is in <see cref="SampleViewFollow.FollowStart"/>.
    /// </summary>
    private void FollowPreview(long previous, long now)
    {
        if (wave == null)
        {
            return;
        }

        long? start = SampleViewFollow.FollowStart(wave.ViewStart, wave.ViewEnd, previous, now);
        if (start is { } from)
        {
            // The view is shifted, not resized, so the zoom level stays the same while it follows
            // the audition.
            wave.SetView(from, from + (wave.ViewEnd - wave.ViewStart));
        }
    }

    /// <summary>Plays the loop, or stops it.</summary>
    private void TogglePreview()
    {
        // The Guid marks this editor's own audition. Playback of any other source is not treated
        // as this editor's, and pressing the toggle starts this loop instead.
        if (previewSource != System.Guid.Empty && RalriTor.Audio.LoopPreview.PlayingSource == previewSource)
        {
            RalriTor.Audio.LoopPreview.Stop();
            previewSource = System.Guid.Empty;
            return;
        }

        if (shownAudio == null || wave == null)
        {
            return;
        }

        // The part of the clip that will be heard, looped: the selection's own frames, or
        // else the loop region.
        long from = wave.HasSelection ? wave.SelectionStart : wave.LoopStart;
        long end = wave.HasSelection ? wave.SelectionEnd : wave.LoopEnd;
        // An empty or inverted range plays nothing and leaves the previous preview state as it
        // was.
        if (end <= from)
        {
            return;
        }

        previewSource = System.Guid.NewGuid();
        previewFrom = from;
        previewFrames = end - from;
        RalriTor.Audio.LoopPreview.Play(shownAudio.Left, shownAudio.Right, (int)from, (int)(end - from),
            shownAudio.SampleRate, previewSource);
    }

    /// <returns>A message for the user, or null when the edit went through.</returns>
    private string? Run(SampleEditOp op, double gainDb = 0, SampleAudio? paste = null)
    {
        if (Resolve(model.Song) is not var (channel, clip) || history == null)
        {
            return "no clip is being edited";
        }

        if (shownAudio == null)
        {
            return "the sample is still loading";
        }

        // Paste inserts at the cursor when there is no selection.
        long from = op == SampleEditOp.Paste && !wave!.HasSelection ? wave.Cursor : wave!.SelectionStart;
        long to = op == SampleEditOp.Paste && !wave.HasSelection ? wave.Cursor : wave.SelectionEnd;
        WaveBankEntry? source = model.Song!.WaveBank.Entries.Find(x => x.Id == clip.Sample!.EntryId);
        var edit = SampleClipAudioEditor.Build(model.Song, channel.Id, clip, shownAudio, op, from, to,
            gainDb, paste ?? clipboard, source?.Name);

        if (edit == null)
        {
            // A null edit means there was nothing to paste for the paste ops, and no selection for
            // the other ops.
            return op == SampleEditOp.Paste
                   || ((op is SampleEditOp.PasteOver or SampleEditOp.PasteRepeating) && wave.HasSelection)
                ? "nothing to paste"
                : "select some audio first";
        }

        // Each edit is its own undo step — it must not coalesce with the steps around it.
        history.BreakCoalescing();
        history.Do(edit);
        history.BreakCoalescing();

        // What the waveform holds after each op is known here, so the selection and the
        // cursor are set now.
        switch (op)
        {
            case SampleEditOp.Delete:
                // The removed range collapses to its start, which is where the audio after it now
                // begins.
                wave.SelectionStart = wave.SelectionEnd = wave.Cursor = Math.Min(from, to);
                break;
            case SampleEditOp.Paste:
                {
                    // The selection is sized from the clipboard as converted to this sample's
                    // rate, so it covers the frames that were actually inserted.
                    SampleAudio pasted = SampleClipAudioEditor.ToRate(paste ?? clipboard!, shownAudio.SampleRate);
                    wave.SelectionStart = Math.Min(from, to);
                    wave.SelectionEnd = wave.SelectionStart + pasted.Frames;
                    wave.Cursor = wave.SelectionStart;
                    break;
                }
            case SampleEditOp.Crop:
                // After a trim, the kept audio begins at frame 0, so the old selection positions
                // no longer mean anything.
                wave.SelectionStart = wave.SelectionEnd = wave.Cursor = 0;
                break;
        }
        // Forces the next UpdateFrame to sync the rows even if the values string happened to
        // match.
        lastValues = null;
        return null;
    }

    /// <summary>Copies the selection to the editor's clipboard.</summary>
    private void Copy()
    {
        if (shownAudio != null && wave != null && wave.HasSelection)
        {
            clipboard = SampleEditOps.Extract(shownAudio, wave.SelectionStart, wave.SelectionEnd);
        }
    }

    private void Cut()
    {
        if (shownAudio != null && wave != null && wave.HasSelection)
        {
            Copy();            // the selection is what's cut, through the same clipboard
            Run(SampleEditOp.Delete);
        }
    }

    private void Paste() => Run(SampleEditOp.Paste);

    /// <summary>Selects the whole audio and puts the cursor at its start.</summary>
    private void SelectAll()
    {
        if (wave?.Audio == null)
        {
            return;
        }

        wave.SelectionStart = 0;
        wave.SelectionEnd = wave.Frames;
        wave.Cursor = 0;
        lastValues = null;
    }

    /// <summary>Collapses the selection to its start.</summary>
    private void ClearSelection()
    {
        if (wave == null)
        {
            return;
        }

        wave.SelectionEnd = wave.SelectionStart;
        lastValues = null;
    }

    /// <summary>
    /// Zooms around the middle of the selection, or the cursor — or the middle of the view
    /// when that anchor is off-screen.
    /// </summary>
    private void Zoom(double factor)
    {
        if (wave?.Audio == null)
        {
            return;
        }

        long anchor = wave.HasSelection
            ? (wave.SelectionStart + wave.SelectionEnd) / 2
            : wave.Cursor;
        // If the anchor is outside the view, zooming around it would move the view away from what
        // is on screen.
        if (anchor < wave.ViewStart || anchor > wave.ViewEnd)
        {
            anchor = (wave.ViewStart + wave.ViewEnd) / 2;
        }

        wave.ZoomAround(anchor, factor);
    }

    /// <summary>
    /// Writes a new loop into the clip's own loop fields — through the history, like every
    /// other edit, so loop changes are undoable too. A region that reaches the end is
    /// stored as "to the end" rather than by frame, and an intro that the new start cuts
    /// off is dropped.
    /// </summary>
    private void SetLoop(long start, long end, string description)
    {
        // A range that is empty or inverted, or a call with no clip or no audio, changes nothing.
        if (Resolve(model.Song) is not var (channel, clip) || shownAudio == null || end <= start)
        {
            return;
        }

        long frames = shownAudio.Frames;
        SampleClipSource after = clip.Sample!.Clone();
        // The old region is converted to frames first, so the no-change test and the rescale below
        // compare frames with frames.
        SampleClipMath.RegionToFrames(after, frames);     // in frames, whatever it was declared in
        long oldStart = SampleClipMath.ResolvedRegionStart(after, frames);
        long oldEnd = SampleClipMath.ResolvedRegionEnd(after, frames);
        // Math.Clamp throws when its min exceeds its max, so this needs the shown audio to hold at
        // least one frame. The two clamps together keep every loop at least one frame long.
        start = Math.Clamp(start, 0, frames - 1);
        end = Math.Clamp(end, start + 1, frames);
        // Setting the same loop again records nothing, so no empty undo step is added.
        if (start == oldStart && end == oldEnd)
        {
            return;
        }

        // The loop is also its length in ticks: choosing other loop points rescales the
        // extent proportionally, so the clip's bars come with the loop points.
        if (oldEnd > oldStart)
        {
            // The new tick length keeps the old ticks-per-frame ratio. For example, 960 ticks over
            // a 0–48000 loop, moved to 12000–36000, gives 960 × 24000 / 48000 = 480 ticks. The
            // division truncates, and the floor of 1 stops a very short loop from getting no
            // length at all.
            after.RegionTicks = Math.Max(1, after.RegionTicks * (end - start) / (oldEnd - oldStart));
        }

        after.RegionStart = start;
        // Since end was clamped to at most frames, this only fires when the loop reaches the last
        // frame. It is stored as 0, so the loop keeps reaching the end if the audio's length
        // changes.
        after.RegionEnd = end >= frames ? 0 : end;             // "to the end" keeps following the audio
        // This matches BindAudio, which hides any intro at or past the loop start. Keeping it here
        // would store an intro that is never shown.
        if (after.IntroStart is long intro && intro >= start)
        {
            after.IntroStart = null;                          // the playback that led in is past the loop
        }

        history.BreakCoalescing();
        history.Do(new SetSampleClipEdit(channel.Id, clip.Id, after, description: description));
        history.BreakCoalescing();
    }

    /// <summary>The waveform's marker drag: live every frame, committed once on release.</summary>
    private void HandleLoopDrag(long start, long end, bool final)
    {
        wave!.LoopStart = start;
        wave.LoopEnd = end;
        // While this is true, BindAudio stops moving the loop markers back to the stored loop. The
        // release frame clears it before the commit.
        draggingLoop = !final;
        lastValues = null;                                    // structure unchanged, values are not
        if (final)
        {
            SetLoop(start, end, "change loop");
        }
    }

    /// <summary>Loops the selection.</summary>
    private void LoopSelection()
    {
        if (wave != null && wave.HasSelection)
        {
            SetLoop(wave.SelectionStart, wave.SelectionEnd, "loop selection");
        }
    }

    /// <summary>Loops the whole sample.</summary>
    private void LoopWholeSample()
    {
        if (shownAudio != null)
        {
            SetLoop(0, shownAudio.Frames, "loop whole sample");
        }
    }

    /// <summary>
    /// A cue dragged along the waveform: it follows the cursor live and commits on
    /// release — one history step for the whole drag, the loop's pattern.
    /// </summary>
    private void HandleCueDrag(int index, long frame, bool final)
    {
        if (wave == null || index < 0 || index >= wave.Cues.Count)
        {
            return;
        }

        // A new list is assigned rather than changing the shown one in place, and draggingCue
        // stops BindAudio from putting the stored cues back during the drag.
        var moved = new List<long>(wave.Cues) { [index] = frame };
        wave.Cues = moved;
        draggingCue = !final;
        if (final)
        {
            ChangeCues("move cue", cues =>
            {
                // The commit uses the index taken when the drag started. An index past the end
                // leaves the cues unchanged.
                if (index < cues.Count)
                {
                    cues[index].Frame = frame;
                }
            });
        }
    }

    /// <summary>Adds a cue at the cursor.</summary>
    private void AddCueAtCursor()
    {
        if (wave != null)
        {
            AddCueAt(wave.Cursor);
        }
    }

    /// <summary>Adds a cue at a given frame.</summary>
    private void AddCueAt(long frame) =>
        ChangeCues("add cue", cues => cues.Add(new SampleCue { Frame = frame }));

    /// <summary>Removes a cue — one step undoes it.</summary>
    private void RemoveCue(int index) =>
        ChangeCues("remove cue", cues =>
        {
            if (index >= 0 && index < cues.Count)
            {
                cues.RemoveAt(index);
            }
        });

    /// <summary>Strips every cue from the sample — one undo step.</summary>
    private void RemoveAllCues() =>
        ChangeCues("remove cues", cues => cues.Clear());
}
