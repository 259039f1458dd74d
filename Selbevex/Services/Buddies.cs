namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>Where a buddy is: online or not, idle or not, in which place, doing what.</summary>
/// <param name="Online">True while they are connected.</param>
/// <param name="Idle">True when they are connected but have done nothing for a while.</param>
/// <param name="Place">Where they are connected from: "studio" (this program) or "central" (the site).</param>
/// <param name="Activity">What they are doing, in words; null when they say nothing.</param>
public sealed record BuddyPresence(bool Online, bool Idle, string Place, string? Activity = null)
{
    /// <summary>Not connected.</summary>
    public static BuddyPresence Offline { get; } = new(false, false, "");

    /// <summary>The presence as one line: what they are doing, or where they are.</summary>
    public string Describe()
    {
        if (!Online) return "Offline";
        string where = !string.IsNullOrWhiteSpace(Activity) ? Activity!.Trim()
            : string.Equals(Place, "studio", StringComparison.OrdinalIgnoreCase) ? "In ralritor"
            : string.Equals(Place, "central", StringComparison.OrdinalIgnoreCase) ? "On selbevex central"
            : "Online";
        return Idle ? (string.IsNullOrWhiteSpace(Activity) ? "Away" : where + " (away)") : where;
    }
}

/// <summary>A buddy on the list.</summary>
/// <param name="Id">Their account id.</param>
/// <param name="Name">Their name.</param>
/// <param name="AvatarUrl">Their picture; null when they have none.</param>
/// <param name="Where">Their presence.</param>
/// <param name="Unread">How many of their messages to this account are unread.</param>
public sealed record Buddy(string Id, string Name, string? AvatarUrl, BuddyPresence Where, int Unread);

/// <summary>Someone asking to be a buddy.</summary>
public sealed record BuddyRequest(string Id, string Name, DateTime SentUtc);

/// <summary>One message between two accounts.</summary>
/// <param name="Seq">The server's order of messages; a later message has a larger number.</param>
/// <param name="Id">The message's id.</param>
/// <param name="FromId">Who sent it.</param>
/// <param name="ToId">Who it was sent to.</param>
/// <param name="Sent">When it was sent, UTC.</param>
/// <param name="Body">What it says, as sent.</param>
public sealed record BuddyMessage(long Seq, string Id, string FromId, string ToId, DateTime Sent, string Body)
{
    /// <summary>The other account in the conversation, seen from <paramref name="me"/>.</summary>
    public string OtherThan(string me) => string.Equals(FromId, me, StringComparison.OrdinalIgnoreCase) ? ToId : FromId;

    /// <summary>The message's text for display: the body with its line ends made plain and the ends trimmed.</summary>
    public string Text() => (Body ?? "").Replace("\r\n", "\n").Trim();
}

/// <summary>What a pulse asks: only what happened since the last one, or (null) everything.</summary>
public sealed class PulseRequest
{
    public DateTime? Since { get; init; }
}

/// <summary>A pulse's answer: the buddy list with presence, open requests, and messages since the last pulse.</summary>
public sealed class BuddyPulse
{
    /// <summary>What to send as <see cref="PulseRequest.Since"/> next time.</summary>
    public DateTime? Since { get; init; }
    public IReadOnlyList<Buddy> Buddies { get; init; } = [];
    public IReadOnlyList<BuddyRequest> Incoming { get; init; } = [];
    public IReadOnlyList<BuddyMessage> Messages { get; init; } = [];
}

/// <summary>The server half of buddies: the pulse, conversations, sending, reading and answering requests.</summary>
public interface IBuddyTransport
{
    Task<BuddyPulse> PulseAsync(PulseRequest request, CancellationToken cancellationToken = default);
    /// <summary>The last <paramref name="take"/> messages with a buddy, before <paramref name="before"/> (a Seq) when given.</summary>
    Task<IReadOnlyList<BuddyMessage>> ConversationAsync(string userId, long? before, int take, CancellationToken cancellationToken = default);
    Task<BuddyMessage> SendAsync(string userId, string body, CancellationToken cancellationToken = default);
    /// <summary>Marks every message from the buddy as read.</summary>
    Task MarkReadAsync(string userId, CancellationToken cancellationToken = default);
    /// <summary>Accepts or declines a buddy request.</summary>
    Task AnswerAsync(string userId, bool accept, CancellationToken cancellationToken = default);
}

