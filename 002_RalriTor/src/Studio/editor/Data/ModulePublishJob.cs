using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>The editor side of module publishing: packages what is opened in the device editor, checks it, and tells the
/// studio which of its embeds will switch it.</summary>
/// <remarks>
/// The editor-side sibling of <c>ModuleBundleExport</c>, which gathers the same definition into a bundle. The size checks
/// read the bundle that would actually be written, so there is no second estimate to drift from the codec.
/// </remarks>
public static class ModulePublishJob
{
	/// <summary>Build and check the bundle for the device in the editor.</summary>
	/// <param name="art">The artwork's PNG bytes, or null for none.</param>
	public static ModulePublishBuild Build(ModuleDefinition definition, Song? song, int maxVoices, ModulePublishListing listing, byte[]? art)
	{
		// Null arguments throw here, before any gathering or packaging starts.
		ArgumentNullException.ThrowIfNull(definition);
		ArgumentNullException.ThrowIfNull(listing);
		// The gathered manifest is then overwritten from the listing. A null description becomes
		// empty and null permissions become Open, so the checks below never see nulls for these
		// fields.
		var content = ModuleBundleExport.Gather(definition, song, maxVoices);
		content.Manifest.Description = listing.Description ?? "";
		content.Manifest.Category = ModuleCategories.Normalise(listing.Category);
		content.Manifest.Permissions = listing.Permissions ?? ModulePermissions.Open;
		content.Art = art;

		// A refused export returns before anything is written, with no bytes, no content, no
		// checks and no embeds.
		var refusal = ModuleBundle.ExportRefusal(content.Definition, content.Nested);
		if (refusal is not null) return new ModulePublishBuild(null, null, refusal, [], []);

		byte[] bytes;
		List<ModulePublishEmbed> embeds;
		List<ModuleCheck> checks;
		try
		{
			// Any exception from the writer becomes a Failure carrying its message. The full
			// exception goes only to the console.
			bytes = ModuleBundle.Write(content);
		}
		catch (Exception ex)
		{
			Console.WriteLine("[publish] could not write the bundle: " + ex);
			return new ModulePublishBuild(null, null, new ModuleBundle.Failure("Could not package this module: " + ex.Message), [], []);
		}
		embeds = EmbedsFor(content);
		// The checks take the length of the bytes actually written. No art counts as zero bytes,
		// and the credit audit may be null when the bundle cannot be read.
		checks = ModulePublish.Checks(content.Manifest, bytes.Length, embeds, listing.Price, ComponentCount(content),
			NestingDepth(content), art?.Length ?? 0L, WavebankComponents(content), AppVersion.Display, AuditCredits(bytes));
		return new ModulePublishBuild(bytes, content, null, checks, embeds);
	}

	/// <summary>Package presets as a preset-pack bundle, captured against the device they were made from.</summary>
	/// <remarks>The whole bank takes one listing, and no checks are run per preset.</remarks>
	public static ModulePublishBuild BuildPresetPack(IReadOnlyList<Preset> presets, string? targetTypeId, string? targetName,
		string? interfaceHash, ModulePublishListing listing, byte[]? art)
	{
		ArgumentNullException.ThrowIfNull(presets);
		ArgumentNullException.ThrowIfNull(listing);
		// Null target fields become empty strings, and the trailing 0 and false are passed as
		// fixed values.
		var target = new PresetPackExport.Target(targetTypeId ?? "", targetName ?? "", interfaceHash ?? "", 0, false);
		var result = PresetPackExport.Write(presets, target, listing.Name ?? "", listing.Description ?? "", art);
		return new ModulePublishBuild(result.Bytes, null, result.Error, [], []);
	}

