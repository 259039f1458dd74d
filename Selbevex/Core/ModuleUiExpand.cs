namespace Selbevex.Core;

/// <summary>
/// A panel blueprint laid over the device it shows: a device card that repeats (its <see cref="UiElementSpec.RepeatFilter"/>
/// names a sub-device type, or "*") becomes one card per matching sub-device, stacked downward; every other element
/// stays as it is. Slots written for a sub-device's card resolve inside that sub-device.
/// </summary>
public static class ModuleUiExpand
{
    private const float CardGap = 6f;

    /// <summary>One element to build, and the sub-device it was repeated for (null for the device itself).</summary>
    public readonly record struct Element(UiElementSpec Spec, ChainDevice? Item);

    /// <summary>The elements to build, in drawing order.</summary>
    public static IEnumerable<Element> Expand(ModuleUiLayout layout, ChainDevice? device)
    {
        foreach (var spec in layout.Elements)
        {
            if (spec.Kind != UiElementKind.DeviceCard || string.IsNullOrEmpty(spec.RepeatFilter) || device is null)
            {
                yield return new Element(spec, null);
                continue;
            }
            var index = 0;
            foreach (var sub in device.SubDevices)
            {
                if (spec.RepeatFilter != "*"
                    && !string.Equals(PresetMath.ResolveTargetTypeId(sub), spec.RepeatFilter, StringComparison.Ordinal)
                    && !string.Equals(sub.Name, spec.RepeatFilter, StringComparison.OrdinalIgnoreCase))
                    continue;
                var copy = spec.Copy();
                copy.Id = Indexed(spec.Id, index);
                copy.RepeatFilter = "";
                copy.ComponentSlot = sub.Name;
                copy.Y = spec.Y + index * (spec.Height + CardGap);
                index++;
                yield return new Element(copy, sub);
            }
        }
    }

    /// <summary>
    /// A slot as it reads inside the current card's sub-device: a "sub{index}/" address written from the device
    /// loses its prefix, since the card's sub-device is already the one it names.
    /// </summary>
    public static string ResolveSlot(string? slot, ChainDevice? item)
    {
        var s = slot ?? "";
        if (item is null || !s.StartsWith("sub", StringComparison.Ordinal)) return s;
        var cut = s.IndexOf('/');
        return cut > 3 && s[3..cut].All(char.IsDigit) ? s[(cut + 1)..] : s;
    }

    /// <summary>A copy of the element whose slots read inside <paramref name="item"/>.</summary>
    public static UiElementSpec Rebase(UiElementSpec spec, ChainDevice? item)
    {
        var copy = spec.Copy();
        copy.ComponentSlot = ResolveSlot(spec.ComponentSlot, item);
        copy.TapSource = ResolveSlot(spec.TapSource, item);
        foreach (var target in copy.Targets) target.ComponentSlot = ResolveSlot(target.ComponentSlot, item);
        return copy;
    }

    /// <summary>A stable id for the <paramref name="index"/>th repeat of an element.</summary>
    private static Guid Indexed(Guid id, int index)
    {
        var bytes = id.ToByteArray();
        var n = BitConverter.GetBytes(index + 1);
        for (var i = 0; i < n.Length; i++) bytes[12 + i] ^= n[i];
        return new Guid(bytes);
    }
}
