using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A one-line text box under the name the dialogs know it by.</summary>
public class InputFieldElement : TextFieldElement
{
    public InputFieldElement(float x, float y, float width, float height) : base(x, y, width, height)
    {
    }
}

/// <summary>
/// A small question window that belongs to one owner: showing another closes the one before, and
/// the owner's close handler runs once however the window goes (a footer button, its close box,
/// Escape). The helpers build the labels, fields and footer buttons such dialogs are made of.
/// </summary>
public sealed class OwnedDialog
{
    private const float FieldHeight = 28f;
    private ModalWindowElement modal;
    private Action onClosed;

    public bool IsOpen => modal is { IsKilled: false };

    /// <summary>Shows <paramref name="body"/> in a window titled <paramref name="title"/> over <paramref name="window"/>, with <paramref name="buttons"/> in its footer.</summary>
    public void Show(WindowElement window, string elementName, string title, FilledRectangleElement body, Action onClosed,
        params BasicButtonElement[] buttons)
    {
        Close();
        if (window == null || body == null) return;
        this.onClosed = onClosed;
        var shown = new ModalWindowElement(title, body, buttons?.ToList() ?? new List<BasicButtonElement>(), null, null)
        {
            IsModalQuestion = true,
        };
        shown.OnContentRehosted = host => { if (host == null) Finished(shown); };
        modal = shown;
        window.AddChild(shown, elementName);
    }

    /// <summary>Closes the dialog, if it is open.</summary>
    public void Close()
    {
        if (IsOpen) modal.Close();
        modal = null;
    }

    private void Finished(ModalWindowElement which)
    {
        if (!ReferenceEquals(which, modal) && modal != null) return;
        modal = null;
        var closed = onClosed;
        onClosed = null;
        closed?.Invoke();
    }

    /// <summary>A caption over a field.</summary>
    public static TextElement Label(string text, float x, float y, float width)
    {
        var label = new TextElement();
        label.Set<PositionTrait>(new TVVector(x, y));
        label.Set<SizeTrait>(new TVVector(width, 18));
        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        label.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.SecondaryText));
        label.Set<TextTrait>(new TVText(text ?? ""));
        return label;
    }

    /// <summary>A text box holding <paramref name="text"/>.</summary>
    public static InputFieldElement Field(string text, float x, float y, float width)
        => new(x, y, width, FieldHeight) { Text = text ?? "" };

    /// <summary>A footer button: the default one stands out.</summary>
    public static BasicButtonElement FooterButton(string label, bool isDefault, Action onClick)
    {
        var theme = StaticResources.Theme;
        var button = new BasicButtonElement(label, isDefault ? () => Color.White : () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = isDefault ? theme.PositiveButtonStates : theme.NeutralButtonStates },
            new TVVector(0, 0), new TVVector(110, 34), new TVEvent<ClickEventArgs>(_ => onClick?.Invoke()));
        button.ElementName = label;
        return button;
    }

    /// <summary>Gives <paramref name="field"/> the keyboard, its text selected so typing replaces it.</summary>
    public static void Focus(TextFieldElement field)
    {
        if (field == null) return;
        StaticResources.InputManager?.SetFocus(field);
        field.SelectAll();
    }
}
