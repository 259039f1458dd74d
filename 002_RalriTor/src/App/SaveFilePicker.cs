namespace RalriTor.Data;

/// <summary>
/// Saves bytes to a file the user picks: the host's save dialog asks where, then the bytes are written
/// there whole (beside it first, then moved over the top). A path queued through <see cref="Queue"/>
/// answers the next dialog instead, which is how the control plane saves without a person at the screen.
/// </summary>
public static class SaveFilePicker
{
    private static string? queuedPath;

    /// <summary>Sets the answer for the next save dialog; null or empty drops a queued answer.</summary>
    public static void Queue(string? path) => queuedPath = string.IsNullOrEmpty(path) ? null : path;

    /// <summary>Takes the queued answer for the next save dialog; null when none is queued.</summary>
    public static string? TakeQueued()
    {
        string? path = queuedPath;
        queuedPath = null;
        return path;
    }

    /// <summary>
    /// Asks where to save <paramref name="bytes"/>, suggesting <paramref name="suggestedFileName"/>, and
    /// writes them there. <paramref name="description"/> names what is saved, for the log and errors.
    /// </summary>
    public static SaveOutcome Save(string suggestedFileName, byte[] bytes, string description)
    {
        string? path = TakeQueued();
        try
        {
            path ??= NativeDialogs.SaveFile(suggestedFileName);
        }
        catch (Exception ex)
        {
            return SaveOutcome.Failed_("The save dialog could not open: " + ex.Message);
        }
        if (string.IsNullOrEmpty(path))
            return SaveOutcome.Cancelled();

        try
        {
            AtomicFile.WriteAllBytesAsync(path, bytes ?? Array.Empty<byte>(), AtomicFile.IsProjectPath(path)).GetAwaiter().GetResult();
            Console.WriteLine($"[save] wrote {description} ({bytes?.Length ?? 0} bytes) to {path}");
            return SaveOutcome.Saved(path);
        }
        catch (Exception ex)
        {
            return SaveOutcome.Failed_(ex.Message);
        }
    }
}
