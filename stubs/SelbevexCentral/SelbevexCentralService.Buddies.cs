// Stand-in for: selbevex central's buddies server (presence, buddy list, requests, messages) and its site's
// "+buddy" on a profile. Buddies are the accounts that signed in to this computer's stand-in; a buddy is online
// while the program last signed in as them still runs. See SelbevexCentralService.cs.
using System.Diagnostics;

namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed partial class SelbevexCentralService : IBuddyTransport
{
    /// <summary>
    /// The account's buddies with their presence, the requests waiting on it, and the messages to or from it
    /// since the last pulse (with none, the unread ones). Marks this program as the account's running one.
    /// </summary>
    public Task<BuddyPulse> PulseAsync(PulseRequest request, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        if (Me?.Pid != Environment.ProcessId) Update(s => Find(s, me).Pid = Environment.ProcessId);
        // A little before now, so a message written while this pulse reads is in the next one; repeats are known by id.
        var next = DateTime.UtcNow.AddSeconds(-2);
        var s = Load();
        var since = request?.Since;
        return Task.FromResult(new BuddyPulse
        {
            Since = next,
            Buddies = s.BuddyLinks.Where(l => l.Accepted && l.Involves(me)).Select(l => s.Accounts.Find(a => a.Id == l.OtherThan(me)))
                .OfType<StoredAccount>().Select(a => new Buddy(a.Id, a.Name, null, PresenceOf(a),
                    s.Messages.Count(m => m.FromId == a.Id && m.ToId == me && !m.Read))).ToList(),
            Incoming = s.BuddyLinks.Where(l => !l.Accepted && l.ToId == me)
                .Select(l => new BuddyRequest(l.FromId, s.Accounts.Find(a => a.Id == l.FromId)?.Name ?? "", l.SentUtc)).ToList(),
            Messages = s.Messages.Where(m => (m.ToId == me || m.FromId == me) && (since is { } from ? m.Sent >= from : m.ToId == me && !m.Read))
                .Select(m => m.ToMessage()).ToList(),
        });
    }

    public Task<IReadOnlyList<BuddyMessage>> ConversationAsync(string userId, long? before, int take, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        var s = Load();
        RequireBuddy(s, me, userId);
        IReadOnlyList<BuddyMessage> thread = s.Messages.Where(m => m.Between(me, userId) && (before is null || m.Seq < before))
            .OrderBy(m => m.Seq).TakeLast(Math.Max(0, take)).Select(m => m.ToMessage()).ToList();
        return Task.FromResult(thread);
    }

    public Task<BuddyMessage> SendAsync(string userId, string body, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        if (string.IsNullOrWhiteSpace(body)) throw new InvalidOperationException("There is nothing to send.");
        return Task.FromResult(Update(s =>
        {
            RequireBuddy(s, me, userId);
            var message = new StoredMessage { Seq = ++s.LastSeq, Id = Guid.NewGuid().ToString("N"), FromId = me, ToId = userId, Sent = DateTime.UtcNow, Body = body };
            s.Messages.Add(message);
            return message.ToMessage();
        }));
    }

    public Task MarkReadAsync(string userId, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        Update(s =>
        {
            RequireBuddy(s, me, userId);
            foreach (var message in s.Messages.Where(m => m.FromId == userId && m.ToId == me)) message.Read = true;
        });
        return Task.CompletedTask;
    }

    public Task AnswerAsync(string userId, bool accept, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        Update(s =>
        {
            var request = s.BuddyLinks.Find(l => !l.Accepted && l.FromId == userId && l.ToId == me)
                          ?? throw new InvalidOperationException("There is no buddy request from " + userId + ".");
            if (accept) request.Accepted = true;
            else s.BuddyLinks.Remove(request);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the account signed in under <paramref name="name"/> to be a buddy, as "+buddy" on their profile does.
    /// A request they already sent this account is accepted instead.
    /// </summary>
    public Task RequestBuddyAsync(string name, CancellationToken cancellationToken = default)
    {
        var me = RequireAccount().Id;
        Update(s =>
        {
            var them = s.Accounts.Find(a => string.Equals(a.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidOperationException("Nobody called \"" + (name ?? "").Trim() + "\" has signed in to selbevex central here.");
            if (them.Id == me) throw new InvalidOperationException("That is you.");
            var link = s.BuddyLinks.Find(l => l.Involves(me) && l.Involves(them.Id));
            if (link is { Accepted: true }) throw new InvalidOperationException("You and " + them.Name + " are buddies already.");
            if (link is null) s.BuddyLinks.Add(new StoredBuddyLink { FromId = me, ToId = them.Id, SentUtc = DateTime.UtcNow });
            else if (link.ToId == me) link.Accepted = true;
        });
        return Task.CompletedTask;
    }

    private static void RequireBuddy(CentralState s, string me, string userId)
    {
        if (!s.BuddyLinks.Exists(l => l.Accepted && l.Involves(me) && l.Involves(userId))) throw NoSuchBuddy(userId);
    }

    /// <summary>Online, in the studio, while the program last signed in as the account still runs.</summary>
    private static BuddyPresence PresenceOf(StoredAccount account)
    {
        if (account.Pid <= 0) return BuddyPresence.Offline;
        try
        {
            using var process = Process.GetProcessById(account.Pid);
            return process.HasExited ? BuddyPresence.Offline : new BuddyPresence(true, false, "studio");
        }
        catch (ArgumentException)
        {
            return BuddyPresence.Offline;
        }
    }

    private static InvalidOperationException NoSuchBuddy(string userId)
        => new("There is no buddy " + userId + " on your selbevex central list.");

    /// <summary>A buddy request, or (accepted) the two accounts being buddies.</summary>
    private sealed class StoredBuddyLink
    {
        public string FromId { get; set; } = "";
        public string ToId { get; set; } = "";
        public DateTime SentUtc { get; set; }
        public bool Accepted { get; set; }

        public bool Involves(string id) => FromId == id || ToId == id;
        public string OtherThan(string id) => FromId == id ? ToId : FromId;
    }

    private sealed class StoredMessage
    {
        public long Seq { get; set; }
        public string Id { get; set; } = "";
        public string FromId { get; set; } = "";
        public string ToId { get; set; } = "";
        public DateTime Sent { get; set; }
        public string Body { get; set; } = "";
        public bool Read { get; set; }

        public bool Between(string a, string b) => (FromId == a && ToId == b) || (FromId == b && ToId == a);
        public BuddyMessage ToMessage() => new(Seq, Id, FromId, ToId, Sent, Body);
    }
}
