using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// A module panel's layout rules: placing and sizing elements, which groups show, which parameter an
/// element reaches, and the colours it is written with.
/// </summary>
public static class ModuleUiMath
{
    /// <summary>The smallest an element may be made.</summary>
    public const float MinElementSize = 8f;

    /// <summary>A new element of this kind at a point, sized for its kind.</summary>
    public static UiElementSpec NewSpec(UiElementKind kind, float x, float y)
    {
        var (w, h) = kind switch
        {
            UiElementKind.Knob or UiElementKind.Value => (64f, 80f),
            UiElementKind.Slider or UiElementKind.Fader => (40f, 140f),
            UiElementKind.Toggle or UiElementKind.Switch => (64f, 48f),
            UiElementKind.Selector => (120f, 48f),
            UiElementKind.Label or UiElementKind.SampleName
                or UiElementKind.PackItemName => (140f, 24f),
            UiElementKind.GroupToggle => (90f, 24f),
            UiElementKind.Panel => (220f, 140f),
            UiElementKind.Image => (120f, 120f),
            UiElementKind.XYPad => (160f, 160f),
            UiElementKind.Meter => (16f, 120f),
            UiElementKind.SamplePicker or UiElementKind.PackPicker => (200f, 32f),
            UiElementKind.ModMatrixList => (240f, 140f),
            _ => (240f, 120f),
        };
        var spec = new UiElementSpec { Kind = kind, Width = w, Height = h };
        if (kind == UiElementKind.PageButton) spec.Exclusive = true;
        spec.X = Math.Max(0, x);
        spec.Y = Math.Max(0, y);
        return spec;
    }

    /// <summary>True for the kinds that show and set one bound parameter.</summary>
    public static bool IsBoundKind(UiElementKind kind) => kind is UiElementKind.Knob or UiElementKind.Slider
        or UiElementKind.Fader or UiElementKind.Toggle or UiElementKind.Switch or UiElementKind.Selector
        or UiElementKind.Value;

    /// <summary>True when the element names a component and a parameter of it.</summary>
    public static bool HasTarget(UiElementSpec spec) =>
        !string.IsNullOrEmpty(spec.ComponentSlot) && !string.IsNullOrEmpty(spec.ParamId);

    /// <summary>The element's target in a role, or null when it has none there.</summary>
    public static UiTarget? TargetFor(UiElementSpec spec, string role) =>
        spec.Targets.Find(t => string.Equals(t.Role, role, StringComparison.Ordinal));

