/*
 * Builds the pitch, level and fade cards of the sample clip editor from a few control builders
 * (knobs, menu rows, switch rows and chips), each bound to the edited clip's SampleClipSource by a
 * read function and a write action. A user change on any control goes through ChangeEditedClip,
 * which clones the clip's sample source, applies the change to the copy and records one
 * SetSampleClipEdit on the history. Each builder also adds a callback to syncs. Sync runs them all
 * with the syncing flag set, so values pushed into knobs and toggles are not taken as new edits.
 * UpdateReadout rebuilds the one-line numeric summary from the waveform's cursor, selection and
 * loop and from the loaded audio.
 */
using System.Globalization;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// Every setting for the sample being cut -- the loop, the fades, the pitch, the stretch -- under the
/// waveform, without leaving the editor. Changing the clip here changes it where it sits, so the Sequencer
/// behind is already the result and the two can never disagree; and every change is one edit on the
/// history, so a fade somebody shaped five minutes ago is one undo away again.
/// </summary>
public sealed partial class SampleClipEditorPanel
{
    private void BuildPitchCard(FilledRectangleElement card)
    {
        const float top = 22;

        // Whole semitones from -24 to +24 map onto 0..1 over 48 steps: PitchCents 730 rounds to 7
        // semitones and shows as (7+24)/48 ≈ 0.646. The reset action subtracts the whole semitones
        // and leaves only the fine cents.
        Knob(card, 12, top, "Pitch", "change pitch",
            source => Math.Clamp((MathF.Round(source.PitchCents / 100f) + 24) / 48f, 0, 1),
            (source, value) =>
            {
                // The fine part survives a semitone change: from 730 the fine part is 730 - 700 =
                // 30, and a knob value of 0.75 gives round(36 - 24) = 12 semitones, so 1200 + 30 =
                // 1230 cents.
                var fine = source.PitchCents - MathF.Round(source.PitchCents / 100f) * 100;
                source.PitchCents = MathF.Round(value * 48 - 24) * 100 + fine;
            },
            source => SemitonesLabel(MathF.Round(source.PitchCents / 100f)),
            source => source.PitchCents -= MathF.Round(source.PitchCents / 100f) * 100,
            "Pitch in semitones, without changing the timing (drag up/down; right-click to reset)");

        // Fine covers -50..+50 cents across the knob. The setter keeps the rounded semitones and
        // adds round(value*100 - 50), so 0.8 adds +30. Reset rounds PitchCents to the nearest
        // whole semitone.
        Knob(card, 70, top, "Fine", "change fine pitch",
            source => Math.Clamp((FineCents(source.PitchCents) + 50) / 100f, 0, 1),
            (source, value) => source.PitchCents = MathF.Round(source.PitchCents / 100f) * 100
                + MathF.Round(value * 100 - 50),
            source => FineCents(source.PitchCents).ToString("+0;-0;0", CultureInfo.CurrentCulture) + " c",
            source => source.PitchCents = MathF.Round(source.PitchCents / 100f) * 100,
            "Fine pitch in cents (drag up/down; right-click to reset)");

        // ---- How the change is made.

        float menuX = 128, menuTop = top + 2;
        // This song is read once, when the card is built, and is used only to decide whether the
        // formants row appears. The menu rows read model.Song again each time they format or open.
        Song? song = model.Song;

        // The chip shows the clip's own choice when PitchCorrection has a value. When it is null,
        // it shows the song's TimeStretch, which counts as on when there is no song.
        MenuRow(card, menuX, menuTop, "Keep pitch", 70, 150,
            (source, clip) => source.PitchCorrection is { } correct
                ? (correct ? "On" : "Off")
                : "Song (" + ((model.Song?.TimeStretch ?? true) ? "On" : "Off") + ")",
            "When the clip is stretched: keep its pitch (a time stretch) or let pitch follow speed (a resample)",
            () =>
            {
                // The list is rebuilt each time the menu opens, so the song default named in the
                // first entry is current.
                var songDefault = model.Song?.TimeStretch ?? true;
                return new List<(string, Action<SampleClipSource>)>
                {
                    ("Song default (" + (songDefault ? "On" : "Off") + ")", source => source.PitchCorrection = null),
                    ("On — keep pitch", source => source.PitchCorrection = true),
                    ("Off — pitch follows speed", source => source.PitchCorrection = false),
                };
            });

        menuTop += 24;

        // A null Algorithm means the clip follows the song's PitchEngine. The same fallback engine
        // name is used here, in the menu and in the formants check.
        MenuRow(card, menuX, menuTop, "Algorithm", 70, 150,
            (source, clip) => source.Algorithm is { } a
                ? LegacyPitchEngines.DisplayName(a)
                : "Song (" + LegacyPitchEngines.DisplayName(model.Song?.PitchEngine ?? "signalsmith-lite") + ")",
            "How pitch and stretch are done for this clip", () =>
            {
                var songEngine = model.Song?.PitchEngine ?? "signalsmith-lite";
                var choices = new List<(string, Action<SampleClipSource>)>
                {
                    ("Song default (" + LegacyPitchEngines.DisplayName(songEngine) + ")",
                        source => source.Algorithm = null),
                };
                // Every selectable engine becomes one entry after the song-default entry, in the
                // order Selectable yields them.
                foreach (var name in LegacyPitchEngines.Selectable)
                {
                    string chosen = name;
                    choices.Add((LegacyPitchEngines.DisplayName(name), source => source.Algorithm = chosen));
                }
                return choices;
            });

        menuTop += 24;

        // The formants choice is offered only when the clip's engine can keep them.
        var onEdited = Resolve(song);
        // With no clip being edited, editedSource is null and the formants row is left out.
        SampleClipSource? editedSource = onEdited is { } o ? o.Clip.Sample : null;
        // The check runs only while the card is built, against the engine the clip resolves to at
        // that moment.
        if (editedSource != null
            && StretchAlgorithms.Resolve(editedSource.Algorithm, song?.PitchEngine ?? "signalsmith-lite")
                .PreservesFormants)
        {
            MenuRow(card, menuX, menuTop, "Formants", 70, 150,
                (source, clip) => source.PreserveFormants ? "Keep" : "Follow pitch",
                "Keep a voice's formants when its pitch moves, so it does not turn into a chipmunk.",
                () => new()
                {
                    ("Follow pitch", source => source.PreserveFormants = false),
                    ("Keep — preserve formants", source => source.PreserveFormants = true),
                });
        }
    }

