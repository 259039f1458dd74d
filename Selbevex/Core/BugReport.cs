using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selbevex.Core;

/// <summary>
/// The text of a bug report: the tracker's new-issue address with the kind, version, platform, title and description
/// filled in, and the JSON the tracker's stack-trace check and draft staging take and give back. Sending it and
/// opening a browser are the host's part.
/// </summary>
public static class BugReport
{
    /// <summary>The tracker's page for a new issue.</summary>
    public const string NewIssueUrl = "https://bugs.tracker.example/new";

    /// <summary>The longest a description carried in the address gets, so the address stays one a browser opens.</summary>
    private const int MaxQueryText = 1500;

    /// <summary>The new-issue address with the report's fields filled in; a missing title or description is left out.</summary>
    public static string QueryUrl(string kind, string version, string environment, string? title, string? description)
    {
        var fields = new List<(string, string?)>
        {
            ("kind", string.IsNullOrWhiteSpace(kind) ? "bug" : kind),
            ("version", version),
            ("environment", environment),
            ("title", title),
            ("body", Clip(description)),
        };
        return NewIssueUrl + "?" + string.Join('&', fields
            .Where(f => !string.IsNullOrEmpty(f.Item2))
            .Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2!)));
    }

    /// <summary>The version as a report states it: the app's display version without build metadata.</summary>
    public static string VersionFor(string display)
    {
        var version = (display ?? "").Trim();
        int plus = version.IndexOf('+');
        if (plus >= 0) version = version[..plus];
        return version.Length == 0 ? "unknown" : version;
    }

    /// <summary>The body of the question whether a stack trace is known: the trace and its signature.</summary>
    public static string CheckPayload(string stackTrace)
        => new JsonObject { ["stackTrace"] = stackTrace, ["signature"] = Signature(stackTrace) }.ToJsonString();

    /// <summary>The tracker's answer to a check: whether the trace is known and how often it was reported; unknown for an answer that is not one.</summary>
    public static (bool Known, int Occurrences) KnownFrom(string? json)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is not JsonObject answer) return (false, 0);
            bool known = answer["known"]?.GetValue<bool>() ?? false;
            int occurrences = answer["occurrences"]?.GetValue<int>() ?? 0;
            return (known, known ? Math.Max(1, occurrences) : 0);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return (false, 0); }
    }

    /// <summary>The body that stages a draft report with the tracker.</summary>
    public static string DraftPayload(string kind, string title, string stackTrace, string version, string environment, string? description)
        => new JsonObject
        {
            ["kind"] = string.IsNullOrWhiteSpace(kind) ? "bug" : kind,
            ["title"] = title,
            ["stackTrace"] = stackTrace,
            ["signature"] = Signature(stackTrace),
            ["version"] = version,
            ["environment"] = environment,
            ["description"] = description,
        }.ToJsonString();

    /// <summary>Where the tracker put a staged draft, from its answer; null when it gave no address.</summary>
    public static string? DraftUrlFrom(string? json)
    {
        try
        {
            var url = (JsonNode.Parse(json ?? "") as JsonObject)?["url"]?.GetValue<string>();
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? url : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// A stack trace's signature: a hash of its frames with line numbers and addresses left out, so the same fault in
    /// another build or at another offset reads as the same.
    /// </summary>
    public static string Signature(string stackTrace)
    {
        var frames = (stackTrace ?? "").Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("at ", StringComparison.Ordinal))
            .Select(line => { int at = line.IndexOf(" in ", StringComparison.Ordinal); return at < 0 ? line : line[..at]; });
        var text = string.Join('\n', frames);
        if (text.Length == 0) text = (stackTrace ?? "").Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    }

    private static string? Clip(string? text)
        => text is null || text.Length <= MaxQueryText ? text : text[..MaxQueryText] + "…";
}
