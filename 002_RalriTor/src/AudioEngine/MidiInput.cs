using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Threading;
using Selbevex.Core;
using Selbevex.Core.Midi;

namespace RalriTor.Audio;

/// <summary>
/// MIDI in: every platform port's devices, one shared router.
///
/// Threading: port threads (or PumpWeb in the browser) parse bytes and feed the router under
/// <see cref="routeLock"/>. Control changes other than the sustain pedal cross to the pump on
/// <see cref="controls"/>, where MIDI learn applies them. The device list, open set, open errors and the
/// activity table are under <see cref="sync"/>.
///
/// Delivery: the sink offers each note to LiveAudition.TryNoteOn right away; a note it declines is queued,
/// and the pump plays the latest one as a preview.
/// </summary>
public static partial class MidiInput
{
    public const string ControlApiDevice = "control-api";

    /// <summary>Set by the desktop backend: enumerate the inputs it can see.</summary>
    public static Func<IReadOnlyList<MidiDeviceInfo>>? DesktopEnumerate { get; set; }

    /// <summary>Set by the desktop backend. Open one device; returns an error description, or null on success.</summary>
    public static Func<MidiDeviceInfo, string?>? DesktopOpen { get; set; }

    /// <summary>Set by the desktop backend. Close what <see cref="DesktopOpen"/> opened.</summary>
    public static Action<MidiDeviceInfo>? DesktopClose { get; set; }

    /// <summary>Which API is delivering MIDI, for the preferences screen.</summary>
    public static string BackendName { get; set; }

    /// <summary>Fires from the pump after the device list or the set of open devices changed.</summary>
    public static event Action? DevicesChanged;

    /// <summary>Fires whenever the learned set changes, so the Control plugin's list redraws.</summary>
    public static event Action? LearnChanged;

    /// <summary>Fires once per delivered note (pitch, velocity, Stopwatch timestamp; velocity 0 on release)
    /// the moment it is heard - the Control plugin's keyboard display.</summary>
    public static event Action<float, float, long>? NotePlayed;

    /// <summary>Web has one API for every device; desktop has whatever the shipped port provides.</summary>
    public static bool IsSupported
    {
        get
        {
            if (OperatingSystem.IsBrowser()) return WebMidiAvailable();
            return DesktopEnumerate != null;
        }
    }

    /// <summary>Connected right now, whether or not they are open.</summary>
    public static IReadOnlyList<MidiDeviceInfo> Devices
    {
        get { lock (sync) return devices.ToList(); }
    }

    /// <summary>Messages received from any device since launch.</summary>
    public static long Received => Interlocked.Read(ref received);

    /// <summary>True while the connection is open.</summary>
    public static bool IsOpen(MidiDeviceInfo device)
    {
        lock (sync) return openIds.Contains(device.Id);
    }

    /// <summary>Why opening it said no, or null.</summary>
    public static string? OpenError(MidiDeviceInfo device)
    {
        lock (sync) return openErrors.GetValueOrDefault(device.Id);
    }

    /// <summary>Seconds since any device last delivered a message. Infinity when nothing has been received.</summary>
    public static double SecondsSinceAnyActivity
    {
        get
        {
            lock (sync)
            {
                var newest = long.MinValue;
                foreach (var v in lastActivity.Values) newest = Math.Max(newest, v);
                // long.MinValue marks an empty table, since no real timestamp from the stopwatch
                // can equal it.
                return newest == long.MinValue ? double.PositiveInfinity : (clock.ElapsedMilliseconds - newest) / 1000.0;
            }
        }
    }

    /// <summary>Seconds since this device last delivered a message. Infinity = never.</summary>
    public static double SecondsSinceActivity(string deviceId)
    {
        lock (sync) return lastActivity.TryGetValue(deviceId, out var t) ? (clock.ElapsedMilliseconds - t) / 1000.0 : double.PositiveInfinity;
    }

