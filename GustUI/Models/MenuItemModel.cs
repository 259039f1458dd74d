using GustUI.Managers;
using GustUI.TraitValues;

namespace GustUI.Models;

/// <summary>
/// One row of a popup or menu-bar menu. A row whose text is empty or "-" is a separator; a row
/// with <see cref="SubItems"/> opens a submenu instead of running its action.
/// </summary>
public sealed class MenuItemModel
{
    public string Text { get; set; } = "";

    /// <summary>Asked each time the menu is drawn, when set, instead of <see cref="Text"/>.</summary>
    public Func<string> TextWhen { get; set; }

    /// <summary>A number the owner tells rows apart by.</summary>
    public int Key { get; set; }

    /// <summary>Whether the row shows a check mark.</summary>
    public bool IsChecked { get; set; }

    /// <summary>What choosing the row does, for owners that need no click details; runs after <see cref="Action"/>.</summary>
    public Action OnClick { get; set; }

    /// <summary>An icon character (see <see cref="UIFont.Icon"/>), or null.</summary>
    public string Icon { get; set; }

    /// <summary>What choosing the row does.</summary>
    public Action<ClickEventArgs> Action { get; set; }

    /// <summary>Whether the row can be chosen; a disabled row is drawn faded.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Asked each time the menu is drawn, when set, instead of <see cref="Enabled"/>.</summary>
    public Func<bool> EnabledWhen { get; set; }

    /// <summary>The rows of the submenu this row opens.</summary>
    public List<MenuItemModel> SubItems { get; set; }

    /// <summary>The shortcut shown at the row's right; it is bound by whoever owns the action.</summary>
    public InputManager.KeyboardShortcut Shortcut { get; set; }

    /// <summary>The text shown now.</summary>
    public string CurrentText => TextWhen?.Invoke() ?? Text ?? "";

    public bool IsSeparator => TextWhen == null && (string.IsNullOrEmpty(Text) || Text == "-");

    public bool HasSubmenu => SubItems is { Count: > 0 };

    public bool IsEnabled => EnabledWhen?.Invoke() ?? Enabled;
}
