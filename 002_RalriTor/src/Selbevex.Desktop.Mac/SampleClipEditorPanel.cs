using Selbevex.Audio;
using Selbevex.Core;
using GustUI;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RalriTor;

/// <summary>
/// The drum-chop rows and the melody mode of the sample clip editor: detection settings,
/// markers and notes edited by hand with undo, previews, and the chop's control ops and state.
/// </summary>
public sealed partial class SampleClipEditorPanel
{
    /// <summary>
    /// A horizontal slider with its own label, a readout of its value and a right-click reset.
    /// </summary>
    void SliderRowCore(FilledRectangleElement card, float x, float y,
        string label, string tooltip, Func<double> read, Action<float, bool> apply,
        Func<string> format, Action reset, List<Action> syncs)
    {
        var name = MakeText(label, () => TextDim, 78f);
        name.Set<PositionTrait>(new TVVector(x, y + 2f));
        card.AddChild(name, "row-label-" + label);

        var theme = StaticResources.Theme;
        var slider = new SliderElement
        {
            TrackThickness = 4,
            ThumbDiameter = 12,
            FillColor = theme.AccentSelection,
            TrackColor = theme.SurfaceBorder,
        };
        slider.Set<PositionTrait>(new TVVector(x + 80f, y + 3f));
        slider.Set<SizeTrait>(new TVVector(140f, 16f));
        card.AddChild(slider, "slider-" + label);
        TooltipElement.Attach(slider, tooltip + " Right-click resets it.");

        var value = MakeText("", () => TextBright, 66f);
        value.Set<PositionTrait>(new TVVector(x + 226f, y + 2f));
        card.AddChild(value, "slider-value-" + label);

        // quiet is set while a sync writes the slider, so a value pushed from the model is not fed
        // back through apply. dragging makes apply's second argument true only for the first
        // change of a drag (or a single click) and false for the changes that follow it, until
        // OnDragCompleted clears the flag.
        bool quiet = false, dragging = false;
        slider.OnValueChanged = v =>
        {
            if (quiet) { return; }
            apply(v, !dragging);
            dragging = true;
        };
        slider.OnDragCompleted = _ => { dragging = false; };
        slider.AddTrait<OnRightClickTrait>().Set(new((args) =>
            ShowMenu(new() { Item("Reset", null, reset) }, args.GlobalMousePosition.AsXna,
                     "clip-slider-menu", 140)));

        syncs.Add(() =>
        {
            quiet = true;
            // The slider only holds 0..1, so a read outside that range shows pinned at an end. The
            // text readout still shows the unclamped value from format.
            slider.Value = (float)Math.Clamp(read(), 0.0, 1.0);
            quiet = false;
            value.Set<TextTrait>(new TVText(format()));
        });
    }

    /// <summary>
    /// A labelled switch row for one chop setting.
    /// </summary>
    void ChopSwitchRow(FilledRectangleElement card, float x, float y,
        string label, string tooltip, Func<bool> read, Func<DrumChopSession.ChopSettings, bool, DrumChopSession.ChopSettings> write)
    {
        var name = MakeText(label, () => TextDim, 96f);
        name.Set<PositionTrait>(new TVVector(x, y + 2f));
        card.AddChild(name, "row-label-" + label);

        var toggle = new ToggleSwitchElement();
        toggle.Set<PositionTrait>(new TVVector(x + 98f, y + 2f));
        toggle.Set<SizeTrait>(new TVVector(34f, 18f));
        card.AddChild(toggle, "switch-" + label);
        TooltipElement.Attach(toggle, tooltip);

        bool quiet = false;
        toggle.OnValueChanged = on =>
        {
            if (quiet) { return; }
            ApplyChopSettings(write(chopSettings, on));
        };
        // Same guard as the slider rows: setting Value here must not call ApplyChopSettings again.
        chopSyncs.Add(() => { quiet = true; toggle.Value = read(); quiet = false; });
    }

    // ---- the settings (Model) --------------------------------------------------