    /// <summary>The learned mappings, hydrating from preferences on first read.</summary>
    public static MidiLearnMap Learned => learned ??= MidiLearnMap.Parse(Data.UserPreferences.MidiLearn);
    static MidiLearnMap? learned;

    /// <summary>The one control waiting for its controller to be wiggled, or null.</summary>
    public static MidiMapping? Armed { get; private set; }

    /// <summary>Stage a control for learning: the next CC message binds to it. Idempotent enough to call again.</summary>
    public static void Arm(MidiMapping target)
    {
        Armed = target;
        Toasts.Show($"MIDI learn: move a knob or slider on your controller for {target.Label}.", ToastKind.Done);
    }

    /// <summary>Drop the staged control.</summary>
    public static void CancelLearn() => Armed = null;

    /// <summary>Remove every binding to this module parameter.</summary>
    public static void Forget(Guid moduleInstanceId, string paramId)
    {
        if (Learned.Forget(moduleInstanceId, paramId)) SaveLearned();
    }

    /// <summary>Remove every binding.</summary>
    public static void ForgetAll()
    {
        Learned.Clear();
        SaveLearned();
    }

    static void SaveLearned()
    {
        Data.UserPreferences.MidiLearn = Learned.Serialize();
        LearnChanged?.Invoke();
    }

    /// <summary>Once, at launch (the pump calls it if nobody did). Desktop: enumerate now. Web: ask for access
    /// when MIDI is enabled; the device list arrives later through PumpWeb.</summary>
    public static void Start()
    {
        started = true;
        router.BendRange = Data.UserPreferences.MidiBendRange;
        if (OperatingSystem.IsBrowser())
        {
            if (Data.UserPreferences.MidiEnabled && WebMidiAvailable()) RequestWebMidi();
        }
        else Refresh(DesktopEnumerate?.Invoke() ?? Array.Empty<MidiDeviceInfo>());
    }

    /// <summary>Reconcile open connections with a new device list: close what left or was disabled, open what
    /// arrived and is wanted. Called from the port thread (native) and from PumpWeb (browser); the whole
    /// reconcile is serialized so the two can never interleave. A refused open is kept for
    /// <see cref="OpenError"/>.</summary>
    public static void Refresh(IReadOnlyList<MidiDeviceInfo> present)
    {
        // Opening and closing run outside sync, so port threads can keep taking it for activity
        // and parsing while a slow open or close is in progress.
        lock (refreshLock) RefreshLocked(present);
    }

