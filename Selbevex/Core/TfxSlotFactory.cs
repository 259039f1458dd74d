namespace Selbevex.Core;

/// <summary>
/// Trigger-effect (TFX) presets and the lane slots made from them. A preset saved on an effect with a short code is a
/// TFX: it is filed under the effect's module type, so a lane slot made from it runs that module with its values.
/// </summary>
public static class TfxSlotFactory
{
    /// <summary>The longest a trigger code is.</summary>
    public const int MaxCodeLength = 4;

    /// <summary>Makes a preset a TFX under <paramref name="code"/>: filed under the module type of its effect, the code trimmed and upper-cased.</summary>
    public static void MarkAsTfx(Preset preset, string code)
    {
        var trimmed = (code ?? "").Trim().ToUpperInvariant();
        if (trimmed.Length == 0) return;
        preset.IsTfx = true;
        preset.Code = trimmed.Length > MaxCodeLength ? trimmed[..MaxCodeLength] : trimmed;
        if (EffectSlot(preset) is { } slot) preset.TargetTypeId = ModuleTypeOf(slot);
    }

    /// <summary>The TFX presets among <paramref name="presets"/>, by code.</summary>
    public static IEnumerable<Preset> TfxPresets(IEnumerable<Preset> presets)
        => presets.Where(p => p.IsTfx && !string.IsNullOrWhiteSpace(p.Code))
            .OrderBy(p => p.Code, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>A lane slot running the preset's effect with its values; null when the preset is no TFX or holds no effect.</summary>
    public static TfxSlot? FromPreset(Preset? preset)
    {
        if (preset is not { IsTfx: true } || EffectSlot(preset) is not { } slot) return null;
        return new TfxSlot
        {
            PresetName = preset.Name,
            ModuleTypeId = ModuleTypeOf(slot),
            Code = preset.Code,
            Params = new Dictionary<string, float>(preset.Values[slot], StringComparer.Ordinal),
        };
    }

    // The component slot holding the effect: the one named for the preset's type, else the first of the device itself.
    private static string? EffectSlot(Preset preset)
    {
        if (preset.Values.ContainsKey(preset.TargetTypeId)) return preset.TargetTypeId;
        return preset.Values.Keys.FirstOrDefault(k => !k.Contains('/'));
    }

    private static string ModuleTypeOf(string slot)
    {
        int hash = slot.IndexOf('#');
        return hash < 0 ? slot : slot[..hash];
    }
}
