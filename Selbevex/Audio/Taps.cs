using System.Diagnostics;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Where a tap listens: a component or device, and which side of it ("in" or "out").</summary>
public readonly record struct TapAddress(Guid Module, string Ports);

/// <summary>The tap addresses of devices and components.</summary>
public static class TapAddresses
{
    public const string In = "in";
    public const string Out = "out";

    public static TapAddress DeviceInput(ChainDevice device) => new(device.Id, In);

    public static TapAddress DeviceOutput(ChainDevice device) => new(device.Id, Out);

    public static TapAddress ComponentInput(ModuleInstance component) => new(component.Id, In);

    public static TapAddress ComponentOutput(ModuleInstance component) => new(component.Id, Out);
}

/// <summary>
/// The live renderer's audio at chosen points, for scopes and meters: what a device or component took in and gave
/// out, mono, stamped with the renderer's stream position. The renderer writes only while the UI wants taps.
/// </summary>
public static class AudioTaps
{
    // Longer than the render-ahead pump runs ahead of the speakers (its ring holds 33075 frames), so the heard frame is still held.
    private const int RingSize = 65536;
    private static long wantedUntil;
    private static readonly Dictionary<(Guid Channel, Guid Module, string Ports), Ring> rings = [];
    private static readonly object gate = new();

    private sealed class Ring
    {
        public readonly float[] Samples = new float[RingSize];
        /// <summary>The stream frame after the last sample written.</summary>
        public long End = -1;
    }

    /// <summary>Says a view is showing tapped audio now; the taps stay on for a moment after the last call.</summary>
    public static void WantLive() => Volatile.Write(ref wantedUntil, Environment.TickCount64 + 1500);

    public static bool AnyWanted() => Environment.TickCount64 < Volatile.Read(ref wantedUntil);

    /// <summary>Records a block of a point's audio, from stream frame <paramref name="streamStart"/>.</summary>
    public static void Write(Guid channel, Guid module, string ports, float[] left, float[] right, int frames, long streamStart)
    {
        Ring? ring;
        lock (gate)
        {
            if (!rings.TryGetValue((channel, module, ports), out ring)) rings[(channel, module, ports)] = ring = new Ring();
        }
        lock (ring)
        {
            if (ring.End >= 0 && streamStart != ring.End) Array.Clear(ring.Samples);
            for (var i = 0; i < frames; i++)
                ring.Samples[(int)((streamStart + i) % RingSize)] = (left[i] + right[i]) * 0.5f;
            ring.End = streamStart + frames;
        }
    }

    /// <summary>
    /// Copies the tapped samples that end at stream frame <paramref name="streamPosition"/> (the newest ones when it is
    /// negative) into <paramref name="dest"/>; returns how many were copied. <paramref name="ports"/> null reads "out".
    /// </summary>
    public static int Read(Guid channelId, Guid moduleInstanceId, string? ports, float[] dest, long streamPosition)
    {
        WantLive();
        Ring? ring;
        lock (gate)
            if (!rings.TryGetValue((channelId, moduleInstanceId, ports ?? TapAddresses.Out), out ring)) return 0;
        lock (ring)
        {
            if (ring.End < 0) return 0;
            var end = streamPosition < 0 ? ring.End : Math.Min(streamPosition, ring.End);
            if (ring.End - end >= RingSize) return 0;
            var count = (int)Math.Min(dest.Length, Math.Min(end, RingSize - (ring.End - end)));
            if (count <= 0) return 0;
            var start = end - count;
            for (var i = 0; i < count; i++) dest[i] = ring.Samples[(int)((start + i) % RingSize)];
            if (count < dest.Length) Array.Clear(dest, count, dest.Length - count);
            return count;
        }
    }

    /// <summary>Forgets every tap; a new song starts none.</summary>
    internal static void Clear()
    {
        lock (gate) rings.Clear();
    }
}

/// <summary>
/// Whether the renderer measures what each channel and device costs: on by the player's preference, or while a
/// control session asks for it.
/// </summary>
public static class AudioCostProfiler
{
    private static bool preference;
    private static bool? session;

    public static bool Enabled => session ?? preference;

    public static void ApplyPreference(bool on) => preference = on;

    /// <summary>A control session's own setting, which wins while it lasts; ending it returns to the preference.</summary>
    public static void SetSessionOverride(bool active, bool preferenceNow)
    {
        preference = preferenceNow;
        session = active ? true : null;
    }
}

/// <summary>
/// Where the engine reports its timed spans: the host installs its telemetry's begin and end, the engine calls them
/// around its own work.
/// </summary>
public static class AudioProbe
{
    public static Action<string>? Begin { get; set; }
    public static Action<string>? End { get; set; }

    /// <summary>A span that ends when disposed; nothing when no telemetry is installed.</summary>
    internal static Span Scope(string tag)
    {
        Begin?.Invoke(tag);
        return new Span(tag);
    }

    internal readonly struct Span(string tag) : IDisposable
    {
        public void Dispose() => End?.Invoke(tag);
    }

    internal static long Now => Stopwatch.GetTimestamp();
}

/// <summary>
/// The engine's side of automation recording: the host says whether a recording pass is running and what to do when
/// a control gesture ends, and the module surfaces tell it when one does.
/// </summary>
public static class Engine
{
    /// <summary>Whether automation is being recorded now; the host installs it.</summary>
    public static Func<bool>? Recording { get; set; }

    /// <summary>What ends a touched control's recording; the host installs it.</summary>
    public static Action? GestureEnded { get; set; }

    public static bool IsRecording => Recording?.Invoke() ?? false;

    /// <summary>A control the player held has been let go: its lane stops recording (Touch) or holds (Latch).</summary>
    public static void RecordGestureEnd() => GestureEnded?.Invoke();
}
