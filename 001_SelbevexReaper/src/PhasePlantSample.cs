namespace Selbevex.Reaper;

using System.IO.Compression;
using Selbevex.Core;
using Selbevex.Legacy;
using Selbevex.Legacy.Audio;

/// <summary>
///   The sample a sampler generator plays.  Phase Plant keeps it in the
///   snapshot's binary section, or names it by a relative library path it
///   reads from the install or the user's library at load.
/// </summary>
public sealed class PhasePlantSample
{
	/// <summary>The sample as it was decoded, whatever was named to produce it.</summary>
	public required DecodedAudio Pcm { get; init; }

	/// <summary>The channel count a library file was read with, 0 for one held in the patch.</summary>
	public int Channels { get; init; }

	/// <summary>True for a sample named by library path rather than held in the patch.</summary>
	public bool FromLibraryPath { get; init; }
}
