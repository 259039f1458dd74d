using GustUI.Resources;
using Microsoft.Xna.Framework.Input;

namespace RalriTor;

public partial class SequencerView
{
    /// <summary>Ctrl held, read like <see cref="IsShiftDown"/>: the input manager's keyboard state, else the keyboard.</summary>
    private static bool IsCtrlDown()
    {
        var keys = StaticResources.InputManager?.CurrentKeyboardState ?? Keyboard.GetState();
        return keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
    }

    /// <summary>Alt (Option) held, read like <see cref="IsShiftDown"/>.</summary>
    private static bool IsAltDown()
    {
        var keys = StaticResources.InputManager?.CurrentKeyboardState ?? Keyboard.GetState();
        return keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt);
    }
}
