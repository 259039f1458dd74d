namespace Selbevex.Reaper;

using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy;
using Selbevex.Legacy.Audio;

// ── PhasePlantImport ───────────────────────────────────────────────
//
//   A Phase Plant patch, read from the instrument block's state and
//   converted into a Bifrost device that replaces the instrument.  What the
//   conversion carries, and what it leaves out or approximates, is reported
//   alongside the device.

/// <summary>A Phase Plant patch surfaced on the instrument's slot, and the device it becomes.</summary>
public sealed class PhasePlantImport
{
	// The patch read from each block, kept with the block so that samples
	// added to it later are seen by every following lookup.
	static readonly ConditionalWeakTable<ReaperVstBlock, PhasePlantPatch> Patches = new();

	/// <summary>The device the patch converts to, switch-on-load ready.</summary>
	public required ChainDevice Device { get; init; }

	/// <summary>The patch, as Phase Plant stored it.</summary>
	public required PhasePlantPatch Patch { get; init; }

	/// <summary>What survived the conversion, what did not, and why.</summary>
	public required PhasePlantConversion Conversion { get; init; }

	/// <summary>The patch recovered from the state chunk, null when it cannot be.</summary>
	public static PhasePlantPatch? Read(ReaperVstBlock block)
	{
		ArgumentNullException.ThrowIfNull(block);

		// The first lookup for a block reads its state chunk. Later lookups return the cached
		// patch, or the one FindLibrarySamples put in its place.
		return Patches.GetValue(block, b => PhasePlantPatch.From(KiloheartsSnapin.Read(b)));
	}

	/// <summary>True when converting this block will succeed.</summary>
	public static bool Converts(ReaperVstBlock block)
	{
		// The name is checked before anything is read, so a chunk from another plugin is never
		// parsed as a snapin.
		if (!IsPhasePlant(block))
		{
			return false;
		}

		PhasePlantPatch? patch = Read(block);

		// One playable path is enough. A sampler path counts only when it is audible and its
		// sample resolves, so a patch of silent or unresolved samplers does not convert.
		return
			patch != null &&
			patch
				.Paths()
				.Any(p =>
				{
					string t = p.Generator.Type;

					return
						t == "analog_generator" ||
						t == "wavetable_generator" ||
						t == "noise_generator" ||
						(
							t == "sampler_generator" &&
							PhasePlantConverter.Audible(patch, p.Generator) &&
							PhasePlantSamples.Read(patch, p.Generator) != null
						);
				});
	}

