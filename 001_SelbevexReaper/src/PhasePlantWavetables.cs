using Selbevex.Core;
using Selbevex.Audio;

namespace Selbevex.Reaper;

/// <summary>
/// what the Wavetable generator draws: the frames of its wavetable, read out of the patch
/// file like the sampler's Sample.
/// </summary>
public static class PhasePlantWavetables
{
    /// <summary>a frame is 2048 samples.</summary>
    public const int FrameLength = 2048;

    /// <summary>the wavetable's frames, mono, 2048 samples each, in order; null if the
    /// generator has none or the file could not be read.</summary>
    public static float[][] Frames(PhasePlantPatch patch, PhasePlantModule generator)
    {
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(generator);
        var resource = generator.Text("wavetable.wavetable.data.resource.path", "");
        if (resource.Length == 0 || !patch.Resources.TryGetValue(resource, out var data)) return null;
        try
        {
            // Only the first channel is read.
            var samples = FlacDecoder.Decode(data).Samples[0];
            // Integer division: 5000 samples give 2 frames, and the last 904 are dropped.
            var frames = samples.Length / FrameLength;
            // A table over 256 frames is rejected whole, not cut down.
            if (frames is < 1 or > 256) return null;
            // a trailing partial frame is dropped
            var report = new float[frames][];
            for (var i = 0; i < frames; i++)
            {
                report[i] = new float[FrameLength];
                Array.Copy(samples, i * FrameLength, report[i], 0, FrameLength);
            }
            return report;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>true while the json names a non-empty Wavetable path.</summary>
    public static bool Referenced(PhasePlantModule generator)
    {
        var path = PhasePlantPatch.At(generator.Json, "wavetable.wavetable.data.path");
        return path is { ValueKind: System.Text.Json.JsonValueKind.Array } p && p.GetArrayLength() > 0;
    }
}
