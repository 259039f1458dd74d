/*
 * Loads the numbered welcome background textures into the caller's array. When an HttpClient was
 * registered through Use, each .xnb file is downloaded first and served from memory by a
 * ContentManager subclass; otherwise the given ContentManager loads them directly. Textures go
 * into a temporary array and are copied into sheets only after every one has loaded, so any error
 * leaves sheets untouched and is only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor.Data;

// Loads the welcome background sheets. When `Use` has set a client before LoadAsync, each sheet is
// fetched over HTTP first and loaded from memory. A failed load keeps the default gradient.
internal static class WelcomeBackgroundLoader
{
    private static HttpClient? http;
    /// <summary>
    /// Holds the last prefetched manager so the one that loaded the textures stays referenced after
    /// LoadAsync returns; each HTTP load replaces it.
    /// </summary>
    private static ContentManager? keep;

    internal static void Use(HttpClient client) => http = client;

    internal static async Task LoadAsync(ContentManager content, Texture2D[] sheets)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            ContentManager source = content;
            if (http != null)
            {
                // Keys compare ordinally ignoring case, so an asset name that differs only in case
                // still finds its bytes.
                var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < sheets.Length; i++)
                {
                    string asset = "WelcomeBackground" + i;
                    // Downloads run one after another; with three sheets, WelcomeBackground0.xnb
                    // to WelcomeBackground2.xnb are fetched under RootDirectory, and any failed
                    // request goes to the catch before anything is loaded.
                    files[asset] = await http.GetByteArrayAsync(
                        content.RootDirectory + "/" + asset + ".xnb").ConfigureAwait(true);
                }
                ContentManager prefetched = new PrefetchedContent(content.ServiceProvider, content.RootDirectory, files);
                keep = prefetched;
                source = prefetched;
            }
            // Filling a temporary array first means a failure on, say, the third sheet leaves
            // every entry of sheets as it was.
            var loaded = new Texture2D[sheets.Length];
            for (int i = 0; i < sheets.Length; i++)
            {
                loaded[i] = source.Load<Texture2D>("WelcomeBackground" + i);
            }
            Array.Copy(loaded, sheets, loaded.Length);
            // Reads loaded[0], so an empty sheets array throws here and is reported by the catch
            // as a load failure.
            Console.WriteLine($"[background] {sheets.Length} sheets {loaded[0].Width}x{loaded[0].Height} {loaded[0].Format}, "
                + $"{(http != null ? "fetched and " : "")}loaded in {watch.Elapsed.TotalMilliseconds:0.0} ms");
        }
        catch (Exception exception)
        {
            // The inner exception's type and message are appended where present, because a
            // wrapping exception's own message may not name the cause.
            Console.WriteLine("[background] failed to load, keeping the default gradient: " + exception.Message
                + (exception.InnerException != null
                    ? " (" + exception.InnerException.GetType().Name + ": " + exception.InnerException.Message + ")"
                    : ""));
        }
    }

    // Serves files that were already fetched. Anything it is not holding fails to load.
    private sealed class PrefetchedContent : ContentManager
    {
        private readonly Dictionary<string, byte[]> files;

        public PrefetchedContent(IServiceProvider services, string root, Dictionary<string, byte[]> files)
            : base(services, root)
        {
            this.files = files;
        }

        protected override Stream OpenStream(string assetName)
        {
            if (files.TryGetValue(assetName, out byte[]? bytes))
            {
                // A new read-only stream is made over the stored bytes on each call.
                return new MemoryStream(bytes, writable: false);
            }
            throw new ContentLoadException("not prefetched: " + assetName);
        }
    }
}