    static void RefreshLocked(IReadOnlyList<MidiDeviceInfo> present)
    {
        var master = Data.UserPreferences.MidiEnabled;
        // Compared case-sensitively, like the open set below.
        var disabled = new HashSet<string>(Data.UserPreferences.MidiDisabledDevices, StringComparer.Ordinal);
        List<MidiDeviceInfo> leaving, arriving;
        lock (sync)
        {
            var previous = devices;
            devices = present.ToList();
            // With the master switch off, nothing is wanted, so every open device falls into
            // leaving. Devices are disabled by name but tracked by id, so two devices sharing a
            // name are disabled together.
            var wanted = new HashSet<string>(devices.Where(d => master && !disabled.Contains(d.Name)).Select(d => d.Id), StringComparer.Ordinal);
            leaving = previous.Where(d => openIds.Contains(d.Id) && !wanted.Contains(d.Id)).ToList();
            foreach (var id in openIds.ToList()) if (!wanted.Contains(id) && !leaving.Any(d => d.Id == id)) leaving.Add(new MidiDeviceInfo(id, id));
            arriving = devices.Where(d => wanted.Contains(d.Id) && !openIds.Contains(d.Id)).ToList();
        }

        foreach (var d in leaving)
        {
            // An exception from closing is swallowed so the rest of the reconcile still runs, and
            // the bookkeeping below forgets the device either way.
            if (!OperatingSystem.IsBrowser()) { try { DesktopClose?.Invoke(d); } catch (Exception) { } }
            else SetWebDeviceEnabled(d.Id, false);
            // Removing the parser here means bytes still arriving from that id would create a new
            // one in ReceiveBytes.
            lock (sync) { openIds.Remove(d.Id); parsers.Remove(d.Id); }
        }
        if (leaving.Count > 0)
        {
            // One AllOff covers every device that left, and it also silences notes held from
            // devices that are still open.
            lock (routeLock) router.AllOff();   // a yanked device's held notes must not sound forever
        }

        foreach (var d in arriving)
        {
            string? error;
            if (OperatingSystem.IsBrowser())
            {
                SetWebDeviceEnabled(d.Id, true);
                error = null;
            }
            else
            {
                // A failed open leaves the id out of the open set, so the next Refresh tries that
                // device again.
                try { error = DesktopOpen is null ? "no MIDI backend" : DesktopOpen(d); }
                catch (Exception x) { error = x.Message; }
            }
            lock (sync)
            {
                // A successful open clears any earlier error for that device.
                if (error is null) { openIds.Add(d.Id); openErrors.Remove(d.Id); }
                else openErrors[d.Id] = error;
            }
            if (error is not null) Console.WriteLine($"[midi] could not open \"{d.Name}\": {error}");
            else
            {
                Console.WriteLine($"[midi] listening to \"{d.Name}\"");
                Data.UsageTelemetry.Count("midi.device.connect");
            }
        }
        // The version bumps on every reconcile, even when nothing changed. Several reconciles
        // between pumps collapse into one DevicesChanged on the pump thread.
        Interlocked.Increment(ref version);
    }

    /// <summary>The master switch. Off closes every input so another app can have the ports.</summary>
    public static void SetEnabled(bool enabled)
    {
        Data.UserPreferences.MidiEnabled = enabled;
        // In the browser, turning MIDI on asks for access; the devices then arrive through PumpWeb.
        if (OperatingSystem.IsBrowser() && enabled && WebMidiAvailable()) RequestWebMidi();
        else Refresh(Devices);
    }

    /// <summary>Per-device acceptance, by name. Taking one device out of the list leaves the rest open.</summary>
    public static void SetDeviceEnabled(MidiDeviceInfo device, bool enabled)
    {
        var disabled = new HashSet<string>(Data.UserPreferences.MidiDisabledDevices, StringComparer.Ordinal);
        if (enabled) disabled.Remove(device.Name);
        else disabled.Add(device.Name);
        Data.UserPreferences.MidiDisabledDevices = disabled.ToList();
        Refresh(Devices);
    }

    /// <summary>A device is enabled unless its name is in the disabled list.</summary>
    public static bool IsDeviceEnabled(MidiDeviceInfo device) => !Data.UserPreferences.MidiDisabledDevices.Contains(device.Name);

    public static void SetBendRange(int semitones)
    {
        Data.UserPreferences.MidiBendRange = semitones;
        lock (routeLock) router.BendRange = Data.UserPreferences.MidiBendRange;
    }

    /// <summary>Port thread. Control changes other than the sustain pedal (CC64) queue for the pump, where MIDI
    /// learn applies them; everything else, the pedal included, goes straight through the router.</summary>
    public static void Receive(string deviceId, MidiMessage message)
    {
        Interlocked.Increment(ref received);
        lock (sync) lastActivity[deviceId] = clock.ElapsedMilliseconds;
        // The sustain pedal has to stay in order with note messages inside the router. Any other
        // controller only matters to MIDI learn, which runs on the pump.
        if (message.Kind == MidiMessageKind.ControlChange && message.Controller != 64) { controls.Enqueue(message); return; }
        lock (routeLock) router.Handle(message);
    }

