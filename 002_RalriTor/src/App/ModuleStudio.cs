using GustUI.Managers;

namespace RalriTor;

/// <summary>The module studio's pointer gestures: which modifier keys shape a touch on a panel control.</summary>
public static class ModuleStudio
{
    /// <summary>Held for fine moves: a touch goes a fraction of the way (<see cref="TargetMath"/>).</summary>
    public const int Shift = 1;
    public const int Control = 2;
    public const int Alt = 4;
    public const int Command = 8;

    /// <summary>The modifier keys held now, as <see cref="Shift"/>, <see cref="Control"/>, <see cref="Alt"/> and <see cref="Command"/> bits.</summary>
    public static int ModifierStateForTouch() =>
        (InputManager.IsModifierHeld(InputManager.KeyboardModifiers.Shift) ? Shift : 0)
        | (InputManager.IsModifierHeld(InputManager.KeyboardModifiers.Control) ? Control : 0)
        | (InputManager.IsModifierHeld(InputManager.KeyboardModifiers.Alt) ? Alt : 0)
        | (InputManager.IsModifierHeld(InputManager.KeyboardModifiers.Command) ? Command : 0);
}
