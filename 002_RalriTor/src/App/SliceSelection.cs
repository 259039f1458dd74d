namespace RalriTor;

/// <summary>
/// The quarters of a loop armed for slicing: one quarter, or two meaning "from here to there". A plain click starts
/// over; with Shift or Ctrl a click adds a quarter (the oldest of three drops out) or takes an armed one away.
/// </summary>
public static class SliceSelection
{
    /// <summary>The most quarters armed at once.</summary>
    public const int MaxArmed = 2;

    /// <summary>Arms <paramref name="quarter"/> in <paramref name="armed"/>, adding to it or starting over.</summary>
    public static void Arm(List<int> armed, int quarter, bool add)
    {
        if (!add)
        {
            armed.Clear();
            armed.Add(quarter);
            return;
        }
        if (armed.Remove(quarter)) return;
        armed.Add(quarter);
        while (armed.Count > MaxArmed) armed.RemoveAt(0);
    }
}
