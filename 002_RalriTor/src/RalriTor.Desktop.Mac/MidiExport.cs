using System;
using System.Linq;
using Selbevex.Core;

namespace RalriTor;

/// <summary>The Mac shell's drive of MIDI export: picks the platform save sheet, hands the bytes to
/// whichever destination it returns — a writable path here, the browser download link on WASM — and
/// names the outcome.</summary>
internal static class MidiExportCommand
{
    /// <summary>The whole song as one file.</summary>
    internal static void ExportSong(Song? song)
    {
        if (song is null)
        {
            StatusBar.ShowTransient("Nothing to export yet");
            return;
        }
        // This is recorded before the note check, so empty exports are counted too.
        Data.UsageTelemetry.Feature("song.export", ("format", "midi"));
        var tracks = MidiExport.SongTracks(song);
        int notes = tracks.Sum(t => t.Notes.Count);
        // A song with no pattern notes produces no file at all.
        if (notes == 0)
        {
            StatusBar.ShowTransient("No notes to export: only pattern clips become MIDI (loops and samples are audio)");
            return;
        }
        Save(MidiExport.Write(song, tracks, song.Name), song.Name,
             $"{Count(notes, "note")} on {Count(tracks.Count, "track")}", tracks.Any(t => t.NeedsMpe));
    }

    /// <summary>One slot's notes — the pattern editor's button.</summary>
    internal static void ExportPattern(Song? song, Pattern? pattern)
    {
        // Unlike ExportSong, this returns with no status message.
        if (song is null || pattern is null) return;
        var track = MidiExport.PatternTrack(song, pattern);
        if (track.Notes.Count == 0)
        {
            StatusBar.ShowTransient($"\"{pattern.Name}\" has no notes to export");
            return;
        }
        Save(MidiExport.Write(song, new[] { track }, pattern.Name), pattern.Name,
             Count(track.Notes.Count, "note"), track.NeedsMpe);
    }

    /// <summary>The save sheet and its outcome — shared by both commands so the naming stays one
    /// place. Writing nowhere is not a failure, so it says nothing.</summary>
    private static void Save(byte[] bytes, string name, string what, bool mpe)
    {
        var outcome = Data.SaveFilePicker.Save(
            MidiExport.SuggestedFileName(name), bytes, "MIDI file");
        if (outcome.Failed)
        {
            StatusBar.ShowTransient($"Could not save the MIDI file: {outcome.Error}");
            return;
        }
        // On the browser the download yields no path and still counts as exported. Anywhere else,
        // a null path means nothing was written, and that stays silent.
        if (outcome.Path is null && !OperatingSystem.IsBrowser()) return;
        string extra = mpe ? " (bent notes as MPE)" : "";
        StatusBar.ShowTransient(outcome.Path is null ? $"Exported {what}{extra}"
                                                     : $"Exported {what}{extra} to {System.IO.Path.GetFileName(outcome.Path)}");
    }

    /// <summary>
    /// Counts are formatted in the current culture, and every count except 1 is pluralised,
    /// including 0.
    /// </summary>
    private static string Count(int n, string noun)
        => $"{n.ToString(System.Globalization.CultureInfo.CurrentCulture)} {noun}{(n == 1 ? "" : "s")}";
}