    /// <summary>Port thread entry point (raw bytes off a backend): parse with this device's parser, then hand
    /// each message to <see cref="Receive"/>.</summary>
    public static List<MidiMessage> ReceiveBytes(string deviceId, ReadOnlySpan<byte> bytes)
    {
        var messages = new List<MidiMessage>();
        lock (sync)
        {
            // Each device keeps its own parser, so partial messages from two devices never mix. A
            // closed device's parser is removed, so a reopened device starts with fresh parser
            // state.
            if (!parsers.TryGetValue(deviceId, out var parser)) parsers[deviceId] = parser = new MidiParser();
            parser.Feed(bytes, messages);
        }
        foreach (var m in messages) Receive(deviceId, m);
        // The parsed messages are returned to the caller as well as being routed.
        return messages;
    }

    /// <summary>Called regularly with the song and channel live notes should sound on. Applies queued controls,
    /// plays the latest declined note as a preview, and raises <see cref="DevicesChanged"/> when needed.</summary>
    public static void Pump(Song? song, Channel target)
    {
        sink.Song = song;
        sink.Channel = target;
        // If nobody called Start, the first pump calls it.
        if (!started) Start();
        if (OperatingSystem.IsBrowser()) PumpWeb();
        while (controls.TryDequeue(out var cc)) ApplyControl(song, cc);
        (Channel Channel, Song Song, float Pitch, float Velocity)? preview = null;
        while (previews.TryDequeue(out var p)) preview = p;
        if (preview is { } v) NoteAudition.PlayPreview(v.Channel, v.Song, v.Pitch, v.Velocity);

        var changed = Volatile.Read(ref version);
        if (changed != seenVersion)
        {
            seenVersion = changed;
            DevicesChanged?.Invoke();
        }
    }

    static void ApplyControl(Song? song, MidiMessage cc)
    {
        // The controller that completes learning is also applied below, so the control moves right
        // away.
        if (Armed is { } armed)
        {
            Armed = null;
            // Binding with Channel -1 makes the mapping match this controller number on any
            // channel.
            var bound = armed with { Controller = cc.Controller, Channel = -1 };   // any channel: controllers love to wander
            Learned.Bind(bound);
            SaveLearned();
            Toasts.Show($"MIDI learn: CC {cc.Controller} now moves {armed.Label}.", ToastKind.Done);
        }

        // Without a song, learning can still bind, but there is nothing to apply values to.
        if (song is null) return;
        foreach (var mapping in Learned.Matching(cc.Channel, cc.Controller).ToList())
        {
            MidiLearnTargets.Apply(song, mapping, mapping.ValueFor(cc.Value));
        }
    }

    /// <summary>For the preferences screen: how many notes the router holds and whether the pedal is down.</summary>
    public static (int Sounding, bool Pedal) RouterState()
    {
        lock (routeLock) return (router.SoundingCount, router.PedalDown);
    }

    // MARK: Browser

    static void PumpWeb()
    {
        if (!WebMidiAvailable())
            return;
        var v = WebMidiDevicesVersion();
        if (v != lastWebVersion)
        {
            lastWebVersion = v;
            Refresh(ParseWebDevices(WebMidiDevices()));
        }

        var bytes = WebMidiDrain();
        var offset = 0;
        // Each drained record is one id byte, one length byte, then that many MIDI bytes. A
        // truncated final record stops the loop and its bytes are dropped. With a single byte,
        // count is at most 255.
        while (offset + 2 <= bytes.Length)
        {
            int id = bytes[offset], count = bytes[offset + 1];
            offset += 2;
            if (offset + count > bytes.Length) break;
            // The id here is the numeric byte, so "web-" + id matches the ids built in
            // ParseWebDevices only when the device list uses the same decimal number before its
            // tab.
            ReceiveBytes("web-" + id, bytes.AsSpan(offset, count));
            offset += count;
        }
    }

