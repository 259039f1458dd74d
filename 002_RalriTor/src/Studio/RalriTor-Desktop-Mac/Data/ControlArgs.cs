using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalriTor.Data
{
    /// <summary>
    /// Pure parsing/matching helpers for the live-control API on <c>http://127.0.0.1:21345</c>.
    /// A JSON <c>true</c> is not a number, <c>"24"</c> is not a keystroke, and "Save" matches both
    /// "Save" and "Save As...". Free of UI dependencies so the test project can exercise them
    /// without standing up the UI toolkit.
    /// </summary>
    public static class ControlArgs
    {
        /// <summary>Shared wording for the rejection a caller gets for a missing <c>keys</c>,
        /// phrased for the <c>keys</c> shape this route takes, with <c>key</c> named as the
        /// accepted alias. One definition keeps every surface saying the same thing.</summary>
        public const string KeyUsageError =
            "key needs \"keys\":[\"Escape\",\"ctrl+s\"] (named keys; \"key\" is accepted too) or \"text\":\"...\" (characters to type)";

        /// <summary>
        /// Text value from a JSON element. Strings pass through; numbers print invariantly
        /// (whole numbers as integers, others round-trippable); <c>true</c>/<c>false</c> print
        /// as such; everything else is not a name and yields null.
        /// </summary>
        public static string? ArgText(JsonElement value) =>
            value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.TryGetInt64(out var whole)
                    ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : value.GetDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            };

        /// <summary>
        /// <c>true</c> for a JSON number or for a string that parses as a finite number
        /// (InvariantCulture). On false <paramref name="value"/> is 0.
        /// </summary>
        public static bool TryReadNumber(JsonElement el, out double value)
        {
            value = 0;
            switch (el.ValueKind)
            {
                case JsonValueKind.Number:
                    return el.TryGetDouble(out value) && !double.IsNaN(value) && !double.IsInfinity(value);
                case JsonValueKind.String:
                    // NumberStyles.Float allows a sign, a decimal point and an exponent but no
                    // group separators, so "1,000" fails. The invariant culture's "NaN" and
                    // "Infinity" parse successfully, and an overflowing "1e400" comes back as
                    // infinity. The finite checks reject all three.
                    return double.TryParse(el.GetString(),
                               System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out value)
                           && !double.IsNaN(value) && !double.IsInfinity(value);
                default:
                    return false;
            }
        }

        /// <summary>
        /// <c>true</c> for a JSON number or a numeric string whose value, rounded half away from
        /// zero, fits an <c>int</c>; out-of-range yields false rather than being clamped to
        /// <c>int.MaxValue</c>, which would point a caller's index at the wrong place with no error.
        /// On false <paramref name="value"/> is 0.
        /// </summary>
        public static bool TryReadInt(JsonElement el, out int value)
        {
            value = 0;
            if (!TryReadNumber(el, out var d)) return false;
            // Midpoints go away from zero rather than to even: 2.5 gives 3 and -2.5 gives -3,
            // where the default rounding would give 2 and -2.
            var rounded = Math.Round(d, MidpointRounding.AwayFromZero);
            // The range is checked on the rounded value, before the cast. 2147483647.4 rounds to
            // int.MaxValue and is accepted; 2147483647.5 rounds to 2147483648 and is refused. An
            // out-of-range double-to-int cast would not fail, it would just give a wrong value.
            if (rounded < int.MinValue || rounded > int.MaxValue) return false;
            value = (int)rounded;
            return true;
        }

        /// <summary>
        /// The lane range a body asks for: either bound may be absent (the missing side becomes
        /// open), but not both. Null when neither <c>startBeats</c> nor <c>endBeats</c> is on the body.
        /// </summary>
        public static (double First, double Last)? LanePointRange(JsonElement body)
        {
            // A bound that is present but not numeric counts as absent. {"endBeats":8} gives (0,
            // 8), and {"startBeats":4} gives (4, double.MaxValue). Nothing orders the two bounds.
            var hasFirst = TryReadNumberProperty(body, "startBeats", out var first);
            var hasLast = TryReadNumberProperty(body, "endBeats", out var last);
            return hasFirst || hasLast
                ? (hasFirst ? first : 0, hasLast ? last : double.MaxValue)
                : null;
        }

        /// <summary>
        /// TryGetProperty throws on anything but an object, so a body that is an array, null or a
        /// scalar reads as "absent" here instead of throwing.
        /// </summary>
        private static bool TryReadNumberProperty(JsonElement obj, string property, out double value)
        {
            value = 0;
            return obj.ValueKind == JsonValueKind.Object
                   && obj.TryGetProperty(property, out var el)
                   && TryReadNumber(el, out value);
        }

        /// <summary>
        /// Property form of <see cref="TryReadInt(JsonElement,out int)"/>: reads `property` off a
        /// JSON object body and accepts a numeric string as well as a JSON number. False → absent
        /// OR not a number, <paramref name="value"/> is 0 (the caller then applies its default).
        /// </summary>
        public static bool TryReadInt(JsonElement obj, string property, out int value)
        {
            value = 0;
            return obj.ValueKind == JsonValueKind.Object
                   && obj.TryGetProperty(property, out var el)
                   && TryReadInt(el, out value);
        }

        /// <summary>
        /// The key spellings a <c>POST /key</c> body offers: <c>keys</c> first, then <c>key</c>
        /// (single name or array). Null when the body names no spelling at all or gives neither
        /// a string nor an array; missing-key is deliberately not coalesced into an empty list.
        /// </summary>
        public static List<string>? ReadKeyNames(JsonElement body)
        {
            if (body.ValueKind != JsonValueKind.Object)
                return null;

            // Once "keys" exists, "key" is never consulted, even when "keys" has an unusable type;
            // that case ends in null below.
            if (!body.TryGetProperty("keys", out var keysEl) &&
                !body.TryGetProperty("key", out keysEl))
            {
                return null;
            }

            if (keysEl.ValueKind == JsonValueKind.Array)
            {
                var names = new List<string>();
                foreach (var k in keysEl.EnumerateArray())
                    names.Add(k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "");
                return names;
            }
            if (keysEl.ValueKind == JsonValueKind.String)
                return new List<string> { keysEl.GetString() ?? "" };
            return null;
        }

        /// <summary>
        /// How a candidate element's text relates to the name being asked for: "Save" is an exact
        /// match for "Save" and a partial one for "Save As...".
        ///
        /// The exact determination is case- and surrounding-whitespace-insensitive
        /// (<c>"label "</c> still answers LABEL); the containment check is case-insensitive.
        /// </summary>
        public static TextMatch MatchText(string candidate, string wanted)
        {
            // An empty wanted has to stop here: IndexOf with an empty string returns 0, which
            // would make every candidate a partial match.
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(wanted))
                return TextMatch.None;
            // Trimming applies only to this exact test. The containment test below uses the
            // untrimmed strings, so a wanted " Save" with a leading space is no partial match for
            // "Save As...".
            if (string.Equals(candidate.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase))
                return TextMatch.Exact;
            if (candidate.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0)
                return TextMatch.None;
            return TextMatch.Contains;
        }

        /// <summary>
        /// Best loose text candidate: an exact match beats a partial one, and within the same tier
        /// an actionable control beats a non-actionable one; the first candidate wins a tie.
        /// Returns the candidate index, or -1 when none match.
        /// </summary>
        public static int PickTextMatch(IReadOnlyList<(TextMatch Match, bool Actionable)> candidates)
        {
            // A later candidate replaces the best only on a strictly lower score, so the earliest
            // index wins a tie. With no match at all, -1 comes back.
            var best = -1;
            var bestScore = int.MaxValue;
            for (var i = 0; i < candidates.Count; i++)
            {
                var (match, actionable) = candidates[i];
                if (match == TextMatch.None) continue;
                // The gap of 2 between tiers keeps the one-point actionable bonus from ever
                // lifting a partial match above an exact one. An exact label scores 1 and still
                // beats a partial actionable control at 2.
                var tier = match == TextMatch.Exact ? 0 : 2;
                var score = tier + (actionable ? 0 : 1); // exact actionable=0, exact label=1,
                                                         // partial actionable=2, partial label=3
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Transport decisions for the control API: which position to report and how a seek
    /// reaches the transport.
    /// </summary>
    public static class ControlTransport
    {
        /// <summary>How a seek body reaches the transport.</summary>
        public enum SeekRoute
        {
            /// <summary>An open sequencer performs the seek.</summary>
            Sequencer,

            /// <summary>No sequencer open and the engine is running: the seek restarts playback
            /// at the new position…</summary>
            EngineRestart,

            /// <summary>…and of a stopped engine moves the position without starting it.</summary>
            EnginePlayStop
        }

        /// <summary>
        /// The position to REPORT for the transport: the engine's own clock whenever the engine is
        /// playing, else the sequencer's playhead when it reports one, else the engine's clock.
        /// </summary>
        public static double ReportedPosition(bool playing, double enginePosition, double? sequencerPlayhead) =>
            !playing && sequencerPlayhead is { } beats
                ? beats
                : enginePosition;

        /// <summary>
        /// How a seek is satisfied: routed to the sequencer whenever one is open, playing or not.
        /// Only with no sequencer open does the seek fall back to driving the engine directly.
        /// </summary>
        public static SeekRoute RouteFor(bool hasSequencer, bool playing) =>
            !hasSequencer
                ? (playing ? SeekRoute.EngineRestart : SeekRoute.EnginePlayStop)
                : SeekRoute.Sequencer;
    }

    /// <summary>
    /// Pure decisions for the live-control POINTER routes (click, move, mousedown, mousemove,
    /// scroll, hover): a window that is minimised or has no layout gives a point nothing to land
    /// on, so the route is refused with wording that names the fix instead of reporting success.
    /// </summary>
    public static class ControlPointerGate
    {
        /// <summary>The refusal wording when the surface is minimised, naming the window route
        /// that restores it.</summary>
        public const string MinimisedMessage = "window is minimised - POST /window {\"action\":\"restore\"} first";

        /// <summary>The refusal wording for an empty surface: the window's root is laid out at
        /// 0×0, so there is nothing for a point to land on. Kept apart from
        /// <see cref="MinimisedMessage"/> so a caller knows which fix applies.</summary>
        public const string EmptyLayoutMessage =
            "the window has no layout yet (0x0) - nothing to hit; restore or resize it (POST /window) first";

        /// <summary>True when <paramref name="path"/> is a pointer-input route the gate guards –
        /// click, move, mousedown, mousemove, scroll – and hover for any method but DELETE
        /// (so a minimised window can still clear its hover state).</summary>
        public static bool IsPointerPath(string path, string method) => path switch
        {
            "click" or "move" or "mousedown" or "mousemove" or "scroll" => true,
            "hover" => !string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase),
            _ => false
        };

        /// <summary>The wording to refuse a pointer route with while the surface is minimised or
        /// has no layout (a root under 1×1), else null. <paramref name="rootWidth"/>/<paramref name="rootHeight"/>
        /// are negative while unknown – those do NOT refuse. The minimised case takes precedence.</summary>
        public static string? Refusal(bool minimised, float rootWidth, float rootHeight)
        {
            if (minimised)
                return MinimisedMessage;
            // A negative size means "not known yet" and lets the route through. 0×600 or 0.5×800
            // refuses; -1×-1 does not.
            return rootWidth >= 0 && rootHeight >= 0 && (rootWidth < 1 || rootHeight < 1)
                ? EmptyLayoutMessage
                : null;
        }
    }
    /// <summary>
    /// A process-wide registry of cleanup steps, run at most once. All state is static, so every
    /// caller in the process shares one list and one "ran" flag.
    /// </summary>
    public static class AppShutdown
    {
        private static readonly List<(string Name, Action Step)> steps = new();
        private static readonly object gate = new();
        private static bool ran;

        /// <summary>Registers one cleanup step, run in registration order when <see cref="Run"/>
        /// fires. A step registered AFTER <see cref="Run"/> has already fired is never run.</summary>
        public static void Add(string name, Action step)
        {
            // A null step is dropped without notice, and a null name is logged as "step".
            if (step is null) return;
            lock (gate)
                steps.Add((name ?? "step", step));
        }

        /// <summary>
        /// Runs every registered step once (no-op on a second call). Each step is wrapped
        /// individually so one failure cannot skip the rest; the number of steps that threw comes
        /// back – <paramref name="log"/>, when given, additionally hears a line per failure.
        /// </summary>
        public static int Run(Action<string>? log = null)
        {
            (string Name, Action Step)[] toRun;
            lock (gate)
            {
                if (ran) return 0;
                // The flag is set before any step runs. A second Run, from another thread or from
                // inside a step, returns 0 at once even while the first run is still going.
                ran = true;
                // The list is copied under the lock and run outside it, so a slow step never
                // blocks Add. A step added during the run is not in the copy.
                toRun = steps.ToArray();
            }

            var failures = 0;
            foreach (var (name, step) in toRun)
            {
                // Every exception type is caught per step, so one throwing step does not keep
                // later ones from running.
                try { step(); }
                catch (Exception ex)
                {
                    failures++;
                    log?.Invoke($"[shutdown] {name} failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            return failures;
        }

        /// <summary>
        /// Both the list and the flag must be cleared so the next test can register steps and call
        /// Run again. Any steps registered elsewhere in the process are discarded too.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (gate)
            {
                steps.Clear();
                ran = false;
            }
        }
    }
}
