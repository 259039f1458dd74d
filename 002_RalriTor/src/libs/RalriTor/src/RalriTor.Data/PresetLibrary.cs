using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The device's <b>preset library</b>: one preset per (name, target device type), saved from the
/// preset browser's panel row, re-applied from the same row. A preset is ordinary state — a name,
/// a <b>target device type</b> (<see cref="Preset.TargetTypeId"/>) and its saved parameter
/// overlay — and the wire form is the song format's own preset element
/// (<see cref="SongSerializer.SerializePreset"/>), not a private one.
///
/// Storage is per-entry: each preset is its own store key
/// (<c>selbevex.presetLibrary.&lt;id&gt;</c>) plus a small index listing id + name + target type, so
/// the browser can list a chain type's presets without deserializing every entry and a save is one
/// entry write plus the index — never a growing whole-library blob. Loading is lazy and cached;
/// the first browser open of a session pays one read per preset.
/// </summary>
public static class PresetLibrary
{
	internal const string EntryPrefix = "selbevex.presetLibrary.";
	internal const string IndexKey = "selbevex.presetLibrary.index";
	internal const string ImportFoldersMigratedKey = "selbevex.presetLibrary.importFoldersMigrated";
	internal const string LegacyImportFoldersMigratedKey = "selbevex.presetImportFolders.migrated";
	internal static readonly string[] FixedKeys = [IndexKey, ImportFoldersMigratedKey];

	/// <summary>
	/// Null means the store has not been read yet. Once set, this list is what every method works
	/// from, and the store is not re-read this session.
	/// </summary>
	private static List<Preset>? cache;

	/// <summary>
	/// Every saved preset of yours, across every target type. Lazy-read once per session and
	/// ordered by insertion; the browser filters by <see cref="Preset.TargetTypeId"/>.
	/// </summary>
	public static IReadOnlyList<Preset> AllPresets()
	{
		if (cache is not null)
		{
			return cache;
		}

		// The cache is set before reading, so a failed or partial read stays cached and is not
		// retried this session.
		cache = [];

		try
		{
			string? index = BrowserStore.Get(IndexKey);
			if (string.IsNullOrEmpty(index))
			{
				return cache;
			}

			// Index order is insertion order. A missing or empty entry is skipped silently; one
			// that fails to parse is logged and skipped, and the rest still load.
			foreach (IndexEntry item in JsonSerializer.Deserialize<List<IndexEntry>>(index) ?? [])
			{
				try
				{
					string? json = BrowserStore.Get(EntryPrefix + item.Id);
					if (!string.IsNullOrEmpty(json))
					{
						cache.Add(SongSerializer.DeserializePreset(json));
					}
				}
				catch (Exception e)
				{
					Console.WriteLine($"[presets] preset {item.Id} read failed: " + e.Message);
				}
			}

			Console.WriteLine($"[presets] library loaded: {cache.Count} saved preset(s)");
		}
		catch (Exception e)
		{
			Console.WriteLine("[presets] library read failed: " + e.Message);
		}

		return cache;
	}

	/// <summary>The saved presets for one target device type, oldest first — yours, merged with
	/// the presets the installed packages own (<see cref="PackageSeeds.Presets"/>).</summary>
	public static List<Preset> PresetsFor(string targetTypeId)
	{
		List<Preset> mine = [];
		foreach (Preset preset in AllPresets())
		{
			if (string.Equals(preset.TargetTypeId, targetTypeId, StringComparison.Ordinal))
			{
				mine.Add(preset);
			}
		}

		List<Preset> theirs = PackageSeeds.Presets.ForGroup(targetTypeId);
		// When no package owns presets for this type, only your own list is returned.
		return theirs.Count == 0 ? mine : PackageSeeds.MergePresets(mine, theirs);
	}

	/// <summary>True when <paramref name="preset"/> is a package's bundled starting point rather
	/// than one of yours — the browser uses it to issue no per-item actions (package presets are
	/// read-only) while every other action keeps working.</summary>
	public static bool IsPackageOwned(Preset preset) =>
		preset is not null
		&& PackageSeeds.Presets.Owns(preset.Id)
		&& !AllPresets().Any(p => p.Id == preset.Id);

