namespace GustUI.Constants;

/// <summary>The mouse buttons the toolkit tells apart.</summary>
public enum MouseButton
{
    Left,
    Right,
    Middle,
}
