using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// The song's meter and tempo as lengths. The tempo counts quarter notes whatever the time signature;
/// beats are the signature's own note value; a bar is always <see cref="TicksPerBar"/> ticks.
/// </summary>
public static class SongTiming
{
    /// <summary>Ticks in one bar, whatever its meter.</summary>
    public const int TicksPerBar = LoopClip.TicksPerBar;

    /// <summary>The time signatures a song can have, as beats to a bar over the note that gets the beat.</summary>
    public static IReadOnlyList<(int BeatsPerBar, int BeatUnit)> Supported { get; } =
        [(2, 4), (3, 4), (4, 4), (6, 8), (12, 8), (2, 2), (3, 8)];

    /// <summary>Beats to a bar; 4 without a song.</summary>
    public static int BeatsPerBar(Song? song) => song is null || song.BeatsPerBar < 1 ? 4 : song.BeatsPerBar;

    /// <summary>The note value that gets the beat (4 a quarter, 8 an eighth); 4 without a song.</summary>
    public static int BeatUnit(Song? song) => song is null || song.BeatUnit < 1 ? 4 : song.BeatUnit;

    /// <summary>Beats in one quarter note: 1 in x/4, 2 in x/8, 0.5 in x/2.</summary>
    public static double BeatUnitScale(Song? song) => BeatUnit(song) / 4.0;

    /// <summary>Quarter notes in one bar, the unit the tempo counts.</summary>
    public static double QuarterNotesPerBar(Song? song) => BeatsPerBar(song) / BeatUnitScale(song);

    /// <summary>Bars played in one second at the song's tempo.</summary>
    public static double BarsPerSecond(Song? song) => Math.Max(1, song?.Bpm ?? 120) / 60.0 / QuarterNotesPerBar(song);

    /// <summary>Frames one bar lasts at <paramref name="sampleRate"/>.</summary>
    public static int BarFrames(Song? song, int sampleRate) =>
        (int)Math.Round(sampleRate / BarsPerSecond(song));

    /// <summary>The signature as it is written, "6/8".</summary>
    public static string Describe(Song? song) =>
        BeatsPerBar(song).ToString(CultureInfo.InvariantCulture) + "/" + BeatUnit(song).ToString(CultureInfo.InvariantCulture);
}
