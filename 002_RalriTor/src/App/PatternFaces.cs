using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The keys a pattern's rendered face and tail are cached under. A key is a checksum of what the sound
/// depends on, so an edit that changes the sound gives a new key and an edit that does not keeps the old
/// face.
/// </summary>
public static class PatternFaces
{
    /// <summary>The key of <paramref name="pattern"/>'s face as <paramref name="channel"/> plays it: its notes, its length and the channel's chain.</summary>
    public static Guid FaceKey(Pattern pattern, Channel channel)
        => PatternCacheChecksum.Of("face", pattern.Id.ToString(), Json(pattern), Json(channel.Chain));

    /// <summary>
    /// The key of the tail a pattern leaves on <paramref name="channel"/>: what rings on past its end through
    /// the channel's chain and the chains of the folders it sits in.
    /// </summary>
    public static Guid TailKey(IReadOnlyList<Channel> channels, Guid patternId, Channel channel)
    {
        var parts = new List<string> { "tail", patternId.ToString(), Json(channel.Chain) };
        foreach (var ancestor in ChannelTreeMath.AncestorsOf(channels, channel))
            parts.Add(Json(ancestor.Chain));
        return PatternCacheChecksum.Of(parts.ToArray());
    }

    internal static string Json<T>(T value) => JsonSerializer.Serialize(value);
}

/// <summary>Checksums for the pattern cache, and the device whose sound a pattern's notes make.</summary>
public static class PatternCacheChecksum
{
    /// <summary>The device on <paramref name="channel"/> that turns notes into sound: its first instrument, generator or sampler.</summary>
    public static ChainDevice? GeneratorDevice(Channel channel)
    {
        if (channel == null) return null;
        foreach (var device in channel.Chain)
            if (device.Kind is ChainDeviceKind.Instrument or ChainDeviceKind.Generator or ChainDeviceKind.Sampler)
                return device;
        return null;
    }

    /// <summary>A key made from the SHA-256 of <paramref name="parts"/>.</summary>
    public static Guid Of(params string[] parts)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001f", parts)));
        return new Guid(hash.AsSpan(0, 16));
    }
}

/// <summary>Where a pattern's tail waveform is filed among the waveform sources.</summary>
public static class PatternTailWaveformSource
{
    /// <summary>The waveform source of the tail cached under <paramref name="tailKey"/>.</summary>
    public static WaveformSourceId TailId(Guid tailKey) => new(PatternCacheChecksum.Of("tail-source", tailKey.ToString()), 0);
}

/// <summary>Where the waveform of a pack-loop pattern (a pattern that plays a pack's loop) is filed.</summary>
public static class PackLoopWaveformSource
{
    /// <summary>The waveform source of the loop that pattern <paramref name="patternId"/> plays.</summary>
    public static WaveformSourceId IdFor(Guid patternId) => new(PatternCacheChecksum.Of("pack-loop", patternId.ToString()), 0);
}