/// <summary>
/// The in-app buddy client: ticked every frame with the transport to talk through (none while buddies are
/// off), it pulses the server now and then, keeps the list, the requests and the conversations, and says
/// when messages arrive. <see cref="Version"/> counts every change, so a window knows when to redraw.
/// Its awaits come back to the ticking thread, so <see cref="MessagesArrived"/> is raised there.
/// </summary>
public sealed class BuddyLive
{
    private static readonly TimeSpan FocusedInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BackgroundInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AfterErrorInterval = TimeSpan.FromSeconds(15);
    private const int ConversationLength = 100;

    private readonly object gate = new();
    private readonly Func<DateTime> clock;
    private IBuddyTransport? transport;
    private string? accountId;
    private int session;
    private List<Buddy> buddies = [];
    private List<BuddyRequest> incoming = [];
    private readonly Dictionary<string, List<BuddyMessage>> threads = new(StringComparer.OrdinalIgnoreCase);
    private DateTime? since;
    private DateTime nextPulse;
    private bool pulsing;

    public BuddyLive(Func<DateTime>? clock = null) => this.clock = clock ?? (() => DateTime.UtcNow);

    /// <summary>Raised with the messages from buddies that a pulse brought in.</summary>
    public event Action<IReadOnlyList<BuddyMessage>>? MessagesArrived;

    /// <summary>Counts up on every change to what the client holds.</summary>
    public int Version { get; private set; }
    /// <summary>True while there is a transport to talk through.</summary>
    public bool Running => transport is not null;
    /// <summary>True once a pulse has answered since the client started running.</summary>
    public bool HasPulsed { get; private set; }
    /// <summary>True when the server refused the account the last time it was asked.</summary>
    public bool Refused { get; private set; }
    /// <summary>Why the last pulse failed; null when it didn't.</summary>
    public string? LastError { get; private set; }
    /// <summary>The buddy whose conversation is open; null for none.</summary>
    public string? OpenConversation { get; private set; }

    public IReadOnlyList<Buddy> Buddies { get { lock (gate) return buddies.ToList(); } }
    public IReadOnlyList<BuddyRequest> Incoming { get { lock (gate) return incoming.ToList(); } }
    public int OnlineCount { get { lock (gate) return buddies.Count(b => b.Where.Online); } }
    public int UnreadTotal { get { lock (gate) return buddies.Sum(b => Math.Max(0, b.Unread)); } }

