// Stand-in for: a MIDI input device (a keyboard or controller plugged into the computer). None is here.
// When the RALRITOR_MIDI_FILE environment variable names a Standard MIDI File, this lists one input device,
// "MIDI file: <name>"; opened, it plays that file's channel messages into the program in real time (at the
// file's division and 120 BPM, the MIDI default tempo), once, as a device would send them. Closing stops it.
using System.Diagnostics;
using Selbevex.Core;
using Selbevex.Core.Midi;

namespace Stubs.Devices;

/// <summary>A MIDI input fed from a file that a setting names.</summary>
public static class MidiFileInput
{
    /// <summary>The setting naming the file the device plays.</summary>
    public const string Setting = "RALRITOR_MIDI_FILE";

    private const double MicrosecondsPerQuarter = 500_000;

    private static readonly Dictionary<string, CancellationTokenSource> playing = new(StringComparer.Ordinal);

    /// <summary>The file the setting names, when it exists.</summary>
    public static string FilePath
    {
        get
        {
            string path = Environment.GetEnvironmentVariable(Setting);
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
        }
    }

    /// <summary>The devices there are: one while the setting names a file, none otherwise.</summary>
    public static IReadOnlyList<MidiDeviceInfo> Enumerate()
    {
        string path = FilePath;
        return path == null
            ? Array.Empty<MidiDeviceInfo>()
            : new[] { new MidiDeviceInfo("midi-file:" + path, "MIDI file: " + Path.GetFileName(path)) };
    }

    /// <summary>Opens the device: its file starts playing into <paramref name="receive"/>. The reason when it can't.</summary>
    public static string Open(MidiDeviceInfo device, Action<string, MidiMessage> receive)
    {
        string path = device?.Id?.StartsWith("midi-file:", StringComparison.Ordinal) == true ? device.Id["midi-file:".Length..] : null;
        if (path == null || !File.Exists(path)) return "the MIDI file is not there";
        MidiFile file;
        try
        {
            file = MidiFile.Parse(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException)
        {
            return "not a MIDI file: " + ex.Message;
        }
        var events = file.Tracks.SelectMany(t => t.Messages).OrderBy(m => m.Tick).ToList();
        double secondsPerTick = MicrosecondsPerQuarter / 1_000_000.0 / Math.Max(1, file.TicksPerQuarter);
        var stop = new CancellationTokenSource();
        lock (playing)
        {
            if (playing.Remove(device.Id, out var old)) old.Cancel();
            playing[device.Id] = stop;
        }
        var thread = new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            foreach (var e in events)
            {
                double due = e.Tick * secondsPerTick;
                while (!stop.IsCancellationRequested && clock.Elapsed.TotalSeconds < due)
                    Thread.Sleep(Math.Clamp((int)((due - clock.Elapsed.TotalSeconds) * 1000), 1, 20));
                if (stop.IsCancellationRequested) return;
                receive(device.Id, e.Message);
            }
        })
        { IsBackground = true, Name = "MIDI file input" };
        thread.Start();
        return null;
    }

    /// <summary>Closes the device: its file stops playing.</summary>
    public static void Close(MidiDeviceInfo device)
    {
        if (device == null) return;
        lock (playing)
            if (playing.Remove(device.Id, out var stop)) stop.Cancel();
    }
}
