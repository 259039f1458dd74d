/*
 * Shows a dialogue for the open song's tempo, time signature, time-stretch switch and stretch
 * engine, keeping edits in local pending values until Okay is pressed. Show brings back an
 * existing dialogue if it was built for the same song, and otherwise removes it and builds a new
 * one; openFor records which song that is. Okay closes the dialogue and then calls Apply. Apply
 * parses the signature and compares everything with the song, and only on a real change does it
 * write the fields, switch to the song again, mark it dirty, refresh the sequencer and post a
 * status message.
 */
using System;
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
/// How the open song is built: its tempo, its time signature, and whether loops are time-stretched to fit it.
/// Applying a change rebuilds the song.
/// </summary>
internal static class SongSettingsModal
{
    /// <summary>
    /// The song the latest dialogue was built for, compared by reference in Show to decide whether
    /// an open "songSettings" modal can be revealed rather than rebuilt.
    /// </summary>
    private static Song openFor;

    /// <summary>
    /// Used both by the tempo row and by Apply's clamp, so a pending 350 would be stored as 300.
    /// </summary>
    const int MinBpm = 10;
    const int MaxBpm = 300;

    internal static void Show(WindowElement window, RalriTorGame game)
    {
        var song = SongRepository.Song;
        // With no song open there is nothing to edit, and no dialogue is shown.
        if (song is null)
            return;

        // ToList takes a snapshot, so the loop does not walk the live child collection while a
        // modal in it is killed.
        foreach (var e in window.Children.Items.ToList())
        {
            if (e is ModalWindowElement m && m.ElementName == "songSettings")
            {
                // For the same song, the existing dialogue is brought forward, and no second copy
                // is built.
                if (openFor == song)
                {
                    ModalWindowElement.Reveal(m);
                    return;
                }
                // Its closures hold a different song, so it is killed before a dialogue for this
                // song is built.
                m.Kill();
            }
        }

        openFor = song;

        // Each pending value starts at the song's current setting. The rows' callbacks overwrite
        // them, and they reach the song only through Apply.
        int pendingBpm = song.Bpm;
        string pendingSignature = SongTiming.Describe(song);
        bool pendingTimeStretch = song.TimeStretch;
        // Normalized here so that Apply compares like with like when it checks whether the engine
        // changed.
        string pendingEngine = Selbevex.Audio.LegacyPitchEngines.Normalize(song.PitchEngine);

        var content = new VerticalStackElement { Spacing = 10 };
        content.Set(new SizeTrait(PreferencesModal.RowWidth, 0), "Show");

        content.AddChild(
            PreferencesModal.NumberRow(
                "Tempo (BPM)",
                "Beats per minute, counted in quarter notes whatever the time signature is.",
                song.Bpm,
                MinBpm,
                MaxBpm,
                value => pendingBpm = value),
            "bpmRow");

        // Each supported signature becomes "beats/unit" text, such as "6/8". TryParseSignature
        // later turns the chosen text back into numbers.
        var signatures = SongTiming.Supported.Select(s => $"{s.BeatsPerBar}/{s.BeatUnit}").ToArray();
        content.AddChild(
            PreferencesModal.CycleRow(
                "Time signature",
                "How many beats to a bar, and which note gets the beat. Changing it re-fits every loop to the new bar length, so the song will need a moment to rebuild.",
                signatures,
                choice => choice,
                pendingSignature,
                choice => pendingSignature = choice),
            "signatureRow");

        // Off: pitch follows tempo. On: every loop is time-stretched instead.
        content.AddChild(
            PreferencesModal.ToggleRow(
                "Preserve pitch when the tempo changes",
                "On, loops are time-stretched to the new tempo and keep their key. Off, they are resampled, so speeding the song up raises their pitch.",
                song.TimeStretch,
                value => pendingTimeStretch = value),
            "timeStretchRow");

        // Applying a new engine re-fits every loop, the same rebuild as the time stretch itself.
        content.AddChild(
            PreferencesModal.CycleRow(
                "Time-stretch engine",
                "How this song stretches and shifts loops. Signalsmith Lite is the default and the cleanest for the cost; MNTS v5 and Smart are cheaper and tighter on drums; Overlap-add is the cheapest of all. Changing this re-fits every loop.",
                Selbevex.Audio.LegacyPitchEngines.Selectable.ToArray(),
                Selbevex.Audio.LegacyPitchEngines.DisplayName,
                pendingEngine,
                choice => pendingEngine = choice),
            "pitchEngineRow");

        // What the last import report said, kept in the song file so it can be read back later.
        var report = song.ConversionNotes;
        if (report is not null && report.Count > 0)
        {
            // If two notes have Lost set, the button reads "Conversion report (2 dropped)". With
            // none, it is just "Conversion report".
            int lost = report.Count(n => n.Lost);
            string label = "Conversion report" + (lost > 0 ? $" ({lost} dropped)" : "");

            var open = new BasicButtonElement(
                label,
                () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0, 0),
                new TVVector(PreferencesModal.RowWidth, 30),
                new TVEvent<ClickEventArgs>(_ => ConversionReportModal.Show(window, song)));
            open.Set(PreferencesModal.Body, "Show");
            content.AddChild(open, "conversionReportRow");
        }

