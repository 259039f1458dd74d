namespace Selbevex.Audio;

/// <summary>What a drawn waveform shows: a sample, loop or pattern by id, and which slice of it (0 for the whole).</summary>
public readonly record struct WaveformSourceId(Guid Id, int Slice);

/// <summary>A waveform worked out for drawing: a minimum and a maximum per column, and which request made it.</summary>
public sealed class WaveformPeaks
{
    /// <summary>Pairs of (minimum, maximum), -1..1, one pair per column.</summary>
    public float[] MinMax { get; init; } = [];
    public int Generation { get; init; }
}

/// <summary>Whether the GPU can run DSP here, and why not when it cannot.</summary>
public sealed record GpuDspSupport(bool Supported, string? DeviceName, string? Reason)
{
    public static GpuDspSupport No(string reason) => new(false, null, reason);

    public static GpuDspSupport Yes(string deviceName) => new(true, deviceName, null);
}

/// <summary>A GPU DSP session a provider opens; the engine gives it work only when it is supported.</summary>
public interface IGpuDspContext : IDisposable
{
}

/// <summary>What a platform says of its GPU: whether DSP can run on it, and a session when it can.</summary>
public interface IGpuDspProvider
{
    GpuDspSupport Probe();

    IGpuDspContext? CreateContext();
}

/// <summary>
/// GPU DSP: the platform's provider says whether it is supported; while it is not (or the player turned it off)
/// every module runs on the CPU, which is always the path that does the work.
/// </summary>
public static class GpuDsp
{
    private static IGpuDspProvider? provider;
    private static GpuDspSupport? support;

    /// <summary>The player's preference.</summary>
    public static bool PreferenceEnabled { get; set; }

    /// <summary>What the platform's provider says; unsupported when no provider is installed.</summary>
    public static GpuDspSupport Support => support ??= provider?.Probe() ?? GpuDspSupport.No("No GPU DSP provider is installed");

    /// <summary>Whether DSP runs on the GPU now: wanted and supported.</summary>
    public static bool Enabled => PreferenceEnabled && Support.Supported;

    public static void Register(IGpuDspProvider gpu)
    {
        provider = gpu;
        support = null;
    }
}
