using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The Notes &gt; Quantize / Swing / Humanize dialog — the same small, fixed modal the other
/// preferences use.
///
/// The game has no text fields, so a grid value cycles through live presets with a readout, exactly
/// as the font-size cycle control does; every strength / swing / humanize value is a slider. The
/// applied result is one RetimeNotesEdit, so it is one undo step. The three dialogs share one
/// window element ID, so opening one replaces whatever was showing.
/// </summary>
internal static class NoteTimingModal
{
    /// <summary>
    /// Shared by the Quantize, Swing and Humanize dialogs, so opening any one of them kills
    /// whichever of the three is already open.
    /// </summary>
    private const string ElementName = "noteTiming";

    // Grid presets - engine beats (a quarter note is 1.0). 16 is what most contemporary music
    // sits on; the straight values run 1/4 through 1/32.
    private static readonly string[] QuantizeGrids = { "4", "8", "16", "32", "8t", "16t" };
    private static readonly string[] SwingGrids = { "8", "16" };

    /// <summary>
    /// These settings are static, so each dialog reopens with the values last chosen in this
    /// session.
    /// </summary>
    private static string quantizeGrid = "16";
    private static float quantizeStrength = 1f;
    private static string swingGrid = "16";
    private static float swingAmount = 0.5f;

    // Humanize sliders, 0..1:
    //  - Timing - how far a note start may move, earlier or later
    //  - Velocity - how much it gets louder or quieter
    private static float humanizeTiming = 0.25f;
    private static float humanizeVelocity = 0.2f;
    private static bool quantizeEnds;
    private const float MaxHumanizeMs = 40f;   // a quarter-slider = 10 ms each way
    private const float MaxHumanizeVelocity = 0.5f;   // a quarter-slider = ±12.5% of the velocity

    // A fresh seed per "Apply" click, so two humanize passes don't land on the same offsets.
    private static int humanizeSeed;

    internal static void Show(
        WindowElement window,
        NoteTimingCommand command,
        Pattern pattern,
        IReadOnlyCollection<Guid> selected,
        EditHistory history,
        Action applied)
    {
        // Kill before measuring — a dying dialog must not count towards the panel width.
        foreach (Element box in window.Children.Items.ToList())
        {
            // Only a window with this name is removed; other modals on the window stay.
            if (box is ModalWindowElement existing && existing.ElementName == ElementName)
            {
                existing.Kill();
            }
        }

        // With no target notes there is no dialog, just a status message.
        List<Note> targets = NoteTimingMath.Targets(pattern, selected);
        if (targets.Count == 0)
        {
            StatusBar.ShowTransient($"There are no notes to {Verb(command).ToLowerInvariant()}");
            return;
        }

        // Identities, not values — several notes can share a start, length and velocity.
        HashSet<Guid> ids = new(targets.Select(n => n.Id));

        VerticalStackElement panel = new() { Spacing = 10f };
        panel.Set<GustUI.Traits.SizeTrait>(new TVVector(PreferencesModal.RowWidth, 0f));

        // What happens is spelled out before anything is clicked — a modal that acts on the
        // SELECTION must say what "selected" means, because nothing here shows which notes those
        // are.
        panel.AddChild(PreferencesModal.Hint(Scope(selected.Count, targets.Count, command), PreferencesModal.RowWidth), "scope");

        switch (command)
        {
            case NoteTimingCommand.Quantize:
                panel.AddChild(PreferencesModal.CycleRow(
                    "Grid",
                    "The note value every start is pulled to.",
                    QuantizeGrids,
                    FormatGrid,
                    quantizeGrid,
                    value => quantizeGrid = value), "gridRow");
                panel.AddChild(PreferencesModal.SliderRow(
                    "Strength",
                    "How far each note moves toward the grid. 100% lands exactly on it; less tightens the timing and keeps some of the feel.",
                    quantizeStrength,
                    Percent,
                    value => quantizeStrength = value), "strengthRow");
                panel.AddChild(PreferencesModal.ToggleRow(
                    "Quantize note ends too",
                    "Also pulls where each note stops onto the grid. Off, every note keeps its length.",
                    quantizeEnds,
                    value => quantizeEnds = value), "endsRow");
                break;
            case NoteTimingCommand.Swing:
                panel.AddChild(PreferencesModal.CycleRow(
                    "Swing",
                    "Which notes swing: the second of every pair of eighths, or of sixteenths.",
                    SwingGrids,
                    value => value == "8" ? "8ths" : "16ths",
                    swingGrid,
                    value => swingGrid = value), "gridRow");
                panel.AddChild(PreferencesModal.SliderRow(
                    "Amount",
                    "0% is straight; 100% is a full triplet shuffle. Off-beat notes are placed at the swung position, so applying it again replaces the swing rather than adding to it. Swing before you humanize.",
                    swingAmount,
                    Percent,
                    value => swingAmount = value), "amountRow");
                break;
            default:
                panel.AddChild(PreferencesModal.SliderRow(
                    "Timing",
                    "The most any note start moves, earlier or later, at random.",
                    humanizeTiming,
                    value => $"{System.Math.Round(value * MaxHumanizeMs)} ms",
                    value => humanizeTiming = value), "timingRow");
                panel.AddChild(PreferencesModal.SliderRow(
                    "Velocity",
                    "The most any note gets louder or quieter, at random, as a share of its own velocity.",
                    humanizeVelocity,
                    value => $"{System.Math.Round(value * MaxHumanizeVelocity * 100f)}%",
                    value => humanizeVelocity = value), "velocityRow");
                break;
        }

        // Declared before the buttons so their click handlers can capture it; it is only assigned
        // after they exist, hence the null-conditional kills.
        ModalWindowElement modal = null;

        BasicButtonElement cancel = new(
            "Cancel",
            () => GustUI.Resources.StaticResources.Theme.BodyText,
            (TVFill)new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.NeutralButtonStates },
            footer: ModalButtons.Footer,
            click: new(_ => modal?.Kill()));
        cancel.Set<FontTrait>(PreferencesModal.Body);

