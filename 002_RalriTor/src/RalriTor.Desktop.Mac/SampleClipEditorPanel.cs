using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;

namespace RalriTor;

public sealed partial class SampleClipEditorPanel
{
    #region Sequence melody

    private void PlayMelodyLoop()
    {
        if (shownAudio is null || wave is null) return;
        // The same button stops the loop when it is the one playing.
        if (MelodyPreviewing == "loop")
        {
            StopPreview();
            return;
        }
        // The loop exactly as the card holds it, to compare with the instrument.
        PlayPreview(
            shownAudio.Left, shownAudio.Right,
            wave.LoopStart, wave.LoopEnd - wave.LoopStart,
            shownAudio.SampleRate, wave.LoopStart);
        // Set after PlayPreview; MelodyPreviewing only reports it while this preview's source is
        // the one playing.
        melodyPreviewKind = "loop";
    }

    /// <summary>The part of the melody walkthrough that is playing right now, if any.</summary>
    private string? MelodyPreviewing =>
        previewSource != Guid.Empty
        && Audio.LoopPreview.PlayingSource == previewSource
            ? melodyPreviewKind
            : null;

    /// <summary>
    /// Make the melody: one one-shot sample and the per-beat pattern that play
    /// it where the clip did, one undoable step. Into a melodic sampler for the
    /// clip's channel, or a new one; a percussion-racked sampler might still get
    /// fresh keymap entries, which is the promise. Returns the outcome for the
    /// card to show in place of the settings.
    /// </summary>
    private string MakeMelody(Channel? target)
    {
        // Every early outcome also empties lastValues so the card takes the new text.
        string Say(string said) { melodyLastMake = said; lastValues = ""; return said; }
        if (model.Song is not { } song
            || Resolve(song) is not (var channel, var clip)
            || melody is null
            || shownAudio is null)
            return Say("No clip is being sequenced");
        if (!melody.Detected)
            return Say("Still finding the notes — try again in a moment");
        // A missing instrument has two causes, told apart by whether any notes were found.
        if (melody.Instrument() is not { } instrument)
            return Say(melody.Notes.Count == 0
                ? "There are no notes to sequence: add some, or raise the sensitivity"
                : "No note rings long enough to become the instrument");

        var notes = melody.Notes.Select(n => new Selbevex.Audio.MelodicLoopConversion.ClipNote(
            n.Start, n.End, n.Midi, n.Velocity)).ToList();
        var edit = Selbevex.Audio.MelodicLoopConversion.PrepareForClip(
            song, channel, clip,
            shownAudio.Frames, shownAudio.SampleRate,
            instrument,
            notes, target,
            detection: melody.Detection,
            out var reason);
        // The reason may be null, so a general line stands in.
        if (edit == null) return Say(reason ?? "Could not sequence that clip");

        // Any walkthrough stops before the song changes.
        StopPreview();
        // Breaking coalescing on both sides keeps the whole edit as its own undo step, not merged
        // with a slider drag before it or an edit after it.
        history.BreakCoalescing();
        history.Do(edit.ToEdit());
        history.BreakCoalescing();
        // A console could be playing this instrument: have it re-read the project.
        Data.SongRepository.Renderer?.Reindex();
        var into = target != null ? $"into \"{target.Name}\"" : "on a new channel";
        // The card was showing the settings; show the result in that place. It
        // holds until something changes.
        var done = $"Sequenced the melody: {edit.Summary} {into} — Ctrl+Z undoes";
        // The outcome is set after LeaveMelody, so the quality line shows it, since
        // MelodyQualityText puts it before everything else.
        LeaveMelody();
        melodyLastMake = done;
        return done;
    }

