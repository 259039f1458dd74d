using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Audio.Metrics;
using Selbevex.Legacy;

namespace Selbevex.Reaper;

/// <summary>
/// How a REAPER project is imported.
/// </summary>
public sealed class ReaperImportOptions
{
    public ReaperPluginMode Plugins { get; init; }
    public bool MasterFx { get; init; }
    public bool CompressMedia { get; init; }

    /// <summary>How a chosen file's bytes are read.</summary>
    public Func<string, byte[]>? ReadFile { get; init; }

    /// <summary>How a media path becomes the bytes its samples are read from.</summary>
    public Func<string, byte[]>? ReadMedia { get; init; }

    public IProgress<string>? Progress { get; init; }

    /// <summary>Whether the project's media is loaded.</summary>
    public bool LoadMedia { get; init; } = true;

    public InstalledInstruments? Instruments { get; init; }

    /// <summary>Whether the import is verbose.</summary>
    public bool Verbose { get; init; } = true;
    public CancellationToken Cancellation { get; init; }
}
