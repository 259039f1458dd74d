using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// What a track's notes say about its role, without knowing a single instrument name.
///
/// The GM drum map is universal — kick is 35/36 on any soundfont you will ever load —
/// so a track of those pitches is unmistakably drums even if nobody told us. The rest is
/// statistical: a bass lives below MIDI 48, a lead above 72, polyphony tells melody from
/// chords.
/// </summary>
public sealed class NoteProfile
{
	/// <summary>
	/// Returned whenever no notes were seen; its MedianPitch is 0, so Register reads "low".
	/// </summary>
	public static NoteProfile Empty { get; } = new();

	private static readonly HashSet<int> Kicks = [35, 36];
	private static readonly HashSet<int> Snares = [37, 38, 39, 40];
	private static readonly HashSet<int> Hats = [42, 44, 46];

	public int Count { get; init; }
	public double MedianPitch { get; init; }
	public int MaxPolyphony { get; init; }

	/// <summary>Fraction of note onsets that are part of a simultaneity — a chord.</summary>
	public double ChordShare { get; init; }

	public double MedianLengthBeats { get; init; }

	/// <summary>True when the pitches are the GM drum map, whatever the track is called — and
	/// whether or not the plugin says it's a drum kit.</summary>
	public bool LooksLikeGmDrums { get; init; }

	public string Register => MedianPitch < 48 ? "low" : MedianPitch < 72 ? "in the middle" : "high";

	public static NoteProfile Of(IEnumerable<Pattern> patterns)
	{
		var pitches = new List<double>();
		var lengths = new List<double>();
		var maxPolyphony = 0;
		var chorded = 0;
		var events = 0;

		foreach (var p in patterns)
		{
			var ns = p.Notes.OrderBy(n => n.StartBeats).ToList();
			foreach (var n in ns)
			{
				pitches.Add(n.Pitch);
				lengths.Add(n.LengthBeats);
			}

			// Polyphony by sweep — the alternative is comparing every note against every
			// other one, which is O(n²) on what is usually a 16-step drum track.
			var sweep = new List<(double t, int d)>(ns.Count * 2);
			foreach (var n in ns)
			{
				sweep.Add((n.StartBeats, 1));
				// Negative lengths are clamped so a note's end never sorts before its own start.
				sweep.Add((n.StartBeats + Math.Max(0, n.LengthBeats), -1));
			}
			// At equal times ends sort before starts, so notes 0–1 and 1–2 give polyphony 1, not
			// 2.
			sweep.Sort((a, b) => a.t != b.t ? a.t.CompareTo(b.t) : a.d.CompareTo(b.d));

			var sounding = 0;
			// maxPolyphony is kept across patterns: the result is the peak within any one pattern,
			// never a sum.
			foreach (var (_, d) in sweep)
			{
				sounding += d;
				maxPolyphony = Math.Max(maxPolyphony, sounding);
			}

			// Onsets within an eighth note of each other are a chord or an ornament; a
			// single-line instrument almost never does that.
			for (var i = 0; i < ns.Count; i++)
			{
				events++;
				// Onsets at 0, 0.1 and 1 mark the first two as chorded, giving ChordShare 2/3.
				if ((i > 0 && ns[i].StartBeats - ns[i - 1].StartBeats < 0.125)
				    || (i + 1 < ns.Count && ns[i + 1].StartBeats - ns[i].StartBeats < 0.125))
					chorded++;
			}
		}

		// Both medians below rely on this: lengths holds exactly as many entries as pitches.
		if (pitches.Count == 0) return Empty;

		var kicks = 0; var snares = 0; var hats = 0;
		var distinct = new HashSet<int>();
		foreach (var pitch in pitches)
		{
			// Pitches are doubles; rounding lets 35.6 count as kick 36.
			var p = (int)Math.Round(pitch);
			distinct.Add(p);
			if (Kicks.Contains(p)) kicks++;
			if (Snares.Contains(p)) snares++;
			if (Hats.Contains(p)) hats++;
		}

		return new NoteProfile
		{
			Count = pitches.Count,
			MedianPitch = Median(pitches),
			MaxPolyphony = maxPolyphony,
			ChordShare = events == 0 ? 0 : (double)chorded / events,
			MedianLengthBeats = Median(lengths),
			// Three distinct drum roles covering most of the track. One kick figure in the
			// bass octave is not a drum part; kick-snare-hat across it is.
			LooksLikeGmDrums = kicks > 0 && snares > 0 && hats > 0
				&& kicks + snares + hats >= pitches.Count * 0.5
				&& distinct.Count >= 3,
		};
	}

	private static double Median(List<double> values)
	{
		// Sorts the caller's list in place.
		values.Sort();
		var mid = values.Count / 2;
		return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
	}
}
