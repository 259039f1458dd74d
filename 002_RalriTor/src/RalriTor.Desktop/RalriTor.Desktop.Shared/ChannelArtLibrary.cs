using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;
using GustUI.Resources;
using RalriTor.Data;

namespace RalriTor.Data;

/// <summary>
/// Downloads channel art and hands it back as a <see cref="Texture2D"/> built
/// on the thread that called <see cref="Texture"/>. Workers only download;
/// nothing creates a texture from a worker.
/// </summary>
public static class ChannelArtLibrary
{
    const string Folder = "channel-art/";
    static readonly string[] Extensions = { ".jpg", ".png", ".jpeg", ".webp" };

    static readonly Dictionary<string, Texture2D> Loaded = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> InFlight = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, byte[]> Pending = new(StringComparer.OrdinalIgnoreCase);
    /// Written by a worker, read every frame. A plain read is conclusive here:
    /// the only thread that ever empties <see cref="Pending"/> is this one.
    static int _pendingCount;
    static HttpClient _http;

    /// <summary>
    /// Picks up whatever a worker has finished since the last frame, on the
    /// calling thread, and turns it into textures.
    /// </summary>
    static void Drain()
    {
        // No lock on the common path where nothing has arrived.
        if (Volatile.Read(ref _pendingCount) == 0)
            return;
        KeyValuePair<string, byte[]>[] drained;
        lock (Pending)
        {
            // Copy and clear under the lock, then build textures outside it, so workers are never
            // blocked behind a decode.
            drained = Pending.ToArray();
            Pending.Clear();
            Volatile.Write(ref _pendingCount, 0);
        }
        foreach (var (file, data) in drained)
        {
            Texture2D texture = null;
            if (data is { Length: > 0 })
            {
                try
                {
                    using var stream = new MemoryStream(data);
                    texture = Texture2D.FromStream(StaticResources.GraphicsDevice, stream);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[art] {file} did not decode: {ex.GetType().Name} {ex.Message}");
                }
            }
            // Stored even when null, so a missing or undecodable file is never requested again.
            Loaded[file] = texture;
            InFlight.Remove(file);
        }
    }

    public static void Use(HttpClient http) => _http = http;

    /// <summary>
    /// The channel's image, or null until it arrives. A failed download is
    /// cached as null so it is not fetched again every time it is asked for.
    /// </summary>
    public static Texture2D Texture(string file)
    {
        // Drain first so art that arrived since the last call is returned by this one.
        Drain();
        // No key is marked in flight without a client, so the file is still requested once Use
        // supplies one.
        if (string.IsNullOrWhiteSpace(file) || _http == null)
            return null;
        if (Loaded.TryGetValue(file, out var tex))
            return tex;
        // Add fails while a download is running, so each file is fetched once.
        if (InFlight.Add(file))
            _ = LoadAsync(file);
        return null;
    }

    static async Task LoadAsync(string file)
    {
        byte[] bytes = null;
        // Extensions are tried in order, and the first one that downloads wins. For "a", that is
        // "channel-art/a.jpg", then ".png", and so on. If all fail, null is queued.
        foreach (var ext in Extensions)
        {
            try
            {
                bytes = await _http.GetByteArrayAsync(Folder + file + ext).ConfigureAwait(false);
            }
            catch
            {
                continue;
            }
            break;
        }
        lock (Pending)
        {
            Pending[file] = bytes;
            // Written under the same lock that Drain clears with, so a nonzero count always means
            // Pending holds something.
            Volatile.Write(ref _pendingCount, Pending.Count);
        }
    }
}