    /// <summary>
    /// The component in a slot of the device; "sub{index}/" before the slot reaches into a sub-device.
    /// Null for an empty slot or one the device doesn't have.
    /// </summary>
    public static ModuleInstance? ResolveComponent(ChainDevice device, string? slot)
    {
        if (string.IsNullOrEmpty(slot)) return null;
        while (slot.StartsWith("sub", StringComparison.Ordinal) && slot.IndexOf('/') is var cut and > 3
               && int.TryParse(slot.AsSpan(3, cut - 3), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            if (index >= device.SubDevices.Count) return null;
            device = device.SubDevices[index];
            slot = slot[(cut + 1)..];
        }
        foreach (var (id, key) in PresetMath.ComponentSlots(device.Components))
            if (string.Equals(key, slot, StringComparison.Ordinal))
                return device.Components.Find(c => c.Id == id);
        return null;
    }

    /// <summary>
    /// The value a component's input takes: what a control wired into it is set to (in the control's
    /// shown range, then the wire's), else the component's own value, else <paramref name="fallback"/>.
    /// </summary>
    public static float ResolveInput(ChainDevice device, ModuleInstance component, string portId, float fallback)
    {
        foreach (var wire in device.Wires)
        {
            if (wire.ToModuleId != component.Id || !string.Equals(wire.ToPortId, portId, StringComparison.Ordinal)) continue;
            var source = device.Components.Find(c => c.Id == wire.FromModuleId);
            if (source is null || !StackMath.IsControlType(source.ModuleTypeId)) continue;
            if (!source.Params.TryGetValue("value", out var position)) continue;
            if (wire.ScaleMin is { } lo && wire.ScaleMax is { } hi)
                return lo + (hi - lo) * Math.Clamp(position, 0f, 1f);
            return source.DisplayMax > source.DisplayMin
                ? ControlCurves.Map(position, source.DisplayMin, source.DisplayMax, source.DisplayCurve)
                : position;
        }
        return component.Params.TryGetValue(portId, out var own) ? own : fallback;
    }

    /// <summary>The uniform scale that fits the whole panel in the viewport.</summary>
    public static float FitScale(ModuleUiLayout layout, float viewportWidth, float viewportHeight)
    {
        if (layout.Width <= 0 || layout.Height <= 0 || viewportWidth <= 0 || viewportHeight <= 0) return 1f;
        return Math.Min(viewportWidth / layout.Width, viewportHeight / layout.Height);
    }

    /// <summary>The frontmost shown element under a point of the panel, or null.</summary>
    public static UiElementSpec? HitTest(ModuleUiLayout layout, float x, float y, ISet<string> hidden)
    {
        for (var i = layout.Elements.Count - 1; i >= 0; i--)
        {
            var e = layout.Elements[i];
            if (IsVisible(e, hidden) && x >= e.X && y >= e.Y && x < e.X + e.Width && y < e.Y + e.Height)
                return e;
        }
        return null;
    }

    /// <summary>Moves the element to a point, kept wholly inside the panel.</summary>
    public static void MoveTo(UiElementSpec spec, ModuleUiLayout layout, float x, float y)
    {
        spec.X = Math.Clamp(x, 0f, Math.Max(0f, layout.Width - spec.Width));
        spec.Y = Math.Clamp(y, 0f, Math.Max(0f, layout.Height - spec.Height));
    }

    /// <summary>Resizes the element, no smaller than <see cref="MinElementSize"/> and not past the panel's edge.</summary>
    public static void ResizeTo(UiElementSpec spec, ModuleUiLayout layout, float width, float height)
    {
        spec.Width = Math.Clamp(width, MinElementSize, Math.Max(MinElementSize, layout.Width - spec.X));
        spec.Height = Math.Clamp(height, MinElementSize, Math.Max(MinElementSize, layout.Height - spec.Y));
    }

    /// <summary>Draws the element last, over the others.</summary>
    public static void BringToFront(ModuleUiLayout layout, UiElementSpec spec)
    {
        if (layout.Elements.Remove(spec)) layout.Elements.Add(spec);
    }

    /// <summary>Draws the element first, under the others.</summary>
    public static void SendToBack(ModuleUiLayout layout, UiElementSpec spec)
    {
        if (layout.Elements.Remove(spec)) layout.Elements.Insert(0, spec);
    }

    // ----- groups and pages -----

    /// <summary>The groups the panel's toggles and page buttons show and hide, in panel order.</summary>
    public static List<string> AllGroups(ModuleUiLayout layout) => layout.Elements
        .Select(e => e.TargetGroupId).Where(g => !string.IsNullOrEmpty(g)).Select(g => g!)
        .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// The groups hidden when the panel opens: those whose toggle starts hidden, and every page of an
    /// exclusive button row but its first.
    /// </summary>
    public static HashSet<string> InitialHiddenGroups(ModuleUiLayout layout)
    {
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        var shownPage = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in layout.Elements)
        {
            if (string.IsNullOrEmpty(e.TargetGroupId)) continue;
            if (e.Exclusive)
            {
                if (!shownPage.TryAdd(e.GroupId, e.TargetGroupId)) hidden.Add(e.TargetGroupId);
            }
            else if (e.StartsHidden)
            {
                hidden.Add(e.TargetGroupId);
            }
        }
        foreach (var page in shownPage.Values) hidden.Remove(page);
        return hidden;
    }

    /// <summary>True unless the element belongs to a hidden group.</summary>
    public static bool IsVisible(UiElementSpec spec, ISet<string> hidden) =>
        string.IsNullOrEmpty(spec.GroupId) || !hidden.Contains(spec.GroupId);