    // ---- Level -----------------------------------

    private void BuildLevelCard(FilledRectangleElement card)
    {
        const float top = 22;

        // Gain spans 60 dB, from -48 to +12, across the knob. The setter rounds to 0.1 dB: a knob
        // value of 0.9 gives 54 - 48 = +6.0 dB.
        Knob(card, 12, top, "Gain", "change gain",
            source => Math.Clamp((source.GainDb + 48) / 60f, 0, 1),
            (source, value) => source.GainDb = MathF.Round(value * 60 - 48, 1),
            source => source.GainDb.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " dB",
            source => source.GainDb = 0,
            "Clip gain, -48 to +12 dB (drag up/down; right-click to reset). To change the audio itself, use Gain in the toolbar.");

        // Pan runs from -1 to +1, so 0.5 on the knob is centre. The setter rounds to two decimals,
        // e.g. 0.625 gives 0.25.
        Knob(card, 70, top, "Pan", "change pan",
            source => Math.Clamp((source.Pan + 1) / 2f, 0, 1),
            (source, value) => source.Pan = MathF.Round(value * 2 - 1, 2),
            source => PanLabel(source.Pan),
            source => source.Pan = 0,
            "Pan: a balance on a stereo sample (drag up/down; right-click to centre)");
    }

    // ---- Fades -----------------------------------

    private void BuildFadesCard(FilledRectangleElement card)
    {
        const float top = 22;

        // Both fade knobs share the row at the card's top, beside the two shape menus.
        FadeKnob(card, 12, top, "In", fadeIn: true);
        FadeKnob(card, 70, top, "Out", fadeIn: false);

        const float menuX = 128, menuTop = top + 2;
        MenuRow(card, menuX, menuTop, "In shape", 60, CardHeight,
            (source, clip) => FadeShapeName(source.FadeInShape),
            "REAPER's seven fade shapes",
            () => Shapes((source, shape) => source.FadeInShape = shape));

        MenuRow(card, menuX, menuTop + 24, "Out shape", 60, CardHeight,
            (source, clip) => FadeShapeName(source.FadeOutShape),
            "REAPER's seven fade shapes",
            () => Shapes((source, shape) => source.FadeOutShape = shape));
    }

