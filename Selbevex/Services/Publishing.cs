namespace Selbevex.Services;

/// <summary>A service a finished song can be sent to: a file on disk, a sharing site, the store.</summary>
public interface IPublishTarget
{
    /// <summary>The button's words ("Save as audio").</summary>
    string PublishLabel { get; }
    /// <summary>True when the target takes the song rendered to audio, not only the song file.</summary>
    bool NeedsRenderedAudio { get; }
    /// <summary>The audio formats it takes, the preferred first; empty when it takes none.</summary>
    IReadOnlyList<AudioFormat> AudioFormats { get; }
    /// <summary>Sends the song; <paramref name="progress"/> hears percentages.</summary>
    Task<PublishResult> PublishAsync(PublishRequest request, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>What is sent when a song is published.</summary>
public sealed class PublishRequest
{
    public string SongName { get; init; } = "";
    public string Author { get; init; } = "";
    /// <summary>The song file's bytes.</summary>
    public byte[]? Project { get; init; }
    /// <summary>The song rendered and encoded in <see cref="Format"/>; null when the target didn't ask for it.</summary>
    public byte[]? RenderedAudio { get; init; }
    public AudioFormat Format { get; init; }
    /// <summary>The credits the song's sounds ask for, which the destination publishes with it.</summary>
    public IReadOnlyList<string> Attributions { get; init; } = [];
}

/// <summary>How a publish went.</summary>
public sealed class PublishResult
{
    public bool Success { get; init; }
    /// <summary>What to tell the person.</summary>
    public string Message { get; init; } = "";
    /// <summary>Where the published song can be seen; null when there is no such page.</summary>
    public string? Url { get; init; }
}
