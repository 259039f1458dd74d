/*
 * Holds one read-only reading of song-load progress: stage, done, total and percent. Fraction and
 * Text are recomputed through SongLoadProgress on every read.
 */
namespace RalriTor.Data;

public readonly struct SongLoadSnapshot
{
	public SongLoadSnapshot(SongLoadStage stage, long done, long total, int percent)
	{
		Stage = stage; Done = done; Total = total; Percent = percent;
	}
	public SongLoadStage Stage { get; }
	public long Done { get; }
	public long Total { get; }
	public int Percent { get; }
	public float? Fraction => SongLoadProgress.FractionFor(Stage, Done, Total, Percent);
	public string Text => SongLoadProgress.Describe(Stage, Done, Total);
}
