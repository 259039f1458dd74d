using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;
using GustUI.Managers;
using GustUI.Resources;
using RalriTor.Data;

namespace RalriTor.Data;

/// <summary>
/// Fetches the cursor art from the CDN and hands it to GustUI's
/// <see cref="CursorManager"/>.
///
/// Every failure is logged, so a missing pointer is a concrete message rather
/// than nothing. The OS pointer stays in use until the art is registered, or
/// for good after a failure.
/// </summary>
internal static class CursorLibrary
{
    const string ConfigPath = "cursors/daw-cursors.json";
    const string ImagePath = "cursors/daw-cursors.png";

    static bool started;

    /// <summary>Whether GustUI has accepted the cursor images and hotspot.</summary>
    internal static bool Ready => CursorManager.Ready;

    /// <summary>Raised after GustUI accepts the cursor atlas.</summary>
    internal static event Action Loaded;

    /// <summary>Starts the fetch the first time it is asked for. Safe to call every frame.</summary>
    internal static void EnsureLoaded(HttpClient http)
    {
        if (started || http == null)
            return;
        // Set before the fetch starts, so a failure is never retried in this process.
        started = true;
        _ = LoadAsync(http);
    }

    static async Task LoadAsync(HttpClient http)
    {
        try
        {
            // ConfigureAwait(true) returns to the calling context, so the texture is created and
            // registered there when there is one.
            var json = await http.GetStringAsync(ConfigPath).ConfigureAwait(true);
            var config = JsonSerializer.Deserialize<AtlasConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // An unusable config stops before the image is downloaded.
            if (config == null || config.CellWidth <= 0 || config.Cursors.Count == 0)
                return;

            var bytes = await http.GetByteArrayAsync(ImagePath).ConfigureAwait(true);

            // The graphics device may not exist yet; wait up to ten seconds for it.
            var wait = 0;
            // 200 waits of 50 ms give the ten seconds.
            while (wait < 200 && StaticResources.GraphicsDevice == null)
            {
                await Task.Delay(50).ConfigureAwait(true);
                wait++;
            }
            if (StaticResources.GraphicsDevice == null)
            {
                Console.WriteLine("[cursors] no GraphicsDevice after 10s; system pointer it is");
                return;
            }

            using var stream = new MemoryStream(bytes);
            var atlas = Texture2D.FromStream(StaticResources.GraphicsDevice, stream);

            var regions = new Dictionary<string, Microsoft.Xna.Framework.Rectangle>(StringComparer.OrdinalIgnoreCase);
            // Entries that are not exactly [x, y] are skipped. Each region is one cell at that
            // offset: [64, 0] with 32×32 cells gives Rectangle(64, 0, 32, 32).
            foreach (var kvp in config.Cursors)
                if (kvp.Value is { Length: 2 })
                    regions[kvp.Key] = new Microsoft.Xna.Framework.Rectangle(kvp.Value[0], kvp.Value[1], config.CellWidth, config.CellHeight);

            // One hotspot is shared by every cursor in the atlas.
            CursorManager.Register(atlas, regions, new Microsoft.Xna.Framework.Vector2(config.HotspotX, config.HotspotY));
            Console.WriteLine($"[cursors] {regions.Count} loaded, {atlas.Width}x{atlas.Height}");

            Loaded?.Invoke();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[cursors] failed: {ex.GetType().Name} {ex.Message}{(ex.InnerException == null ? "" : " <- " + ex.InnerException.GetType().Name + " " + ex.InnerException.Message)}");
        }
    }

    sealed class AtlasConfig
    {
        public int CellWidth { get; set; }
        public int CellHeight { get; set; }
        public float HotspotX { get; set; }
        public float HotspotY { get; set; }
        /// <summary>
        /// Defaults to empty so a file without "cursors" fails the Count check above.
        /// </summary>
        public Dictionary<string, int[]> Cursors { get; set; } = new();
    }
}
