namespace Selbevex.Core;

/// <summary>A song's markers and sections on the timeline: their order, names, colours and where the pointer meets them.</summary>
public static class SongMarkers
{
    /// <summary>The colours markers take when none is chosen, by their place on the timeline.</summary>
    private static readonly uint[] Palette = [0xFFE0A040, 0xFF50B0E0, 0xFF90D060, 0xFFE06080, 0xFFB080F0, 0xFF40D0B0];

    /// <summary>The markers in timeline order, sections before markers at the same tick.</summary>
    public static IReadOnlyList<SongMarker> Ordered(Song song) =>
        song.Markers.OrderBy(m => m.Tick).ThenByDescending(m => m.LengthTicks).ToList();

    /// <summary>Copies of the markers, for an edit to hold while the song's own change.</summary>
    public static List<SongMarker> Snapshot(Song song) =>
        song.Markers.Select(m => new SongMarker { Id = m.Id, Name = m.Name, Tick = m.Tick, LengthTicks = m.LengthTicks, ColorArgb = m.ColorArgb }).ToList();

    /// <summary>The marker's colour: its own, else the palette's by its place on the timeline.</summary>
    public static uint ColourFor(Song song, SongMarker marker)
    {
        if (marker.ColorArgb != 0) return marker.ColorArgb;
        var index = Math.Max(0, Ordered(song).ToList().FindIndex(m => m.Id == marker.Id));
        return Palette[index % Palette.Length];
    }

    /// <summary>
    /// The marker at <paramref name="tick"/>: one whose tick is within <paramref name="tolerance"/>, whose label
    /// (<paramref name="labelTicks"/> wide) or section covers it; the latest starting wins. Null over none.
    /// </summary>
    public static SongMarker? HitTest(Song song, int tick, int tolerance, int labelTicks) =>
        Ordered(song).LastOrDefault(m => Math.Abs(tick - m.Tick) <= tolerance
            || (tick >= m.Tick && tick <= m.Tick + Math.Max(labelTicks, m.IsSection ? m.LengthTicks : 0)));

    /// <summary>1 when <paramref name="tick"/> is on a section's end edge, -1 on its start, 0 elsewhere (and always for a plain marker's end).</summary>
    public static int EdgeAt(SongMarker marker, int tick, int tolerance)
    {
        if (marker.IsSection && Math.Abs(tick - marker.EndTick) <= tolerance) return 1;
        return Math.Abs(tick - marker.Tick) <= tolerance ? -1 : 0;
    }

    /// <summary>The first marker after <paramref name="tick"/>, or null.</summary>
    public static SongMarker? Next(Song song, int tick) => Ordered(song).FirstOrDefault(m => m.Tick > tick);

    /// <summary>The last marker before <paramref name="tick"/>, or null.</summary>
    public static SongMarker? Previous(Song song, int tick) => Ordered(song).LastOrDefault(m => m.Tick < tick);

    /// <summary>The section that holds <paramref name="tick"/>, the latest starting when they overlap; null outside every section.</summary>
    public static SongMarker? SectionAt(Song song, int tick) =>
        Ordered(song).LastOrDefault(m => m.IsSection && tick >= m.Tick && tick < m.EndTick);

    /// <summary>"Section n" or "Marker n", the first number no marker of the song is called by.</summary>
    public static string DefaultName(Song song, bool isSection)
    {
        var stem = isSection ? "Section" : "Marker";
        for (var n = song.Markers.Count(m => m.IsSection == isSection) + 1; ; n++)
            if (!song.Markers.Exists(m => string.Equals(m.Name, stem + " " + n, StringComparison.OrdinalIgnoreCase))) return stem + " " + n;
    }
}
