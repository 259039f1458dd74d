using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor.Data;

/// <summary>
/// The neon sign, and the smoke that hangs off it on the start page.
///
/// All three are PNGs loaded in the background the first time the start page asks for them, so the
/// page is drawn without them until they arrive.
/// </summary>
internal static class NeonLogoArt
{
    private const string Folder = "welcome/";

    // The app's shared client, handed over at startup.
    private static HttpClient? http;
    private static bool started;

    /// <summary>Null until loaded.</summary>
    internal static Texture2D? Sign { get; private set; }

    /// <summary>Null until loaded.</summary>
    internal static Texture2D? SmokeDense { get; private set; }

    internal static Texture2D? SmokeWisp { get; private set; }

    /// <summary>All three loaded.</summary>
    internal static bool Ready => Sign is not null && SmokeDense is not null && SmokeWisp is not null;

    /// <summary>Hands over the app's HttpClient, so the group has something to load from.</summary>
    internal static void Use(HttpClient client) => http = client;

    /// <summary>
    /// Starts the background load, once, provided a client has been handed over.
    /// </summary>
    internal static void EnsureLoaded()
    {
        // Without a client nothing is marked started, so a call after Use can still begin the
        // load.
        if (started || http is null)
            return;

        // Set before the load starts, so calls made while it runs start no second load. It is
        // never cleared, so a failed or abandoned load is not tried again.
        started = true;
        _ = LoadAsync(http);
    }

    private static async Task LoadAsync(HttpClient client)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the decoding below runs
            // where EnsureLoaded was called.
            var signBytes = await client.GetByteArrayAsync(Folder + "neon-logo.png").ConfigureAwait(true);
            var denseBytes = await client.GetByteArrayAsync(Folder + "smoke-dense.png").ConfigureAwait(true);
            var wispBytes = await client.GetByteArrayAsync(Folder + "smoke-wisp.png").ConfigureAwait(true);

            var device = GustUI.Resources.StaticResources.GraphicsDevice;

            // Leaving here keeps started set, so the art stays unloaded for the rest of the run.
            if (device is null)
                return;

            var sign = Decode(device, signBytes);
            // Yields between the decodes, so the three decodes run on separate turns instead of
            // one unbroken block.
            await Task.Delay(1).ConfigureAwait(true);

            var dense = Decode(device, denseBytes);
            await Task.Delay(1).ConfigureAwait(true);

            var wisp = Decode(device, wispBytes);

            // The sign goes down last, and the readiness gate on it is all the scene needs to know.
            SmokeDense = dense;
            SmokeWisp = wisp;
            Sign = sign;

            Console.WriteLine($"[neon] sign and smoke loaded in {stopwatch.Elapsed.TotalMilliseconds:0.0} ms");
        }
        catch (Exception ex)
        {
            // Without the art the start page goes on drawing without it.
            Console.WriteLine($"[neon] failed, keeping the flat mark: {ex.GetType().Name} {ex.Message}"
                + (ex.InnerException is null ? "" : $" <- {ex.InnerException.GetType().Name} {ex.InnerException.Message}"));
        }
    }

    private static Texture2D Decode(GraphicsDevice device, byte[] png)
    {
        // The stream is disposed once FromStream has returned.
        using var stream = new MemoryStream(png);
        return Texture2D.FromStream(device, stream);
    }
}
