namespace Selbevex.Core;

/// <summary>What a new song starts with: its name, tempo, meter and whether samples keep their pitch.</summary>
public sealed class NewSongSettings
{
    public const int MinBpm = 10;
    public const int MaxBpm = 300;

    public string Name { get; set; } = "";
    public int Bpm { get; set; } = 120;
    public int BeatsPerBar { get; set; } = 4;
    public int BeatUnit { get; set; } = 4;
    public bool TimeStretch { get; set; } = true;

    public NewSongSettings Copy() => (NewSongSettings)MemberwiseClone();

    /// <summary>A copy with the tempo in range and a meter the song can have (4/4 otherwise).</summary>
    public NewSongSettings Sanitised()
    {
        var copy = Copy();
        copy.Name = (Name ?? "").Trim();
        copy.Bpm = Math.Clamp(Bpm, MinBpm, MaxBpm);
        if (!SongTiming.Supported.Contains((BeatsPerBar, BeatUnit)))
        {
            copy.BeatsPerBar = 4;
            copy.BeatUnit = 4;
        }
        return copy;
    }
}

/// <summary>How Clean Up lays out a device's modules. Stored by number in the preferences; the menu's names are the same three.</summary>
public enum CleanUpMethod
{
    /// <summary>Every module as early in the flow as it can go.</summary>
    Forward = 0,
    /// <summary>Every module as late in the flow as it can go.</summary>
    Backward = 1,
    /// <summary>Balanced: controls and other feeders sit just before what they feed.</summary>
    RemoveAdders = 2,
    FlowChart = Forward,
    IsolateSubscriptions = Backward,
    ByDistance = RemoveAdders,
}