    /// <summary>True when the group a toggle switches is showing.</summary>
    public static bool IsToggleActive(UiElementSpec spec, ISet<string> hidden) =>
        !string.IsNullOrEmpty(spec.TargetGroupId) && !hidden.Contains(spec.TargetGroupId);

    /// <summary>A toggle pressed: an exclusive page button shows its page alone among its row's, any other flips its group.</summary>
    public static void ApplyGroupToggle(ModuleUiLayout layout, UiElementSpec spec, ISet<string> hidden)
    {
        if (string.IsNullOrEmpty(spec.TargetGroupId)) return;
        if (!spec.Exclusive)
        {
            Flip(spec.TargetGroupId, hidden);
            return;
        }
        foreach (var e in layout.Elements)
            if (e.Exclusive && !string.IsNullOrEmpty(e.TargetGroupId) && string.Equals(e.GroupId, spec.GroupId, StringComparison.Ordinal))
                hidden.Add(e.TargetGroupId);
        hidden.Remove(spec.TargetGroupId);
    }

    /// <summary>Flips one group, whatever the toggles beside it show.</summary>
    public static void ToggleGroup(string groupId, UiElementSpec spec, IEnumerable<UiElementSpec> elements, ISet<string> hidden)
    {
        if (groupId.Length > 0) Flip(groupId, hidden);
    }

    /// <summary>Flips one group and sets the groups of the toggles sharing its row to the same state.</summary>
    public static void ToggleTogether(string groupId, UiElementSpec spec, IEnumerable<UiElementSpec> elements, ISet<string> hidden)
    {
        if (groupId.Length == 0) return;
        var show = hidden.Contains(groupId);
        foreach (var e in elements)
        {
            if (string.IsNullOrEmpty(e.TargetGroupId) || !string.Equals(e.GroupId, spec.GroupId, StringComparison.Ordinal)) continue;
            if (show) hidden.Remove(e.TargetGroupId); else hidden.Add(e.TargetGroupId);
        }
        if (show) hidden.Remove(groupId); else hidden.Add(groupId);
    }

    /// <summary>
    /// Shows one page and hides the others of its numbered family ("page1", "page2" ...), for a caller
    /// without the layout at hand; a page not named that way is only shown.
    /// </summary>
    public static void ShowExclusive(string groupId, ISet<string> hidden)
    {
        if (groupId.Length == 0) return;
        var stem = groupId.TrimEnd("0123456789".ToCharArray());
        if (stem.Length < groupId.Length)
        {
            var highest = hidden.Where(g => g.StartsWith(stem, StringComparison.Ordinal) && g.Length > stem.Length)
                .Select(g => int.TryParse(g.AsSpan(stem.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .Append(int.Parse(groupId.AsSpan(stem.Length), NumberStyles.None, CultureInfo.InvariantCulture))
                .Max();
            for (var n = 1; n <= Math.Max(highest, 1) + 1; n++)
                hidden.Add(stem + n.ToString(CultureInfo.InvariantCulture));
        }
        hidden.Remove(groupId);
    }

    private static void Flip(string group, ISet<string> hidden)
    {
        if (!hidden.Remove(group)) hidden.Add(group);
    }

    // ----- text -----

    /// <summary>A colour written "#RGB", "#RRGGBB" or "#RRGGBBAA" (the # optional) as 0xRRGGBBAA; <paramref name="fallback"/> for anything else.</summary>
    public static uint ParseColor(string? text, uint fallback)
    {
        var hex = (text ?? "").Trim().TrimStart('#');
        if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v)) return fallback;
        return hex.Length switch
        {
            3 => ((v >> 8 & 0xF) * 0x11u) << 24 | ((v >> 4 & 0xF) * 0x11u) << 16 | ((v & 0xF) * 0x11u) << 8 | 0xFFu,
            6 => v << 8 | 0xFFu,
            8 => v,
            _ => fallback,
        };
    }

    /// <summary>A frequency as a panel shows it: "440 Hz", "2.5 kHz".</summary>
    public static string Hz(float hz) => ValueUnits.Hz(hz);
}
