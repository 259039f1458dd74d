using System.Globalization;

namespace Selbevex.Core;

/// <summary>Whether the viewer is asked to review a product, and if not, why.</summary>
public sealed record ReviewInvitation(bool CanWrite, string Label, string? Reason);

/// <summary>The store's ratings and reviews as a product page shows them.</summary>
public static class ProductReviews
{
    public const int MaxTitleLength = 80;
    public const int MaxBodyLength = 2000;

    /// <summary>A rating as stars to draw: 0..5 in half stars.</summary>
    public static double Stars(double rating) =>
        double.IsNaN(rating) ? 0 : Math.Clamp(Math.Round(rating * 2, MidpointRounding.AwayFromZero) / 2, 0, 5);

    /// <summary>"4.5 out of 5 · 12 ratings", or that there are none yet.</summary>
    public static string Summary(double average, int count) => count <= 0
        ? "No ratings yet"
        : Stars(average).ToString("0.#", CultureInfo.InvariantCulture) + " out of 5 · "
          + count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " rating" : " ratings");

    /// <summary>A link to the rest of the reviews, when the page shows fewer than there are.</summary>
    public static string? SeeAll(int total, int shown) =>
        total > shown ? "See all " + total.ToString(CultureInfo.InvariantCulture) + " reviews" : null;

    /// <summary>Who wrote a review, and of which version.</summary>
    public static string Byline(string? userName, int? versionReviewed)
    {
        var who = string.IsNullOrWhiteSpace(userName) ? "someone" : userName.Trim();
        return versionReviewed is > 0
            ? $"{who}, on v{versionReviewed.Value.ToString(CultureInfo.InvariantCulture)}"
            : who;
    }

    /// <summary>The invitation to write (or change) a review, or the reason the viewer can't.</summary>
    public static ReviewInvitation Decide(bool signedIn, bool canReview, bool reviewed, string? reason)
    {
        if (!signedIn) return new ReviewInvitation(false, "", "Sign in to selbevex central to review it.");
        if (canReview) return new ReviewInvitation(true, reviewed ? "Edit your review" : "Write a review", null);
        return new ReviewInvitation(false, "",
            string.IsNullOrWhiteSpace(reason) ? "Only people who have it can review it." : reason);
    }

    /// <summary>Why a review can't be sent as it is, or null when it can.</summary>
    public static string? Refuse(int rating, string? title, string? body)
    {
        if (rating is < 1 or > 5) return "Pick how many stars first.";
        if ((title ?? "").Trim().Length > MaxTitleLength) return $"Keep the headline under {MaxTitleLength} characters.";
        if ((body ?? "").Trim().Length > MaxBodyLength) return $"Keep the review under {MaxBodyLength} characters.";
        return null;
    }
}

/// <summary>What a module's bypass or licence reason means, said to the person.</summary>
public static class ModuleWording
{
    /// <summary>A full sentence for a reason key about one module.</summary>
    public static string Reason(string? reasonKey, string? name, string? author, int graceDays)
    {
        var module = string.IsNullOrWhiteSpace(name) ? "This module" : name.Trim();
        var by = string.IsNullOrWhiteSpace(author) ? "its author" : author.Trim();
        return reasonKey switch
        {
            "not-installed" => $"{module} by {by} is not installed here, so its device plays bypassed. Get it from the store to hear it.",
            "version-not-installed" => $"The version of {module} this song uses is not installed here, so its device plays bypassed.",
            "removed" => $"{module} was removed from selbevex central, so its device plays bypassed.",
            "licence-required" => $"You need a licence for {module} by {by} to use it. Until then its device plays bypassed.",
            "sign-in-to-verify" => $"Sign in to selbevex central so it can check your licence for {module}.",
            "entitlement-grace" => $"selbevex central has not confirmed your licence for {module} lately. It keeps working for {graceDays} days while it can't be reached.",
            "entitlement-expired" => $"Your licence for {module} could not be confirmed for more than {graceDays} days, so its device plays bypassed until selbevex central is reached.",
            "needs-newer-studio" => $"{module} needs a newer ralritor. Update to hear it.",
            "listen-unavailable" => $"No listen copy of {module} could be had from selbevex central, so its device plays bypassed.",
            "listen-session" => $"{module} by {by} plays from a listen copy: you can hear it in this song, but not use it in your own.",
            _ => $"{module} plays bypassed.",
        };
    }

    /// <summary>A few words for a reason key, or "" when there is nothing worth saying.</summary>
    public static string Short(string? reasonKey) => reasonKey switch
    {
        "not-installed" => "not installed",
        "version-not-installed" => "version missing",
        "removed" => "removed by selbevex central",
        "licence-required" => "needs a licence",
        "sign-in-to-verify" => "sign in to verify",
        "entitlement-grace" => "licence being rechecked",
        "entitlement-expired" => "licence unverified",
        "needs-newer-studio" => "needs a newer ralritor",
        "listen-unavailable" => "no listen copy",
        "listen-session" => "listen only",
        _ => "",
    };
}
