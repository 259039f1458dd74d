using System.Threading;

namespace RalriTor.Data;

/// <summary>
/// Attributes song loads for cancel + restart: a load is begun with a ticket, and the load
/// continues only while that ticket is still current.
/// </summary>
public sealed class SongLoadTickets
{
    private int current;

    /// <summary>The ticket for a new load, superseding every earlier one.</summary>
    public int Begin()
    {
        // The first ticket handed out is 1. Each Begin makes every earlier ticket stale.
        return Interlocked.Increment(ref current);
    }

    /// <summary>Whether a load that began at <paramref name="ticket"/> should still continue.</summary>
    public bool IsCurrent(int ticket)
    {
        return Volatile.Read(ref current) == ticket;
    }

    /// <summary>Supersede the ticket if it is still current; returns whether it was.</summary>
    public bool Abandon(int ticket)
    {
        // The counter is bumped only if this ticket is still current. Abandoning a stale ticket
        // therefore cannot supersede a newer load.
        return Interlocked.CompareExchange(ref current, ticket + 1, ticket) == ticket;
    }
}