	static bool IsPhasePlant(ReaperVstBlock block) =>
		block.ShortName.Contains("Phase Plant", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	///   The outside samples the patch references by library path.  Empty when
	///   it references none, or its own block is not something this converts.
	/// </summary>
	public static IEnumerable<string> LibrarySamples(ReaperVstBlock block)
	{
		// Samplers whose embedded resource is present are skipped. So are library paths whose
		// bytes were already added under their library key. Distinct means a sample shared by two
		// samplers is fetched once.
		if (IsPhasePlant(block) && Read(block) is PhasePlantPatch patch)
		{
			return
				patch.Modules
					.Where(m =>
						m.Type == "sampler_generator" &&
						m.Enabled &&
						PhasePlantSamples.Referenced(m) &&
						!patch.Resources.ContainsKey(m.Text("sampler.sample.data.resource.path")))
					.Select(PhasePlantSamples.LibraryPath)
					.Where(p => !patch.Resources.ContainsKey(PhasePlantSamples.LibraryKey(p)))
					.Distinct(StringComparer.Ordinal)
					.ToList();
		}

		return Array.Empty<string>();
	}

	/// <summary>
	///   Resolves each library sample by path and records the bytes, keyed as
	///   the patch names them, then moves the voice onto it.  A lookup returns
	///   null for a sample not installed; whatever it names is then withheld
	///   with the rest.
	/// </summary>
	/// <returns>How many of the referenced samples were added.</returns>
	public static int FindLibrarySamples(ReaperVstBlock block, Func<string, byte[]?> find)
	{
		ArgumentNullException.ThrowIfNull(find);

		PhasePlantPatch? patch = Read(block);

		if (patch == null)
		{
			return 0;
		}

		// The copy is made only once the first sample is found. The existing dictionary is never
		// written to, because other patch instances may share it.
		Dictionary<string, byte[]>? resources = null;

		foreach (string path in LibrarySamples(block))
		{
			string key = PhasePlantSamples.LibraryKey(path);

			// A key already present is never overwritten, and find is not called for it.
			if (!patch.Resources.ContainsKey(key) && find(path) is byte[] bytes)
			{
				resources ??=
					new Dictionary<string, byte[]>(
						patch.Resources,
						StringComparer.Ordinal
					);

				resources[key] = bytes;
			}
		}

		// Nothing was found, so the cached patch stays as it was.
		if (resources == null)
		{
			return 0;
		}

		// Replacing the cached patch lets every later Read, Converts and Convert see the added
		// samples.
		Patches.AddOrUpdate(block, patch.WithResources(resources));

		// The count of new keys: 3 resources before and 5 after returns 2.
		return resources.Count - patch.Resources.Count;
	}

	/// <summary>The block's patch, converted; null when it cannot be.</summary>
	public static PhasePlantImport? Convert(ReaperVstBlock block)
	{
		if (Read(block) is PhasePlantPatch patch)
		{
			return Convert(patch);
		}

		return null;
	}

	public static PhasePlantImport? Convert(PhasePlantPatch patch)
	{
		PhasePlantConversion conversion = PhasePlantConverter.Convert(patch);

		// This must run before BuildDevice, so the device is built from the compressed definition.
		CompressSample(conversion);

		PhasePlantImport result =
			new PhasePlantImport
			{
				Device = BuildDevice(conversion),
				Patch = patch,
				Conversion = conversion
			};

		// Describe reads Patch and Conversion, so it runs only after the initializer has set them.
		result.Describe();

		return result;
	}

	/// <summary>
	///   Compresses the sample player's component file and the imported
	///   wavetables the definition carries, so the device ships them in their
	///   smaller form.
	/// </summary>
	public static void CompressSample(PhasePlantConversion conversion)
	{
		ModuleInstance? player =
			conversion.Definition.Components.FirstOrDefault(
				c => c.Name == "Sample Player"
			);

		if (player?.LuaFile != null)
		{
			player.LuaFile = LuaComponentFiles.Compress(player.LuaFile!);
		}

		ImportedWavetableCodec.CompressTables(conversion.Definition);
	}

	public static ChainDevice BuildDevice(PhasePlantConversion conversion)
	{
		ChainDevice device = ModuleRegistry.DeviceFromDefinition(conversion.Definition);
		// A fresh id on every build keeps two imports of one patch from colliding.
		device.SourceDefinitionId = BifrostModule.DefinitionId;
		device.Id = Guid.NewGuid();
		device.Name = "Bifrost";
		device.Kind = ChainDeviceKind.Stock;

		return device;
	}

	/// <summary>
	///   The devices an instrument becomes: Bifrost, followed by a gain for
	///   Phase Plant's output gain when it raises the level.
	/// </summary>
	public static List<ChainDevice> BuildDevices(PhasePlantConversion conversion)
	{
		List<ChainDevice> chain = [BuildDevice(conversion)];

		if (BuildGain(conversion) is ChainDevice gain)
		{
			chain.Add(gain);
		}

		return chain;
	}

	public static ChainDevice? BuildGain(PhasePlantConversion conversion)
	{
		// Unity, or anything within 0.0005 of it, adds no device, and neither does a cut. For
		// example, 1.0004 gives no Gain, while 1.2 gives a Gain set to 1.2.
		if (conversion.OutputGain <= 1.0005)
		{
			return null;
		}

		ChainDevice gain = KiloheartsEffects.Stock("Gain");

		KiloheartsEffects.Set(gain, "Gain", conversion.OutputGain);

		return gain;
	}

	// ── Reporting ──────────────────────────────────────────────────

	void Describe()
	{
		// A blank or whitespace-only name reads as "its patch".
		string name =
			Patch.Name.Trim().Length > 0 ? $"\"{Patch.Name.Trim()}\"" : "its patch";

		string carried =
			Conversion.Carried.Count > 0
				? $" Carried: {string.Join("; ", Conversion.Carried)}."
				: "";

		string routings =
			Conversion.RoutingsCarried > 0
				? $" {Conversion.RoutingsCarried} modulation routing{(Conversion.RoutingsCarried == 1 ? "" : "s")} carried."
				: "";

		Lines.Add((
			$"Replaced Phase Plant with Bifrost, converting {name}" +
			$"{(Patch.Author.Trim().Length > 0 ? $" by {Patch.Author.Trim()}" : "")}. " +
			"An interpretation, not a copy: Phase Plant's modular voice is rebuilt on Bifrost's fixed one." +
			$"{carried}{routings}",
			false
		));

		foreach (string t in Conversion.Tables)
		{
			// Every table line is a warning except one saying the device plays the patch's own
			// sample.
			Lines.Add((t + ".", !t.Contains("plays the patch's own", StringComparison.Ordinal)));
		}

		// Everything the definition cannot carry, named as such rather than
		// folded into the rest, so the diagnostics can say why a conversion
		// sounds the way it does.
		List<string> left = new List<string>(Conversion.LeftOut);

		if (Conversion.RoutingsDropped.Count > 0)
		{
			// At most six names are listed. With 9 dropped, six are named and " and 3 more"
			// follows.
			string shown =
				string.Join(", ", Conversion.RoutingsDropped.Take(6)) +
				(Conversion.RoutingsDropped.Count > 6
					? $" and {Conversion.RoutingsDropped.Count - 6} more"
					: "");

			left.Add($"{Conversion.RoutingsDropped.Count} modulation routing{(Conversion.RoutingsDropped.Count == 1 ? "" : "s")} Bifrost cannot carry ({shown})");
		}

		if (left.Count > 0)
		{
			Lines.Add((
				$"What the Bifrost version leaves out or approximates ({left.Count}): " +
				$"{string.Join("; ", left)}.",
				true
			));
		}
	}

	/// <summary>
	/// Each line is its text and whether it is shown as a warning.
	/// </summary>
	public List<(string Text, bool Warning)> Lines { get; } = [];
}