    /// <summary>
    /// The new channel plus everything a melodic change could be retargeted onto,
    /// for the header's Make melody reaching across the song's instruments.
    /// </summary>
    private List<MenuItemModel> MelodyTargets()
    {
        // The new channel is always the first item, whatever the song holds.
        var items = new List<MenuItemModel>
            { Item("New channel", Symbol.Plus, () => Report(MakeMelody(null)), null) };
        var candidates = (model.Song?.Channels.Where(Selbevex.Audio.MelodicLoopConversion.CanRetarget)
            .ToList()) ?? new List<Channel>();
        if (candidates.Count > 0)
        {
            // A blank item with no icon sits between the new channel and the existing channels.
            items.Add(new MenuItemModel { Text = "", Icon = null });
            foreach (var channel in candidates)
            {
                var captured = channel;
                items.Add(Item(channel.Name, Symbol.Sequencer, () => Report(MakeMelody(captured)), null));
            }
        }
        return items;
    }

    /// <summary>Make melody from the header: straight away when there is only
    /// the new-channel choice, a menu once a melodic sampler exists to prefer.</summary>
    private void MakeMelodyPressed()
    {
        var items = MelodyTargets();
        // One item means no channel can be retargeted, only the new channel, so no menu is shown.
        if (items.Count == 1)
            Report(MakeMelody(null));
        else
            ShowMenu(items, MousePosition(), "clip-melody-targets", 220);
    }

    /// <summary>The cards' widths along the content's width.</summary>
    private static IEnumerable<int> MelodyCardWidths() => new[] { 300, 300, 372 };

    /// <summary>
    /// Lay the cards out across <paramref name="width"/>, wrapping to a second row
    /// when they're too wide for the panel.
    /// </summary>
    private void BuildMelodyCards(float width)
    {
        melodySyncs.Clear();
        // Four pixels less than the panel on the right than the 8 on the left.
        float available = width - 12f;
        float x = 8f, y = 2f;
        // The widths, builders and titles go in step by index, so the three lists must stay the
        // same length; the loop counts by the widths.
        int[] w = MelodyCardWidths().ToArray();
        Action<FilledRectangleElement>[] builders =
        {
            BuildMelodyAttackCard,
            BuildMelodyHeldCard,
            BuildMelodyMakeCard,
        };
        string[] titles = { "Sequence melody — attacks", "Held pitches", "Melody" };
        for (int i = 0; i < w.Length; i++)
        {
            // A card wraps only when it would pass the available width and is not already first on
            // its row, so a card wider than the panel still gets a row of its own. For example,
            // width 900 gives 888 available: the cards land at x 8 and 316, and the third (624 +
            // 372 = 996) wraps to x 8 on the next row.
            if (x + w[i] > available && x > 8f) { x = 8f; y += CardHeight + 8; }
            var card = Card(titles[i], x, y, w[i]);
            cards!.AddChild(card, $"melody-card-{i}");
            builders[i](card);
            x += w[i] + 8;
        }
        // Take the row's height with it, so the wrap and the bottom gap hold.
        var foot = new FilledRectangleElement(0, (int)(y + CardHeight), 1, 8,
            new TVFillSolidColor(Color.Transparent), 0);
        cards!.AddChild(foot, "cards-foot");
    }

    /// <summary>Add a settings slider to a melody card at <paramref name="y"/>.</summary>
    private void MelodySlider(FilledRectangleElement card, float y, string label,
        string tooltip, Func<Selbevex.Audio.MelodicLoopDecomposer.Settings, double> toSlider,
        Func<double, Selbevex.Audio.MelodicLoopDecomposer.Settings, Selbevex.Audio.MelodicLoopDecomposer.Settings> fromSlider,
        Func<Selbevex.Audio.MelodicLoopDecomposer.Settings, string> format,
        Func<Selbevex.Audio.MelodicLoopDecomposer.Settings, Selbevex.Audio.MelodicLoopDecomposer.Settings> reset)
    {
        // The callbacks read melodySettings when called, not when built, so every row follows the
        // latest settings.
        SliderRowCore(card, 8f, y, label, tooltip,
            () => toSlider(melodySettings),
            (v, record) => ApplyMelodySettings(fromSlider(v, melodySettings), record),
            () => format(melodySettings),
            () => ApplyMelodySettings(reset(melodySettings), true),
            melodySyncs);
    }

    /// <summary>The defaults, for each row's reset button.</summary>
    private static Selbevex.Audio.MelodicLoopDecomposer.Settings Defaults
        => Selbevex.Audio.MelodicLoopDecomposer.Settings.Default;

