using GustUI.Elements;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>What an installed store product is, for grouping its updates.</summary>
public enum ModuleUpdateGroup
{
    Module,
    PresetPack,
    ContentPack,
}

/// <summary>A newer version of an installed store product than the user knew of.</summary>
public sealed record ModuleUpdate(string Flc, string Name, ModuleUpdateGroup Group, int FromVersion, int ToVersion, bool Breaking,
    bool Announced, string Notes);

/// <summary>An update the devices of a song could move to, with those devices.</summary>
public sealed record SongModuleUpdate(ModuleUpdate Update, List<ChainDevice> Devices);

/// <summary>
/// Noticing new versions of installed store products after a sync, against the ledger of the versions the user has
/// been told of (kept in the preferences), so each is announced once; and offering a song's devices the versions
/// installed beyond theirs.
/// </summary>
public static class ModuleUpdateCheck
{
    private static List<ModuleUpdate> current = [];

    /// <summary>The ledger as the preferences hold it.</summary>
    public static ModuleUpdateLedger LoadLedger() => ModuleUpdateLedger.Parse(UserPreferences.ModuleUpdateLedger);

    /// <summary>Keeps the ledger in the preferences.</summary>
    public static void SaveLedger(ModuleUpdateLedger ledger) => UserPreferences.ModuleUpdateLedger = ledger.Format();

    /// <summary>The updates the last check found.</summary>
    public static IReadOnlyList<ModuleUpdate> Current() => current;

