namespace Selbevex.Core;

/// <summary>What the transport repeats when it reaches the end of it.</summary>
public enum TransportLoop
{
    /// <summary>Plays to the end and stops.</summary>
    Off = 0,
    /// <summary>The whole song.</summary>
    Song = 1,
    /// <summary>The bars selected on the timeline.</summary>
    Selection = 2,
    /// <summary>The range between two markers.</summary>
    Range = 3,
    /// <summary>A whole number of bars from the start, as the renderer loops them.</summary>
    Bars = 4,
}
