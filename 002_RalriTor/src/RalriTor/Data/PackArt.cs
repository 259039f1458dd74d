using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor.Data;

/// <summary>Pack and plugin artwork for the Browse cards.
/// Requests come in on the UI thread, so nothing is fetched there. The bytes are fetched on
/// another thread, handed back through a lock, and decoded on the UI thread in Pump — XNA will
/// not make a texture off it.</summary>
public static class PackArt
{
    /// <summary>
    /// Only Request and Pump use resolved, asked and waiting, on the UI thread, so they take no
    /// lock. Fetch threads fill pending, which is always locked.
    /// </summary>
    static readonly Dictionary<string, Texture2D?> resolved = [];
    static readonly HashSet<string> asked = [];
    static readonly Queue<(string Key, byte[] Bytes)> pending = [];
    static readonly Dictionary<string, List<Action<Texture2D>>> waiting = [];

    /// <summary>Art for a catalogue product, looked up in the pack stores of the enabled services.</summary>
    public static void Request(Guid productId, Action<Texture2D> onArt)
    {
        if (productId == Guid.Empty) return;
        // The prefixes keep the three kinds of key apart, so a URL cannot collide with a caller's
        // byte key.
        Request("p:" + productId, () => FromCdnAsync(productId), onArt);
    }

