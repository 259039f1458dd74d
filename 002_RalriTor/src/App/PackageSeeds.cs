using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// What the packages open here bring with them: module definitions, panel layouts, images and presets,
/// each filed under the package that owns it (its owner key), so dropping a package drops exactly what it
/// brought. Read-only to the user: a seed is a package's starting point, never one of the user's own.
/// </summary>
public static class PackageSeeds
{
    /// <summary>The seeds of one kind, by owner.</summary>
    public sealed class Seeds<T> where T : class
    {
        private readonly Func<T, Guid> idOf;
        private readonly Dictionary<string, List<T>> byOwner = new(StringComparer.OrdinalIgnoreCase);

        internal Seeds(Func<T, Guid> idOf) => this.idOf = idOf;

        /// <summary>Every seed of this kind, whoever owns it.</summary>
        public IReadOnlyList<T> All => byOwner.Values.SelectMany(l => l).ToList();

        /// <summary>Files <paramref name="item"/> under <paramref name="owner"/>, replacing that owner's seed of the same id.</summary>
        public void Add(string owner, T item)
        {
            if (item == null) return;
            if (!byOwner.TryGetValue(owner ?? "", out var list)) byOwner[owner ?? ""] = list = new List<T>();
            var id = idOf(item);
            list.RemoveAll(existing => idOf(existing) == id);
            list.Add(item);
        }

        /// <summary>Whether a package owns the seed with this id.</summary>
        public bool Owns(Guid id) => OwnerOf(id) != null;

        /// <summary>The owner of the seed with this id, or null when no package brought it.</summary>
        public string? OwnerOf(Guid id)
        {
            foreach (var (owner, list) in byOwner)
                if (list.Exists(item => idOf(item) == id)) return owner;
            return null;
        }

        /// <summary>The seed with this id, or null.</summary>
        public T? FindById(Guid id)
        {
            foreach (var list in byOwner.Values)
                if (list.Find(item => idOf(item) == id) is { } found) return found;
            return null;
        }

        internal bool Clear(string owner) => byOwner.Remove(owner ?? "");
    }

    /// <summary>Module definitions the packages carry.</summary>
    public static Seeds<ModuleDefinition> Definitions { get; } = new(d => d.Id);

    /// <summary>Panel layouts the packages carry, one per module type they are for.</summary>
    public static LayoutSeeds Layouts { get; } = new();

    /// <summary>Images the packages carry.</summary>
    public static Seeds<PackageImage> Images { get; } = new(i => i.Id);

    /// <summary>Presets the packages carry, grouped by the device type they fit.</summary>
    public static PresetSeeds Presets { get; } = new();

    /// <summary>Raised with the owner whose seeds changed.</summary>
    public static event Action<string>? Changed;

    /// <summary>Drops everything <paramref name="owner"/> brought.</summary>
    public static void Clear(string owner)
    {
        bool any = Definitions.Clear(owner) | Layouts.Seeds.Clear(owner) | Images.Clear(owner) | Presets.Seeds.Clear(owner);
        if (any) Changed?.Invoke(owner);
    }

    /// <summary>Tells the readers of seeds that <paramref name="owner"/>'s seeds changed.</summary>
    public static void NotifyChanged(string owner) => Changed?.Invoke(owner);

    /// <summary>
    /// The layout a device shows: the user's stored one when they have one of their own (one a package
    /// seeded and the user never edited does not count), else the package's seed.
    /// </summary>
    public static ModuleUiLayout? PickLayout(ModuleUiLayout? stored, ModuleUiLayout? seed)
    {
        if (stored != null && !(Layouts.Owns(stored.Id) && !stored.UserEdited)) return stored;
        return seed ?? stored;
    }

    /// <summary>The user's presets followed by the packages' presets they do not already hold (the user's copy of an id wins).</summary>
    public static List<Preset> MergePresets(List<Preset> mine, List<Preset> theirs)
    {
        var merged = new List<Preset>(mine);
        var held = new HashSet<Guid>(mine.Select(p => p.Id));
        foreach (var preset in theirs)
            if (held.Add(preset.Id)) merged.Add(preset);
        return merged;
    }

    /// <summary>Panel layouts, found by the module type they are for.</summary>
    public sealed class LayoutSeeds
    {
        internal Seeds<ModuleUiLayout> Seeds { get; } = new(l => l.Id);

        public void Add(string owner, ModuleUiLayout layout) => Seeds.Add(owner, layout);

        public bool Owns(Guid id) => Seeds.Owns(id);

        /// <summary>The seeded layout for <paramref name="targetTypeId"/>, or null.</summary>
        public ModuleUiLayout? Find(string targetTypeId)
            => Seeds.All.FirstOrDefault(l => string.Equals(l.TargetTypeId, targetTypeId, StringComparison.Ordinal));
    }

    /// <summary>Presets, found by the device type they fit.</summary>
    public sealed class PresetSeeds
    {
        internal Seeds<Preset> Seeds { get; } = new(p => p.Id);

        public void Add(string owner, Preset preset) => Seeds.Add(owner, preset);

        public bool Owns(Guid id) => Seeds.Owns(id);

        /// <summary>The package that owns a preset, or null for one of the user's.</summary>
        public string? OwnerOf(Guid id) => Seeds.OwnerOf(id);

        /// <summary>The seeded presets for <paramref name="targetTypeId"/>.</summary>
        public List<Preset> ForGroup(string targetTypeId)
            => Seeds.All.Where(p => string.Equals(p.TargetTypeId, targetTypeId, StringComparison.Ordinal)).ToList();
    }
}