    /// <summary>The melody settings as the attack card's sliders read them.</summary>
    private void BuildMelodyAttackCard(FilledRectangleElement card)
    {
        float y = 24f;

        MelodySlider(card, y, "Sensitivity",
            "How quiet a struck note can be and still count, below the loop's " +
            "loudest notes. Right finds quieter notes (ghost notes, a soft " +
            "pickup); left keeps only the strong ones. For the attack " +
            "reader: a part read by its held pitches is set on the next card.",
            s => (-6.0 - s.MinEnergyDb) / 30.0,
            (v, s) => s with { MinEnergyDb = Math.Round(-6.0 - v * 30.0) },
            s => s.MinEnergyDb.ToString("0", CultureInfo.CurrentCulture) + " dB",
            s => s with { MinEnergyDb = Defaults.MinEnergyDb });
        y += 24f;

        MelodySlider(card, y, "Confidence",
            "How clear a struck note's pitch has to be before it counts. " +
            "Right is stricter (fewer, surer notes); left lets through notes " +
            "whose pitch is murky — a noisy attack, a chord. Pure tones always pass.",
            s => (1.0 - s.MaxTwm) / 0.7,
            (v, s) => s with { MaxTwm = Math.Round(1.0 - v * 0.7, 2) },
            s => Math.Round((1.0 - s.MaxTwm) * 100.0).ToString("0", CultureInfo.CurrentCulture) + "%",
            s => s with { MaxTwm = Defaults.MaxTwm });
        y += 24f;

        MelodySlider(card, y, "Off-grid",
            "How far from the sixteenth grid (at the loop's own tempo) a " +
            "struck note can land and still count. Right lets swung and " +
            "pushed notes through; left keeps only notes on the grid, which " +
            "is where the false ones are not.",
            s => (s.MaxGridDeviation - GridMin) / 0.46,
            (v, s) => s with { MaxGridDeviation = Math.Round(GridMin + v * 0.46, 2) },
            s => s.MaxGridDeviation >= 0.5
                ? "Any"
                : Math.Round(s.MaxGridDeviation * 100.0).ToString("0", CultureInfo.CurrentCulture)
                  + "% of 1/16",
            s => s with { MaxGridDeviation = Defaults.MaxGridDeviation });
    }

    /// <summary>The melody settings as the held card's sliders read them, and
    /// the choice of reader.</summary>
    private void BuildMelodyHeldCard(FilledRectangleElement card)
    {
        float y = 24f;

        MelodySlider(card, y, "Min note",
            "How long a pitch has to hold to be a note, for the readers that " +
            "follow held pitches (a pad, a reese bass, anything without " +
            "clear attacks). Left finds short notes; right ignores " +
            "everything but long ones.",
            s => (s.MinHoldSeconds - HoldMin) / 0.95,
            (v, s) => s with { MinHoldSeconds = Math.Round(HoldMin + v * 0.95, 2) },
            s => s.MinHoldSeconds.ToString("0.00", CultureInfo.CurrentCulture) + " s",
            s => s with { MinHoldSeconds = Defaults.MinHoldSeconds });
        y += 24f;

        MelodySlider(card, y, "Pitch hold",
            "How firmly a held note keeps its pitch while the sound wobbles " +
            "(vibrato, a filter sweep). Right holds a wobbling note together; " +
            "left splits it at each wobble, and finds quick runs.",
            s => (s.PitchJumpCost - 0.3) / 2.7,
            (v, s) => s with { PitchJumpCost = Math.Round(0.3 + v * 2.7, 1) },
            s => s.PitchJumpCost.ToString("0.0", CultureInfo.CurrentCulture),
            s => s with { PitchJumpCost = Defaults.PitchJumpCost });
        y += 24f;

        // Which reader's notes to keep.
        var readLabel = MakeText("Read by", () => TextDim, 78f);
        readLabel.Set<PositionTrait>(new TVVector(8f, y + 2f), nameof(BuildMelodyHeldCard));
        card.AddChild(readLabel, "row-label-Read by");
        var reader = Chip(card, 88f, y, 120, 20, ReaderName(melodySettings.Reader),
            "Which reader's notes to use. Auto rebuilds the loop from each and keeps " +
            "whichever sounds closest; Attacks, Pitch and Periodicity take one reader's " +
            "answer, for a part Auto reads the wrong way.",
            () => ApplyMelodySettings(melodySettings with { Reader = NextReader(melodySettings.Reader) }),
            "melody-reader");
        // The chip's label is set once when built; this sync keeps it in step after a press or a
        // change from the worker.
        melodySyncs.Add(() => (reader.Children.Get<TextElement>("label"))
            ?.Set<TextTrait>(new TVText(ReaderName(melodySettings.Reader))));
    }

