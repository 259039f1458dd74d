using Selbevex.Legacy;
using Selbevex.Legacy.Model;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// The pure rules behind the welcome screen's sign-in nudge.
///
/// <para>Some demo songs reference original products whose sounds are only available with a
/// central account, so their cards are greyed until the user signs in.</para>
///
/// <para>Everything here is free of platform, file system and UI: the caller supplies the
/// stored "don't show this again" flag and passes the <c>.eez</c> text in, so the rules are
/// unit-testable.</para>
/// </summary>
public static class WelcomeSignIn
{
    /// <summary>The preferences key for the dismissed flag.</summary>
    public const string DismissedKey = "selbevex.prefs.signInNudgeDismissed";

    /// <summary>Why a demo song's sounds are unavailable, shown on the greyed card.</summary>
    public const string DemoNote = "Needs an selbevex central account — sign in to play this demo's sounds";

    // Stored as "1"/"0". Anything unrecognised is "not dismissed".
    /// <summary>Parses the stored "dismissed" flag. Only the literal "1" counts.</summary>
    public static bool ParseDismissed(string stored) => stored == "1";

    /// <summary>Formats the "dismissed" flag for storage.</summary>
    public static string FormatDismissed(bool dismissed) => dismissed ? "1" : "0";

    /// <summary>True once a central account is signed in.</summary>
    public static bool IsSignedIn(ServiceConnectionState? state) =>
        state is ServiceConnectionState.Monetary or ServiceConnectionState.EmailCode;

    /// <summary>
    /// Whether the welcome strip should show at all: it can be dismissed, and it goes once
    /// signed in.
    /// </summary>
    public static bool ShowBanner(bool dismissed, ServiceConnectionState? state) =>
        dismissed == false && IsSignedIn(state) == false;

    /// <summary>
    /// Whether a demo card should appear greyed. Independent of the dismissed flag: only a
    /// demo song that needs an account is greyed, and only while not signed in.
    /// </summary>
    public static bool DimDemo(bool needsSignIn, ServiceConnectionState? state) =>
        needsSignIn && IsSignedIn(state) == false;

    /// <summary>
    /// Whether the song at <paramref name="contentPath"/> needs a sign-in on its own — it
    /// references an original product. The text is only read for <c>.eez</c> files. A read
    /// or parse failure is false.
    /// </summary>
    public static bool DemoNeedsSignIn(string contentPath, Func<string> readText)
    {
        // The extension check ignores case. For any other file, readText is never called, so
        // nothing is read.
        if (string.IsNullOrEmpty(contentPath)
            || contentPath.EndsWith(".eez", StringComparison.OrdinalIgnoreCase) == false)
        {
            return false;
        }

        // A null delegate gives null text, which reads as "no sign-in needed".
        string text = readText?.Invoke();
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        LegacySongData song;
        try
        {
            // A malformed song counts as not needing an account, so an unreadable demo is never
            // greyed.
            song = LegacySongReader.Parse(text);
        }
        catch (Exception)
        {
            return false;
        }

        // A single required product code is enough to need a sign-in.
        return LegacyPackRequirements.RequiredProductCodes(song).Count > 0;
    }
}
