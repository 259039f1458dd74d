namespace Selbevex.Core.Midi;

/// <summary>The kind of a channel message, by its status nibble.</summary>
public enum MidiMessageKind
{
    NoteOff = 0x8,
    NoteOn = 0x9,
    PolyPressure = 0xA,
    ControlChange = 0xB,
    ProgramChange = 0xC,
    ChannelPressure = 0xD,
    PitchBend = 0xE,
}

/// <summary>One channel message: its kind, its channel (0..15) and its one or two data bytes.</summary>
public readonly record struct MidiMessage(MidiMessageKind Kind, int Channel, int Data1, int Data2)
{
    /// <summary>A note's key, or a control change's controller.</summary>
    public int Note => Data1;
    public int Controller => Data1;
    public int Velocity => Data2;

    /// <summary>A control's value (0..127), a program, a pressure, or a bend's 14 bits (8192 centred).</summary>
    public int Value => Kind switch
    {
        MidiMessageKind.PitchBend => (Data2 << 7) | Data1,
        MidiMessageKind.ProgramChange or MidiMessageKind.ChannelPressure => Data1,
        _ => Data2,
    };

    /// <summary>A note-on with velocity 0 is a note-off.</summary>
    public bool IsNoteOn => Kind == MidiMessageKind.NoteOn && Data2 > 0;
    public bool IsNoteOff => Kind == MidiMessageKind.NoteOff || (Kind == MidiMessageKind.NoteOn && Data2 == 0);

    /// <summary>How many data bytes a message of this status carries.</summary>
    public static int DataLength(MidiMessageKind kind) =>
        kind is MidiMessageKind.ProgramChange or MidiMessageKind.ChannelPressure ? 1 : 2;
}

/// <summary>A MIDI input the host can open.</summary>
public sealed record MidiDeviceInfo(string Id, string Name);

/// <summary>
/// Turns a device's byte stream into channel messages: running status kept across calls, system real-time bytes
/// skipped wherever they fall, system exclusive and common messages dropped.
/// </summary>
public sealed class MidiParser
{
    private int status;
    private int expected;
    private readonly int[] data = new int[2];
    private int count;
    private bool inSysEx;

    /// <summary>Parses the bytes, adding each complete message to <paramref name="into"/>.</summary>
    public void Feed(ReadOnlySpan<byte> bytes, List<MidiMessage> into)
    {
        foreach (var b in bytes)
        {
            if (b >= 0xF8) continue;                  // real-time: clock, start, stop, active sensing
            if (b >= 0x80)
            {
                inSysEx = b == 0xF0;
                if (b >= 0xF0)
                {
                    status = 0;                       // system common cancels running status
                    continue;
                }
                status = b;
                expected = MidiMessage.DataLength((MidiMessageKind)(b >> 4));
                count = 0;
                continue;
            }
            if (inSysEx || status == 0) continue;
            data[count++] = b;
            if (count < expected) continue;
            into.Add(new MidiMessage((MidiMessageKind)(status >> 4), status & 0x0F, data[0], expected > 1 ? data[1] : 0));
            count = 0;                                // running status: the next data bytes reuse it
        }
    }
}

/// <summary>Where a <see cref="MidiRouter"/> sends what it plays.</summary>
public interface IMidiSink
{
    /// <summary>A note starts: its MIDI pitch and its velocity 0..1.</summary>
    void NoteOn(float pitch, float velocity);

    void NoteOff(float pitch);

    /// <summary>The pitch wheel, in semitones either way.</summary>
    void Bend(float semitones);

    /// <summary>A control change the router does not handle itself.</summary>
    void Control(int channel, int controller, int value);
}

/// <summary>
/// Plays incoming messages on a sink: notes on and off, the sustain pedal holding released notes until it lifts,
/// and the pitch wheel over <see cref="BendRange"/> semitones.
/// </summary>
public sealed class MidiRouter(IMidiSink sink)
{
    private const int SustainPedal = 64;
    private readonly HashSet<int> held = [];
    private readonly HashSet<int> sustained = [];
    private int bendRange = 2;

    /// <summary>Semitones the wheel bends at full throw, either way (1..24).</summary>
    public int BendRange
    {
        get => bendRange;
        set => bendRange = Math.Clamp(value, 1, 24);
    }

    public bool PedalDown { get; private set; }

    /// <summary>Notes sounding: held by a key or by the pedal.</summary>
    public int SoundingCount => held.Union(sustained).Count();

    public void Handle(MidiMessage message)
    {
        switch (message.Kind)
        {
            case MidiMessageKind.NoteOn when message.Velocity > 0:
                if (sustained.Remove(message.Note) || held.Contains(message.Note)) sink.NoteOff(message.Note);
                held.Add(message.Note);
                sink.NoteOn(message.Note, message.Velocity / 127f);
                break;
            case MidiMessageKind.NoteOn:
            case MidiMessageKind.NoteOff:
                if (!held.Remove(message.Note)) break;
                if (PedalDown) sustained.Add(message.Note);
                else sink.NoteOff(message.Note);
                break;
            case MidiMessageKind.ControlChange when message.Controller == SustainPedal:
                var down = message.Value >= 64;
                if (down == PedalDown) break;
                PedalDown = down;
                if (!down)
                {
                    foreach (var note in sustained) sink.NoteOff(note);
                    sustained.Clear();
                }
                break;
            case MidiMessageKind.ControlChange:
                sink.Control(message.Channel, message.Controller, message.Value);
                break;
            case MidiMessageKind.PitchBend:
                sink.Bend((message.Value - 8192) / 8192f * BendRange);
                break;
        }
    }

    /// <summary>Lets every sounding note go, lifts the pedal and centres the wheel.</summary>
    public void AllOff()
    {
        foreach (var note in held.Union(sustained)) sink.NoteOff(note);
        held.Clear();
        sustained.Clear();
        PedalDown = false;
        sink.Bend(0);
    }
}