        BasicButtonElement apply = new(
            Verb(command),
            Color.White,
            (TVFill)new TVSmartFill { States = GustUI.Resources.StaticResources.Theme.PositiveButtonStates },
            footer: ModalButtons.Footer,
            click: new(_ =>
            {
                modal?.Kill();

                // Notes are read again at click time by id, so any deleted since the dialog opened
                // are dropped and the current start, length and velocity are used.
                List<Note> notes = pattern.Notes
                    .Where(n => ids.Contains(n.Id))
                    .ToList();          // snapshot of the part that gets retimed
                Apply(command, pattern, notes, history);
                applied();
            }));
        apply.Set<FontTrait>(PreferencesModal.Body);

        string title = Verb(command) + " notes";
        // The height is measured only after every row has been added, so it fits the rows this
        // command shows.
        modal = new ModalWindowElement(
            title,
            panel,
            new List<BasicButtonElement> { apply, cancel },
            size: new TVVector(PreferencesModal.RowWidth + MaxHumanizeMs, panel.GetSize().Y + 120f));

        window.AddChild(modal, ElementName);
    }

    private static void Apply(NoteTimingCommand command, Pattern pattern, List<Note> notes, EditHistory history)
    {
        // An empty list, e.g. when every target was deleted while the dialog was open, makes no
        // edit and shows no message.
        if (notes.Count == 0)
        {
            return;
        }

        Song? song = SongRepository.Song;
        double beatUnitScale = SongTiming.BeatUnitScale(song);
        // The pattern is never treated as shorter than one bar; with 4 beats per bar, a LengthBars
        // of 0 still gives 4 beats.
        double patternBeats = System.Math.Max(1, pattern.LengthBars) * SongTiming.BeatsPerBar(song);

        NoteTimingMath.Timing[] before = NoteTimingMath.TimingOf(notes);
        NoteTimingMath.Timing[] after;
        string verb;

        if (command == NoteTimingCommand.Quantize)
        {
            (int denominator, bool triplet) = ParseGrid(quantizeGrid);
            after = NoteTimingMath.Quantize(
                before,
                NoteTimingMath.GridBeats(denominator, triplet, beatUnitScale),
                quantizeStrength,
                quantizeEnds,
                patternBeats);
            // Singular only for exactly one note: "quantize 1 note", "quantize 3 notes".
            verb = $"quantize {notes.Count} note{(notes.Count == 1 ? "" : "s")}";
        }
        else if (command == NoteTimingCommand.Swing)
        {
            after = NoteTimingMath.Swing(
                before,
                NoteTimingMath.GridBeats(swingGrid == "8" ? 8 : 16, false, beatUnitScale),
                swingAmount,
                patternBeats);
            verb = $"swing {notes.Count} note{(notes.Count == 1 ? "" : "s")}";
        }
        else
        {
            // Incremented before use, so the first Humanize passes seed 1 and every later click
            // passes a new seed.
            humanizeSeed++;
            after = NoteTimingMath.Humanize(
                before,
                notes.Select(n => n.Id).ToList(),     // pattern order — a stable random per note
                NoteTimingMath.MillisecondsToBeats(humanizeTiming * MaxHumanizeMs, song?.Bpm ?? 120, beatUnitScale),
                humanizeVelocity * MaxHumanizeVelocity,
                humanizeSeed,
                patternBeats);
            verb = $"humanize {notes.Count} note{(notes.Count == 1 ? "" : "s")}";
        }

        // A null edit means no note would change. Nothing is pushed, so no empty undo step is
        // created.
        RetimeNotesEdit? edit = NoteTimingMath.BuildEdit(pattern.Id, notes, after, verb);
        if (edit == null)
        {
            StatusBar.ShowTransient("Nothing to change — the notes are already there");
            return;
        }

        // Its own undo step, however the last one was made.
        history.BreakCoalescing();
        history.Do(edit);
        history.BreakCoalescing();

        // The verb's first letter is capitalised. A count is added only when some notes did not
        // change, e.g. "Quantize 5 notes (3 moved)".
        StatusBar.ShowTransient(char.ToUpperInvariant(verb[0]) + verb[1..]
            + (edit.Changes.Count < notes.Count ? $" ({edit.Changes.Count} moved)" : ""));
    }

    private static string Verb(NoteTimingCommand command) => command switch
    {
        NoteTimingCommand.Quantize => "Quantize",
        NoteTimingCommand.Swing => "Swing",
        _ => "Humanize",
    };

    private static string Scope(int selectedCount, int targetCount, NoteTimingCommand command)
    {
        string notes = $"{targetCount} note{(targetCount == 1 ? "" : "s")}";
        // The wording depends on whether anything is selected; the count shown is always the
        // number of target notes.
        return selectedCount > 0
            ? $"{Verb(command)}s the {notes} you have selected. One undo step."
            : $"Nothing is selected, so this {Verb(command).ToLowerInvariant()}s all {notes} in the pattern. One undo step.";
    }

    private static string Percent(float value) =>
        $"{System.Math.Round(value * 100f)}%";

    /// <summary>"16" → 16 straight, "16t" → 16 triplet. Anything unreadable falls back to 1/16.</summary>
    private static (int Denominator, bool Triplet) ParseGrid(string grid)
    {
        // A trailing 't' marks a triplet, e.g. "8t" → (8, true). A value that cannot be read as a
        // number becomes 16 but keeps its triplet flag, so "t" gives (16, true).
        bool triplet = grid.EndsWith('t');
        int denominator = int.TryParse(triplet ? grid[..^1] : grid, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) ? d : 16;
        return (denominator, triplet);
    }

    private static string FormatGrid(string grid)
    {
        (int denominator, bool triplet) = ParseGrid(grid);
        // For example, "16t" is shown as "1/16 triplet" and "4" as "1/4".
        return $"1/{denominator.ToString(CultureInfo.InvariantCulture)}{(triplet ? " triplet" : "")}";
    }
}
