using Selbevex.Audio;
using System;

namespace RalriTor.Data;

/// <summary>GPU DSP provider for the Mac build: its GPU runs OpenGL, so it reports unsupported
/// and the audio engine falls back to the CPU.</summary>
public sealed class GpuDspProbe : IGpuDspProvider
{
    /// <summary>
    /// Registers a fresh instance with GpuDsp. The probe keeps no state of its own.
    /// </summary>
    public static void Install() => GpuDsp.Register(new GpuDspProbe());

    static string ForcedOff()
    {
        try
        {
            return string.Equals(Environment.GetEnvironmentVariable("SELBEVEX_GPU_DSP"), "off",
                                 StringComparison.OrdinalIgnoreCase)
                ? "Turned off for this run (SELBEVEX_GPU_DSP=off)" : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// This answer is fixed. No hardware or environment check is made on this build.
    /// </summary>
    public GpuDspSupport Probe() => GpuDspSupport.No("Not supported on this build (OpenGL)");
    /// <summary>
    /// Null is returned because there is no context to create, matching the unsupported probe.
    /// </summary>
    public IGpuDspContext CreateContext() => null;
}
