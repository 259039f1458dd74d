using System.Diagnostics;
using System.Globalization;

namespace RalriTor.Data;

/// <summary>
/// A single line about the failure: what it is and roughly where it was raised, for the console and
/// the overlay, so the log is searchable without reading the stack.
/// </summary>
public static class FailureSummary
{
    /// <param name="ex">The failure to describe.</param>
    public static string Describe(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var root = Unwrap(ex);
        var head = $"{root.GetType().Name}: {UserMessage(root)}";
        // For example: "IOException: Disk full (at Writer.Save in Writer.cs:42)".
        return TopFrame(root) is { } frame ? $"{head} (at {frame})" : head;
    }

    /// <param name="ex">The failure to describe.</param>
    public static string UserMessage(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var root = Unwrap(ex);
        var text = (root.Message ?? string.Empty).Trim();
        // Only the first line of a multi-line message is kept.
        var cut = text.IndexOfAny(['\r', '\n']);

        if (cut >= 0) text = text[..cut].Trim();
        if (text.Length == 0)
        {
            // An empty or whitespace message falls back to the type name.
            text = root.GetType().Name;
        }
        return text;
    }

    /// <param name="ex">The failure to describe.</param>
    public static string? TopFrame(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Frame 0 is the method that threw. Without symbols there is no file name, and only
        // Type.Method is returned.
        var frame = new StackTrace(ex, fNeedFileInfo: true).GetFrame(0);
        if (frame is null || frame.GetMethod() is not { } method) return null;

        var place = $"{method.DeclaringType?.Name ?? "?"}.{method.Name}";
        var file = frame.GetFileName();
        if (file is null) return place;

        var line = frame.GetFileLineNumber().ToString(CultureInfo.InvariantCulture);
        return $"{place} in {Path.GetFileName(file)}:{line}";
    }

    /// <summary>
    /// Unfold aggregates that carry exactly one inner exception, so the failure is not hidden under
    /// "One or more errors occurred".
    /// </summary>
    static Exception Unwrap(Exception ex)
    {
        // Repeats through nested single-inner aggregates. An aggregate with several inner
        // exceptions is returned as it is.
        while (ex is AggregateException { InnerExceptions: { Count: 1 } inner })
            ex = inner[0];
        return ex;
    }
}