	/// <summary>What the credit policy makes of <paramref name="bundle"/>'s credits, for the checks summary - or null when
	/// the bundle cannot be read.</summary>
	private static ModuleCreditPolicy.Result? AuditCredits(byte[] bundle)
	{
		// Only these three exception types are swallowed. Any other exception propagates out of
		// Build.
		try { return ModuleCreditPolicy.ValidateBundle(bundle); }
		catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or NotSupportedException)
		{
			Console.WriteLine("[publish] could not audit the bundle's credits: " + ex.Message);
			return null;
		}
	}

	/// <summary>Every module the bundle embeds, looked up among the published modules for its royalty and price.</summary>
	public static List<ModulePublishEmbed> EmbedsFor(ModuleBundleContent content)
	{
		var embeds = new List<ModulePublishEmbed>();
		foreach (var embed in content.Manifest.Embeds)
		{
			var carried = PublishedModuleRegistry.Find(embed.ModuleId);
			// Blank names show as "(unnamed)". An embed missing from the registry counts as not
			// carried, with 0% royalty and no price.
			embeds.Add(new ModulePublishEmbed(embed.ModuleId, string.IsNullOrWhiteSpace(embed.Name) ? "(unnamed)" : embed.Name,
				carried is not null, carried?.Permissions.EmbedRoyaltyPercent ?? 0, (carried?.Price ?? 0m) > 0));
		}
		return embeds;
	}

	/// <summary>Every instance anywhere in the module, its nested definitions included.</summary>
	public static int ComponentCount(ModuleBundleContent content)
	{
		// Each entry in Nested adds its components once, not once per place that definition is
		// used.
		var total = content.Definition.Components.Count;
		foreach (var inner in content.Nested) total += inner.Components.Count;
		return total;
	}

	/// <summary>How deep the module reaches: a leaf is one. Cycles stop the walk rather than spinning it.</summary>
	public static int NestingDepth(ModuleBundleContent content)
	{
		// ToDictionary throws if two nested definitions share an Id.
		var byId = content.Nested.ToDictionary(d => d.Id, d => d);
		return Depth(content.Definition, byId, new HashSet<Guid>());
	}

	/// <summary>Every wavebank component anywhere in the module that is not fed by embedded content, and so reads from a
	/// song's wavebank rather than carrying its samples.</summary>
	public static int WavebankComponents(ModuleBundleContent content)
	{
		var count = 0;
		foreach (var definition in Closure(content))
			foreach (var component in definition.Components)
				if ((component.ModuleTypeId ?? "").Contains("wavebank", StringComparison.OrdinalIgnoreCase) && !FedByEmbeddedContent(definition, component.Id)) count++;
		return count;
	}

	/// <summary>True when a chain of wires from a content.embedded component reaches the component.</summary>
	private static bool FedByEmbeddedContent(ModuleDefinition definition, Guid componentId)
	{
		// This walks the wires backwards from the component. The seen set keeps a wire cycle from
		// looping forever.
		var seen = new HashSet<Guid>();
		var queue = new Queue<Guid>();
		queue.Enqueue(componentId);
		while (queue.Count > 0)
		{
			var id = queue.Dequeue();
			if (!seen.Add(id)) continue;
			foreach (var w in definition.Wires)
			{
				// Wires with no source end, or that lead elsewhere, are skipped.
				if (w.ToModuleId != id || w.FromModuleId is not { } from) continue;
				var source = definition.Components.Find(c => c.Id == from);
				// A wire whose source is not a component of this definition adds nothing.
				if (source is null) continue;
				if (string.Equals(source.ModuleTypeId, "content.embedded", StringComparison.Ordinal)) return true;
				queue.Enqueue(from);
			}
		}
		return false;
	}

	/// <summary>One module's device as a rendered preview, for its audition block.</summary>
	public static ModulePreview RenderPreview(ModuleDefinition definition, Song? song, int maxVoices, string title)
	{
		ArgumentNullException.ThrowIfNull(definition);
		// Gathering is given at least one voice, even for zero or negative maxVoices.
		var content = ModuleBundleExport.Gather(definition, song, Math.Max(1, maxVoices));
		return ModulePreviewRender.Render(definition, song, maxVoices, title, WaveBank(), content.Presets, content.Nested);
	}

	/// <summary>The same, with <paramref name="bank"/> standing in for the presets gathered from the file.</summary>
	public static ModulePreview RenderPreview(ModuleDefinition definition, Song? song, int maxVoices, string title, IReadOnlyList<Preset> bank)
	{
		ArgumentNullException.ThrowIfNull(definition);
		// Nested definitions are taken from the library's closure rather than a gather. Skip(1)
		// drops the definition itself, which comes first.
		return ModulePreviewRender.Render(definition, song, maxVoices, title, WaveBank(), bank, NestedOf(definition, song));
	}

	/// <summary>The definitions nested inside <paramref name="definition"/>, without the definition itself.</summary>
	private static List<ModuleDefinition> NestedOf(ModuleDefinition definition, Song? song)
		=> Selbevex.Audio.ModuleRegistry.CollectClosure(definition, ModuleLibrary.AllDefinitions(song)).Skip(1).ToList();

	/// <summary>A selection's preview source, rendered on a background thread from a captured copy of the song.</summary>
	/// <param name="progress">Reports the render's progress in [0, 1]</param>
	public static Task<ModulePreview> RenderSelectionPreviewAsync(Song song, SelectionPreviewSource source, string title, IProgress<float>? progress = null)
	{
		ArgumentNullException.ThrowIfNull(song);
		ArgumentNullException.ThrowIfNull(source);
		// A captured copy, so the background render never touches the live song.
		var copy = SongSerializer.DeepClone(song)!;
		SongRehydration.Rehydrate(copy);
		SelectionPreview.Prepare(copy, source);
		// The whole render runs on the thread pool, not the caller's thread.
		return Task.Run(() => ModulePreviewRender.RenderSelectionAsync(copy, source, title, progress));
	}

	/// <summary>One preset's sound, rendered without the document.</summary>
	public static ModulePreview RenderPresetPreview(ChainDevice target, Preset preset, Song? song, string title)
		=> RenderPresetPreview(target, preset, song, title, null);

	/// <summary>The same, with the target's own part definitions taking precedence over the song's copies.</summary>
	public static ModulePreview RenderPresetPreview(ChainDevice target, Preset preset, Song? song, string title, IReadOnlyList<ModuleDefinition>? targetClosure)
	{
		ArgumentNullException.ThrowIfNull(target);
		// The target gets a fresh identity for the render, so nothing the user has is overwritten.
		var copy = Selbevex.Audio.ModuleRegistry.CopyDevice(target, Guid.NewGuid());
		var definitions = new List<ModuleDefinition>();
		// The target's closure goes in first. The song only adds ids not already present, so the
		// target's copies win on a clash.
		if (targetClosure is not null) definitions.AddRange(targetClosure);
		if (song is not null) definitions.AddRange(song.ModuleDefinitions.FindAll(d => !definitions.Exists(x => x.Id == d.Id)));
		// With no preset, the device copy renders unchanged.
		if (preset is not null)
		{
			// Matrix first, then values.
			ModMatrixMath.Apply(copy, preset);
			// The source definition may be absent from the merged list, in which case null is
			// passed.
			PresetMath.ApplyValues(copy, preset, true, definitions.Find(d => d.Id == copy.SourceDefinitionId));
		}
		return ModulePreviewRender.RenderDevice(copy, song, definitions, title, WaveBank());
	}

	/// <summary>The song renderer's wavebank, for rendering the modules that read samples from it.</summary>
	private static IWaveBankSampleSource? WaveBank() => SongRepository.Renderer?.GraphServices.WaveBank;

	/// <summary>The part's own definition, then every nested definition once.</summary>
	private static IEnumerable<ModuleDefinition> Closure(ModuleBundleContent content)
	{
		yield return content.Definition;
		foreach (var inner in content.Nested) yield return inner;
	}

	private static int Depth(ModuleDefinition definition, Dictionary<Guid, ModuleDefinition> byId, HashSet<Guid> seen)
	{
		// Re-entering a definition already on the current path counts as a leaf, which ends a
		// cycle.
		if (!seen.Add(definition.Id)) return 1;
		var deepest = 1;
		foreach (var component in definition.Components)
		{
			var id = component.ModuleTypeId ?? "";
			// Only "user." type ids with a parseable Guid found in Nested go deeper. For example,
			// A holding user.X, where X holds no user parts, has depth 2.
			if (id.StartsWith("user.", StringComparison.Ordinal) && Guid.TryParse(id["user.".Length..], out var nestedId)
				&& byId.TryGetValue(nestedId, out var nested))
				deepest = Math.Max(deepest, 1 + Depth(nested, byId, seen));
		}
		// Removing on the way out makes seen the current path only. A definition reached along two
		// sibling paths is walked both times.
		seen.Remove(definition.Id);
		return deepest;
	}
}
