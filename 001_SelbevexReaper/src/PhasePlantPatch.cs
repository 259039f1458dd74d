namespace Selbevex.Reaper;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>The patch a Phase Plant instrument block stores in its snapshot Model.</summary>
public sealed class PhasePlantPatch
{
	public string Name { get; init; } = "";

	public string Author { get; init; } = "";

	public string Description { get; init; } = "";

	/// <summary>Fractional semitones, whatever the pitch combobox shows.</summary>
	public double Transpose { get; init; }

	/// <summary>
	/// Eight matches the fallback From uses when polyphony_voices is absent.
	/// </summary>
	public int Polyphony { get; init; } = 8;

	public bool GlideEnabled { get; init; }

	/// <summary>Portamento, as Phase Plant writes it.</summary>
	public double GlideTime { get; init; }

	/// <summary>The rack's modules, editing order: index 0 is nearest the output.</summary>
	public List<PhasePlantModule> Modules { get; } = [];

	/// <summary>The rack's modulator cells, stored separately from the modules.</summary>
	public List<PhasePlantModulator> Modulators { get; } = [];

	/// <summary>
	/// Eight macros, indexed by host id minus 427.
	/// </summary>
	public double[] MacroValues { get; } = new double[8];

	public string[] MacroNames { get; } = new string[8];

	public List<PhasePlantRouting> Routings { get; } = [];

	/// <summary>
	///   The binary section, sample data keyed by the names the patch gives
	///   them, together with any library samples added after the chunk was read.
	/// </summary>
	public IReadOnlyDictionary<string, byte[]> Resources { get; init; } =
		new Dictionary<string, byte[]>();

	/// <summary>
	///   The MIDI CC panel's mod-wheel slider.  Whether it is moved for a note
	///   decides how the patch plays a note from a host rather than its own
	///   keyboard, so this is as much the patch's sound as a macro.
	/// </summary>
	public double ModWheel { get; init; }

	/// <summary>True when the snapin the patch came from was read as a legacy one.</summary>
	public bool Legacy { get; init; }

	public PhasePlantModule? ModuleAt(int slot) =>
		Modules.FirstOrDefault(m => m.Slot == slot);

	public PhasePlantModulator? ModulatorAt(int slot) =>
		Modulators.FirstOrDefault(m => m.Slot == slot);

	/// <summary>
	///   The patch with a surfaced parameter's value put back, for what a
	///   host's edit or automation wrote under an id this reader surfaced,
	///   else null: the patch is the machine's source, so a knob read from
	///   it and never written back is the edit a host cannot make.
	/// </summary>
	public PhasePlantPatch? WithHostParameter(int id, double normalized)
	{
		double v = Math.Clamp(normalized, 0, 1);

		// Only 427-434 (macros 1-8) and 1332 (the mod wheel) are accepted. Any other id returns
		// null, and the caller keeps the patch as it is.
		if ((id is < 427 or > 434) && id != 1332)
		{
			return null;
		}

		// A new patch is built rather than editing this one, since this one may be the cached
		// instance. Module, modulator and routing lists are copied by reference.
		PhasePlantPatch edited =
			new()
			{
				Name = Name,
				Author = Author,
				Description = Description,
				Transpose = Transpose,
				Polyphony = Polyphony,
				GlideEnabled = GlideEnabled,
				GlideTime = GlideTime,
				ModWheel = id == 1332 ? v : ModWheel,
				Resources = Resources,
				Legacy = Legacy
			};

		edited.Modules.AddRange(Modules);
		edited.Modulators.AddRange(Modulators);
		edited.Routings.AddRange(Routings);

		// The macro arrays are copied, so the edit below never reaches the original patch.
		Array.Copy(MacroValues, edited.MacroValues, 8);
		Array.Copy(MacroNames, edited.MacroNames, 8);

		if (id is >= 427 and <= 434)
		{
			// For example, id 430 sets MacroValues[3], which is macro 4.
			edited.MacroValues[id - 427] = v;
		}

		return edited;
	}

	/// <summary>
	///   The patch with its binary resources replaced (bytes fetched after
	///   the chunk was read), modules and the rest shared (same references).
	/// </summary>
	public PhasePlantPatch WithResources(IReadOnlyDictionary<string, byte[]> resources)
	{
		// The same shallow copy as WithHostParameter, with only the resources swapped.
		PhasePlantPatch patch =
			new()
			{
				Name = Name,
				Author = Author,
				Description = Description,
				Transpose = Transpose,
				Polyphony = Polyphony,
				GlideEnabled = GlideEnabled,
				GlideTime = GlideTime,
				ModWheel = ModWheel,
				Resources = resources,
				Legacy = Legacy
			};

		patch.Modules.AddRange(Modules);
		patch.Modulators.AddRange(Modulators);
		patch.Routings.AddRange(Routings);

		Array.Copy(MacroValues, patch.MacroValues, 8);
		Array.Copy(MacroNames, patch.MacroNames, 8);

		return patch;
	}