    /// <summary>
    /// Builds one menu entry per SampleFadeShape value, in enum order. Each entry calls set with
    /// the source and its shape, so the same list serves both the fade-in and fade-out menus.
    /// </summary>
    private static List<(string Text, Action<SampleClipSource> Action)> Shapes(
        Action<SampleClipSource, SampleFadeShape> set)
    {
        var choices = new List<(string Text, Action<SampleClipSource> Action)>();
        foreach (var shape in Enum.GetValues<SampleFadeShape>())
        {
            SampleFadeShape chosen = shape;
            choices.Add((FadeShapeName(shape), source => set(source, chosen)));
        }
        return choices;
    }

    /// <summary>A fade's length: how far along its side of the clip the curve runs, sliding the other edge.</summary>
    private void FadeKnob(FilledRectangleElement card, float x, float y, string label, bool fadeIn)
    {
        // The knob is the square root of the fade's share of the clip, which gives short fades
        // more travel. A fade of a quarter of the clip shows at 0.5, and setting 0.5 gives 0.25 ×
        // length ticks. With no clip length the knob reads 0.
        Knob(card, x, y, label, fadeIn ? "change fade in" : "change fade out",
            source => ClipLength() is int length && length > 0
                ? (float)Math.Sqrt(Math.Clamp((double)(fadeIn ? source.FadeInTicks : source.FadeOutTicks) / length,
                    0, 1))
                : 0,
            (source, value) =>
            {
                int length = ClipLength() ?? 0;
                int other = fadeIn ? source.FadeOutTicks : source.FadeInTicks;
                // Here, too, the squared knob value scales the length, and the clamp keeps the two
                // fades from overlapping. For a 960-tick clip with a 400-tick fade out, the fade
                // in stops at 560. With no clip, length is 0, so the fade becomes 0.
                int ticks = (int)Math.Round(value * value * length);
                ticks = Math.Clamp(ticks, 0, Math.Max(0, length - other));
                if (fadeIn)
                    source.FadeInTicks = ticks;
                else
                    source.FadeOutTicks = ticks;
            },
            source => (fadeIn ? source.FadeInTicks : source.FadeOutTicks) is var t && t > 0 ? Beats(t) : "None",
            source => { if (fadeIn) source.FadeInTicks = 0; else source.FadeOutTicks = 0; },
            $"{(fadeIn ? "Fade in" : "Fade out")} length, this clip only (drag up/down; right-click for none)");
    }

    /// <summary>
    /// Returns null when nothing is being edited. The length is recomputed on every call from the
    /// current song.
    /// </summary>
    private int? ClipLength()
    {
        var edited = Resolve(model.Song);
        return edited is { } e ? ClipPlacementMath.EffectiveLengthTicks(e.Clip) : null;
    }

    // ---- The controls --------------------------

