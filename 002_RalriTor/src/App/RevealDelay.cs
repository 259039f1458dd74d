namespace RalriTor;

/// <summary>
/// Holds something back until it has been wanted for a while: the first <see cref="Elapsed"/> after a
/// <see cref="Reset"/> starts the clock, and it answers true once the delay has run. Keeps a brief piece of
/// work from flashing a notice up and straight down again.
/// </summary>
public sealed class RevealDelay
{
    private readonly double seconds;
    private long? startedAt;

    /// <param name="seconds">How long the thing must be wanted before it shows.</param>
    public RevealDelay(double seconds) => this.seconds = seconds;

    /// <summary>Whether the delay has run, at <paramref name="timestamp"/> ticks of a clock running at <paramref name="frequency"/> a second.</summary>
    public bool Elapsed(long timestamp, long frequency)
    {
        startedAt ??= timestamp;
        return frequency > 0 && (timestamp - startedAt.Value) / (double)frequency >= seconds;
    }

    /// <summary>Stops the clock: the next <see cref="Elapsed"/> starts the wait again.</summary>
    public void Reset() => startedAt = null;
}
