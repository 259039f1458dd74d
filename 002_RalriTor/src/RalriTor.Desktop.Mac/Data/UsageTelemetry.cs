/*
 * Collects usage events and counters, samples frame and audio performance, and delivers them as
 * JSON batches over HTTP, with all state held in static fields. A per-frame Tick drives the
 * session: it records session.start on the first active frame, samples audio cost every second,
 * closes a five-minute window of heartbeat, perf and counter rollups, and every 75 seconds saves
 * the queue to preferences before trying a send. Shutdown ends the session and makes one bounded
 * send attempt. Initialisation is lazy, decides once whether telemetry may run at all, and
 * restores events that an earlier session saved but did not send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;

namespace RalriTor.Data;

public static class UsageTelemetry
{
    /// <summary>
    /// The default address; EndpointUrl prefers an environment override, then the service host's
    /// resolution of this service id.
    /// </summary>
    public const string Endpoint = "https://www.studio-telemetry.example/api/telemetry";
    const string ServiceId = "selbevex";

    /// <summary>
    /// All three intervals are in seconds and are compared against the frame deltas that Tick sums.
    /// </summary>
    const double FlushIntervalSeconds = 75;
    const double WindowSeconds = 300;
    const double AudioSampleSeconds = 1;
    static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan ShutdownBudget = TimeSpan.FromSeconds(1);
    static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Only guards lazy initialisation; the counters dictionary is locked on itself instead.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// Pending events; its Enabled flag is the switch that Active reports and that every recording
    /// path checks.
    /// </summary>
    static readonly UsageEventQueue queue = new(1000);
    static readonly UsagePerfWindow perf = new();
    static readonly Dictionary<string, int> counters = new(StringComparer.Ordinal);

    /// <summary>
    /// initialised is set last in EnsureInitialised; started means session.start has been queued;
    /// ended is set by EndSession so Tick and Shutdown do nothing afterwards.
    /// </summary>
    static bool initialised;
    static bool started;
    static bool ended;
    static string exclusion = "";
    static UsageEnvelope envelope;
    static string sessionId = "";
    /// <summary>
    /// Base for UptimeSeconds, reset whenever a new session id is made.
    /// </summary>
    static long sessionStartTimestamp;
    static long lastFrameTimestamp;
    static string appVersion = "";

    /// <summary>
    /// Seconds accumulated since each periodic task last ran; each resets to zero when its
    /// threshold is crossed.
    /// </summary>
    static double sinceFlush;
    static double sinceWindow;
    static double sinceAudioSample;
    /// <summary>
    /// Cumulative audio totals seen at the previous sample, kept so each sample reports only the
    /// difference.
    /// </summary>
    static long lastRenderTicks;
    static long lastRenderFrames;
    static long lastUnderruns;

    /// <summary>
    /// 1 while a send is in flight, claimed with CompareExchange and cleared in SendAsync's
    /// finally, so at most one batch is posted at a time.
    /// </summary>
    static int sending;
    /// <summary>
    /// MinValue means no back-off is in force.
    /// </summary>
    static DateTime nextAttemptUtc = DateTime.MinValue;
    static int consecutiveFailures;
    /// <summary>
    /// True when preferences may hold a saved queue, so ClearPersisted writes only when there is
    /// something to erase.
    /// </summary>
    static bool persistedSomething;
    static string lastResult = "";
    static int sent;

    static HttpClient fallbackHttp;
    /// <summary>
    /// Built on first use by ModuleIdFor.
    /// </summary>
    static Dictionary<Guid, string> factoryNames;

    public static string Platform => "mac";

    public static string Exclusion
    {
        get
        {
            EnsureInitialised();
            return exclusion;
        }
    }

    public static bool Active
    {
        get
        {
            EnsureInitialised();
            return queue.Enabled;
        }
    }

    // ---- Recording ---------------------------------------------------------

    /// <summary>
    /// Record a "did they use it" event.  The props are sanitised before the event is queued.
    /// </summary>
    public static void Feature(string id, params (string key, object value)[] props)
    {
        // The id goes in first as the "id" prop, ahead of the caller's props, before sanitising.
        if (string.IsNullOrEmpty(id) || !Active)
            return;

        var list = new List<(string key, object value)>(props.Length + 1) { ("id", id) };
        list.AddRange(props);
        Record("feature", list);
    }

    /// <summary>
    /// Count a frequent action without queueing one event each time.  Rolled up during the
    /// five-minute window, so a busy session adds no rows — answers "what do people do most" from
    /// the same data as "which features are used at all".
    /// </summary>
    public static void Count(string id)
    {
        // Silently ignored when inactive, so counts never build up while telemetry is off.
        if (string.IsNullOrEmpty(id) || !Active)
            return;
        lock (counters)
        {
            // A missing key leaves c at 0, so the first call for an id stores 1.
            counters.TryGetValue(id, out var c);
            counters[id] = c + 1;
        }
    }

    /// <summary>
    /// Turn it on or off now.  Off clears everything not yet sent.
    /// </summary>
    public static void SetEnabled(bool on)
    {
        EnsureInitialised();
        // An exclusion overrides the request, so on cannot switch telemetry on in an excluded
        // process.
        var turnOn = on && exclusion.Length == 0;
        // No change means no work, so a repeated call does not restart the session.
        if (turnOn == queue.Enabled)
            return;

        queue.Enabled = turnOn;
        // Turning off discards unsent counters and the open perf window, erases the saved queue,
        // and clears started so session.start is recorded again after turning back on.
        if (!turnOn)
        {
            lock (counters)
                counters.Clear();
            perf.Take();
            ClearPersisted();
            started = false;
            return;
        }

        // An envelope made while off has an empty install id, so it is replaced here rather than
        // reused.
        if (envelope == null || envelope.InstallId.Length == 0)
            envelope = new UsageEnvelope(UserPreferences.UsageInstallId, Platform, OsDescription());
        sinceFlush = 0;
        sinceWindow = 0;
        // Turning on starts a fresh session: new id, new uptime base, window timers at zero, and
        // ended cleared so Tick runs again.
        sessionId = Guid.NewGuid().ToString("D");
        sessionStartTimestamp = Stopwatch.GetTimestamp();
        ended = false;
    }

    // ---- Frame plumbing ----------------------------------------------------

    public static void Tick(RalriTorGame game)
    {
        var now = Stopwatch.GetTimestamp();
        // The first call has no previous timestamp and uses 0; the timestamp is updated even while
        // inactive, so the first dt after re-enabling spans one frame, not the whole time spent
        // off.
        var dt = lastFrameTimestamp == 0 ? 0.0 : (now - lastFrameTimestamp) / (double)Stopwatch.Frequency;
        lastFrameTimestamp = now;

        if (!Active || ended)
            return;

        // Needs the game for GPU and window details, which is why session.start is recorded here
        // rather than when telemetry is switched on.
        if (!started)
        {
            started = true;
            RecordSessionStart(game);
        }

        perf.AddFrame(dt, game.IsActive);

        sinceAudioSample += dt;
        // Resetting to zero rather than subtracting drops any overshoot, so samples come at least
        // one second apart.
        if (sinceAudioSample >= AudioSampleSeconds)
        {
            sinceAudioSample = 0;
            SampleAudio();
        }

        sinceWindow += dt;
        if (sinceWindow >= WindowSeconds)
        {
            sinceWindow = 0;
            CloseWindow();
        }

        // Persist runs before TrySend, so the events are on disk while the batch is being posted.
        sinceFlush += dt;
        if (sinceFlush >= FlushIntervalSeconds)
        {
            sinceFlush = 0;
            Persist();
            TrySend();
        }
    }

    public static void Shutdown()
    {
        try
        {
            // The ended check makes a second Shutdown call a no-op.
            if (!Active || ended)
                return;

            EndSession();
            Persist();

            // One bounded attempt and then stop: shutdown must not wait on the network.  A batch
            // that does not make it stays in the queue, so the next session still has it.
            var wait = Stopwatch.StartNew();
            // Polls every 10 ms for an in-flight send to finish, for at most one second.
            while (Volatile.Read(ref sending) != 0 && wait.Elapsed < ShutdownBudget)
                Thread.Sleep(10);

            var remaining = ShutdownBudget - wait.Elapsed;
            // Tries only if over 100 ms of the budget remain and the sending flag can be claimed;
            // for example, after 950 ms of waiting only 50 ms are left and no send starts.
            if (ServiceHost.Started && remaining > TimeSpan.FromMilliseconds(100) &&
                Interlocked.CompareExchange(ref sending, 1, 0) == 0)
            {
                var batch = queue.NextBatch(envelope);
                if (batch == null)
                {
                    // The flag claimed above must be released when there is nothing to send.
                    Interlocked.Exchange(ref sending, 0);
                }
                else
                {
                    using var cts = new CancellationTokenSource(remaining);
                    // Both the wait and the request are bounded by the remaining budget, through
                    // Wait's timeout and the token source.
                    Task.Run(() => SendAsync(batch, cts.Token)).Wait(remaining);
                }
            }

            // Whatever was not delivered goes to disk now.
            Persist();
        }
        catch (Exception ex)
        {
            // Errors are only logged, so a telemetry failure never stops the app from closing.
            Console.WriteLine($"[telemetry] shutdown: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Send now, ignoring the back-off.
    /// </summary>
    public static void FlushNow()
    {
        if (!Active)
            return;
        // Closing the window first puts the open counters and perf figures into the queue before
        // the send.
        CloseWindow();
        nextAttemptUtc = DateTime.MinValue;
        TrySend();
    }

    // ---- Diagnostics -------------------------------------------------------

    /// <summary>
    /// What telemetry knows right now, as JSON - the exact event rows.
    /// </summary>
    public static string DescribeJson()
    {
        EnsureInitialised();
        var events = new JsonArray();
        // Props are written as JSON numbers or strings according to each prop's IsNumber flag.
        foreach (var e in queue.Snapshot())
        {
            var props = new JsonObject();
            foreach (var p in e.Props)
                props[p.Key] = p.IsNumber ? JsonValue.Create(p.Number) : JsonValue.Create(p.Text);
            events.Add(new JsonObject
            {
                ["t"] = UsagePayload.FormatTime(e.TimeUtc),
                ["name"] = e.Name,
                ["sessionId"] = e.SessionId,
                ["props"] = props,
            });
        }
        var counts = new JsonObject();
        // Locked like every other access to counters.
        lock (counters)
            foreach (var kv in counters)
                counts[kv.Key] = kv.Value;

        // excludedBecause and nextAttemptUtc are null when there is no exclusion or no back-off.
        var root = new JsonObject
        {
            ["active"] = queue.Enabled,
            ["preference"] = UserPreferences.UsageStatisticsEnabled,
            ["excludedBecause"] = exclusion.Length == 0 ? null : exclusion,
            ["endpoint"] = EndpointUrl(),
            ["installId"] = envelope?.InstallId,
            ["sessionId"] = sessionId,
            ["appVersion"] = appVersion,
            ["platform"] = envelope?.Platform,
            ["os"] = envelope?.Os,
            ["queued"] = queue.Count,
            ["dropped"] = queue.Dropped,
            ["sent"] = Volatile.Read(ref sent),
            ["lastResult"] = lastResult,
            ["nextAttemptUtc"] = nextAttemptUtc == DateTime.MinValue ? null : UsagePayload.FormatTime(nextAttemptUtc),
            ["counters"] = counts,
            ["events"] = events,
        };
        return root.ToJsonString();
    }

    // ---- Setup -------------------------------------------------------------

    static void EnsureInitialised()
    {
        // Unlocked fast path, then a second check under the lock so setup runs once.
        if (initialised)
            return;
        lock (gate)
        {
            if (initialised)
                return;

            // Decided once, so environment changes after this point are not seen.
            exclusion = WhyExcluded();
            var on = exclusion.Length == 0 && UserPreferences.UsageStatisticsEnabled;
            queue.Enabled = on;
            sessionId = Guid.NewGuid().ToString("D");
            sessionStartTimestamp = Stopwatch.GetTimestamp();
            appVersion = AppVersion.Display;

            if (on)
            {
                envelope = new UsageEnvelope(UserPreferences.UsageInstallId, Platform, OsDescription());
                var pending = UserPreferences.UsagePending;
                // persistedSomething follows the stored text, not the restored count, so saved
                // text is still erased later even if none of it was restored.
                var restored = queue.RestorePending(pending, DateTime.UtcNow);
                persistedSomething = pending.Length > 0;
                if (restored > 0)
                    Console.WriteLine($"[telemetry] {restored} unsent event(s) from an earlier session");
            }
            else
            {
                // While off, the envelope has an empty install id, which SetEnabled replaces when
                // turning on.
                envelope = new UsageEnvelope("", Platform, OsDescription());
                Console.WriteLine($"[telemetry] off: {(exclusion.Length > 0 ? exclusion : "turned off in Preferences")}");
            }

            // Set only after every field above is filled in.
            initialised = true;
        }
    }

    /// <summary>
    /// Why telemetry must not run at all - nonempty means do not queue or send anything.  This is
    /// separate from <see cref="UserPreferences.UsageStatisticsEnabled"/>, which is the person's own
    /// choice.
    ///
    /// The explicit overrides win both ways: <c>SELBEVEX_TELEMETRY=1</c> forces it on, even under
    /// automation or a test host, and <c>SELBEVEX_TELEMETRY=0</c> forces it off.
    /// </summary>
    static string WhyExcluded()
    {
        // A failure to read the variable is treated the same as the variable being unset.
        string env = null;
        try
        {
            env = Environment.GetEnvironmentVariable("SELBEVEX_TELEMETRY");
        }
        catch (Exception) { }
        // "0" forces off; "1" returns no exclusion at once, skipping the control-port and
        // test-host checks.
        if (env == "0")
            return "SELBEVEX_TELEMETRY=0";
        if (env == "1")
            return ""; // force on, for testing

        // Any nonzero control port counts as automation.
        if (StudioOptions.ControlPort != 0)
            return "launched with --control-port (automation)";

        // Matches loaded assembly names by prefix, ignoring case.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = asm.GetName().Name ?? "";
            if (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase))
                return "running under a test host";
        }

        return "";
    }

    static string OsDescription()
    {
        try
        {
            // The OS description is trimmed and followed by the architecture, for example a
            // description then "Arm64".
            return $"{RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}";
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    // ---- History bridge ----------------------------------------------------

    /// <summary>
    /// The events the song-history edits represent: adding a device or a channel is a feature;
    /// undo and redo are counted as actions rather than events, because a session of undos would
    /// otherwise drown everything else out.
    /// </summary>
    internal static void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
    {
        if (!Active)
            return;

        // Undo and redo only bump counters; Do goes on to the checks below; every other kind is
        // ignored.
        switch (kind)
        {
            case EditHistoryChangeKind.Undo:
                Count("edit.undo");
                return;
            case EditHistoryChangeKind.Redo:
                Count("edit.redo");
                return;
            case EditHistoryChangeKind.Do:
                break;
            default:
                return;
        }

        if (edit is AddChainDeviceEdit addDevice)
        {
            Feature("device.add",
                ("module", ModuleIdFor(addDevice.Device)),
                ("kind", addDevice.Device.Kind.ToString()));
            return;
        }

        // The channel's module comes from its first chain device, or "none" when the chain is
        // empty.
        if (edit is AddChannelEdit addChannel)
            Feature("channel.add",
                ("module", addChannel.Channel.Chain.Count > 0
                    ? ModuleIdFor(addChannel.Channel.Chain[0])
                    : "none"));
    }

    internal static string ModuleIdFor(ChainDevice device)
    {
        // Maps each catalog definition id to its catalog name; a later entry with the same id
        // overwrites an earlier one.
        if (factoryNames == null)
        {
            // Cached: this is called from history-change events, which can be per-use.  Entries whose
            // constructor throws are skipped.
            var map = new Dictionary<Guid, string>();
            foreach (var entry in InstrumentCatalog.All)
            {
                try
                {
                    map[entry.BuildDefinition().Id] = entry.Name;
                }
                catch (Exception) { }
            }
            factoryNames = map;
        }
        // Captured as a local so the lambda uses the map just built or read.
        var names = factoryNames;
        return UsageModuleId.For(
            device,
            factoryNamesById: id => names.TryGetValue(id, out var clean) ? clean : null,
            isFactoryName: name => FactoryDevices.Find(name) is not null);
    }

    // ---- Events ------------------------------------------------------------

    static string EndpointUrl()
    {
        // A non-blank override wins and is trimmed; empty or whitespace falls back to the host's
        // resolution.
        var overridden = Environment.GetEnvironmentVariable("SELBEVEX_TELEMETRY_URL");
        if (!string.IsNullOrWhiteSpace(overridden))
            return overridden.Trim();
        return ServiceHost.ResolveUrl(ServiceId, Endpoint);
    }

    static void Record(string name, IEnumerable<(string key, object value)> props)
    {
        EnsureInitialised();
        // Every event is stamped with the current UTC time, session id and app version, and its
        // props are sanitised with a limit of 16.
        queue.Enqueue(new UsageEvent(DateTime.UtcNow, name, sessionId, appVersion,
            UsageProps.Sanitise(props, 16)));
    }

    static void RecordSessionStart(RalriTorGame game)
    {
        // Read once at session start, not per event.
        var props = new List<(string key, object value)>
        {
            ("gpu", Safe(() => game.GraphicsDevice.Adapter.Description)),
            ("renderer", Renderer),
            ("audioBackend", AudioBackend),
            ("screen", Safe(() => {
                var m = game.GraphicsDevice.Adapter.CurrentDisplayMode;
                // Invariant culture keeps the digits plain, for example "2560x1440" in any locale.
                return $"{m.Width.ToString(CultureInfo.InvariantCulture)}x{m.Height.ToString(CultureInfo.InvariantCulture)}";
            })),
            ("window", Safe(() => {
                var b = game.Window.ClientBounds;
                return $"{b.Width.ToString(CultureInfo.InvariantCulture)}x{b.Height.ToString(CultureInfo.InvariantCulture)}";
            })),
            ("dpi", Safe(() => (UserPreferences.DpiScaleOverride ?? UserPreferences.SystemDisplayScale)
                .ToString("0.##", CultureInfo.InvariantCulture))),
            ("platform", Platform),
            ("cpuCores", Environment.ProcessorCount),
            ("memoryGb", Safe(() => Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024), 1))),
            ("beta", AppVersion.IsBeta),
        };
        Record("session.start", props);
    }

    // These are fixed for this build.
    static string Renderer => "OpenGL";
    static string AudioBackend => "OpenAL";

    static object Safe(Func<object> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null; // a blank answer beats a thrown frame
        }
    }

    // ---- Performance window ------------------------------------------------

    static void SampleAudio()
    {
        // RenderCost is cumulative, so only the change since the previous sample is passed to the
        // perf window.
        var (ticks, frames) = SongAudioBridge.RenderCost;
        // If a total goes backwards the baseline restarts at zero; for example, 5000 frames before
        // and 120 now gives a delta of 120, not -4880.
        if (ticks < lastRenderTicks || frames < lastRenderFrames)
        {
            // The song graph was rebuilt; start its totals again rather than going negative.
            lastRenderTicks = 0;
            lastRenderFrames = 0;
        }
        var dTicks = ticks - lastRenderTicks;
        var dFrames = frames - lastRenderFrames;
        lastRenderTicks = ticks;
        lastRenderFrames = frames;
        // The frame delta is scaled by a fixed constant; with no new frames nothing is added.
        if (dFrames > 0)
            perf.AddAudio(dTicks / (double)Stopwatch.Frequency, dFrames / 44100d);

        var (underruns, _) = SongAudioBridge.Underruns;
        // Underruns use the same restart rule, and a zero delta is still passed on.
        if (underruns < lastUnderruns)
            lastUnderruns = 0;
        perf.AddXruns(underruns - lastUnderruns);
        lastUnderruns = underruns;
    }

    /// <summary>Close the open five-minute window and queue what it produced.</summary>
    static void CloseWindow()
    {
        // Nothing is queued while disabled, so FlushNow or Tick cannot add rows after turning off.
        if (!queue.Enabled)
            return;

        // Uptime is rounded to whole seconds.
        Record("session.heartbeat", [("uptimeSec", Math.Round(UptimeSeconds()))]);

        // A null result means there is nothing to report, and no perf event is queued.
        var p = perf.Take();
        if (p != null)
            Record("perf", p);

        FlushCounters();
    }

    /// <summary>Session performance, plus the feature rollup, at shutdown.</summary>
    static void EndSession()
    {
        // Set first so that Tick stops running the periodic work after the session ends.
        ended = true;

        var p = perf.Take();
        if (p != null)
            Record("perf", p);

        FlushCounters();
        Record("session.end", [("durationSec", Math.Round(UptimeSeconds()))]);
    }

    static void FlushCounters()
    {
        KeyValuePair<string, int>[] snapshot;
        lock (counters)
        {
            // Copied and cleared under the lock; the events are queued afterwards, one feature
            // event per id with its count.
            snapshot = counters.ToArray();
            counters.Clear();
        }
        foreach (var kv in snapshot)
            Record("feature", [("id", kv.Key), ("count", kv.Value)]);
    }

    /// <summary>
    /// Seconds since the current session's start timestamp.
    /// </summary>
    static double UptimeSeconds() => (Stopwatch.GetTimestamp() - sessionStartTimestamp) / (double)Stopwatch.Frequency;

    // ---- Sending -----------------------------------------------------------

    static void TrySend()
    {
        // No send while disabled, before the service host has started, or during back-off.
        if (!queue.Enabled || !ServiceHost.Started || DateTime.UtcNow < nextAttemptUtc)
            return;
        // Claiming the flag here makes concurrent callers return at once.
        if (Interlocked.CompareExchange(ref sending, 1, 0) != 0)
            return; // a send is already in flight

        // Expired events are pruned before the next batch is taken.
        queue.PruneExpired(DateTime.UtcNow);
        var batch = queue.NextBatch(envelope);
        // When events remain but none can be batched, the oldest is dropped, so repeated calls
        // make progress.
        if (batch == null)
        {
            // Nothing deliverable right now; drop the oldest rather than spin.
            if (queue.Count > 0)
                queue.DropOldest();
            Interlocked.Exchange(ref sending, 0);
            return;
        }

        // Fire and forget: SendAsync releases the flag when it finishes.
        _ = Task.Run(() => SendAsync(batch, CancellationToken.None));
    }

    static async Task SendAsync(UsageBatch batch, CancellationToken shutdown)
    {
        try
        {
            // Prefers the host's client; otherwise a fallback client is created once and reused.
            var http = ServiceHost.Http ?? fallbackHttp ?? (fallbackHttp = new HttpClient());
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            // The 10-second timeout is linked to the caller's token, so either one cancels the
            // post.
            timeout.CancelAfter(SendTimeout);

            using var content = new ByteArrayContent(batch.Json);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await http.PostAsync(EndpointUrl(), content, timeout.Token)
                .ConfigureAwait(false);

            var status = (int)response.StatusCode;
            // Any 2xx or a 400 removes the batch from the queue and clears the back-off, but only
            // 2xx adds to sent.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.BadRequest)
            {
                // accepted, or refused as malformed.  Retrying a refusal only refuses again.
                queue.Remove(batch);
                if (response.IsSuccessStatusCode)
                    Interlocked.Add(ref sent, batch.Count);
                consecutiveFailures = 0;
                nextAttemptUtc = DateTime.MinValue;
                lastResult = $"{status}" + (response.IsSuccessStatusCode
                    ? $" sent {batch.Count}"
                    : $" refused {batch.Count}, dropped");
            }
            else
            {
                // Any other status backs off, honouring a Retry-After delta when the server gives
                // one.
                BackOff($"{status} {response.ReasonPhrase}", response.Headers.RetryAfter?.Delta);
            }
        }
        catch (Exception ex)
        {
            // Network errors and cancellation, including the timeout, back off with no server
            // hint.
            BackOff($"{ex.GetType().Name}: {ex.Message}", null);
        }
        finally
        {
            // Always released, so a failed send cannot block later ones.
            Interlocked.Exchange(ref sending, 0);
        }
    }

    static void BackOff(string why, TimeSpan? retryAfter)
    {
        // Capped at 10 so the exponent stays bounded.
        consecutiveFailures = Math.Min(consecutiveFailures + 1, 10);
        // Without Retry-After the delay is 75·2^(n−1) seconds: 75, 150, 300, 600, then 1200, which
        // is cut to 900.
        var delay = retryAfter is { } r
            ? r
            : TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds,
                FlushIntervalSeconds * Math.Pow(2, consecutiveFailures - 1)));
        // A server-supplied Retry-After is capped at fifteen minutes too.
        if (delay > MaxBackoff)
            delay = MaxBackoff;

        nextAttemptUtc = DateTime.UtcNow + delay;
        lastResult = $"{why}; retry in {Math.Round(delay.TotalSeconds)} s";
        Console.WriteLine($"[telemetry] not sent: {lastResult}");
    }

    // ---- Persistence -------------------------------------------------------

    /// <summary>
    /// Save what could not be sent.  Called from the ordinary flush and from
    /// <see cref="Shutdown"/>.
    /// </summary>
    static void Persist()
    {
        try
        {
            // While disabled nothing is written, leaving any stored queue as it is.
            if (!queue.Enabled)
                return;

            // The whole queue is saved each time; an empty queue erases the saved copy instead.
            if (queue.Count > 0)
            {
                UserPreferences.UsagePending = queue.SerializePending();
                persistedSomething = true;
            }
            else
            {
                ClearPersisted();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[telemetry] could not keep the queue: {ex.Message}");
        }
    }

    static void ClearPersisted()
    {
        try
        {
            // Skips the preference write when nothing is known to be stored.
            if (persistedSomething)
            {
                UserPreferences.UsagePending = "";
                persistedSomething = false;
            }
        }
        catch (Exception) { }
    }
}
