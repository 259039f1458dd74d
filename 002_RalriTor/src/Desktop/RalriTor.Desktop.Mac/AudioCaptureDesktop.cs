/*
 * Captures audio from the default input device through the framework Microphone, or through
 * OpenAlCapture when the framework refuses the device. A background poll thread reads 16-bit PCM
 * bytes, converts them to floats and appends them to a ring buffer sized to sixty seconds at the
 * device rate. Drain empties that ring, and Status and Clock report on it. Install registers these
 * methods with AudioCapture when the module loads, and every piece of shared state is read and
 * written under sync.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework.Audio;

namespace RalriTor.Audio;

/// <summary>
/// Device capture: framework <see cref="Microphone"/> first, then an
/// <see cref="OpenAlCapture"/> fallback for inputs the framework rejects. Both feed
/// mono float samples at the device rate.
/// </summary>
internal static class AudioCaptureDesktop
{
    /// <summary>
    /// The poller sleeps this long between reads, so each read collects whatever the device
    /// gathered in the meantime.
    /// </summary>
    private const int PollIntervalMs = 20;
    /// <summary>
    /// The ring holds this many seconds at the capture rate; at 48000 Hz it is 2,880,000 floats.
    /// </summary>
    private const int QueueSeconds = 60;
    private static readonly TimeSpan DeviceBuffer = TimeSpan.FromMilliseconds(100);

    private static readonly object sync = new();
    private static Microphone? microphone;
    private static OpenAlCapture? openAl;
    /// <summary>
    /// The ring's fields: writePos is the next slot to fill, readPos is the oldest unread sample,
    /// and queued is the unread count.
    /// </summary>
    private static float[] queue = Array.Empty<float>();
    private static byte[] deviceBytes = Array.Empty<byte>();
    private static Thread? pollThread;
    private static volatile bool running;
    private static int readPos;
    private static int writePos;
    private static int queued;
    /// <summary>Total samples the device has produced since capture started.</summary>
    private static long captured;
    /// <summary>
    /// Counts the samples overwritten by an overrun before Drain could take them.
    /// </summary>
    private static long dropped;
    /// <summary>
    /// Largest absolute sample value since the last Drain.
    /// </summary>
    private static float peak;
    /// <summary>
    /// Stopwatch timestamp of the latest non-empty read, or 0 before the first one.
    /// </summary>
    private static long lastArrival;
    private static string lastError = string.Empty;

    /// <summary>
    /// Runs when the assembly loads, so the AudioCapture hooks point here before any capture call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Install()
    {
        AudioCapture.DesktopStart = Start;
        AudioCapture.DesktopStop = Stop;
        AudioCapture.DesktopDrain = Drain;
        AudioCapture.DesktopSampleRate = CurrentRate;
        AudioCapture.DesktopStatus = Status;
        AudioCapture.DesktopClock = Clock;
    }

    private static bool IsOpen => openAl is not null || microphone is not null;
    /// <summary>
    /// Returns 0 when no device is open.
    /// </summary>
    private static int CurrentRate() => openAl?.SampleRate ?? microphone?.SampleRate ?? 0;

    private static string? Start()
    {
        lock (sync)
        {
            // When capture is already running, this reports success without reopening the device.
            if (IsOpen) return null;

            // The enumeration itself may throw on a machine with no capture device;
            // record the reason instead.
            Microphone? device;
            try { device = Microphone.Default; }
            catch (Exception e)
            {
                lastError = "audio device enumeration failed: " + e.Message;
                return lastError;
            }

            if (device is null) { lastError = "no capture device"; return lastError; }

            // If the framework microphone refuses the device, fall back to OpenAL at the
            // same rate.
            try
            {
                device.BufferDuration = DeviceBuffer;
                device.BufferReady += OnBufferReady;
                device.Start();
            }
            catch (Exception ex)
            {
                // Detaches the handler so the rejected device keeps no reference to it.
                try { device.BufferReady -= OnBufferReady; } catch (Exception) { }
                var fallback = OpenAlCapture.TryOpen(device.SampleRate, DeviceBuffer, out var openAlReason);
                if (fallback is null)
                {
                    lastError = ex.Message + " (fallback: " + openAlReason + ")";
                    return lastError;
                }
                Console.WriteLine("[capture] framework microphone failed (" + ex.Message +
                    "); opened \"" + fallback.Name + "\" through OpenAL at " +
                    fallback.SampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Hz " +
                    (fallback.Channels == 2 ? "stereo, downmixed" : "mono"));
                openAl = fallback;
                BeginCapture(fallback.SampleRate);
                return null;
            }

            microphone = device;
            BeginCapture(device.SampleRate);
            return null;
        }
    }

    private static void BeginCapture(int deviceRate)
    {
        // The rate is floored at 8000, so a zero or tiny rate still gets usable buffers.
        var rate = Math.Max(8000, deviceRate);
        queue = new float[rate * QueueSeconds];
        // This is the byte count for 100 ms times 2 times 2. At 48000 Hz that is 4800 × 4 = 19,200
        // bytes, so one read yields at most 9,600 samples.
        deviceBytes = new byte[(int)(rate * DeviceBuffer.TotalSeconds) * 2 * 2];
        // Counters start from zero for each session, so Status and Clock describe only the current
        // capture.
        readPos = 0; writePos = 0; queued = 0; captured = 0; dropped = 0; lastArrival = 0; peak = 0; lastError = string.Empty;
        running = true;
        pollThread = new Thread(PollLoop) { IsBackground = true, Name = "selbevex audio capture" };
        pollThread.Start();
    }

    private static void Stop()
    {
        Thread? thread;
        Microphone? device;
        OpenAlCapture? alDevice;
        lock (sync)
        {
            // Cleared inside the lock so the poll loop exits at its next check.
            running = false;
            thread = pollThread;
            device = microphone;
            pollThread = null;
            microphone = null;
            alDevice = openAl;
            openAl = null;
        }
        // A thread cannot join itself, and PollLoop's error path calls Stop from the poll thread.
        if (thread != Thread.CurrentThread) thread?.Join(500); // never block the UI thread indefinitely on device teardown
        if (device is not null)
        {
            try { device.Stop(); } catch (Exception) { }
            try { device.BufferReady -= OnBufferReady; } catch (Exception) { }
        }
        if (alDevice is not null)
        {
            try { alDevice.Stop(); } catch (Exception) { }
        }
        // The buffers are emptied after the devices stop, so Pump's and Drain's empty-length
        // guards make late calls return early.
        lock (sync)
        {
            queue = Array.Empty<float>();
            deviceBytes = Array.Empty<byte>();
            readPos = 0; writePos = 0; queued = 0;
        }
    }

    /// <summary>
    /// Exists only so Start has a handler to subscribe.
    /// </summary>
    private static void OnBufferReady(object? sender, EventArgs e) { /* samples are pulled by the poller */ }

    private static void PollLoop()
    {
        while (running)
        {
            try { Pump(); }
            catch (Exception e)
            {
                lock (sync) lastError = e.Message;
                // Only the current poll thread tears capture down; an older thread replaced by a
                // restart just exits.
                if (Volatile.Read(ref pollThread) == Thread.CurrentThread) Stop();
                break;
            }
            Thread.Sleep(PollIntervalMs);
        }
    }

    private static void Pump()
    {
        Microphone? device;
        byte[] bytes;
        OpenAlCapture? alDevice;
        // The references are taken under the lock, and the device read runs outside it, so Drain
        // and Status are not blocked by GetData.
        lock (sync) { device = microphone; bytes = deviceBytes; alDevice = openAl; }
        if (bytes.Length == 0) return; // stopped between the entry guard and here
        int read;
        if (device is not null) read = device.GetData(bytes, 0, bytes.Length);
        else if (alDevice is not null) read = alDevice.Read(bytes);
        else return;
        // Fewer than two bytes cannot form one sample.
        if (read < 2) return; // no device, or nothing captured yet; nothing to record
        var now = Stopwatch.GetTimestamp();
        lock (sync)
        {
            if (queue.Length == 0) return; // stopped between the reads above and here
            var samples = read / 2;
            var p = peak;
            for (var i = 0; i < samples; i++)
            {
                // Dividing by 32768 maps the range -32768..32767 onto -1..just under 1.
                var sample = BitConverter.ToInt16(bytes, i * 2) / 32768f;
                queue[writePos] = sample;
                writePos = writePos + 1 == queue.Length ? 0 : writePos + 1;
                var magnitude = sample < 0 ? -sample : sample;
                if (magnitude > p) p = magnitude;
            }
            peak = p;
            captured += samples;
            queued += samples;
            lastArrival = now;
            // With a 480,000-slot ring already full, a 4,800-sample read makes queued 484,800.
            // That adds 4,800 to dropped, caps queued at 480,000, and moves readPos to writePos,
            // so the oldest kept sample is the one just after the newest.
            if (queued > queue.Length) // overrun: keep the most recent audio
            {
                dropped += queued - queue.Length;
                queued = queue.Length;
                readPos = writePos;
            }
        }
    }

    private static (long Captured, long LastArrival) Clock()
    {
        // Both values are read under one lock so the count and its arrival time match.
        lock (sync) return (captured, lastArrival);
    }

    private static int Drain(float[] destination, int max)
    {
        lock (sync)
        {
            if (queue.Length == 0 || queued <= 0) return 0; // capture ended between the timer's checks
            // The amount taken is bounded by the caller's max, the destination's length and the
            // unread count.
            var take = Math.Min(Math.Min(max, destination.Length), queued);
            for (var i = 0; i < take; i++)
            {
                destination[i] = queue[readPos];
                readPos = readPos + 1 == queue.Length ? 0 : readPos + 1;
            }
            queued -= take;
            // Resetting here makes the peak in Status cover only the audio since the previous
            // Drain.
            peak = 0;
            return take;
        }
    }

    private static string Status()
    {
        lock (sync)
        {
            // When nothing is open, this reports the last error if one was recorded and "idle"
            // otherwise.
            if (!IsOpen) return string.IsNullOrEmpty(lastError) ? "idle" : "error: " + lastError;
            var name = microphone is not null ? microphone.Name : string.Empty;
            // An OpenAL device replaces the name and notes whether its stereo input is downmixed.
            if (openAl is not null) name = openAl.Name + (openAl.Channels == 2 ? " (OpenAL stereo, downmixed)" : " (OpenAL)");
            return "capturing rate=" + CurrentRate() + " device=\"" + name +
                "\" queued=" + queued + " captured=" + captured + " dropped=" + dropped +
                " peak=" + peak.ToString("F4", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
