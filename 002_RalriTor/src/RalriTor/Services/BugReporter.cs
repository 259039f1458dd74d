using System.Net;
using System.Text;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Desktop bug reporting: builds issue URLs carrying the app version and the running
/// platform, asks the tracker whether a crash's stack trace is already known, and stages
/// draft reports.
///
/// The pure URL/payload assembly lives in <see cref="Selbevex.Core.BugReport"/>; this file
/// adds the platform string and the URL opener.
/// </summary>
internal static class BugReporter
{
    /// <summary>
    /// Opens the report form in the default browser.
    /// </summary>
    public static void OpenForm(string kind = "bug")
        => Open(BugReport.QueryUrl(kind, Version, Environment, null, null));

    /// <summary>
    /// The message shown once a crash's trace was found to be known already.
    /// </summary>
    public static string KnownCrashMessage(int occurrences) =>
        "ralritor has crashed.\n\nThis is a known problem"
        + (occurrences > 1 ? " — reported " + occurrences + " times already" : string.Empty)
        + ", and it has been counted. There is nothing you need to do.\n\nSorry for the inconvenience.";

    /// <summary>
    /// The crash message for a report that was sent versus one that could not be sent.
    /// </summary>
    public static string CrashMessage(bool posted)
        => posted
            ? "ralritor has crashed.\n\nThe fault has been reported automatically. Your browser will open so you can add anything that helps.\n\nSorry for the inconvenience."
            : "ralritor has crashed.\n\nThe bug tracker could not be reached, so nothing was sent. Your browser will open so you can report it.\n\nSorry for the inconvenience.";

    /// <summary>
    /// Drafts a report for a crash and opens it in the browser. Returns the URL opened.
    /// See <see cref="DraftForCrashAsync"/> and <see cref="OpenPrepared"/> for the two
    /// phases separately.
    /// </summary>
    public static async Task<string> ReportCrashAsync(Exception ex, string where)
    {
        // The drafted flag is dropped. Either the staged draft or the plain query URL is opened.
        string url = (await DraftForCrashAsync(ex, where).ConfigureAwait(false)).url;
        Open(url);
        return url;
    }

    /// <summary>
    /// Builds and stages a crash report and hands back where to send the user's browser,
    /// without opening anything.
    /// </summary>
    public static Task<(string url, bool drafted)> DraftForCrashAsync(Exception? ex, string where)
    {
        // Only the first line of the message goes into the title, for example "IOException: Disk
        // full". With a null exception there is no trace, so DraftUrlAsync returns the query URL
        // without a network call.
        string title = ex is null ? "ralritor stopped unexpectedly" : ex.GetType().Name + ": " + FirstLine(ex.Message);
        return DraftUrlAsync("bug", title, ex?.ToString(), ex is null ? null : "Crashed in " + where);
    }

    /// <summary>
    /// Opens a URL prepared earlier by <see cref="DraftUrlAsync"/>.
    /// </summary>
    public static void OpenPrepared(string url) => Open(url);