    /// <summary>
    /// Notes every installed product the ledger does not know yet at the version installed, so what was already
    /// here is never announced as new; returns how many were noted.
    /// </summary>
    public static int BaselineInstalled()
    {
        var ledger = LoadLedger();
        int noted = 0;
        foreach (var entry in InstalledModules.Current.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Flc) || ledger.Known.ContainsKey(entry.Flc)) continue;
            ledger.Record(entry.Flc, entry.LatestCompatible);
            noted++;
        }
        if (noted > 0) SaveLedger(ledger);
        return noted;
    }

    /// <summary>
    /// After a sync: finds the installed products newer than the ledger knows, says so once (a toast that opens the
    /// list), and notes them as told. The jobs that failed are left for the next sync to announce.
    /// </summary>
    public static void AfterSync(WindowElement? host, IReadOnlyCollection<ModuleSync.ModuleJob> jobs)
    {
        var failed = jobs.Where(j => j.Error is not null).Select(j => j.Flc).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ledger = LoadLedger();
        var found = new List<ModuleUpdate>();
        foreach (var entry in InstalledModules.Current.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Flc) || failed.Contains(entry.Flc)) continue;
            int known = ledger.Known.TryGetValue(entry.Flc, out var version) ? version : entry.LatestCompatible;
            if (entry.LatestCompatible > known) found.Add(UpdateOf(entry, known, announced: false));
        }
        current = found;
        if (found.Count == 0) return;
        if (ModuleUpdates.ToastMessage(found) is { Length: > 0 } message)
            Toasts.Action(message, "Show", () => ShowList(host));
        foreach (var update in found) ledger.Record(update.Flc, update.ToVersion);
        SaveLedger(ledger);
        current = found.Select(u => u with { Announced = true }).ToList();
    }

    /// <summary>
    /// The updates a song's devices could take: for each product, the newer installed version and the devices on an
    /// older one that may move (not pinned to their exact version), leaving out those already asked about unless
    /// <paramref name="includePrompted"/>.
    /// </summary>
    public static List<SongModuleUpdate> Waiting(Song? song, bool includePrompted)
    {
        var waiting = new List<SongModuleUpdate>();
        if (song is null) return waiting;
        foreach (var group in song.ReferencedDevices().GroupBy(d => d.Ref!.ProductCode, StringComparer.OrdinalIgnoreCase))
        {
            if (InstalledModules.Current.Find(group.Key) is not { } entry) continue;
            int newest = entry.LatestCompatible;
            var devices = group.Where(d => d.Ref!.PinPolicy != ModulePinPolicy.ExactVersion && d.Ref.Version < newest
                && (includePrompted || (d.Ref.UpdatePromptedVersion ?? 0) < newest)).ToList();
            if (devices.Count == 0) continue;
            waiting.Add(new SongModuleUpdate(UpdateOf(entry, devices.Min(d => d.Ref!.Version), announced: true), devices));
        }
        return waiting;
    }

    /// <summary>
    /// Offers a song's devices the newer versions installed, once a version: a toast naming them (each device's card
    /// offers the upgrade itself), the devices stamped as asked.
    /// </summary>
    public static void OfferFor(WindowElement? host, Song? song)
    {
        var waiting = Waiting(song, includePrompted: false);
        if (waiting.Count == 0) return;
        int devices = waiting.Sum(w => w.Devices.Count);
        var names = string.Join(", ", waiting.Select(w => $"{w.Update.Name} v{w.Update.ToVersion}"));
        Toasts.Action($"{devices} device{(devices == 1 ? "" : "s")} in this song can move to a newer version: {names}. "
                      + "A device's card offers the upgrade.", "Show", () => ShowList(host));
        foreach (var update in waiting)
            foreach (var device in update.Devices)
                device.Ref = device.Ref! with { UpdatePromptedVersion = update.Update.ToVersion };
    }

    /// <summary>Lists the updates found (those the open song's devices could take among them) in a message.</summary>
    public static void ShowList(WindowElement? window)
    {
        if (window is null) return;
        var lines = current.Select(u => $"{u.Name}: v{u.FromVersion} → v{u.ToVersion}{(u.Breaking ? " (changes its controls)" : "")}"
                                        + (u.Notes.Length > 0 ? "\n    " + u.Notes.Replace("\n", "\n    ") : "")).ToList();
        foreach (var waiting in Waiting(SongRepository.Song, includePrompted: true))
            lines.Add($"In this song: {waiting.Devices.Count} × {waiting.Update.Name} on v{waiting.Update.FromVersion}, v{waiting.Update.ToVersion} installed");
        PromptModal.Tell(window, "Module updates", lines.Count == 0 ? "Everything installed is as you last knew it." : string.Join("\n", lines));
    }

    private static ModuleUpdate UpdateOf(InstalledModuleEntry entry, int from, bool announced)
    {
        var newer = entry.Versions.Where(v => v.N > from).OrderBy(v => v.N).ToList();
        var notes = string.Join("\n", newer.Where(v => !string.IsNullOrWhiteSpace(v.Changelog)).Select(v => $"v{v.N}: {v.Changelog.Trim()}"));
        var group = entry.IsPresetPack ? ModuleUpdateGroup.PresetPack : entry.IsContentPack ? ModuleUpdateGroup.ContentPack : ModuleUpdateGroup.Module;
        return new ModuleUpdate(entry.Flc, entry.Name, group, from, entry.LatestCompatible, newer.Exists(v => !v.Compatible), announced, notes);
    }
}

/// <summary>How module updates are put in words.</summary>
public static class ModuleUpdates
{
    /// <summary>The toast announcing updates; null for none.</summary>
    public static string? ToastMessage(IReadOnlyList<ModuleUpdate> updates)
    {
        if (updates.Count == 0) return null;
        if (updates.Count == 1)
        {
            var only = updates[0];
            return $"{only.Name} v{only.ToVersion} is installed{(only.Breaking ? " — it changes some controls" : "")}.";
        }
        int breaking = updates.Count(u => u.Breaking);
        return $"{updates.Count} updates installed: {string.Join(", ", updates.Take(3).Select(u => $"{u.Name} v{u.ToVersion}"))}"
               + (updates.Count > 3 ? $" and {updates.Count - 3} more" : "")
               + (breaking > 0 ? $" ({breaking} change{(breaking == 1 ? "s" : "")} controls)." : ".");
    }
}