    /// <summary>The next reading along the readers' order, wrapping round to Auto.</summary>
    private static Selbevex.Audio.MelodicLoopDecomposer.NoteReader NextReader(Selbevex.Audio.MelodicLoopDecomposer.NoteReader r)
        => (Selbevex.Audio.MelodicLoopDecomposer.NoteReader)(((int)r + 1) % 4);

    /// <summary>A reading's short name, one word so the chip holds it.</summary>
    private static string ReaderName(Selbevex.Audio.MelodicLoopDecomposer.NoteReader r) => r switch
    {
        Selbevex.Audio.MelodicLoopDecomposer.NoteReader.Attacks => "Attacks",
        Selbevex.Audio.MelodicLoopDecomposer.NoteReader.Pitch => "Pitch",
        Selbevex.Audio.MelodicLoopDecomposer.NoteReader.Periodicity => "Periodicity",
        _ => "Auto",
    };

    /// <summary>A reader key in words, for the line that says how the loop was read.</summary>
    private static string FrontEndName(string frontEnd) => frontEnd switch
    {
        "onset" => "attacks",
        "sustain" => "pitch",
        "autocorrelation" => "periodicity",
        _ => frontEnd,
    };

    /// <summary>
    /// The last card: what the notes came to, the two previews, the make button
    /// and the way out of melody mode.
    /// </summary>
    private void BuildMelodyMakeCard(FilledRectangleElement card)
    {
        float y = 22f;

        // The counts, and how the loop was read.
        var counts = MakeText("", () => TextBright, 356f);
        counts.Set<PositionTrait>(new TVVector(8f, y), nameof(BuildMelodyMakeCard));
        card.AddChild(counts, "melody-counts");
        var quality = MakeText("", () => TextDim, 356f);
        quality.Set<PositionTrait>(new TVVector(8f, y + 18f),
            nameof(BuildMelodyMakeCard));
        card.AddChild(quality, "melody-quality");
        melodySyncs.Add(() =>
        {
            counts.Set<TextTrait>(new TVText(MelodyCountsText()));
            quality.Set<TextTrait>(new TVText(MelodyQualityText()));
        });

        // Two walkthroughs, as transport on one row: the melody the edit would
        // build, and the loop exactly as the card holds it. Press to start,
        // press to stop.
        float previewY = 70f;
        const int smallButtonWidth = 100;
        var play = Chip(card, 8f, previewY, smallButtonWidth, 22,
            "Play melody",
            "Hear the melody: one pass of the loop played by the one sample " +
            "at each note's pitch (press again to stop)",
            () => Report(PlayMelody()),
            "melody-play");
        var playLoop = Chip(card, 112f, previewY, 82, 22,
            "Play loop",
            "Hear the loop as it is, to compare (press again to stop)",
            PlayMelodyLoop,
            "melody-play-loop");

        // The make button: the accent fill marks it as the card's action, not a setting.
        var make = Chip(card, 252f, previewY, 112, 22,
            "Make melody",
            "Make one sample and a pattern that plays it where the clip did, " +
            "on a new channel below this one (or into a melodic sampler), and " +
            "remove the clip (one undo step)",
            MakeMelodyPressed,
            "melody-make");
        make.Set<BackgroundFillTrait>(new TVFillRoundedColor(
            () => StaticResources.Theme.SurfaceRaised, 0,
            () => StaticResources.Theme.AccentSelection, 1));

        melodySyncs.Add(() =>
        {
            (play.Children.Get<TextElement>("label"))?.Set<TextTrait>(new TVText(
                MelodyPreviewing == "melody" ? "Stop" : "Play melody"));
            (playLoop.Children.Get<TextElement>("label"))?.Set<TextTrait>(new TVText(
                MelodyPreviewing == "loop" ? "Stop" : "Play loop"));
        });

        // The way out of melody mode, at the card's top.
        Chip(card, 268f, 1f, 100, 16, "Leave melody",
            "Leave Sequence melody mode; the notes are dropped", LeaveMelody, "melody-leave");
    }