        var cancel = new BasicButtonElement(
            "Cancel",
            () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(x => x.Element.Parent.Parent.Kill()));
        cancel.Set(PreferencesModal.Body, "Show");

        var okay = new BasicButtonElement(
            "Okay",
            Color.White,
            new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TVVector(0, 0),
            ModalButtons.Footer,
            new TVEvent<ClickEventArgs>(x =>
            {
                // The dialogue is closed first, and then the pending values are applied.
                x.Element.Parent.Parent.Kill();
                Apply(song, pendingBpm, pendingSignature, pendingTimeStretch, pendingEngine, game);
            }));
        okay.Set(PreferencesModal.Body, "Show");

        var inner = new ModalWindowElement(
            "Song settings",
            content,
            new() { okay, cancel },
            null,
            new TVVector(PreferencesModal.RowWidth + 40, content.GetSize().Y + 120));

        window.AddChild(inner, "songSettings");
    }

    static void Apply(Song song, int bpm, string signature, bool timeStretch, string pitchEngine, RalriTorGame game)
    {
        // Text that does not parse leaves the song entirely untouched.
        if (!TryParseSignature(signature, out int beats, out int unit))
            return;

        string engine = Selbevex.Audio.LegacyPitchEngines.Normalize(pitchEngine);

        // Engines are compared in normalized form, so two spellings that normalize alike do not
        // count as a change.
        bool changed = song.Bpm != bpm
            || song.BeatsPerBar != beats
            || song.BeatUnit != unit
            || song.TimeStretch != timeStretch
            || Selbevex.Audio.LegacyPitchEngines.Normalize(song.PitchEngine) != engine;

        // Nothing to rebuild for.
        if (!changed)
            return;

        // Clamped again here, whatever value the number row passed in.
        song.Bpm = Math.Clamp(bpm, MinBpm, MaxBpm);
        song.BeatsPerBar = beats;
        song.BeatUnit = unit;
        song.TimeStretch = timeStretch;
        // The stored engine string is only replaced when its normalized form differs.
        if (Selbevex.Audio.LegacyPitchEngines.Normalize(song.PitchEngine) != engine)
            song.PitchEngine = engine;

        // The song is switched to again and marked dirty only after all its fields have changed.
        SongRepository.SwitchToSong(song);
        SongRepository.MarkSongDirty();

        // Game may be null, and the refresh is then skipped.
        game?.RefreshSequencerPreferences();

        // With time-stretch off, the message reads like "Song is now 120 BPM, <signature>, pitch
        // follows tempo — rebuilding".
        StatusBar.ShowTransient(
            $"Song is now {song.Bpm} BPM, {SongTiming.Describe(song)}" +
            (song.TimeStretch ? $", pitch preserved ({Selbevex.Audio.LegacyPitchEngines.DisplayName(song.PitchEngine)})" : ", pitch follows tempo") +
            " — rebuilding");
    }

    /// <summary>
    /// "7/8" yields 7 and 8, while "7/8/2" or "" fails on the part count. A failed int.TryParse
    /// overwrites the 4/4 defaults, but Apply ignores the values whenever this returns false.
    /// </summary>
    static bool TryParseSignature(string text, out int beats, out int unit)
    {
        beats = 4;
        unit = 4;
        string[] parts = (text ?? "").Split('/');
        return parts.Length == 2 && int.TryParse(parts[0], out beats) && int.TryParse(parts[1], out unit);
    }
}
