using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// What the sequencer shows when no song could be opened: twelve rows in the usual channel colours and an
/// arrangement of named blocks, so the view still reads as a sequencer.
/// </summary>
public static class SequencerDemoData
{
    /// <summary>One demo block: its row, the bar it sits at and its name.</summary>
    public readonly record struct Block(int Channel, int Bar, string Name);

    /// <summary>Row colours, repeated down the rows.</summary>
    public static readonly Color[] ChannelColors =
    [
        new(214, 92, 92), new(226, 150, 72), new(220, 200, 80), new(120, 190, 90),
        new(80, 180, 170), new(90, 140, 220), new(150, 110, 210), new(200, 100, 170),
    ];

    /// <summary>The arrangement: each row plays its part in sections of the 96 bars.</summary>
    public static readonly IReadOnlyList<Block> Blocks = Build();

    private static List<Block> Build()
    {
        string[] parts = ["Kick", "Snare", "Hats", "Perc", "Bass", "Chords", "Keys", "Lead", "Pad", "Strings", "FX", "Vox"];
        // The bars each row starts and stops playing at: an intro, a build, the drop and an outro.
        (int From, int To)[] spans = [(0, 96), (16, 88), (8, 96), (32, 80), (16, 96), (0, 64), (32, 96), (48, 80), (0, 32), (64, 96), (28, 36), (40, 72)];
        var blocks = new List<Block>();
        for (int row = 0; row < parts.Length; row++)
            for (int bar = spans[row].From; bar < spans[row].To; bar++)
                blocks.Add(new Block(row, bar, parts[row]));
        return blocks;
    }
}
