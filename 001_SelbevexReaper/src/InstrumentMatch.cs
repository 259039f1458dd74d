using Selbevex.Core;

namespace Selbevex.Reaper;

/// <summary>
/// One installed module's answer for one track, with its credentials visible.
/// </summary>
public sealed class InstrumentMatch
{
	/// <summary>
	/// Required, so every match names a module; Label falls back to its name when Preset is null.
	/// </summary>
	public required InstalledInstrument Module { get; init; }

	/// <summary>Which of its presets wins, or null when there is none to name.</summary>
	public Preset? Preset { get; init; }

	public InstrumentRole? Role { get; init; }

	/// <summary>0..1; higher is better.</summary>
	public double Score { get; init; }

	/// <summary>One line explaining the winner, in the user's pattern and scale words.</summary>
	public string Because { get; init; }

	/// <summary>Every reason the score is what it is — which of the plugin's own names for
	/// itself, the preset's tags, and the track's notes agreed. Shown under a recommendation so
	/// the result reads as what it is: a measurement, not an instruction.</summary>
	public IReadOnlyList<string> Evidence { get; init; } = [];

	/// <summary>The next-best presets, shown when the first pick was wrong.</summary>
	public IReadOnlyList<(InstalledInstrument Module, Preset Preset)> RunnersUp { get; init; } = [];

	/// <summary>What REAPER shows on the FX line.</summary>
	public string Label => Preset is null ? Module.Name : $"{Module.Name} \"{Preset.Name}\"";
}
