using System;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data
{
    /// <summary>
    /// Holds the one in-app <see cref="BuddyLive"/> — held here rather
    /// than re-created per frame, because its change tracking has to
    /// outlive a single Update — and decides, each frame, whether
    /// Buddies is SIGNED IN.
    ///
    /// <para>Signed in means: the Central service exists, the service
    /// host is started, the network is available, the provider is
    /// enabled, it has a signed-in account and is connected. Otherwise
    /// the client is ticked with no transport at all.</para>
    /// </summary>
    public static class BuddyHost
    {
        /// <summary>The one shared in-app buddy client.</summary>
        public static readonly BuddyLive Live = new BuddyLive();

        /// <summary>The running demo transport, or null off demo.</summary>
        public static DemoBuddyTransport Demo { get; private set; }

        /// <summary>
        /// Toggles the off-line DEMO buddy list.
        /// </summary>
        public static void SetDemo(bool on)
        {
            // Each call with true replaces any running demo with a fresh one, so queued frames and
            // answered requests start over; false drops it and returns to the real source.
            Demo = on ? new DemoBuddyTransport() : null;
        }

        private static SelbevexCentralService Central => PackLicensing.Central;

        /// <summary>
        /// The transport to talk through, and which account to ask.
        /// NULL through BOTH whenever Buddies is switched off — not
        /// signed in, the provider disabled in settings, or no network.
        /// </summary>
        private static (IBuddyTransport transport, string accountId) Source()
        {
            // The demo stands in for this ENTIRELY — no account, no
            // network, no enablement check.
            if (Demo != null)
                return (Demo, DemoBuddyTransport.Me);

            var central = Central;
            // Any missing precondition ticks the client with no transport rather than failing, so
            // Buddies simply goes quiet.
            if (central == null || !ServiceHost.Started || !ServiceHost.NetworkAvailable)
                return (null, null);
            // A null registry yields null here, which fails the `!= true` test, so it counts as
            // disabled.
            if (ServiceHost.Registry?.IsEnabled(central.Id) != true)
                return (null, null);

            var account = central.Account;
            if (account == null || string.IsNullOrEmpty(account.Id))
                return (null, null);

            // Only a live connection talks to the server.
            var state = central.State;
            // Any state other than these two, such as connecting, also yields no transport.
            bool live = state == ServiceConnectionState.Connected
                     || state == ServiceConnectionState.Syncing;

            return live ? (central, account.Id) : (null, null);
        }

        /// <summary>
        /// One frame: wires the arrival handler once, then ticks the
        /// shared client with the current transport.
        /// </summary>
        public static void Tick(bool focused)
        {
            // Subscribes only on the first tick, so repeated frames never stack handlers that
            // would show the same toast more than once.
            if (!wired)
            {
                wired = true;
                Live.MessagesArrived += OnMessagesArrived;
            }

            var (transport, accountId) = Source();
            try
            {
                Live.Tick(transport, accountId, focused);
            }
            catch (System.Exception ex)
            {
                // A buddy failure must never reach the frame.
                System.Console.WriteLine("[buddies] tick failed: " + ex.Message);
            }
        }

        private static bool wired;

        /// <summary>
        /// A buddy's name for any buddy-owned text. "A buddy" when the
        /// buddy has no cached entry or an empty name.
        /// </summary>
        public static string NameOf(string userId)
            => Live.Find(userId)?.Name is { Length: > 0 } n ? n : "A buddy";

        /// <summary>
        /// Arrived conversation frames → one toast.
        /// </summary>
        private static void OnMessagesArrived(
            System.Collections.Generic.IReadOnlyList<BuddyMessage> arrived)
        {
            // One headline, not a toast per frame.
            string headline =
                BuddyLive.Headline(arrived, NameOf);
            // An empty headline means nothing worth showing, so no toast is raised.
            if (headline.Length > 0)
                Toasts.Show(headline, ToastKind.Info, GustUI.UIFont.Symbol.Buddies);
        }
    }
}