    /// <summary>
    /// One knob: a caption above it, the value under it, and a right-click that puts it back.
    /// </summary>
    private void Knob(FilledRectangleElement card, float x, float y, string caption, string description,
        Func<SampleClipSource, float> toKnob, Action<SampleClipSource, float> fromKnob,
        Func<SampleClipSource, string> format, Action<SampleClipSource> reset, string tooltip)
    {
        // The 58-wide caption is centred over the 34-wide knob by starting it at x + 17 - 29,
        // which is 12 left of the knob.
        TextElement captionText = MakeText(caption, () => TextDim, 58);
        captionText.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center },
            "Knob");
        captionText.Set<PositionTrait>(new TVVector(x + 34 / 2f - 58 / 2f, y), "Knob");
        card.AddChild(captionText, "knob-caption-" + caption);

        KnobElement knob = new()
        {
            RingColor = new Color(140, 150, 172),
            FaceColor = GustUI.Resources.StaticResources.Theme.SurfaceRaised,
        };

        knob.Set<PositionTrait>(new TVVector(x, y + 18), "Knob");
        knob.Set<SizeTrait>(new TVVector(34, 34), "Knob");
        card.AddChild(knob, "knob-" + caption);
        TooltipElement.Attach(knob, tooltip);

        // The value sits below the 18-unit caption row and the 34-unit knob, with a 2-unit gap.
        float valueY = y + 18 + 34 + 2;
        TextElement valueText = MakeText("", () => TextBright, 58);
        valueText.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center },
            "Knob");
        valueText.Set<PositionTrait>(new TVVector(x + 34 / 2f - 58 / 2f, valueY), "Knob");
        card.AddChild(valueText, "knob-value-" + caption);

        // Changes made by Sync are ignored through the syncing flag. User drags pass breakFirst:
        // false so their steps can merge into one history entry. Ending the drag breaks coalescing
        // so the next drag starts a new entry.
        knob.OnValueChanged = value =>
        {
            if (!syncing)
                ChangeEditedClip(description, source => fromKnob(source, value), breakFirst: false);
        };
        knob.OnDragCompleted = _ => history?.BreakCoalescing();
        // Reset uses the default breakFirst, so it is recorded as an undo step of its own.
        knob.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
            ShowMenu([Item("Reset", null, () => ChangeEditedClip("reset " + caption.ToLowerInvariant(), reset))],
                args.GlobalMousePosition.AsXna, "clip-knob-menu", 140)));

        // Each sync sets the knob position and the value text from the current source.
        syncs.Add((source, clip) =>
        {
            knob.Value = toKnob(source);
            valueText.Set<TextTrait>(new TVText(format(source)), "Knob");
        });
    }

    /// <summary>A label and a chip showing the current choice, with a menu of choices on click.</summary>
    private void MenuRow(FilledRectangleElement card, float x, float y, string label, int labelWidth, int chipWidth,
        Func<SampleClipSource, LoopClip, string> value, string tooltip,
        Func<List<(string Text, Action<SampleClipSource> Action)>> choices)
    {
        TextElement labelText = MakeText(label, () => TextDim, labelWidth);
        labelText.Set<PositionTrait>(new TVVector(x, y + 2), "MenuRow");
        card.AddChild(labelText, "row-label-" + label);

        TextElement? shown = null;
        // The choices are rebuilt on every click. Each entry copies its text and action into
        // locals and applies them through ChangeEditedClip as a separate edit.
        FilledRectangleElement chip = Chip(card, x + labelWidth, y, chipWidth, 20, "", tooltip, () =>
        {
            var items = new List<MenuItemModel>();
            foreach (var choice in choices())
            {
                string text = choice.Text;
                Action<SampleClipSource> apply = choice.Action;
                items.Add(new MenuItemModel
                {
                    Text = text,
                    Action = _ => ChangeEditedClip("change " + label.ToLowerInvariant(), apply),
                });
            }
            ShowMenu(items, MousePosition(), "clip-menu-" + label, 240);
        }, id: "row-" + label);
        // Chip adds its text under the key "label", so the row finds it by that key. The
        // null-conditional in the sync covers a missing or differently typed child.
        shown = chip.Children.Get("label") as TextElement;

        // The text is trimmed to the chip width minus 22 so the trailing arrow still fits.
        syncs.Add((source, clip) => shown?.Set<TextTrait>(
            new TVText(TextElement.Ellipsise(value(source, clip), chipWidth - 22, fontSmall) + "  ▾"), "MenuRow"));
    }

    private void SwitchRow(FilledRectangleElement card, float x, float y, string label, int labelWidth,
        Func<SampleClipSource, bool> read, Action<SampleClipSource, bool> write, string tooltip)
    {
        TextElement labelText = MakeText(label, () => TextDim, labelWidth);
        labelText.Set<PositionTrait>(new TVVector(x, y + 2), "SwitchRow");
        card.AddChild(labelText, "row-label-" + label);

        ToggleSwitchElement toggle = new();
        toggle.Set<PositionTrait>(new TVVector(x + labelWidth, y + 2), "SwitchRow");
        toggle.Set<SizeTrait>(new TVVector(34, 18), "SwitchRow");
        card.AddChild(toggle, "switch-" + label);
        TooltipElement.Attach(toggle, tooltip);

        // As with knobs, values set during Sync are not recorded. Every flip is its own history
        // entry.
        toggle.OnValueChanged = on =>
        {
            if (!syncing)
                ChangeEditedClip("change " + label.ToLowerInvariant(), source => write(source, on));
        };
        syncs.Add((source, clip) => toggle.Value = read(source));
    }

    private FilledRectangleElement Chip(FilledRectangleElement parent, float x, float y, int width, int height,
        string text, string tooltip, Action onClick, string id)
    {
        // The chip has a rounded fill with a 1-unit border, and both colours are read from the
        // theme through delegates.
        FilledRectangleElement chip = new((int)x, (int)y, width, height, new TVFillRoundedColor(
            () => GustUI.Resources.StaticResources.Theme.SurfaceRaised, 0,
            () => GustUI.Resources.StaticResources.Theme.SurfaceBorder, 1))
        {
            SwallowsPointer = true,
        };

        TextElement textElement = MakeText(text, () => TextBright, width - 8);
        // The 20-unit text line is centred vertically in the chip and never placed above its top:
        // height 20 gives 0, height 30 gives 5.
        textElement.Set<PositionTrait>(new TVVector(6, Math.Max(0, (height - 20) / 2)), "Chip");
        chip.AddChild(textElement, "label");
        // The click action runs on mouse release, not on press.
        chip.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onClick()));
        TooltipElement.Attach(chip, tooltip);
        parent.AddChild(chip, id);
        return chip;
    }

    // ---- Sync, so a change made anywhere shows up everywhere -----------

    private void Sync((Channel Channel, LoopClip Clip)? edited)
    {
        // The readout is refreshed first, even with nothing edited, because that case is what
        // clears it.
        UpdateReadout(edited);

        if (edited is not (var channel, var clip))
            return;

        // The finally block clears syncing even if a sync callback throws. Otherwise every later
        // control change would be ignored.
        syncing = true;
        try
        {
            foreach (var sync in syncs)
                sync(clip.Sample, clip);
            // The chop and melody syncs run only when their flags are set.
            if (chopWanted)
                SyncChop();
            if (melodyWanted)
                SyncMelody();
        }
        finally
        {
            syncing = false;
        }
    }

    // ---- The numeric readout -------------------

    private void UpdateReadout((Channel Channel, LoopClip Clip)? edited)
    {
        if (edited is not (var channel, var clip))
        {
            readout.Set<TextTrait>(new TVText(""), "UpdateReadout");
            return;
        }

        // A clip can be resolved before its audio is loaded. The readout then shows a loading note
        // instead of positions.
        if (shownAudio is null)
        {
            readout.Set<TextTrait>(new TVText("Loading the sample…"), "UpdateReadout");
            return;
        }

        int rate = shownAudio.SampleRate;

        // Every waveform position is converted by Seconds using the loaded audio's sample rate.
        // The selection shows its start, end and length, and the cursor appears only when there is
        // no selection.
        var selection = wave.HasSelection
            ? $"Selection {Seconds(wave.SelectionStart, rate)} – {Seconds(wave.SelectionEnd, rate)} " +
              $"({Seconds(wave.SelectionEnd - wave.SelectionStart, rate)})"
            : $"Cursor {Seconds(wave.Cursor, rate)}";

        // A negative IntroStart means there is no play-once part, so the intro text is left out.
        var intro = wave.IntroStart >= 0
            ? $"{selection}    Plays once from {Seconds(wave.IntroStart, rate)}"
            : selection;
        var text = $"{intro}    Loop {Seconds(wave.LoopStart, rate)} – {Seconds(wave.LoopEnd, rate)}";
        // Null cues count as zero and are not shown. One cue reads "1 cue", more read e.g. "3
        // cues".
        int cues = clip.Sample.Cues?.Count ?? 0;
        if (cues > 0)
            text += $"    {cues}{(cues == 1 ? " cue" : " cues")}";
        // The rate is shown in kHz with at most one decimal: 44100 gives "44.1 kHz" and 48000
        // gives "48 kHz".
        text += $"    {rate / 1000.0:0.#} kHz {(shownAudio.IsMono ? "mono" : "stereo")}"
            + (wave.SnapToZero ? "    snaps to zero crossings" : "")
            + (clip.Sample.Reverse ? "    plays reversed" : "");

        readout.Set<TextTrait>(new TVText(text), "UpdateReadout");
    }

    // ---- Editing the clip in place -----------------------------

    private void ChangeEditedClip(string description, Action<SampleClipSource> change, bool breakFirst = true)
    {
        // Nothing is recorded when no clip resolves or there is no history.
        var edited = Resolve(model.Song);
        if (edited is not (var channel, var clip) || history is null)
            return;

        // The edit takes the whole source, replaced with a copy that has the change, so undo swaps two copies back
        // and forth rather than diffing anything.
        var sample = clip.Sample.Clone();
        // The change acts only on the clone. The clip keeps its old source until the edit is
        // applied.
        change(sample);

        // Breaking coalescing on both sides keeps this edit as one undo step. Knob drags pass
        // false so their many small steps can merge.
        if (breakFirst)
            history.BreakCoalescing();

        history.Do(new SetSampleClipEdit(channel.Id, clip.Id, sample, description: description));

        if (breakFirst)
            history.BreakCoalescing();

        // lastValues is emptied after every recorded edit.
        lastValues = "";
    }
}