    /// <summary>Apply the chop settings: kept here, and handed to the session when it exists.</summary>
    void ApplyChopSettings(DrumChopSession.ChopSettings settings, bool record = true)
    {
        chopSettings = settings;
        chop?.SetSettings(settings, record);
        chopLastMake = null;
        // Clearing lastValues makes the next render-hash comparison differ, so every row syncs to
        // the settings just committed.
        lastValues = "";                       // the rows re-portray the committed settings
    }

    /// <summary>
    /// Re-pull what the card's rows show: the session's settings, if it exists, then every row's sync.
    /// </summary>
    void SyncChop()
    {
        // When the session exists, its settings win over the panel's copy.
        if (chop != null) { chopSettings = chop.Settings; }
        foreach (var sync in chopSyncs) { sync(); }
    }

    // ---- the card's render hash ------------------------------------------------

    /// <summary>The chop state for the card's render hash, so the card redraws when the
    /// pad rows change.</summary>
    string ChopValues()
    {
        // Only the session's presence (chop == null) and the version fields tell the hash that the
        // session or grouping appeared or changed. A missing session or grouping shows as -1.
        if (!chopWanted) { return ""; }
        var grouping = CurrentGrouping;
        return "|chop:" + (chop?.Version ?? -1) + ":" + (grouping?.Version ?? -1) + ":" +
               chopSettings.GetHashCode() + ":" + ChopPreviewing + ":" + chopMaking + ":" +
               chopLastMake + ":" + (chop == null) + ":" + chopDragIndex;
    }

    /// <summary>The chop operations. Only chop ops are handled here; any other op comes
    /// back with handled set to false.</summary>
    string? ChopControlOp(string op, JsonElement body, out bool handled)
    {
        handled = true;
        switch (op)
        {
            case "chop":
                // A missing body or a missing "on" means on. Only a JSON false turns the chop off,
                // so {"on":0} still enters it.
                var on = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("on", out var c)
                    ? c.ValueKind != JsonValueKind.False : true;
                if (on) { EnterChop(); } else { LeaveChop(); }
                return null;
            case "chop_settings":
                var settings = chopSettings;
                var d = settings.Detection;
                // Each value is clamped to its range, so an out-of-range request is narrowed
                // rather than refused. For example, threshold 0.9 becomes 0.6. A missing key keeps
                // the current value.
                d = d with
                {
                    OnsetThreshold = Math.Clamp(OpDouble(body, "threshold", d.OnsetThreshold), ThresholdMin, 0.6),
                    MinGapSixteenths = Math.Clamp(OpDouble(body, "gap", d.MinGapSixteenths), GapMin, 2.0),
                    DuplicateResidual = Math.Clamp(OpDouble(body, "match", d.DuplicateResidual), ToleranceMin, ToleranceMax),
                    LayerFoldCeiling = Math.Clamp(OpDouble(body, "layers", d.LayerFoldCeiling), 0.0, 0.6),
                };
                ApplyChopSettings(settings with
                {
                    Detection = d,
                    KeepOneOffs = OpBool(body, "keepOneOffs", settings.KeepOneOffs),
                    SnapToAttack = OpBool(body, "snap", settings.SnapToAttack),
                });
                return null;
            default:
                // Any op without the chop_ prefix is not ours, so handled goes false. Prefixed ops
                // fall through to the pad switch.
                if (!op.StartsWith("chop_", StringComparison.Ordinal)) { handled = false; return null; }
                break;
        }

        // pad operations need the chop to exist
        if (!chopWanted) { return "Drum chop is off (op chop first)"; }
        if (chop == null) { return "the chop is still being worked out"; }
        switch (op)
        {
            // A missing frame or index reaches the session as -1.
            case "chop_add": ChopEdit(c => c.Add(OpLong(body, "frame", -1))); return null;
            case "chop_move": ChopEdit(c => c.Move(OpInt(body, "index", -1), OpLong(body, "frame", -1))); return null;
            case "chop_remove": ChopEdit(c => c.Remove(OpInt(body, "index", -1))); return null;
            case "chop_pin": ChopEdit(c => c.Pin(OpInt(body, "index", -1))); return null;
            case "chop_unpin": ChopEdit(c => c.Unpin(OpInt(body, "index", -1))); return null;
            case "chop_pin_all": ChopEdit(c => c.PinAll()); return null;
            case "chop_reset": ChopEdit(c => c.Reset()); return null;
            case "chop_undo": ChopUndo(); return null;
            case "chop_redo": ChopRedo(); return null;
            case "chop_audition": AuditionSliceAt(OpLong(body, "frame", wave?.Cursor ?? 0)); return null;
            case "chop_play":
                // A missing "what" or a JSON null plays the kit. Any value other than stop or loop
                // also plays the kit.
                var what = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("what", out var w)
                    ? w.GetString() ?? "kit" : "kit";
                if (what == "stop") { StopPreview(); return null; }
                if (what == "loop") { PlayChopLoop(); return null; }
                return PlayChopKit();
            case "chop_save_cues": Report(SaveChopAsCues()); return null;
            case "chop_make":
                // Making needs a finished grouping. The caller is told what to poll for.
                if (CurrentGrouping == null) { return "still grouping; poll state until chop.grouped is true"; }
                MakeChopKitAsync();
                return null;
            default:
                return "unknown chop op; try chop (on), chop_settings (threshold, gap, " +
                       "match, layers, keepOneOffs, snap), chop_add (frame), chop_move " +
                       "(index, frame), chop_remove, chop_pin, chop_unpin (index), chop_pin_all, " +
                       "chop_reset, chop_undo, chop_redo, chop_audition (frame), chop_play " +
                       "(what: kit|loop|stop), chop_save_cues or chop_make";
        }
    }

