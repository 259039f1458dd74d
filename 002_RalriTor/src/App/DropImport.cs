using System.Collections.Concurrent;
using Microsoft.Xna.Framework;

namespace RalriTor.Data;

/// <summary>
/// The files dropped onto the window, queued as they arrive (from the window's drop event, on whatever thread
/// it fires) and taken on the game thread by <see cref="FileDrops.Pump"/>, which routes each to where it lands.
/// </summary>
public static class DropImport
{
    /// <summary>One dropped file: its name, where it is, its bytes when they came with it, and where it was dropped.</summary>
    public sealed class Dropped
    {
        public Dropped(string name, string path, byte[]? bytes, Vector2? point)
        {
            Name = name;
            Path = path;
            Bytes = bytes;
            Point = point;
        }

        public string Name { get; }
        public string Path { get; }
        public byte[]? Bytes { get; }

        /// <summary>Where it was dropped, in GustUI units; null when the drop gave no point.</summary>
        public Vector2? Point { get; }
    }

    private static readonly ConcurrentQueue<Dropped> queue = new();

    /// <summary>Queues a file the system dropped on the window, at <paramref name="point"/> (GustUI units) when known, else where the mouse is.</summary>
    public static void Queue(string path, Vector2? point = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        string name = System.IO.Path.GetFileName(path);
        queue.Enqueue(new Dropped(string.IsNullOrEmpty(name) ? path : name, path, null, point ?? FileDrops.MousePoint()));
    }

    /// <summary>The next dropped file, or null when none is waiting.</summary>
    public static Dropped? Take() => queue.TryDequeue(out var dropped) ? dropped : null;

    /// <summary>
    /// Drops an existing file on the window at client point (<paramref name="clientX"/>, <paramref name="clientY"/>)
    /// the way the window's drop event does. No system drag runs here (that is the macOS host's), so the first answer
    /// is false; the second says the drop was delivered to the queue.
    /// </summary>
    public static (bool MacCompleted, bool SdlDelivered) SimulateOsDrag(string path, int clientX, int clientY)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("No such file to drop.", path);
        Queue(path, FileDrops.ClientToGustUi(clientX, clientY));
        return (false, true);
    }
}
