using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The waveform faces of an installed loop pack's loops: each loop's pattern rendered through its channel of the
/// pack's own song, its peaks filed in <see cref="SongRepository.PeaksCache"/> under <see cref="FaceId"/>. A pack's
/// song gets one renderer, made the first time one of its loops is asked for.
/// </summary>
public static class LoopPackFaces
{
    private static readonly Dictionary<(Guid Pack, int Version), NaiveSongRenderer> renderers = new();

    /// <summary>The waveform source a loop's face is filed under.</summary>
    public static WaveformSourceId FaceId(LoopPackLoop loop) => new(PatternCacheChecksum.Of("pack-loop-face", loop.Id.ToString()), 0);

    /// <summary>Makes sure the face of <paramref name="loop"/> is there or on its way: its pattern renders in the background and its peaks follow.</summary>
    public static void Ensure(LoopPackContents contents, LoopPackLoop loop)
    {
        if (contents == null || loop == null || loop.Tombstone) return;
        var id = FaceId(loop);
        if (SongRepository.PeaksCache.Has(id)) return;
        var key = (contents.Manifest.Id, contents.Manifest.Version);
        if (!renderers.TryGetValue(key, out var renderer))
        {
            SongRehydration.Rehydrate(contents.PackSong);
            renderers[key] = renderer = new NaiveSongRenderer(contents.PackSong, SongRepository.Renderer?.SampleRate ?? 44100);
        }
        SongRepository.QueueExternalFace(renderer, loop.PatternId, id);
    }
}