    /// <summary>The chop state: settings, markers with their pinned flags, the grouping's
    /// last result (pads aligned with the slice list), and the make state.</summary>
    string ChopStateJson()
    {
        var sb = new System.Text.StringBuilder("{");
        sb.Append("\"on\":").Append(chopWanted ? "true" : "false");
        sb.Append(",\"ready\":").Append(chop != null ? "true" : "false");
        var grouping = CurrentGrouping;
        sb.Append(",\"grouped\":").Append(grouping != null ? "true" : "false");
        sb.Append(",\"making\":").Append(chopMaking ? "true" : "false");
        // A null chopLastMake serializes as the JSON literal null.
        sb.Append(",\"lastMake\":").Append(JsonSerializer.Serialize(chopLastMake));

        // Same precedence as SyncChop: the session's settings when it exists, otherwise the
        // panel's copy.
        var s = chop?.Settings ?? chopSettings;
        var d = s.Detection;
        sb.Append(",\"settings\":{\"threshold\":").Append(d.OnsetThreshold.ToString(CultureInfo.InvariantCulture))
            .Append(",\"gap\":").Append(d.MinGapSixteenths.ToString(CultureInfo.InvariantCulture))
            .Append(",\"match\":").Append(d.DuplicateResidual.ToString(CultureInfo.InvariantCulture))
            .Append(",\"layers\":").Append(d.LayerFoldCeiling.ToString(CultureInfo.InvariantCulture))
            .Append(",\"keepOneOffs\":").Append(s.KeepOneOffs ? "true" : "false")
            .Append(",\"snap\":").Append(s.SnapToAttack ? "true" : "false").Append('}');

        if (chop != null)
        {
            // Up to three decimals with no trailing zeros. For example, 97.33333 gives 97.333 and
            // 120.0 gives 120.
            sb.Append(",\"bpm\":").Append(chop.Bpm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(",\"region\":[").Append(chop.RegionStart).Append(',').Append(chop.RegionEnd).Append(']');
            sb.Append(",\"markers\":[").Append(string.Join(",", chop.Markers.Select(m => m.Frame))).Append(']');
            sb.Append(",\"pinned\":[").Append(string.Join(",", chop.Markers.Select(m =>
                m.Kind == DrumChopSession.MarkerKind.Pinned ? "true" : "false"))).Append(']');
            sb.Append(",\"canUndo\":").Append(chop.CanUndo ? "true" : "false");
        }
        if (grouping != null)
        {
            // pads aligned with the slice list
            sb.Append(",\"slicePads\":[").Append(string.Join(",", grouping.PadOfChop)).Append(']');
            sb.Append(",\"pads\":").Append(grouping.Pads.Count);
            sb.Append(",\"residualDb\":").Append(grouping.Result.ResidualDb.ToString("0.00", CultureInfo.InvariantCulture));
            sb.Append(",\"groupSeconds\":").Append(chopLastGroupSeconds.ToString("0.000", CultureInfo.InvariantCulture));
        }
        sb.Append(",\"previewing\":").Append(JsonSerializer.Serialize(ChopPreviewing));
        sb.Append('}');
        return sb.ToString();
    }

    // ========================================================================
    // melody mode
    // ========================================================================

    /// <summary>Whether Sequence melody is on — the digits map to notes, not pads.</summary>
    public bool MelodyMode => melodyWanted;

    /// <summary>Turn Sequence melody on. Drum chop and melody mode are one clip mode at a
    /// time, so the other one steps out first.</summary>
    public void EnterMelody()
    {
        if (melodyWanted) { return; }

        // Drum chop and melody share the clip mode, so the chop steps out before melody takes
        // over.
        LeaveChop();
        melodyWanted = true;
        melodyLastMake = null;
        // Clearing both hash strings forces a full rebuild of the card and its values on the next
        // frame.
        lastStructure = "";
        lastValues = "";
    }

    /// <summary>Put Sequence melody away: the session and the waveform's view of it go, and
    /// a playing preview stops.</summary>
    public void LeaveMelody()
    {
        if (!melodyWanted) { return; }

        melodyWanted = false;
        ResetMelodySession();
        if (wave != null)
        {
            wave.ChopMode = false;
            wave.MelodyNotes = null;
            wave.ChopMarkers = Array.Empty<SampleWaveView.ChopMarkerView>();
            wave.ChopSlicePads = Array.Empty<int>();
        }
        StopPreview();
        lastStructure = "";
        lastValues = "";
    }

    /// <summary>Melody mode on, or away.</summary>
    void ToggleMelody()
    {
        if (melodyWanted) { LeaveMelody(); }
        else { EnterMelody(); }
    }

    /// <summary>Stop a running detection and forget the melody session.</summary>
    static void ResetMelodySession()
    {
        // Cancelling before the task reference is dropped lets a running worker stop instead of
        // finishing unobserved.
        melodyDetectCancel?.Cancel();
        melodyDetecting = null;
        melodyDetectingSettings = null;
        melody = null;
        melodyKey = null;
        melodySeenSettings = null;
    }

    /// <summary>Called once per frame while Sequence melody is on (the edited clip or none):
    /// build the session off the resolved region, rebuild it when the region moves, run the
    /// detection lifecycle and push the session's notes into the waveform view.</summary>
    void UpdateMelody((Channel Channel, LoopClip Clip)? edited)
    {
        if (!melodyWanted || wave == null) { return; }
        if (edited is not (_, var clip) || shownAudio == null || clip.Sample == null)
        {
            // With no edited clip or no audio, ChopMode only reflects whether a clip is being
            // edited at all.
            wave.ChopMode = edited != null;
            return;
        }

        wave.ChopMode = true;
        var s = clip.Sample;
        var frames = shownAudio.Frames;
        long lo = SampleClipMath.ResolvedRegionStart(s, frames);
        long hi = SampleClipMath.ResolvedRegionEnd(s, frames);
        double bpm = DrumChopSession.LoopBpm(SampleClipMath.RegionTicks(s), hi - lo,
            shownAudio.SampleRate, model.Song == null ? 4 : SongTiming.BeatsPerBar(model.Song));
        // Any change in entry, region bounds, the left-channel array or tempo counts as a new
        // region.
        var key = (s.EntryId, lo, hi, shownAudio.Left, bpm);

        if (melody != null && !SameChopKey(melodyKey, key))
        {
            // the region (or its pitch reference) moved: the sliders carry on, the notes
            // are worked out again — the pins were tied to the old region
            melodySettings = melody.Settings;
            // Read before ResetMelodySession, which clears melody.
            bool hadWork = melody.CanUndo;
            ResetMelodySession();
            if (hadWork) { Report("The loop changed, so the melody was worked out again"); }
        }

        if (melody == null)
        {
            // The region is copied out so the session owns its samples. A region whose end
            // precedes its start gives length 0 rather than a negative array size.
            int start = (int)lo, length = (int)Math.Max(0L, hi - lo);
            var left = new short[length];
            var right = new short[length];
            Array.Copy(shownAudio.Left, start, left, 0, length);
            Array.Copy(shownAudio.Right, start, right, 0, length);
            melody = new(left, right, shownAudio.SampleRate, lo, bpm, melodySettings);
            melodyKey = key;
            melodyChangedAt = DateTime.UtcNow.AddSeconds(-0.15);
            lastStructure = "";
        }

        PollMelodyDetection();
        PushMelodyToView();
    }

    /// <summary>The detection lifecycle the sliders drive: a finished worker lands through
    /// the session; a worker computing for settings that have since changed is cancelled;
    /// and after ChopGroupDelaySeconds of stillness a new worker starts — one at a time.</summary>
    void PollMelodyDetection()
    {
        // Only called from UpdateMelody after melody has been set.
        var s = melody!;

        // a slider changed: the settle timer starts over from this frame
        if (!Equals(melodySeenSettings, s.Settings))
        {
            melodySeenSettings = s.Settings;
            melodyChangedAt = DateTime.UtcNow;
            lastValues = "";                    // the sliders re-portray, the note count line updates
        }

        // a finished pass lands
        if (melodyDetecting != null && melodyDetecting.IsCompleted)
        {
            // A cancelled or faulted pass is dropped without touching the session, but the slot is
            // still freed.
            if (melodyDetecting.IsCompletedSuccessfully && melodyDetectingSettings != null)
            {
                s.ApplyDetection(melodyDetectingSettings, melodyDetecting.Result);
                melodyLastDetectSeconds = (DateTime.UtcNow - melodyDetectStartedAt).TotalSeconds;
                lastValues = "";
            }
            melodyDetecting = null;
            melodyDetectingSettings = null;
        }

        // something is computing for the old settings: cancel it, it is not worth the wait
        if (melodyDetecting != null && !Equals(melodyDetectingSettings, s.Settings))
        {
            melodyDetectCancel?.Cancel();
            melodyDetecting = null;
            melodyDetectingSettings = null;
        }

        // start a pass once the sliders hold still
        if (!s.Detected && melodyDetecting == null
            && (DateTime.UtcNow - melodyChangedAt).TotalSeconds >= ChopGroupDelaySeconds)
        {
            melodyDetectCancel = new();
            var token = melodyDetectCancel.Token;
            // The input is captured on this thread before the worker starts, so later slider moves
            // do not reach the running pass. The comparison above relies on this capture being
            // equal to Settings while nothing changes.
            var settings = s.CaptureDetectionInput();
            melodyDetectingSettings = settings;
            melodyDetectStartedAt = DateTime.UtcNow;
            // The token also goes to Task.Run, so a pass cancelled before it starts ends cancelled
            // and is dropped by the completion check.
            melodyDetecting = System.Threading.Tasks.Task.Run(() => s.Detect(settings, token), token);
        }
    }

    /// <summary>The waveform portrayal of the session: the notes as its two marker lists,
    /// with the dragged boundary shown at its dragged frame.</summary>
    void PushMelodyToView()
    {
        if (wave == null) { return; }
        if (melody == null)
        {
            wave.ChopMarkers = Array.Empty<SampleWaveView.ChopMarkerView>();
            wave.MelodyNotes = Array.Empty<SampleWaveView.MelodyNoteView>();
            return;
        }

        var markers = new List<SampleWaveView.ChopMarkerView>();
        var notes = new List<SampleWaveView.MelodyNoteView>();
        for (int i = 0; i < melody.Notes.Count; i++)
        {
            var note = melody.Notes[i];
            long start = note.Start, end = note.End;
            if (i == melodyDragIndex)
            {
                // The dragged end stays at least one frame past the start. For example, start 1000
                // dragged to 900 shows the end at 1001.
                if (melodyDragEnd) { end = Math.Max(start + 1, melodyDragFrame); }
                else { start = melodyDragFrame; }
            }
            // Both lists are filled at the same index, so marker i and note i describe the same
            // note.
            markers.Add(new(start, note.Kind == MelodySequenceSession.NoteKind.Pinned));
            notes.Add(new(end, note.Midi));
        }
        wave.ChopMarkers = markers;
        wave.MelodyNotes = notes;
        wave.ChopSlicePads = Array.Empty<int>();
    }

    /// <summary>A boundary drag's mouse events: while down the view shows the dragged frame;
    /// on release the move lands in the session as one edit.</summary>
    void MelodyStartDragged(int index, long frame, bool final)
    {
        if (final)
        {
            // The drag index is cleared before the edit, so the next view push shows the session's
            // positions rather than the stale dragged frame.
            melodyDragIndex = -1;                 // the session's notes take over first
            MelodyEdit(m => m.Move(index, frame));
            return;
        }
        melodyDragIndex = index;
        melodyDragEnd = false;
        melodyDragFrame = frame;
    }

    void MelodyEndDragged(int index, long frame, bool final)
    {
        if (!melodyWanted) { return; }                     // the drag ended outside melody mode
        if (final)
        {
            melodyDragIndex = -1;
            MelodyEdit(m => m.MoveEnd(index, frame));
            return;
        }

        melodyDragIndex = index;
        melodyDragEnd = true;
        melodyDragFrame = frame;
    }

    /// <summary>One manual melody edit; the last make is forgotten and the rows redraw.</summary>
    void MelodyEdit(Action<MelodySequenceSession> edit)
    {
        if (melody == null) { return; }
        edit(melody);
        melodyLastMake = null;
        lastValues = "";
    }

    /// <summary>The right-click menu over the melody view: the note under it or a new
    /// note at frame, then the mode's commands.</summary>
    List<MenuItemModel> MelodyContextItems(long frame, int index)
    {
        var items = new List<MenuItemModel>();
        // A negative index means the menu came from empty space or a marker miss, so the note
        // under the frame is looked up.
        if (melody != null && index < 0) { index = melody.NoteAt(frame); }
        if (melody != null && index >= 0 && index < melody.Notes.Count)
        {
            var note = melody.Notes[index];
            // at and note are captured when the menu is built. Each pitch item applies the pitch
            // shown in its label, relative to the note as it was when the menu opened.
            int at = index;
            items.Add(Item("Play this note", Symbol.play_arrow, () => AuditionNoteAt(note.Start)));
            items.Add(Item("Up a semitone (" + ValueUnits.NoteName(note.Midi + 1) + ")", null,
                () => MelodyEdit(m => m.SetPitch(at, note.Midi + 1))));
            items.Add(Item("Down a semitone (" + ValueUnits.NoteName(note.Midi - 1) + ")", null,
                () => MelodyEdit(m => m.SetPitch(at, note.Midi - 1))));
            items.Add(Item("Up an octave", null, () => MelodyEdit(m => m.SetPitch(at, note.Midi + 12))));
            items.Add(Item("Down an octave", null, () => MelodyEdit(m => m.SetPitch(at, note.Midi - 12))));
            items.Add(note.Kind == MelodySequenceSession.NoteKind.Pinned
                ? Item("Unpin (let the sliders decide)", Symbol.push_pin, () => MelodyEdit(m => m.Unpin(at)))
                : Item("Pin it as it is", Symbol.push_pin, () => MelodyEdit(m => m.Pin(at))));
            items.Add(Item("Remove this note", Symbol.delete, () => MelodyEdit(m => m.Remove(at))));
        }
        else
        {
            items.Add(Item("Add a note here", Symbol.add, () => MelodyEdit(m => m.Add(frame, null))));
        }
        items.Add(new MenuItemModel { Text = "", Icon = null });
        items.AddRange(MelodyCommandItems());
        return items;
    }

    /// <summary>The menu-only commands — undo, redo, pin, reset, make, leave.</summary>
    List<MenuItemModel> MelodyCommandItems() => new()
    {
        Item("Undo the last note change", Symbol.undo, MelodyUndo),
        Item("Redo", Symbol.redo, MelodyRedo),
        Item("Pin every note", Symbol.push_pin, () => MelodyEdit(m => m.PinAll())),
        Item("Reset the notes to what is detected", Symbol.restart_alt, () => MelodyEdit(m => m.Reset())),
        Item("Make the melody on a new channel", Symbol.piano, () => Report(MakeMelody(null))),
        Item("Leave Sequence melody", Symbol.close, LeaveMelody),
    };

    /// <summary>Takes back the last edit in the melody, nothing past it.</summary>
    void MelodyUndo()
    {
        if (melody == null || !melody.CanUndo) { Report("Nothing to undo in the melody (leave Sequence melody to undo song edits)"); return; }
        var what = melody.UndoDescription;
        melody.Undo();
        // An undo can restore earlier slider values, so the panel's copy follows the session.
        melodySettings = melody.Settings;
        lastValues = "";
        Report("Undid: " + what);
    }

    void MelodyRedo()
    {
        if (melody is { CanRedo: true })
        {
            melody.Redo();
            melodySettings = melody.Settings;
            lastValues = "";
        }
    }

    /// <summary>One note, alone: the note's span, or to the next note (or the loop's end)
    /// when the click came from empty space.</summary>
    void AuditionNoteAt(long frame)
    {
        if (shownAudio == null || wave == null || melody == null) { return; }
        // Clicks outside the loop play nothing.
        if (frame < wave.LoopStart || frame >= wave.LoopEnd) { return; }
        int index = melody.NoteAt(frame);
        long start = frame, end = wave.LoopEnd;
        if (index >= 0) { start = melody.Notes[index].Start; end = melody.Notes[index].End; }
        else foreach (var note in melody.Notes)
        {
            if (note.Start <= frame) { continue; }
            end = note.Start;
            break;
        }
        // A click that leaves no span to play does nothing.
        if (end <= start) { return; }
        PlayPreview(shownAudio.Left, shownAudio.Right, start, end - start,
                    shownAudio.SampleRate, startInSong: start);
        melodyPreviewKind = "note";
    }

    /// <summary>The play button: stops the melody preview when it plays, otherwise renders
    /// the notes and plays them from the region's start.</summary>
    string? PlayMelody()
    {
        if (melody == null) { return "Still finding the notes — try again in a moment"; }
        // The same button stops a running melody preview rather than restarting it.
        if (MelodyPreviewing == "melody") { StopPreview(); return null; }
        var render = melody.RenderPreview();
        if (render == null)
        {
            return melody.Notes.Count == 0
                ? "There are no notes to play: add some, or raise the sensitivity"
                : "No note rings long enough to become the instrument";
        }
        // The render starts at frame 0 of its own buffer. startInSong places it at the region's
        // start in the song.
        PlayPreview(render.Left, render.Right, 0, render.Frames, render.SampleRate,
                    startInSong: melody.RegionStart);
        melodyPreviewKind = "melody";
        return null;
    }
}
