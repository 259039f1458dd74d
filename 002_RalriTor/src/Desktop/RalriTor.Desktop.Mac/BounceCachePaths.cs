/*
 * Builds each song's render-ahead cache folder under the app data root's "bounce-cache" directory,
 * named by the song Id as 32 hex digits.
 */
using Selbevex.Core;
using RalriTor.Data;

namespace RalriTor.Audio;

/// <summary>Where a song's render-ahead bars live.</summary>
internal static class BounceCachePaths
{
    private static readonly string Root =
        Path.Combine(AppDataRoot.Path, "bounce-cache");

    public static string ForSong(Song song) =>
        Path.Combine(Root, song.Id.ToString("N"));
}
