// Stand-in for: an audio capture device (a microphone or a line input). None is here.
// When the RALRITOR_AUDIO_INPUT_FILE environment variable names a WAV file, the program's capture hooks are this
// device: started, it delivers that file's frames, mixed to mono, in real time on its own clock (counted from the
// start), once, then silence, as a device goes on sending. A missing file or one that is not audio fails the start
// with the reason. Stopping closes it.
using System.Diagnostics;
using System.Globalization;
using Selbevex.Audio;

namespace Stubs.Devices;

/// <summary>An audio capture device fed from a WAV file that a setting names.</summary>
public static class WavFileCapture
{
    /// <summary>The setting naming the file the device delivers.</summary>
    public const string Setting = "RALRITOR_AUDIO_INPUT_FILE";

    private static readonly object sync = new();
    private static float[] samples;
    private static int rate;
    private static long startedAt;
    private static long delivered;
    private static string name = "";
    private static string lastError = "";

    /// <summary>Whether the setting names a file (there or not): then this device stands in for the capture device.</summary>
    public static bool Named => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Setting));

    /// <summary>Opens the device: its file starts playing in. Null when it runs, else the reason.</summary>
    public static string Start()
    {
        string path = Environment.GetEnvironmentVariable(Setting);
        lock (sync)
        {
            if (samples != null) return null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return lastError = "the audio input file is not there: " + path;
            (byte[] Pcm, int SampleRate, long Frames) audio;
            try
            {
                audio = WavDecoder.Decode(File.ReadAllBytes(path));
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException)
            {
                return lastError = "not an audio file: " + ex.Message;
            }
            var mono = new float[audio.Frames];
            for (int i = 0; i < mono.Length; i++)
                mono[i] = (BitConverter.ToInt16(audio.Pcm, i * 4) + BitConverter.ToInt16(audio.Pcm, i * 4 + 2)) / 65536f;
            samples = mono;
            rate = audio.SampleRate;
            name = Path.GetFileName(path);
            delivered = 0;
            lastError = "";
            startedAt = Stopwatch.GetTimestamp();
            return null;
        }
    }

    /// <summary>Closes the device.</summary>
    public static void Stop()
    {
        lock (sync) samples = null;
    }

    /// <summary>Takes up to <paramref name="max"/> mono samples that are due by now; how many it wrote.</summary>
    public static int Drain(float[] destination, int max)
    {
        lock (sync)
        {
            if (samples == null) return 0;
            int take = (int)Math.Clamp(FramesAt(Stopwatch.GetTimestamp()) - delivered, 0, Math.Min(max, destination.Length));
            for (int i = 0; i < take; i++)
            {
                long at = delivered + i;
                destination[i] = at < samples.Length ? samples[at] : 0f;
            }
            delivered += take;
            return take;
        }
    }

    /// <summary>The file's rate while open, else 0.</summary>
    public static int SampleRate()
    {
        lock (sync) return samples == null ? 0 : rate;
    }

    /// <summary>The device's clock: frames it has produced by now, and the time (Stopwatch ticks) that is of.</summary>
    public static (long FramesNow, long Timestamp) Clock()
    {
        lock (sync)
        {
            if (samples == null) return (0, 0);
            long now = Stopwatch.GetTimestamp();
            return (FramesAt(now), now);
        }
    }

    /// <summary>What the device is doing, as the capture status reads it.</summary>
    public static string Status()
    {
        lock (sync)
        {
            if (samples == null) return lastError.Length == 0 ? "idle" : "error: " + lastError;
            return "capturing rate=" + rate.ToString(CultureInfo.InvariantCulture) + " device=\"file: " + name + "\" captured="
                + delivered.ToString(CultureInfo.InvariantCulture) + " of " + samples.Length.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static long FramesAt(long timestamp) => (timestamp - startedAt) * rate / Stopwatch.Frequency;
}