    /// <summary>How many notes, how many of them edited, and their range, in words.</summary>
    private string MelodyCountsText()
    {
        if (melody is null) return "Finding the notes…";
        int pinned = melody.PinnedCount;
        // "1 note", otherwise "notes", including zero.
        string s = melody.Notes.Count + (melody.Notes.Count == 1 ? " note" : " notes")
                   + (pinned > 0 ? $" ({pinned} edited)" : "");
        if (melody.Notes.Count > 0)
        {
            int low = melody.Notes.Min(n => n.Midi), high = melody.Notes.Max(n => n.Midi);
            // A single pitch shows one note name, not a range.
            s += " · " + ValueUnits.NoteName(low) + (high != low ? "–" + ValueUnits.NoteName(high) : "");
        }
        // The count is shown while the notes are still being found, marked as unfinished.
        return melody.Detected ? s : s + " · finding the notes…";
    }

    /// <summary>What the loop was read as (the reader it came from, the sample's
    /// pitch and the tempo), in words, until Make's outcome takes the line over.</summary>
    private string MelodyQualityText()
    {
        // Make's outcome holds the line until ApplyMelodySettings clears it.
        if (melodyLastMake is { } done) return done;
        // With no melody yet the tempo reads 0 BPM.
        string rate = (melody?.Bpm ?? 0).ToString("0.#", CultureInfo.CurrentCulture) + " BPM";
        if (melody?.Detection is not { } result) return $"At {rate} (the loop's own tempo)";
        if (result.Instrument is null) return $"No sample found to play it with · {rate}";
        string reading = "Read by " + FrontEndName(result.FrontEnd)
                         + " · sample " + ValueUnits.NoteName(result.Instrument.RootMidi)
                         + " · " + rate;
        // When the pitches disagree, the warning comes first and the reading still follows.
        return result.Verdict == Selbevex.Audio.MelodicLoopDecomposer.Trust.PitchesDisagree
            ? "Check the notes: the pitches disagree · " + reading
            : reading;
    }

    /// <summary>
    /// Take new melody settings: keep them, hand them to the session and drop
    /// the last Make's outcome.
    /// </summary>
    private void ApplyMelodySettings(Selbevex.Audio.MelodicLoopDecomposer.Settings settings,
        bool record = true)
    {
        melodySettings = settings;
        // With no session yet, the settings are only kept here.
        melody?.SetSettings(settings, record);
        // New settings make the last outcome stale, and emptying lastValues has the cards show the
        // change.
        melodyLastMake = null;
        lastValues = "";
    }

    /// <summary>Follow the worker's notes and the shared settings.</summary>
    private void SyncMelody()
    {
        // The session's settings win over the panel's copy, so a change made elsewhere reaches the
        // sliders before they sync.
        if (melody is not null) melodySettings = melody.Settings;
        foreach (var sync in melodySyncs) sync();
    }

    /// <summary>What the melody's cards show, as a value: rebuilt when any of
    /// it changes, which is rarely once the notes are done.</summary>
    private string MelodyValues() => melodyWanted
        ? "|melody:" + (melody?.Version ?? -1) + ":" + (melody?.Detected ?? false)
          + ":" + melodySettings.GetHashCode() + ":" + MelodyPreviewing
          + ":" + melodyLastMake + ":" + (melody is null) + ":" + melodyDragIndex
        : "";

    #endregion
}