	/// <summary>
	/// Saves <paramref name="preset"/> under its own name and target type — one entry write plus
	/// the index. Identity is the preset's id, so re-saving the same id updates that preset in
	/// place; a preset that is identical to what is already saved writes nothing.
	/// </summary>
	public static void Save(Preset preset)
	{
		ArgumentNullException.ThrowIfNull(preset);
		// This call populates the cache; the cache! accesses below rely on it being non-null
		// afterwards.
		AllPresets();
		string json = SongSerializer.SerializePreset(preset);
		Preset? existing = cache!.Find(p => p.Id == preset.Id);
		// The serialized forms are compared, so an unchanged preset costs no write.
		if (existing is not null
			&& string.Equals(SongSerializer.SerializePreset(existing), json, StringComparison.Ordinal))
		{
			return;
		}

		// Remove then add moves a re-saved preset to the end of the order.
		cache!.RemoveAll(p => p.Id == preset.Id);
		cache!.Add(preset);
		PersistOne(preset.Id, json);
		Console.WriteLine($"[presets] saved \"{preset.Name}\" for {preset.TargetTypeId}; library now {cache!.Count}");
	}

	/// <summary>
	/// Moves the 4-Tap Echo presets of the former product to its current type. Preset ids are
	/// preserved, so anything referring to a preset by id keeps resolving.
	/// </summary>
	public static int RekeyFourTapEcho()
	{
		AllPresets();
		int moved = 0;
		foreach (Preset preset in cache!)
		{
			// RekeyPreset changes the cached preset in place, and Persist then rewrites every
			// entry.
			if (FourTapEchoIdentity.RekeyPreset(preset))
				moved++;
		}

		if (moved > 0)
		{
			Persist();
			Console.WriteLine($"[presets] moved {moved} 4-tap echo preset(s) to {FourTapEchoIdentity.TargetTypeId}");
		}

		return moved;
	}

	/// <summary>Files imported presets into their import folders, once — skipped when either the
	/// current or the legacy marker says it already ran. Returns how many presets moved.</summary>
	public static int MigrateImportFolders()
	{
		// Either marker skips the migration, but only the current marker is written below.
		if (BrowserStore.Get(ImportFoldersMigratedKey) == "1" || BrowserStore.Get(LegacyImportFoldersMigratedKey) == "1")
		{
			return 0;
		}

		AllPresets();
		List<PresetImportMigration.Move> moves = PresetImportMigration.Plan(cache!);
		foreach (PresetImportMigration.Move move in moves)
		{
			// The category is changed in the cache even when the store write fails.
			move.Preset.Category = move.To;
			try
			{
				BrowserStore.Set(EntryPrefix + move.Preset.Id, SongSerializer.SerializePreset(move.Preset));
			}
			catch (Exception e)
			{
				Console.WriteLine("[presets] import-folder move failed: " + e.Message);
			}
		}

		if (moves.Count > 0)
		{
			Console.WriteLine($"[presets] filed {moves.Count} imported preset(s) into import folders");
		}

		// The marker is set even with no moves, or after failed writes, so this never runs again.
		BrowserStore.Set(ImportFoldersMigratedKey, "1");
		return moves.Count;
	}

	/// <summary>Saves one preset if no preset with the ident exists — used to seed sample presets on
	/// first run without re-adding them on every launch. Returns true when it saved.</summary>
	public static bool SeedIfAbsent(Preset preset)
	{
		ArgumentNullException.ThrowIfNull(preset);
		AllPresets();
		// Only the id is compared; a preset with the same name but another id is still added.
		if (cache!.Exists(p => p.Id == preset.Id))
		{
			return false;
		}

		cache!.Add(preset);
		Persist();
		return true;
	}

	/// <summary>Deletes a saved preset by its ident; a no-op when there is no such preset.</summary>
	public static void Delete(Guid presetId)
	{
		AllPresets();
		if (cache!.RemoveAll(p => p.Id == presetId) == 0)
		{
			return;
		}

		Persist();
	}

