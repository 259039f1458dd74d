using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Moving a store-module device to a newer installed version: the plan spelled out (controls it loses and gains, the
/// author's notes, whether the interface stays) and the move itself, as one undoable edit that keeps every setting
/// whose control is still there.
/// </summary>
public static class ModuleUpgrades
{
    /// <summary>The plan for moving <paramref name="device"/> to version <paramref name="offered"/>; null, with the problem, when it cannot be read.</summary>
    public static ModuleUpgradePlan? PlanFor(InstalledModules installed, Song? song, ChainDevice device, int offered, out string? problem)
    {
        problem = null;
        if (!Read(installed, device, offered, out var entry, out var module, out var from, out var to, out problem)) return null;
        var before = ModuleUpgrade.Controls(from!, module!.Closure(device.Ref!.Version));
        var after = ModuleUpgrade.Controls(to!, module.Closure(offered));
        var lost = ModuleUpgrade.Removed(before, after);
        var gained = ModuleUpgrade.Removed(after, before);
        var lines = lost.Select(c => new ModuleUpgradeLine(ModuleUpgradeMark.Loss, c + " goes: its setting is dropped"))
            .Concat(gained.Select(c => new ModuleUpgradeLine(ModuleUpgradeMark.Gain, c + " is new, at its default")))
            .ToList();
        if (lines.Count == 0) lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Unchanged, "Every control stays, with its setting"));
        var newer = entry!.Versions.Where(v => v.N > device.Ref.Version && v.N <= offered).OrderBy(v => v.N).ToList();
        var notes = string.Join("\n", newer.Where(v => !string.IsNullOrWhiteSpace(v.Changelog)).Select(v => $"v{v.N}: {v.Changelog.Trim()}"));
        return new ModuleUpgradePlan
        {
            Name = entry.Name,
            FromVersion = device.Ref.Version,
            ToVersion = offered,
            Compatible = lost.Count == 0 && newer.All(v => v.Compatible),
            Changelog = notes.Length == 0 ? null : notes,
            Lines = lines,
            Cost = lost.Count == 0 ? null : $"{lost.Count} setting{(lost.Count == 1 ? "" : "s")} reset",
        };
    }

    /// <summary>Moves the device to the plan's version through <paramref name="history"/>; false, with the problem, when it cannot.</summary>
    public static bool Apply(InstalledModules installed, Song? song, EditHistory? history, ChainDevice device, ModuleUpgradePlan plan, out string? problem)
    {
        problem = null;
        if (song is null || history is null) { problem = "No song is open."; return false; }
        var channel = song.Channels.Find(c => ChainMath.DeviceById(c.Chain, device.Id) is not null);
        if (channel is null) { problem = "That device is no longer in the song."; return false; }
        if (!Read(installed, device, plan.ToVersion, out var entry, out _, out _, out var to, out problem)) return false;
        var moved = new ChainDevice { Id = device.Id, Components = SongSerializer.CloneValue(device.Components) };
        ModuleMaterializer.Materialize(moved, to!);
        var reference = entry!.ToRef(plan.ToVersion, device.Ref!.PinPolicy) with { UpdatePromptedVersion = device.Ref.UpdatePromptedVersion };
        history.Do(new UpgradeModuleEdit(channel.Id, device.Id, reference, moved.Components, moved.Wires, to!.MaxVoices));
        history.BreakCoalescing();
        return true;
    }

    // The installed entry, its opened package and the definitions of the device's version and of the one wanted.
    private static bool Read(InstalledModules installed, ChainDevice device, int version, out InstalledModuleEntry? entry,
        out OpenedModule? module, out ModuleDefinition? from, out ModuleDefinition? to, out string? problem)
    {
        entry = null; module = null; from = to = null; problem = null;
        if (device.Ref is not { } reference) { problem = "That device is not a store module."; return false; }
        entry = installed.Find(reference.ProductCode);
        if (entry is null) { problem = $"{reference.Name} is not installed here."; return false; }
        try { module = installed.Open(entry.Flc); }
        catch (Exception ex) when (ex is InvalidOperationException or SealedPackageException or IOException)
        {
            problem = $"{entry.Name} did not open: {ex.Message}";
            return false;
        }
        from = module.Definition(reference.Version) ?? module.Definition(entry.ResolveVersion(reference.Version, reference.PinPolicy) ?? 0);
        to = module.Definition(version);
        if (to is null) { problem = $"{entry.Name} v{version} is not in the installed package."; return false; }
        if (from is null) { problem = $"{entry.Name} v{reference.Version}, which the device plays, is not in the installed package."; return false; }
        return true;
    }
}
