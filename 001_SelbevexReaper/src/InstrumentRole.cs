/*
 * Names sixteen musical roles an instrument can play, each fixed to an explicit integer from 0 to
 * 15.
 */
namespace Selbevex.Reaper;

/// <summary>The musical role an instrument plays.</summary>
public enum InstrumentRole
{
    Bass = 0,
    Lead = 1,
    Pad = 2,
    Pluck = 3,
    Keys = 4,
    Piano = 5,
    Organ = 6,
    Bell = 7,
    Strings = 8,
    Brass = 9,
    Wind = 10,
    Choir = 11,
    Drums = 12,
    Fx = 13,
    Arp = 14,
    Chip = 15,
}