	/// <summary>Deletes the given presets — a multi-selection delete. Package presets are skipped:
	/// they cannot be deleted.</summary>
	public static async Task DeleteMany(IReadOnlyList<Preset> presets)
	{
		AllPresets();
		// Package-owned presets are filtered out, and ids not in the library leave the list
		// unchanged.
		HashSet<Guid> ids = new(presets.Where(p => !IsPackageOwned(p)).Select(p => p.Id));
		List<Preset> next = cache!.Where(p => !ids.Contains(p.Id)).ToList();
		List<IndexEntry> index = next.Select(p => new IndexEntry { Id = p.Id, Name = p.Name, TargetTypeId = p.TargetTypeId }).ToList();

		// The index is replaced first; AllPresets enumerates the index, never the entry keys, so
		// the deleted presets never surface after a reload. Their entry keys are blanked after.
		BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));
		await BrowserStore.Flush();
		cache = next;
		foreach (Guid id in ids)
		{
			BrowserStore.Set(EntryPrefix + id, ""); // an empty entry reads back as absent.
		}

		await BrowserStore.Flush();
	}

	/// <summary>Writes the whole list + index from the cache.</summary>
	private static void Persist()
	{
		try
		{
			List<IndexEntry> index = [];
			foreach (Preset preset in cache!)
			{
				index.Add(new IndexEntry { Id = preset.Id, Name = preset.Name, TargetTypeId = preset.TargetTypeId });
				BrowserStore.Set(EntryPrefix + preset.Id, SongSerializer.SerializePreset(preset));
			}

			BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));
		}
		catch (Exception e)
		{
			Console.WriteLine("[presets] library write failed: " + e.Message);
		}
	}

	/// <summary>
	/// Writes every preset in <paramref name="presets"/> and puts them into the library, replacing
	/// any saved preset with the same id; every other saved preset stays. The entry keys are
	/// written before the index that makes them reachable.
	/// </summary>
	public static async Task SaveBank(IReadOnlyList<Preset> presets)
	{
		AllPresets();
		HashSet<Guid> ids = new(presets.Select(p => p.Id));
		// Replaced presets lose their old position and follow in the bank's order at the end.
		List<Preset> next = cache!.Where(p => !ids.Contains(p.Id)).Concat(presets).ToList();

		// The entries first, the index last.
		foreach (Preset preset in presets)
		{
			BrowserStore.Set(EntryPrefix + preset.Id, SongSerializer.SerializePreset(preset));
		}

		List<IndexEntry> index = next.Select(p => new IndexEntry { Id = p.Id, Name = p.Name, TargetTypeId = p.TargetTypeId }).ToList();
		BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));

		await BrowserStore.Flush();
		// The cache switches to the new list only after the writes.
		cache = next;
	}

	/// <summary>
	/// The property names are the stored index JSON, so renaming them leaves existing indexes
	/// unreadable.
	/// </summary>
	private sealed class IndexEntry
	{
		public Guid Id { get; set; }
		public string Name { get; set; } = "";
		public string TargetTypeId { get; set; } = "";
	}

	/// <summary>Writes one preset's body and the index — a failed write is logged; the next
	/// successful save writes it whole.</summary>
	private static void PersistOne(Guid id, string json)
	{
		try
		{
			BrowserStore.Set(EntryPrefix + id, json);
			List<IndexEntry> index = [];
			foreach (Preset preset in cache!)
			{
				index.Add(new IndexEntry { Id = preset.Id, Name = preset.Name, TargetTypeId = preset.TargetTypeId });
			}

			BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));
		}
		catch (Exception e)
		{
			Console.WriteLine("[presets] library write failed: " + e.Message);
		}
	}

	/// <summary>Preset-library storage over the desktop store.</summary>
	private static class BrowserStore
	{
		public static string? Get(string key) => DesktopStore.Get(key);

		public static void Set(string key, string value) => DesktopStore.Set(key, value);

		/// <summary>Nothing to flush — writes go straight to the desktop store.</summary>
		public static Task Flush() => Task.CompletedTask;
	}
}
