using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>The What's-new list: changelog.json is fetched and filtered to the entries newer
/// than the last version the user dismissed.</summary>
public static class ChangelogService
{
    public static IReadOnlyList<ChangelogEntry> WhatsNew { get; private set; } = Array.Empty<ChangelogEntry>();

    // Set once the fetch has finished, successfully or not.
    public static bool Ready { get; private set; }
    /// <summary>
    /// Raised once per run, after Ready is set. ConfigureAwait(true) keeps handlers on the captured
    /// context when there is one.
    /// </summary>
    public static event Action Loaded;

    /// <summary>The dismiss button: the list empties and the current version becomes the floor
    /// used by the next fetch.</summary>
    public static void Dismiss()
    {
        WhatsNew = Array.Empty<ChangelogEntry>(); // immediate: the fetch may still be running
        string version = AppVersion.Display;
        // Only a version that parses becomes the new floor. Otherwise the previous floor is kept.
        if (Changelog.TryParseVersion(version, out _))
            UserPreferences.LastRunVersion = version;
    }

    static bool started;

    /// <summary>Starts the fetch once. Failure or a mangled file just leaves the list empty.</summary>
    public static void EnsureLoaded(HttpClient http)
    {
        // A null client leaves started false, so a later call that has a client still fetches.
        if (started || http == null) return;
        started = true;
        _ = LoadAsync(http);
    }

    static async Task LoadAsync(HttpClient http)
    {
        try
        {
            var entries = Changelog.Parse(await http.GetStringAsync("changelog.json").ConfigureAwait(true));
            string current = AppVersion.Display;
            // The floor is read after the download, so a Dismiss made during the fetch has already
            // raised it.
            string floor = UserPreferences.LastRunVersion;
            WhatsNew = Changelog.Since(entries, floor, current, exact: true);
        }
        catch (Exception e)
        {
            // Any failure is only logged. WhatsNew stays empty, and Ready and Loaded still follow.
            Console.WriteLine("[changelog] " + e.Message);
        }
        finally
        {
            Ready = true;
            Loaded?.Invoke();
        }
    }
}
