namespace RalriTor;

/// <summary>
/// The places a browser has been, for its back and forward buttons: going somewhere new drops what lay ahead,
/// and the oldest places fall off past the capacity.
/// </summary>
public sealed class BrowseHistory
{
    /// <summary>One place: a folder path inside a service.</summary>
    public readonly record struct Location(string ServiceId, string Path);

    private readonly int capacity;
    private readonly List<Location> places = new();
    private int at = -1;

    /// <param name="capacity">How many places are kept.</param>
    public BrowseHistory(int capacity) => this.capacity = Math.Max(1, capacity);

    public bool CanGoBack => at > 0;

    public bool CanGoForward => at >= 0 && at < places.Count - 1;

    /// <summary>Records a move to <paramref name="location"/>; the same place as the current one is not recorded twice.</summary>
    public void Navigate(Location location)
    {
        if (at >= 0 && places[at] == location) return;
        places.RemoveRange(at + 1, places.Count - at - 1);
        places.Add(location);
        if (places.Count > capacity) places.RemoveAt(0);
        at = places.Count - 1;
    }

    /// <summary>Steps back, returning the place to go to; null when there is none.</summary>
    public Location? Back() => CanGoBack ? places[--at] : null;

    /// <summary>Steps forward, returning the place to go to; null when there is none.</summary>
    public Location? Forward() => CanGoForward ? places[++at] : null;
}