    static List<MidiDeviceInfo> ParseWebDevices(string? text)
    {
        var devices = new List<MidiDeviceInfo>();
        foreach (var line in (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var sep = line.IndexOf('\t', StringComparison.Ordinal);
            // A line needs a non-empty id before the first tab. Lines with no tab, or a leading
            // tab, are skipped.
            if (sep > 0) devices.Add(new MidiDeviceInfo("web-" + line[..sep], line[(sep + 1)..]));
        }
        return devices;
    }

    static bool WebMidiAvailable() => OperatingSystem.IsBrowser() && WebMidiSupported();

    static int version, seenVersion;
    static bool started;
    static long received;

    static readonly object sync = new();
    static readonly object routeLock = new();
    static readonly Stopwatch clock = Stopwatch.StartNew();   // monotonic; what activity and idle are measured in
    static List<MidiDeviceInfo> devices = new();
    static readonly HashSet<string> openIds = new(StringComparer.Ordinal);
    static readonly Dictionary<string, string> openErrors = new(StringComparer.Ordinal);   // why a device is NOT open
    static readonly Dictionary<string, long> lastActivity = new(StringComparer.Ordinal);   // deviceId -> clock ms
    static readonly Dictionary<string, MidiParser> parsers = new(StringComparer.Ordinal);
    static readonly ConcurrentQueue<MidiMessage> controls = new();
    static readonly ConcurrentQueue<(Channel Channel, Song Song, float Pitch, float Velocity)> previews = new();

    /// <summary>Where the router's notes go: every note is reported through <see cref="NotePlayed"/>, then sounded
    /// on the current channel and song if live audition has one; a note LiveAudition declines is queued as a
    /// preview for the pump.</summary>
    private sealed class LiveAuditionSink : IMidiSink
    {
        /// <summary>
        /// These are written by the pump and read on port threads inside NoteOn.
        /// </summary>
        private volatile Channel? channel;
        private volatile Song? song;
        public Channel? Channel { get => channel; set => channel = value; }
        public Song? Song { get => song; set => song = value; }

        public void NoteOn(float pitch, float velocity)
        {
            // The floor keeps a note-on's reported velocity above 0, because NotePlayed listeners
            // treat velocity 0 as a release. Only the display gets the floored value; LiveAudition
            // still receives the raw velocity.
            NotePlayed?.Invoke(pitch, Math.Max(velocity, 0.007874016f), Stopwatch.GetTimestamp());
            // A null channel or song means there is nothing to sound; NotePlayed has already fired
            // above.
            if (channel is not { } c || song is not { } s) return;   // live audition disabled, or nothing to sound
            if (LiveAudition.TryNoteOn(c, s, pitch, velocity)) return;
            previews.Enqueue((c, s, pitch, velocity));
        }

        public void NoteOff(float pitch)
        {
            NotePlayed?.Invoke(pitch, 0f, Stopwatch.GetTimestamp());
            LiveAudition.NoteOff(pitch);
        }
        public void Bend(float semitones) => LiveAudition.SetBend(semitones);

        public void Control(int channelNumber, int controller, int value) { }
    }

    static readonly LiveAuditionSink sink = new();
    // Fed from port threads and the pump alike, always under routeLock.
    static readonly MidiRouter router = new(sink);
    static readonly object refreshLock = new();
    /// <summary>
    /// Starting at -1 makes the first browser pump load the device list, unless the script reports
    /// -1.
    /// </summary>
    static int lastWebVersion = -1;

    [JSImport("globalThis.selbevexMidi.supported")]
    private static partial bool WebMidiSupported();

    [JSImport("globalThis.selbevexMidi.request")]
    private static partial void RequestWebMidi();

    [JSImport("globalThis.selbevexMidi.devicesVersion")]
    private static partial int WebMidiDevicesVersion();

    [JSImport("globalThis.selbevexMidi.devices")]
    private static partial string WebMidiDevices();

    [JSImport("globalThis.selbevexMidi.setEnabled")]
    private static partial void SetWebDeviceEnabled(string id, bool enabled);

    [JSImport("globalThis.selbevexMidi.drain")]
    private static partial byte[] WebMidiDrain();
}
