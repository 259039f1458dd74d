namespace Selbevex.Reaper;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// ── The patch, as Phase Plant stored it ────────────────────────────
//
// Values are read from the model by a dotted path, so a reader here sees
// exactly what the model names.

public sealed class PhasePlantModule
{
	public int Slot { get; init; }

	/// <summary>
	/// An empty type matches none of the kinds below.
	/// </summary>
	public string Type { get; init; } = "";

	/// <summary>The rack position, ascending away from the output.</summary>
	public int Index { get; init; }

	/// <summary>
	/// A module whose state is not given counts as on.
	/// </summary>
	public bool Enabled { get; init; } = true;

	public JsonElement Json { get; init; }

	/// <summary>
	/// Granular is a generator here. The converter has no place for it, so it is listed as left
	/// out.
	/// </summary>
	public bool IsGenerator =>
		Type is
			"analog_generator" or
			"wavetable_generator" or
			"noise_generator" or
			"sampler_generator" or
			"granular_generator";

	public bool IsOutput => Type is "env_output" or "curve_output";

	public bool IsGroup => Type == "group";

	public double Num(string path, double fallback = 0) =>
		PhasePlantPatch.Number(Json, path, fallback);

	public string Text(string path, string fallback = "") =>
		PhasePlantPatch.Text(Json, path, fallback);

	/// <summary>
	///   The value Phase Plant writes for a switch: "true" or "false", not a
	///   JSON boolean, so it is read as text like every value on the wire.
	/// </summary>
	public bool Flag(string path, bool fallback = false) =>
		Text(path, fallback ? "true" : "false") == "true";

	public override string ToString() =>
		$"{Type} #{Slot} @{Index}";
}

public sealed class PhasePlantModulator
{
	public int Slot { get; init; }

	public string Type { get; init; } = "";

	public bool Enabled { get; init; } = true;

	public JsonElement Json { get; init; }

	/// <summary>
	/// Unlike the module's Num, a fallback must always be given.
	/// </summary>
	public double Num(string path, double fallback) =>
		PhasePlantPatch.Number(Json, path, fallback);

	public string Text(string path, string fallback = "") =>
		PhasePlantPatch.Text(Json, path, fallback);
}

/// <summary>One edge of the patch's modulation graph.</summary>
public sealed class PhasePlantRouting
{
	public string Source { get; init; } = "";

	public string TargetModule { get; init; } = "";

	public string Target { get; init; } = "";

	public double Amount { get; init; }

	public double Curve { get; init; }

	public bool Enabled { get; init; } = true;

	/// <summary>
	/// Amount is shown with up to three decimals. For example, 0.5 gives "0.5". This is the form in
	/// which dropped routings are listed.
	/// </summary>
	public override string ToString() =>
		$"{Source} -> {TargetModule}:{Target} ({Amount:0.###})";
}

/// <summary>One signal path through the rack: a generator and what it reaches the outside through.</summary>
public sealed record PhasePlantPath(
	PhasePlantModule Generator,
	IReadOnlyList<PhasePlantModule> Effects,
	PhasePlantModule Output);
