namespace RalriTor.Data;

/// <summary>One installed loop pack on the device: the manifest's records, how it came,
/// and the local clock of when.</summary>
public sealed class InstalledLoopPack
{
    public Guid Id { get; set; }
    public int Version { get; set; }
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public int Bpm { get; set; }
    public int LoopCount { get; set; }
    public List<string> Groups { get; set; } = new();
    /// <summary>Where the pack came from.</summary>
    public string Source { get; set; } = "";
    /// <summary>Prior versions kept on the device.</summary>
    public List<int> KeptVersions { get; set; } = new();

    /// <summary>
    /// DateTime carries no offset, unlike InstalledContentPack's DateTimeOffset, so the value is
    /// read as the device's local clock.
    /// </summary>
    public DateTime InstalledAt { get; set; }
    public long Bytes { get; set; }
}