	/// <summary>
	///   Which surfaced parameter a surface row is, by its backing ref's
	///   numeric id (427-434 are the macros, 1332 the mod wheel) or, last,
	///   by its title: the macro rows name themselves ("Macro 1", or the
	///   name the patch gave it).  Null for rows the patch has no value for.
	/// </summary>
	public int? HostParameter(ReaperParameter parameter)
	{
		ArgumentNullException.ThrowIfNull(parameter);

		// A numeric id wins. The title is the fallback for rows without one.
		if (parameter.NumericId is int id && ((id is >= 427 and <= 434) || id == 1332))
		{
			return id;
		}

		string title =
			parameter.Title.Trim();

		if (string.Equals(title, "Mod Wheel", StringComparison.OrdinalIgnoreCase))
		{
			return 1332;
		}

		// "Macro 3" or the patch's name for the third macro both give 429. When titles match more
		// than one macro, the lowest index wins.
		for (int i = 0; i < 8; i++)
		{
			if (
				string.Equals(title, $"Macro {i + 1}", StringComparison.OrdinalIgnoreCase) ||
				(MacroNames[i].Length > 0 &&
					string.Equals(title, MacroNames[i], StringComparison.OrdinalIgnoreCase)))
			{
				return 427 + i;
			}
		}

		return null;
	}

	// ── Reading the model ───────────────────────────────────────────

	/// <summary>The patch a Kilohearts snapin carries, when it is a Phase Plant one.</summary>
	public static PhasePlantPatch? From(KiloheartsSnapin? state)
	{
		JsonElement? model = state?.Model;

		// A non-null model implies a non-null state, hence the null-forgiving operator.
		if (model == null || state!.Type != "phase_plant")
		{
			return null;
		}

		JsonElement m = model.Value;

		if (!m.TryGetProperty("voice", out JsonElement voice) || voice.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		PhasePlantPatch patch =
			new()
			{
				Name = state.PresetName,
				Author = state.Author,
				Transpose = Number(voice, "pitch", 0),
				Polyphony = (int)Math.Round(Number(voice, "polyphony_voices", 8)),
				GlideEnabled = Text(voice, "glide_enabled") == "true",
				GlideTime = Number(voice, "glide_time", 0),
				ModWheel = Number(m, "midi.midi_mod_wheel_modulation_source.value", 0),
				Resources = state.Resources,
				Legacy = state.Legacy
			};

		if (voice.TryGetProperty("modules", out JsonElement modules) &&
			modules.ValueKind == JsonValueKind.Array)
		{
			// Slot counts every cell, empty ones included, so it stays the cell's position in the
			// array. A missing index falls back to that position.
			int slot = 0;

			foreach (JsonElement module in modules.EnumerateArray())
			{
				string type = Text(module, "type");

				if (type.Length > 0 && type != "none")
				{
					patch.Modules.Add(
						new PhasePlantModule
						{
							Slot = slot,
							Type = type,
							Index = (int)Math.Round(Number(module, "index", slot)),
							Enabled = Text(module, "enabled", "true") != "false",
							Json = module
						}
					);
				}

				slot++;
			}

			// The rack, not the cell array: a module's index is its position in
			// the rack (0 nearest the output), where an empty cell is a position
			// nothing sits at.
			patch.Modules.Sort((a, b) =>
				a.Index == b.Index ? a.Slot.CompareTo(b.Slot) : a.Index.CompareTo(b.Index));
		}

		if (m.TryGetProperty("modulators", out JsonElement modulators) &&
			modulators.ValueKind == JsonValueKind.Array)
		{
			int slot = 0;

			foreach (JsonElement module in modulators.EnumerateArray())
			{
				string type = Text(module, "type");

				if (type.Length > 0 && type != "none")
				{
					patch.Modulators.Add(
						new PhasePlantModulator
						{
							Slot = slot,
							Type = type,
							Enabled = Text(module, "enabled", "true") != "false",
							Json = module
						}
					);
				}

				slot++;
			}
		}

		// Macros are carried with the names the patch gives them: the surface
		// rows are labeled Macro 1-8 or those names, which is how a controller
		// finds the same values under the same names.
		if (m.TryGetProperty("macros", out JsonElement macros) && macros.ValueKind == JsonValueKind.Array)
		{
			int i = 0;

			foreach (JsonElement macro in macros.EnumerateArray())
			{
				// Macros beyond the eighth are ignored.
				if (i >= 8)
				{
					break;
				}

				patch.MacroValues[i] = Number(macro, "value", 0);
				patch.MacroNames[i] = Text(macro, "name");

				i++;
			}
		}

		for (int i = 0; i < 8; i++)
		{
			// Fills names the macros array did not reach, so HostParameter can read Length without
			// a null check.
			patch.MacroNames[i] ??= "";
		}

		// The graph the patch plays, as globals.modulations declares it: only
		// the first numModulations cells are live, however many cells Phase
		// Plant writes.
		if (
			m.TryGetProperty("globals", out JsonElement globals) &&
			globals.TryGetProperty("modulations", out JsonElement routes) &&
			routes.ValueKind == JsonValueKind.Array)
		{
			// A missing numModulations means every cell is read. A count of 3 with 10 cells reads
			// 3, and a count of zero or less reads none.
			int count =
				(int)Math.Round(Number(globals, "numModulations", routes.GetArrayLength()));

			int seen = 0;

			foreach (JsonElement route in routes.EnumerateArray())
			{
				// Empty cells count toward the limit too, because the count is of cells, not
				// routings.
				if (seen++ >= count)
				{
					break;
				}

				string source = Entries(route, "source");
				string target = Entries(route, "target");
				string module = route.TryGetProperty("target", out JsonElement to)
					? Text(to, "module")
					: "";

				// A cell with no source, target or module holds no routing and is skipped.
				if (source.Length > 0 || target.Length > 0 || module.Length > 0)
				{
					patch.Routings.Add(
						new PhasePlantRouting
						{
							Source = source,
							Target = target,
							TargetModule = module,
							Amount = Number(route, "amount", 0),
							Curve = Number(route, "curve", 0),
							Enabled = Text(route, "enabled", "true") != "false"
						}
					);
				}
			}
		}

		return patch;
	}

	// ── The rack as signal paths ────────────────────────────────────

	/// <summary>
	///   The rack read top to bottom: each enabled generator followed to the
	///   output it reaches a lane or the master through, with the effects
	///   between in processing order; a group stops the walk as the
	///   processing does.
	/// </summary>
	public List<PhasePlantPath> Paths()
	{
		List<PhasePlantPath> paths = [];

		// Every generator seen since the last group, each with the effects met below it so far.
		List<(PhasePlantModule Generator, List<PhasePlantModule> Effects)> open = [];

		foreach (PhasePlantModule module in Modules)
		{
			if (module.IsGroup)
			{
				// A group ends every open walk. Generators above it never reach an output below
				// it.
				open.Clear();
			}
			else if (module.Enabled)
			{
				if (module.IsGenerator)
				{
					open.Add((module, []));
				}
				else if (module.IsOutput)
				{
					string target = module.Text("output.target");

					if (
						(target.StartsWith("lane_", StringComparison.Ordinal) ||
						target == "master") &&
						module.Num("output.gain", 0.25) > 1e-6)
					{
						foreach ((PhasePlantModule generator, List<PhasePlantModule> effects) in open)
						{
							paths.Add(
								new PhasePlantPath(generator, effects.ToList(), module)
							);
						}
					}
				}
				else
				{
					foreach ((PhasePlantModule generator, List<PhasePlantModule> effects) in open)
					{
						// An effect is appended to every open generator's path.
						effects.Add(module);
					}
				}
			}
		}

		return paths;
	}

	// ── JSON navigation ─────────────────────────────────────────────

	internal static JsonElement? At(JsonElement e, string path)
	{
		foreach (string step in path.Split('.'))
		{
			// Returns null as soon as a step meets a non-object or a missing key.
			if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(step, out JsonElement next))
			{
				return null;
			}

			e = next;
		}

		return e;
	}

