namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// A system pointer shape. MonoGame's <see cref="MouseCursor"/> under the name the KNI runtime
/// gives it, for code written against KNI.
/// </summary>
public sealed class Cursor
{
    public Cursor(MouseCursor handle) => Handle = handle;

    /// <summary>The MonoGame cursor this stands for.</summary>
    public MouseCursor Handle { get; }

    /// <summary>Makes this the window's pointer.</summary>
    public void Use() => Mouse.SetCursor(Handle);
}

/// <summary>The system's standard pointer shapes.</summary>
public static class Cursors
{
    public static Cursor Arrow { get; } = new(MouseCursor.Arrow);
    public static Cursor IBeam { get; } = new(MouseCursor.IBeam);
    public static Cursor Wait { get; } = new(MouseCursor.Wait);
    public static Cursor Crosshair { get; } = new(MouseCursor.Crosshair);
    public static Cursor Hand { get; } = new(MouseCursor.Hand);
    public static Cursor No { get; } = new(MouseCursor.No);
    public static Cursor SizeAll { get; } = new(MouseCursor.SizeAll);
    public static Cursor SizeNS { get; } = new(MouseCursor.SizeNS);
    public static Cursor SizeWE { get; } = new(MouseCursor.SizeWE);
    public static Cursor SizeNWSE { get; } = new(MouseCursor.SizeNWSE);
    public static Cursor SizeNESW { get; } = new(MouseCursor.SizeNESW);
}
