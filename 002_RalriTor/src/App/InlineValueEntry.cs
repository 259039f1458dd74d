using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// A text field opened right over a control to type its value: Enter hands the text to the caller, and the field
/// closes when the caller takes it (a value it cannot read keeps the field open, its border red); Escape or a click
/// elsewhere closes it untouched. One is open at a time.
/// </summary>
public static class InlineValueEntry
{
    private const float MinWidth = 64f;
    private const float MinHeight = 22f;
    private static TextFieldElement? open;

    /// <summary>Opens the field over <paramref name="anchor"/> holding <paramref name="text"/>, all of it selected.</summary>
    public static void Open(Element anchor, string text, Func<string, bool> submit)
    {
        Close();
        if (StaticResources.RootWindow is not { } root || anchor is null || anchor.IsKilled) return;
        var at = anchor.GetActualPosition().AsXna - root.GetActualPosition().AsXna;
        var size = anchor.GetSize().AsXna;
        var field = new TextFieldElement { Depth = 1_000_000 };
        field.ElementTrait<PositionTrait>().Set(new TVVector(at.X, at.Y));
        field.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(MinWidth, size.X), Math.Max(MinHeight, Math.Min(size.Y, 28f))));
        field.FitText();
        field.Text = text ?? "";
        field.SelectAll();
        field.OnSubmit = typed =>
        {
            if (submit(typed)) Close();
            else field.BorderColour = field.BorderFocusedColour = new Color(225, 90, 90);
        };
        field.OnCancel = _ => Close();
        field.OnBlur = _ => Close();
        root.AddChild(field, "inline-value-entry");
        open = field;
        StaticResources.InputManager?.SetFocus(field);
    }

    /// <summary>Closes the open field, if any, leaving the value as it is.</summary>
    public static void Close()
    {
        var field = open;
        open = null;
        if (field is null || field.IsKilled) return;
        if (field.HasFocus) StaticResources.InputManager?.ClearFocus();
        field.Kill();
    }
}
