/*
 * Plays the server side of the buddy service entirely in memory, so the client can be driven
 * without an account or network. The constructor seeds four buddies, one incoming request and a
 * short history. Say queues a buddy's message in pending, and the next PulseAsync moves it into
 * the shared history, returning it only when the request carries Since. ConversationAsync,
 * SendAsync, MarkReadAsync and AnswerAsync then read and change that same history, read set and
 * people list. Every transport call and Say do their work under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data
{
    /// <summary>
    /// An <see cref="IBuddyTransport"/> backed by invented people, so
    /// Buddies can be walked — list, presence, conversations, requests —
    /// without a central account or a network.
    ///
    /// <para><b>Only the SERVER half is demoed.</b> The pulse, the
    /// conversation fetch, the send, mark-read and request answers are
    /// scripted here in memory.</para>
    /// </summary>
    public sealed class DemoBuddyTransport : IBuddyTransport
    {
        /// <summary>
        /// Who the host account is in demo mode.
        /// </summary>
        public const string Me = "00000000-0000-4000-8000-000000000000";

        /// <summary>
        /// A mutable demo buddy; Where is the presence copied into every pulse.
        /// </summary>
        private sealed class Person
        {
            public string Id;
            public string Name;
            public BuddyPresence Where;
        }

        /// <summary>
        /// Taken by Say and every transport method before touching the lists or seq.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<Person> people;
        private readonly List<BuddyRequest> incoming;
        /// <summary>
        /// Full message history; conversations and unread counts are computed from it.
        /// </summary>
        private readonly List<BuddyMessage> all = new List<BuddyMessage>();
        /// <summary>
        /// Buddy messages queued by Say; the next pulse moves them into all and then empties this
        /// list.
        /// </summary>
        private readonly List<BuddyMessage> pending = new List<BuddyMessage>();
        /// <summary>
        /// Ids of read messages, compared case-insensitively.
        /// </summary>
        private readonly HashSet<string> read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last issued sequence number; Make pre-increments it, so the first message gets 1.
        /// </summary>
        private long seq;

        public DemoBuddyTransport()
        {
            // Four seeded buddies covering online presences with and without a status line, and
            // one offline.
            people = new List<Person>
            {
                new Person { Id = "00000000-0000-4000-8000-00000000000a", Name = "demo_ada",
                    Where = new BuddyPresence(true, false, "studio", "In ralritor") },
                new Person { Id = "00000000-0000-4000-8000-00000000000b", Name = "demo_bo",
                    Where = new BuddyPresence(true, false, "central", "Playing Sample Song by Nobody in the vault") },
                new Person { Id = "00000000-0000-4000-8000-00000000000c", Name = "demo_cy",
                    Where = new BuddyPresence(true, true, "central") },
                new Person { Id = "00000000-0000-4000-8000-00000000000d", Name = "demo_dee",
                    Where = BuddyPresence.Offline },
            };
            // The requester is not in people; accepting the request through AnswerAsync adds them.
            incoming = new List<BuddyRequest>
            {
                new BuddyRequest("00000000-0000-4000-8000-00000000000e", "demo_eve",
                    DateTime.UtcNow.AddHours(-3))
            };

            // The first two seeded messages are marked read, so the first pulse reports one unread
            // from people[0] and one from people[1].
            var earlier = DateTime.UtcNow.AddMinutes(-40);
            Add(people[0].Id, Me, "did you get the stems i sent over?", earlier, isRead: true);
            Add(Me, people[0].Id, "yep, the bass one is lovely", earlier.AddMinutes(2), isRead: true);
            Add(people[0].Id, Me, "cool, try it at 174 with the new chorus", earlier.AddMinutes(5));
            Add(people[1].Id, Me, "tune in the vault is up, have a listen", earlier.AddMinutes(20));
        }

        /// <summary>
        /// The buddy names.
        /// </summary>
        public IReadOnlyList<string> Names => people.Select(p => p.Name).ToList();

        /// <summary>
        /// Queues what a BUDDY sends next, to arrive on the next pulse.
        /// Named rather than id-based so a test script reads as their
        /// story; an unknown name falls back to the first buddy.
        /// </summary>
        public bool Say(string name, string text)
        {
            // Name match ignores case; any unmatched name sends as people[0].
            var who = people.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? people[0];
            lock (gate) pending.Add(Make(who.Id, Me, text, DateTime.UtcNow));
            return true;
        }

        /// <summary>
        /// seq is incremented before the id string is built, so both agree: with seq at 4 the new
        /// message is Seq 5, id "demo-5".
        /// </summary>
        private BuddyMessage Make(string from, string to, string body, DateTime sent)
            => new BuddyMessage(++seq, "demo-" + seq, from, to, sent, body);

        private void Add(string from, string to, string body, DateTime sent, bool isRead = false)
        {
            var m = Make(from, to, body, sent);
            all.Add(m);
            if (isRead)
                read.Add(m.Id);
        }

        /// <summary>
        /// Only messages sent to Me and not yet in read count; messages Me sent are never included.
        /// </summary>
        private int UnreadFrom(string id) =>
            all.Count(m => m.FromId == id && m.ToId == Me && !read.Contains(m.Id));

        public Task<BuddyPulse> PulseAsync(PulseRequest request,
            CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                // A SINCE poll returns the queued frames; a poll without
                // one gets none. Either way they move into the history.
                var echo = request.Since != null ? pending.ToList() : new List<BuddyMessage>();
                // Queued frames enter the history even when not echoed, so conversations and
                // unread counts still see them.
                all.AddRange(pending);
                pending.Clear();
                // Each pulse sets Since to two seconds before now and rebuilds every buddy with a
                // fresh unread count.
                return Task.FromResult(new BuddyPulse
                {
                    Since = DateTime.UtcNow.AddSeconds(-2),
                    Buddies = people.Select(p => new Buddy(
                        p.Id, p.Name, null, p.Where, UnreadFrom(p.Id))).ToList(),
                    Incoming = incoming.ToList(),
                    Messages = echo,
                });
            }
        }

        public Task<IReadOnlyList<BuddyMessage>> ConversationAsync(string userId,
            long? before, int take, CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                // Keeps messages for which OtherThan(Me) equals userId, orders them by Seq and
                // returns the newest take; with the seeded data and take 2 for people[0], that is
                // Seq 2 and 3.
                return
                    Task.FromResult<IReadOnlyList<BuddyMessage>>(
                    all.Where(m => m.OtherThan(Me) == userId)
                        .OrderBy(m => m.Seq)
                        .TakeLast(take)
                        .ToList());
            }
        }

        public Task<BuddyMessage> SendAsync(string userId, string body,
            CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                // Goes straight into all rather than pending, so a pulse never echoes the host's
                // own sends.
                var sent = Make(Me, userId, body, DateTime.UtcNow);
                all.Add(sent);
                return Task.FromResult(sent);
            }
        }

        public Task MarkReadAsync(string userId,
            CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                // Marks by sender only; afterwards UnreadFrom(userId) is 0, though frames still in
                // pending show as unread after the next pulse.
                foreach (var m in all.Where(m => m.FromId == userId))
                    read.Add(m.Id);
            }
            return Task.CompletedTask;
        }

        public Task AnswerAsync(string userId, bool accept,
            CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                // Requests are matched by their Id; an unknown or already answered id does
                // nothing.
                var r = incoming.FirstOrDefault(q => q.Id == userId);
                if (r == null)
                    return Task.CompletedTask;
                incoming.Remove(r);
                // Accepting adds the requester as online in the studio; declining just drops the
                // request.
                if (accept)
                    people.Add(new Person
                    {
                        Id = r.Id,
                        Name = r.Name,
                        Where = new BuddyPresence(true, false, "studio"),
                    });
            }
            return Task.CompletedTask;
        }
    }
}