    public Buddy? Find(string? userId)
    {
        if (userId is null) return null;
        lock (gate) return buddies.Find(b => string.Equals(b.Id, userId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The conversation with a buddy as held, oldest first.</summary>
    public IReadOnlyList<BuddyMessage> Thread(string userId)
    {
        lock (gate) return threads.TryGetValue(userId, out var thread) ? thread.OrderBy(m => m.Seq).ToList() : [];
    }

    /// <summary>Whether this account sent the message.</summary>
    public bool IsMine(BuddyMessage message) => accountId is not null
        && string.Equals(message.FromId, accountId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Makes the next tick pulse.</summary>
    public void PulseSoon() => nextPulse = DateTime.MinValue;

    /// <summary>
    /// One frame: follows the transport and account (starting over when either changes, stopping when there
    /// is none) and pulses when it is time. A focused window pulses more often.
    /// </summary>
    public void Tick(IBuddyTransport? transport, string? accountId, bool focused)
    {
        if (transport is null || string.IsNullOrEmpty(accountId))
        {
            if (Running) Reset(null, null);
            return;
        }
        if (!ReferenceEquals(transport, this.transport) || !string.Equals(accountId, this.accountId, StringComparison.OrdinalIgnoreCase))
            Reset(transport, accountId);

        var now = clock();
        if (pulsing || now < nextPulse) return;
        pulsing = true;
        nextPulse = now + (focused ? FocusedInterval : BackgroundInterval);
        _ = PulseAsync(transport, accountId, session);
    }

    /// <summary>Opens a buddy's conversation: fetches it and marks it read.</summary>
    public async Task OpenAsync(string userId)
    {
        OpenConversation = userId;
        Changed();
        var talking = transport;
        int opened = session;
        if (talking is null) return;
        try
        {
            var messages = await talking.ConversationAsync(userId, null, ConversationLength);
            lock (gate)
            {
                if (opened != session) return;
                var thread = ThreadFor(userId);
                foreach (var message in messages)
                    if (!thread.Exists(m => m.Id == message.Id)) thread.Add(message);
            }
            await talking.MarkReadAsync(userId);
            lock (gate)
            {
                if (opened != session) return;
                int index = buddies.FindIndex(b => string.Equals(b.Id, userId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) buddies[index] = buddies[index] with { Unread = 0 };
            }
        }
        catch (Exception e)
        {
            LastError = ServiceBase.Describe(e);
        }
        Changed();
    }

    /// <summary>Closes the open conversation.</summary>
    public void Close()
    {
        if (OpenConversation is null) return;
        OpenConversation = null;
        Changed();
    }

    /// <summary>Sends a message; null when it went, else why it didn't.</summary>
    public async Task<string?> SendAsync(string userId, string text)
    {
        var talking = transport;
        if (talking is null) return "Buddies need you signed in to selbevex central.";
        var body = (text ?? "").Trim();
        if (body.Length == 0) return "Write something first.";
        int sentIn = session;
        BuddyMessage sent;
        try
        {
            sent = await talking.SendAsync(userId, body);
        }
        catch (Exception e)
        {
            return ServiceBase.Describe(e);
        }
        lock (gate)
        {
            if (sentIn == session)
            {
                var thread = ThreadFor(userId);
                if (!thread.Exists(m => m.Id == sent.Id)) thread.Add(sent);
            }
        }
        Changed();
        return null;
    }

    /// <summary>Accepts or declines a buddy request; null when that went through, else why not.</summary>
    public async Task<string?> AnswerAsync(string userId, bool accept)
    {
        var talking = transport;
        if (talking is null) return "Buddies need you signed in to selbevex central.";
        try
        {
            await talking.AnswerAsync(userId, accept);
        }
        catch (Exception e)
        {
            return ServiceBase.Describe(e);
        }
        lock (gate) incoming.RemoveAll(r => string.Equals(r.Id, userId, StringComparison.OrdinalIgnoreCase));
        PulseSoon();
        Changed();
        return null;
    }

    /// <summary>
    /// One line for a batch of arrived messages: the message itself when there is one, a count from one
    /// buddy, or a count from several. Empty when there is nothing.
    /// </summary>
    public static string Headline(IReadOnlyList<BuddyMessage> arrived, Func<string, string> nameOf)
    {
        if (arrived is null || arrived.Count == 0) return "";
        var senders = arrived.Select(m => m.FromId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string first = nameOf(senders[0]);
        if (arrived.Count == 1)
        {
            var text = arrived[0].Text();
            return first + ": " + (text.Length > 80 ? text[..79] + "…" : text);
        }
        if (senders.Count == 1) return first + " sent you " + arrived.Count + " messages";
        return arrived.Count + " new messages from " + first + " and " + (senders.Count - 1)
            + (senders.Count == 2 ? " other" : " others");
    }

    private async Task PulseAsync(IBuddyTransport talking, string me, int pulsedIn)
    {
        List<BuddyMessage> arrived = [];
        try
        {
            var pulse = await talking.PulseAsync(new PulseRequest { Since = since });
            lock (gate)
            {
                if (pulsedIn != session) return;
                buddies = pulse.Buddies.ToList();
                incoming = pulse.Incoming.ToList();
                foreach (var message in pulse.Messages)
                {
                    var thread = ThreadFor(message.OtherThan(me));
                    if (thread.Exists(m => m.Id == message.Id)) continue;
                    thread.Add(message);
                    if (!string.Equals(message.FromId, me, StringComparison.OrdinalIgnoreCase)) arrived.Add(message);
                }
                since = pulse.Since ?? since;
                HasPulsed = true;
                Refused = false;
                LastError = null;
            }
            // A message into the conversation on screen is read as it lands.
            if (OpenConversation is { } open && arrived.Exists(m => string.Equals(m.FromId, open, StringComparison.OrdinalIgnoreCase)))
                await talking.MarkReadAsync(open);
        }
        catch (Exception e)
        {
            if (pulsedIn != session) return;
            Refused = e is ServiceAuthException;
            LastError = ServiceBase.Describe(e);
            nextPulse = clock() + AfterErrorInterval;
        }
        finally
        {
            if (pulsedIn == session) pulsing = false;
        }
        Changed();
        if (arrived.Count > 0) MessagesArrived?.Invoke(arrived);
    }

    private List<BuddyMessage> ThreadFor(string userId)
    {
        if (!threads.TryGetValue(userId, out var thread)) threads[userId] = thread = [];
        return thread;
    }

    /// <summary>Starts over on a new transport or account (or none): nothing held, the first pulse due now.</summary>
    private void Reset(IBuddyTransport? transport, string? accountId)
    {
        lock (gate)
        {
            session++;
            this.transport = transport;
            this.accountId = accountId;
            buddies = [];
            incoming = [];
            threads.Clear();
            since = null;
            nextPulse = DateTime.MinValue;
            pulsing = false;
            HasPulsed = false;
            Refused = false;
            LastError = null;
            OpenConversation = null;
        }
        Changed();
    }

    private void Changed() => Version++;
}
