using GustUI.Elements;
using Microsoft.Xna.Framework;

namespace GustUI.TraitValues;

/// <summary>A file dropped (or being dragged) onto the window.</summary>
public sealed class DroppedFileEventArgs
{
    private readonly byte[] bytes;

    public DroppedFileEventArgs(string name, string path, byte[] bytes, Vector2? point)
    {
        Name = name ?? "";
        Path = path ?? "";
        this.bytes = bytes;
        Point = point;
    }

    /// <summary>The file's name, with its extension.</summary>
    public string Name { get; }

    /// <summary>Where the file is, or a handle naming it; may be empty when only bytes came.</summary>
    public string Path { get; }

    /// <summary>Where it was dropped, in window coordinates, when known.</summary>
    public Vector2? Point { get; }

    /// <summary>The file's contents: the bytes that came with the drop, else read from <see cref="Path"/>. Throws when the file can't be read.</summary>
    public byte[] Bytes => bytes ?? File.ReadAllBytes(Path);

    /// <summary>Whether the drop point lies on <paramref name="element"/>.</summary>
    public bool Over(Element element) => Point is Vector2 p && element != null && element.IsShown && element.Contains(p);
}

/// <summary>What an element does with files dropped on it: which it takes, and the handlers.</summary>
public sealed class TVFileDrop : TraitValue
{
    private readonly Func<string, bool> accepts;
    private readonly Action<DroppedFileEventArgs> onDrop;

    public TVFileDrop(Func<string, bool> accepts, Action<DroppedFileEventArgs> onDrop)
    {
        this.accepts = accepts ?? (_ => true);
        this.onDrop = onDrop;
    }

    /// <summary>Takes files whose extension is one of <paramref name="extensions"/> (".png"; "*" for any).</summary>
    public static TVFileDrop For(IEnumerable<string> extensions, Action<DroppedFileEventArgs> onDrop)
    {
        var list = (extensions ?? Array.Empty<string>()).Select(e => e.StartsWith('.') || e == "*" ? e.ToLowerInvariant() : "." + e.ToLowerInvariant()).ToArray();
        return new TVFileDrop(name => list.Contains("*") || list.Contains(ExtensionOf(name)), onDrop);
    }

    /// <summary>The lower-case extension of <paramref name="name"/>, with its dot; "" when it has none.</summary>
    public static string ExtensionOf(string name) => System.IO.Path.GetExtension(name ?? "").ToLowerInvariant();

    /// <summary>Called while a file is dragged over the element.</summary>
    public Action<DroppedFileEventArgs> DragOver { get; set; }

    /// <summary>Called when a drag that was over the element leaves it or ends without a drop.</summary>
    public Action DragLeave { get; set; }

    public bool Accepts(string name) => accepts(name ?? "");

    public void Drop(DroppedFileEventArgs file) => onDrop?.Invoke(file);
}