	internal static double Number(JsonElement e, string path, double fallback)
	{
		if (At(e, path) is not JsonElement node)
		{
			return fallback;
		}

		// A number stored as a string is parsed with the invariant culture. NaN, infinity, or text
		// that does not parse falls back.
		if (
			node.ValueKind == JsonValueKind.String &&
			double.TryParse(
				node.GetString(),
				System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture,
				out double parsed
			) &&
			double.IsFinite(parsed)
		)
		{
			return parsed;
		}

		// Booleans, nulls, objects and arrays all give the fallback.
		return node.ValueKind == JsonValueKind.Number ? node.GetDouble() : fallback;
	}

	internal static string Text(JsonElement e, string path, string fallback = "") =>
		At(e, path) is JsonElement node && node.ValueKind == JsonValueKind.String
			? node.GetString() ?? fallback
			: fallback;

	/// <summary>A routing's endpoint, its path entries joined by slashes.</summary>
	static string Entries(JsonElement routing, string end)
	{
		if (
			!routing.TryGetProperty(end, out JsonElement side) ||
			!side.TryGetProperty("path", out JsonElement path) ||
			!path.TryGetProperty("entries", out JsonElement entries) ||
			entries.ValueKind != JsonValueKind.Array
		)
		{
			return "";
		}

		// Entries are joined in order. For example, ["lfo", 2] gives "lfo/2", with non-string
		// entries taken as their raw JSON text.
		return string.Join(
			"/",
			entries
				.EnumerateArray()
				.Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString())
		);
	}
}
