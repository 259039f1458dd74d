using System.Diagnostics;
using System.Text.Json.Nodes;

namespace GustUI.Managers;

/// <summary>
/// What each frame costs: the time between frames, the time spent reading input and delivering
/// it, and the time spent drawing the tree, with the triangles drawn. Measured while
/// <see cref="Enabled"/>; the latest numbers are in <see cref="LastReport"/>.
/// </summary>
public static class FrameProfiler
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static double lastFrameStart = -1;
    private static double drawStart;
    private static double frameMs, inputMs, drawMs, worstFrameMs, averageFrameMs;
    private static int triangles;
    private static long frames;

    public static bool Enabled { get; set; }

    /// <summary>The last frame's costs, in milliseconds, as a fresh JSON object.</summary>
    public static JsonObject LastReport => new()
    {
        ["enabled"] = Enabled,
        ["frames"] = frames,
        ["frameMs"] = Math.Round(frameMs, 3),
        ["averageFrameMs"] = Math.Round(averageFrameMs, 3),
        ["worstFrameMs"] = Math.Round(worstFrameMs, 3),
        ["fps"] = averageFrameMs > 0 ? Math.Round(1000.0 / averageFrameMs, 1) : 0,
        ["inputMs"] = Math.Round(inputMs, 3),
        ["drawMs"] = Math.Round(drawMs, 3),
        ["triangles"] = triangles,
    };

    internal static void InputTook(double ms)
    {
        if (Enabled) inputMs = ms;
    }

    internal static void DrawBegan()
    {
        // Resetting here keeps the first frame after re-enabling from counting the time spent
        // disabled.
        if (!Enabled) { lastFrameStart = -1; return; }
        double now = clock.Elapsed.TotalMilliseconds;
        if (lastFrameStart >= 0)
        {
            frameMs = now - lastFrameStart;
            // This is a moving average with 5% weight on the newest frame. The first frame seeds
            // it.
            averageFrameMs = averageFrameMs <= 0 ? frameMs : averageFrameMs * 0.95 + frameMs * 0.05;
            // The worst value decays 0.1% a frame so old spikes fade. For example, 50 ms is about
            // 18.4 ms after 1000 frames.
            worstFrameMs = Math.Max(worstFrameMs * 0.999, frameMs);
        }
        lastFrameStart = now;
        // Frame time and draw time are both measured from this call.
        drawStart = now;
        frames++;
    }

    internal static void DrawEnded(int trianglesDrawn)
    {
        if (!Enabled) return;
        drawMs = clock.Elapsed.TotalMilliseconds - drawStart;
        triangles = trianglesDrawn;
    }
}
