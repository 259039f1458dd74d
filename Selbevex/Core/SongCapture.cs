namespace Selbevex.Core;

/// <summary>
/// A song's saved bytes, taken at one moment: written out later (<see cref="MemoryStream.WriteTo"/>) or read
/// whole (<see cref="MemoryStream.ToArray"/>) without the song's later edits reaching them. The whole song is
/// serialized when it is captured, so nothing is left for the writer to serialize.
/// </summary>
public sealed class SongCapture : MemoryStream
{
    public SongCapture(byte[] saved) : base(saved, 0, saved.Length, writable: false, publiclyVisible: true) { }

    /// <summary>The bytes serialized when the song was captured.</summary>
    public long SkeletonBytes => Length;

    /// <summary>How many of the song's arrays were left to be serialized when it is written: none.</summary>
    public int DeferredArrays => 0;
}
