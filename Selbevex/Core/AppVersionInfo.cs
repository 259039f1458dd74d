using System.Globalization;
using System.Text.RegularExpressions;

namespace Selbevex.Core;

/// <summary>
/// The app's version as its build stamps it: <c>AssemblyInformationalVersion</c> such as "2026.3.11",
/// "2026.3.11-beta.2" or "2026.3.11+20260311", the part after '+' being build metadata that may carry the
/// build's date (yyyyMMdd or yyyy-MM-dd).
/// </summary>
public static partial class AppVersionInfo
{
    /// <summary>The version to show and the build's date, when the metadata carries one.</summary>
    public static (string Display, DateTime? BuiltOn) Parse(string? informationalVersion, Version? assemblyVersion)
    {
        var text = (informationalVersion ?? "").Trim();
        if (text.Length == 0)
            return (assemblyVersion is null ? "0.0.0" : Plain(assemblyVersion), null);
        var plus = text.IndexOf('+');
        var display = plus < 0 ? text : text[..plus].Trim();
        var metadata = plus < 0 ? "" : text[(plus + 1)..];
        if (display.Length == 0) display = assemblyVersion is null ? "0.0.0" : Plain(assemblyVersion);
        return (display, DateIn(metadata));
    }

    /// <summary>True when the version names a beta: a pre-release label starting "beta" (or "b" and a number).</summary>
    public static bool IsBeta(string? display)
    {
        var text = display ?? "";
        var dash = text.IndexOf('-');
        var label = dash < 0 ? text[LeadingVersionLength(text)..] : text[(dash + 1)..];
        label = label.Trim().TrimStart('.', ' ').ToLowerInvariant();
        return label.StartsWith("beta", StringComparison.Ordinal)
            || (label.Length > 1 && label[0] == 'b' && char.IsDigit(label[1]));
    }

    private static string Plain(Version v) =>
        v.Build >= 0 ? v.ToString(3) : v.ToString(2);

    private static int LeadingVersionLength(string text)
    {
        var i = 0;
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
        return i;
    }

    private static DateTime? DateIn(string metadata)
    {
        foreach (Match m in DatePattern().Matches(metadata))
        {
            var digits = m.Value.Replace("-", "");
            if (DateTime.TryParseExact(digits, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                && date.Year >= 2000)
                return DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }
        return null;
    }

    [GeneratedRegex(@"(?<![0-9a-fA-F])(\d{4}-\d{2}-\d{2}|\d{8})(?![0-9a-fA-F])")]
    private static partial Regex DatePattern();
}

/// <summary>Who may run a beta build: settled by selbevex central, with a grace period while it can't be reached.</summary>
public static class BetaGate
{
    /// <summary>How long an entitlement confirmed by central holds while central can't be reached.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    /// <summary>What the gate decided.</summary>
    public enum Decision
    {
        /// <summary>Central says yes, or said so within the grace period.</summary>
        Entitled = 0,
        /// <summary>A build the beta programme does not gate.</summary>
        Unmanaged = 1,
        /// <summary>Central says no.</summary>
        Refused = 2,
        /// <summary>Entitled, but central has not been reached for longer than the grace period.</summary>
        Expired = 3,
        /// <summary>Signed out, or central can't be reached and never said yes.</summary>
        Offline = 4,
    }

    /// <summary>
    /// The decision from central's live answer (null when it could not be reached) and, without one, the last
    /// answer it gave and when.
    /// </summary>
    public static Decision Decide(bool signedIn, bool? live, bool cachedAllows, DateTime? lastSuccessfulCheckUtc, DateTime nowUtc)
    {
        if (!signedIn) return Decision.Offline;
        if (live is { } answer) return answer ? Decision.Entitled : Decision.Refused;
        if (!cachedAllows || lastSuccessfulCheckUtc is not { } checkedAt) return Decision.Offline;
        return nowUtc - checkedAt <= Grace ? Decision.Entitled : Decision.Expired;
    }
}

/// <summary>How a beta can go back to the release build.</summary>
public enum ReleaseSwitchMode
{
    /// <summary>The updater replaces this install with the release.</summary>
    InPlace = 0,
    /// <summary>The release's installer has to be downloaded and run by hand.</summary>
    GetTheRelease = 1,
    /// <summary>The browser app: the release lives at another address.</summary>
    GoToWebsite = 2,
    /// <summary>The update feed is still being read.</summary>
    StillChecking = 3,
    /// <summary>The feed could not be read, so no release is known.</summary>
    Offline = 4,
}

/// <summary>Going back from a beta to the newest release.</summary>
public static class ReleaseSwitch
{
    /// <summary>How the release can be reached from here.</summary>
    public static ReleaseSwitchMode Mode(bool isBrowser, string? newestRelease, bool checkFinished, bool canSelfUpdate)
    {
        if (isBrowser) return ReleaseSwitchMode.GoToWebsite;
        if (string.IsNullOrWhiteSpace(newestRelease))
            return checkFinished ? ReleaseSwitchMode.Offline : ReleaseSwitchMode.StillChecking;
        return canSelfUpdate ? ReleaseSwitchMode.InPlace : ReleaseSwitchMode.GetTheRelease;
    }

    /// <summary>The question asked before the install is replaced.</summary>
    public static string ConfirmText(string release) =>
        $"Switch to the release, {release}? ralritor downloads it, closes, and starts again as the release. "
        + "Your songs, settings and sign-in stay as they are, though a song this beta saved in a newer format "
        + "may not open in it.";

    /// <summary>
    /// The downloaded packages newer than <paramref name="target"/>, by file name: left in place, the updater
    /// would apply them straight back over the release.
    /// </summary>
    public static IEnumerable<string> PackagesToRemove(IEnumerable<(string FileName, string Version)> local, string target) =>
        local.Where(p => Compare(p.Version, target) > 0).Select(p => p.FileName).ToList();

    /// <summary>Orders versions by their numbers, a pre-release before the release of the same numbers.</summary>
    private static int Compare(string a, string b)
    {
        static (long[] Numbers, string Label) Split(string v)
        {
            var core = v.Split('+')[0];
            var dash = core.IndexOf('-');
            var label = dash < 0 ? "" : core[(dash + 1)..];
            var numbers = (dash < 0 ? core : core[..dash]).Split('.')
                .Select(p => long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
            return (numbers, label);
        }
        var (na, la) = Split(a ?? "");
        var (nb, lb) = Split(b ?? "");
        for (var i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            var c = (i < na.Length ? na[i] : 0).CompareTo(i < nb.Length ? nb[i] : 0);
            if (c != 0) return c;
        }
        if (la.Length == 0 || lb.Length == 0) return lb.Length.CompareTo(la.Length);
        return string.Compare(la, lb, StringComparison.OrdinalIgnoreCase);
    }
}
