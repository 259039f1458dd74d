using System.Threading;

namespace RalriTor.Data;

/// <summary>
/// Decides which folder listing is allowed to paint, and when the "Loading…" notice is allowed to
/// say something.
///
/// Two rules, and getting either wrong is what blanked the songs list:
///
///  1. Stale results don't paint. Every request is tagged with a generation number; a result whose
///     folder is no longer the one on screen is dropped. Without this a slow <i>virtual</i> listing
///     (FTP, SFTP, S3, OneDrive, Drive, Dropbox — each is a network round trip) can land after a
///     <i>real</i> folder has already been clicked through, and repaint the old folder over it.
///     Drive's virtual "Shared with me" root is the common case.
///
///  2. The notice appears only after the listing has <i>already</i> been pending for a beat. Rendering
///     "Loading…" for a folder we cannot enumerate and calling it done the instant any result arrives
///     is the same bug: a load that never answers — or whose <i>result is shapeless</i> after a service
///     swap — paints exactly like a folder that is genuinely empty. Now "Loading…" can only ever mean
///     "not loaded yet", which left on screen is how a loading <i>bug</i> gets found.
///
/// Pure state, no Game dependency.
/// </summary>
public sealed class ListingGate
{
    /// <summary>How long a listing must be pending before the "Loading…" notice is offered.</summary>
    public const long LoadingNoticeDelayMs = 150;

    /// <summary>
    /// Captured at Begin: the generation number and the token of that listing. A later Begin or
    /// Cancel makes the ticket stale, and it never changes afterwards.
    /// </summary>
    public readonly struct Ticket
    {
        public Ticket(int generation, CancellationToken token)
        {
            Generation = generation;
            Token = token;
        }

        public int Generation { get; }
        public CancellationToken Token { get; }
    }

    private CancellationTokenSource? current;
    private long startedAtMs;
    private bool noticeTaken;

    /// <summary>The generation a listing started under. Starts at 0, which matches nothing.</summary>
    public int Generation { get; private set; }

    /// <summary>A listing has been asked for and nothing final has come back yet.</summary>
    public bool Pending { get; private set; }

    /// <summary>Start a listing: cancels the one still in flight and stamps everything that follows.</summary>
    public Ticket Begin(long nowMs)
    {
        // Cancelling the old source lets a listing still in flight stop its own work. The
        // generation bump below is what actually drops its result.
        current?.Cancel();
        current = new CancellationTokenSource();
        // The first ticket is 1, so a default Ticket (generation 0) can never pass IsCurrent.
        Generation++;
        Pending = true;
        startedAtMs = nowMs;
        // Reset for each listing, so every new listing can offer the notice once.
        noticeTaken = false;
        return new Ticket(Generation, current.Token);
    }

    /// <summary>
    /// Is this still the folder on screen? False once superseded AND once cancelled — a cancelled
    /// listing must stay pending, or Drive's virtual root flashes as an empty folder for a frame.
    /// </summary>
    public bool IsCurrent(Ticket ticket) =>
        ticket.Generation == Generation && !ticket.Token.IsCancellationRequested;

    /// <summary>Apply a finished listing. False if it was stale and must be dropped.</summary>
    public bool TryComplete(Ticket ticket)
    {
        if (!IsCurrent(ticket)) return false;
        // Only a current ticket clears Pending. A stale result leaves the listing pending and the
        // notice still available.
        Pending = false;
        return true;
    }

    /// <summary>
    /// True once, and only once, the <i>current</i> listing has been pending for
    /// <see cref="LoadingNoticeDelayMs"/>.
    /// </summary>
    public bool TakeLoadingNotice(long nowMs)
    {
        if (!Pending || noticeTaken) return false;
        // For example, Begin at 1000 gives false at 1149 and true at 1150.
        if (nowMs - startedAtMs < LoadingNoticeDelayMs) return false;
        noticeTaken = true;
        return true;
    }

    /// <summary>Cancel whatever is in flight without starting anything new. Superseding for free.</summary>
    public void Cancel()
    {
        current?.Cancel();
        // Generation is not bumped here. The cancelled token is what makes the outstanding ticket
        // fail IsCurrent.
        Pending = false;
    }
}
