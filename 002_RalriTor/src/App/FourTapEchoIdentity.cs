using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The 4-Tap Echo's identity. The echo was first a device of its own name and is now a store module, so presets and
/// panels saved for it under a former identity (the device's name, or a library copy of the module under another id)
/// are moved to the module's current type, that of the installed 4-Tap Echo. Ids are kept; only the type changes.
/// </summary>
public static class FourTapEchoIdentity
{
    /// <summary>The module's name, under which its former identities were filed.</summary>
    public const string Name = "4-Tap Echo";

    /// <summary>The type its presets and panel are filed under now: the installed module's; empty when it is not installed.</summary>
    public static string TargetTypeId
        => InstalledModules.Current.Entries.FirstOrDefault(e => !e.IsPresetPack && !e.IsContentPack
               && string.Equals(e.Name.Trim(), Name, StringComparison.OrdinalIgnoreCase)) is { } entry
            ? "user." + entry.ModuleId.ToString("N") : "";

    /// <summary>Whether a type is one the echo was filed under before: its device name, or a library copy of it by another id.</summary>
    public static bool IsFormer(string? typeId)
    {
        var target = TargetTypeId;
        if (string.IsNullOrEmpty(typeId) || target.Length == 0 || string.Equals(typeId, target, StringComparison.Ordinal)) return false;
        if (string.Equals(typeId, "device." + Name.ToLowerInvariant(), StringComparison.Ordinal)) return true;
        return PresetPackMath.Classify(typeId, out var id) == PresetPackTargetKind.Module
               && ModuleLibrary.LibraryDefinitions().Any(d => d.Id == id && string.Equals(d.Name.Trim(), Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Moves a preset of a former identity to the current type; whether it moved.</summary>
    public static bool RekeyPreset(Preset preset)
    {
        if (!IsFormer(preset.TargetTypeId)) return false;
        preset.TargetTypeId = TargetTypeId;
        return true;
    }

    /// <summary>
    /// Moves the panels of former identities to the current type; a panel already there wins and the former one is
    /// dropped. Whether anything changed.
    /// </summary>
    public static bool RekeyLayouts(List<ModuleUiLayout> layouts)
    {
        var target = TargetTypeId;
        var former = layouts.Where(l => IsFormer(l.TargetTypeId)).ToList();
        if (former.Count == 0) return false;
        bool taken = layouts.Exists(l => string.Equals(l.TargetTypeId, target, StringComparison.Ordinal));
        foreach (var layout in former)
        {
            if (taken) layouts.Remove(layout);
            else
            {
                layout.TargetTypeId = target;
                taken = true;
            }
        }
        return true;
    }
}