    /// <summary>
    /// Asks the tracker whether this stack trace is already known, and how often it was
    /// reported.
    /// </summary>
    /// <param name="stackTrace">The crash's full traceback. Null or empty reports as new.</param>
    public static async Task<(bool known, int occurrences)> AlreadyKnownAsync(string? stackTrace)
    {
        // No tracker call is made without a trace.
        if (string.IsNullOrEmpty(stackTrace)) return (false, 0);
        try
        {
            // When ServiceHost.Http is null, each call makes its own client.
            System.Net.Http.HttpClient http = ServiceHost.Http ?? new System.Net.Http.HttpClient();
            string url = ServiceHost.ResolveUrl(ServiceId, "https://bugs.tracker.example/api/stack-traces/check");
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url)
            {
                Content = new System.Net.Http.StringContent(
                    BugReport.CheckPayload(stackTrace), Encoding.UTF8, "application/json")
            };
            // A request without a token is still sent unsigned.
            if (string.IsNullOrEmpty(CheckToken) == false)
            {
                // Sign the check when a token is configured; a rejected check reads as
                // "no verdict" below.
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + CheckToken);
            }
            // The timeout also covers reading the body, because SendAsync buffers the whole
            // response by default. On expiry the cancellation lands in the catch and reads as "not
            // known".
            using var cts = new CancellationTokenSource(Timeout);
            var response = await http.SendAsync(request, cts.Token).ConfigureAwait(false);
            // Any non-success status, including a rejected token, counts as "not known", so the
            // caller treats the crash as new.
            if (response.IsSuccessStatusCode == false) return (false, 0);
            return BugReport.KnownFrom(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception) { return (false, 0); }
    }

    // Stages a report with the tracker, then hands back where to send the user's browser.
    // On any staging failure this falls back to the plain query URL, so the user is never
    // blocked from reporting.
    /// <returns>
    /// The URL to open for the user, and whether it is a staged draft (true) or a plain
    /// query URL (false).
    /// </returns>
    public static async Task<(string url, bool drafted)> DraftUrlAsync(string kind, string title, string? stackTrace, string? description = null)
    {
        // Fallback for everything after staging fails: the plain query URL.
        string fallback = BugReport.QueryUrl(kind, Version, Environment, title, description);
        // Without a trace nothing is staged, and the query URL is returned straight away.
        if (string.IsNullOrEmpty(stackTrace)) return (fallback, false);
        try
        {
            System.Net.Http.HttpClient http = ServiceHost.Http ?? new System.Net.Http.HttpClient();
            string url = ServiceHost.ResolveUrl(ServiceId, "https://bugs.tracker.example/api/drafts");
            using var body = new System.Net.Http.StringContent(
                BugReport.DraftPayload(kind, title, stackTrace, Version, Environment, description),
                Encoding.UTF8,
                "application/json");
            using var cts = new CancellationTokenSource(Timeout);
            // The status code is not checked. The body is parsed either way, and a null draft URL
            // falls back to the query URL.
            var response = await http.PostAsync(url, body, cts.Token).ConfigureAwait(false);
            string? drafted = BugReport.DraftUrlFrom(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return drafted is null ? (fallback, false) : (drafted, true);
        }
        catch (Exception) { return (fallback, false); }
    }

    /// <summary>
    /// The limit applies to each tracker call separately, so a check followed by a draft can wait
    /// up to 6 s in total.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3.0);

    // The bug tracker's service id.
    private const string ServiceId = "bugs";

    internal static string? BrowserUserAgent = null;
    internal static string? CheckToken = null;

    /// <summary>
    /// The order matters only if more than one check could match. Any other OS reports "Other". The
    /// same string goes into both the query URL and the draft payload.
    /// </summary>
    public static string Environment => System.OperatingSystem.IsWindows() ? "Windows (desktop)"
                                      : System.OperatingSystem.IsMacOS() ? "macOS (desktop)"
                                      : System.OperatingSystem.IsLinux() ? "Linux (desktop)"
                                      : "Other";

    public static string Version => BugReport.VersionFor(AppVersion.Display);

    /// <summary>
    /// This is called on the crash path, so it must never throw.
    /// </summary>
    private static void Open(string url)
    {
        // Opening the browser is best effort; a failure is not surfaced.
        try { ServicesTab.OpenUrl(url); } catch (Exception) { }
    }

    private static string FirstLine(string text)
    {
        // A null or empty message gives the title "ralritor stopped…"-style placeholder "unknown
        // error".
        if (string.IsNullOrEmpty(text)) return "unknown error";
        // Cuts at the first CR or LF, so "a\r\nb" gives "a", and a message that starts with a
        // newline gives an empty line.
        int newlineIndex = text.IndexOfAny(new[] { '\r', '\n' });
        return newlineIndex < 0 ? text : text.Substring(0, newlineIndex);
    }
}