    /// <summary>Art at a URL the host named — its own image for the pack or plugin, or a video's
    /// poster. The host has no catalogue id for those, so the art is keyed by URL.</summary>
    public static void RequestUrl(string url, Action<Texture2D> onArt)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Request("u:" + url, () => FromUrlAsync(url), onArt);
    }

    /// <summary>Bytes the caller already has — product art the catalogue hands back inline, which
    /// has nothing worth fetching in it. The key is the caller's, so the same tile resolving twice
    /// does not miss the cache.</summary>
    public static void RequestBytes(string key, byte[] bytes, Action<Texture2D> onArt)
    {
        if (string.IsNullOrEmpty(key) || bytes == null || bytes.Length == 0) return;
        Request("b:" + key, () => Task.FromResult<byte[]?>(bytes), onArt);
    }

    static void Request(string key, Func<Task<byte[]?>> fetch, Action<Texture2D> onArt)
    {
        if (onArt == null) return;
        if (resolved.TryGetValue(key, out var texture))
        {
            // A null entry means the key already failed. It is not fetched again, and its callback
            // is never called.
            if (texture != null) onArt(texture);        // resolved and nothing off the network can help
            return;
        }

        if (!waiting.TryGetValue(key, out var callers)) waiting[key] = callers = [];
        callers.Add(onArt);

        // Only the first request for a key starts a fetch. Later requests just join the waiting
        // list.
        if (asked.Add(key)) _ = FetchAsync(key, fetch);
    }

    /// <summary>Turns fetched bytes into textures and tells everyone who asked. Called from the UI thread,
    /// so nothing repaints on a fetch thread and the texture is made where XNA allows it.</summary>
    public static void Pump()
    {
        while (true)
        {
            string key;
            byte[] bytes;
            lock (pending)
            {
                // Each item is taken under the lock and decoded outside it, so fetch threads never
                // wait on decoding.
                if (pending.Count == 0) break;
                (key, bytes) = pending.Dequeue();
            }

            Texture2D? texture = null;
            try
            {
                // Without a graphics device, the key is recorded as failed for good.
                if (GustUI.Resources.StaticResources.GraphicsDevice != null)
                    using (var stream = new MemoryStream(bytes))
                        texture = Texture2D.FromStream(GustUI.Resources.StaticResources.GraphicsDevice, stream);
            }
            catch (Exception e)
            {
                // Not every answer is an image
                Console.WriteLine($"[packart] {key} decode failed: {e.Message}");
            }

            resolved[key] = texture;
            if (!waiting.Remove(key, out var callers)) continue;
            // Callers of a failed key are dropped without being called.
            if (texture == null) continue;

            // A throwing callback is ignored, so the other callers and the rest of the queue still
            // run.
            foreach (var onArt in callers)
                try { onArt(texture); }
                catch (Exception) { }
        }
    }

    static async Task FetchAsync(string key, Func<Task<byte[]?>> fetch)
    {
        byte[]? bytes = null;
        try { bytes = await fetch().ConfigureAwait(false); }
        catch (Exception e) { Console.WriteLine($"[packart] {key} fetch failed: {e.Message}"); }

        // This is enqueued even when the fetch failed. Empty bytes fail to decode, so the key is
        // still marked resolved and its waiting list cleared.
        lock (pending)
            pending.Enqueue((key, bytes ?? []));
    }

    static async Task<byte[]?> FromUrlAsync(string url)
    {
        var http = ServiceHost.Http;
        // no-network applies to every request made with the service's client, not just the catalogue's
        if (http == null || !ServiceHost.NetworkAvailable) return null;

        // a launcher offers the size it draws; never pay for the original when a thumbnail is there
        var thumbnail = Thumbnail(url);
        // If the thumbnail is missing or is not an image, the full URL is fetched.
        if (thumbnail != null && await GetAsync(http, thumbnail).ConfigureAwait(false) is { } small) return small;

        return await GetAsync(http, url).ConfigureAwait(false);
    }

    /// <summary>Pack art the way the catalogue files it. Selbevex's pack pages draw a `_tmb` thumbnail
    /// when the pack has one and fall back to the same file under its real name, because not
    /// every pack got a thumbnail made for it.</summary>
    static async Task<byte[]?> FromCdnAsync(Guid productId)
    {
        var http = ServiceHost.Http;
        if (http == null || !ServiceHost.NetworkAvailable) return null;

        var urls = await ArtUrlsAsync(productId).ConfigureAwait(false);

        // URLs are tried in order, each thumbnail before its original, and the first image found
        // wins.
        foreach (var url in urls)
        {
            // a thumbnail is the size the card actually draws — the original is several times
            // the work for a picture nobody sees at full size
            if (Thumbnail(url) is { } small && await GetAsync(http, small).ConfigureAwait(false) is { } thumb) return thumb;
            if (await GetAsync(http, url).ConfigureAwait(false) is { } full) return full;
        }

        return null;
    }

    /// <summary>Where a product's art stands, asked of the pack store of every enabled service.
    /// The first store that lists the product with images answers.</summary>
    static async Task<IReadOnlyList<string>> ArtUrlsAsync(Guid productId)
    {
        foreach (var (service, store) in ServiceHost.Registry?.PackStores() ?? [])
        {
            if (store == null || ServiceHost.Registry?.IsEnabled(service.Id) != true) continue;

            try
            {
                foreach (var product in await store.GetProductsAsync().ConfigureAwait(false))
                    if (product.Id == productId && product.ImageUrls.Count > 0) return product.ImageUrls;
            }
            catch (Exception e)
            {
                // A store that fails to list its products is skipped, and the next enabled store
                // is asked.
                Console.WriteLine($"[packart] {service.Id} could not list products for art: {e.Message}");
            }
        }

        return [];
    }

    static string? Thumbnail(string url)
    {
        // inserted before the extension, but only when the extension is on the file name and not
        // a folder earlier in the path, without which ".com/x.png" matches and mangles the host
        var dot = url.LastIndexOf('.');
        var slash = url.LastIndexOf('/');
        return dot > slash ? url[..dot] + "_tmb.jpg" : null;
    }

    static async Task<byte[]?> GetAsync(HttpClient http, string url)
    {
        try
        {
            // relative to the service's deploy, not to ours
            using var response = await http.GetAsync(ServiceHost.ResolveUrl("selbevex", url)).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return LooksLikeAnImage(bytes) ? bytes : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Whether the bytes are an image rather than a page. The deploy holds HTML and JSON
    /// beside the images, and a miss can come back as a page with a success status; handed to the
    /// decoder, that would throw. JPEG and PNG are the formats the art ships as.</summary>
    static bool LooksLikeAnImage(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 8) return false;

        bool jpeg = bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        bool png = bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
        return jpeg || png;
    }

    /// <summary>A stable colour for a key, for cards with nothing to draw.
    /// The same key always lands on the same colour, which is what makes them group on sight;
    /// hashing by hand because string.GetHashCode is randomised between processes on purpose.</summary>
    public static Color TileColour(string key, float value = 0.42f)
    {
        // This is FNV-1a over the string's UTF-16 chars. A null key hashes like an empty one.
        uint hash = 2166136261u;
        foreach (var t in key ?? "")
            hash = (hash ^ t) * 16777619u;

        // a spread of hues rather than a ramp, so neighbouring keys are not the same tint
        float hue = hash % 997 * 0.618034f % 1f * 360f;
        return FromHsv(hue, 0.55f, value);
    }

    static Color FromHsv(float hueDegrees, float saturation, float value)
    {
        float chroma = value * saturation;
        float section = hueDegrees / 60f;
        float x = chroma * (1f - Math.Abs(section % 2f - 1f));
        float m = value - chroma;

        // The section is normally 0 to 5, and the default arm takes the 300–360° sextant.
        var (red, green, blue) = (int)section switch
        {
            0 => (chroma, x, 0f),
            1 => (x, chroma, 0f),
            2 => (0f, chroma, x),
            3 => (0f, x, chroma),
            4 => (x, 0f, chroma),
            _ => (chroma, 0f, x),
        };

        // Hue 222.5 at the default value 0.42 gives chroma 0.231, m 0.189 and section 3. The
        // result is about (0.19, 0.26, 0.42).
        return new Color(red + m, green + m, blue + m);
    }
}
