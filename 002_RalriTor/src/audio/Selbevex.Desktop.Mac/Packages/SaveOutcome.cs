namespace RalriTor.Data;

/// <summary>What saving a package produced — a path, cancelled, or an error message.</summary>
public readonly struct SaveOutcome
{
    /// <summary>
    /// Only the factories call this. Both fields null means cancelled, which is also what
    /// default(SaveOutcome) reads as.
    /// </summary>
    private SaveOutcome(string? path, string? error)
    {
        Path  = path;
        Error = error;
    }

    /// <summary>Where it was written; <see langword="null"/> when cancelled or failed.</summary>
    public string? Path { get; }

    /// <summary>A human-readable reason it failed; <see langword="null"/> otherwise.</summary>
    public string? Error { get; }

    /// <summary><see langword="true"/> when the save itself failed (not when cancelled).</summary>
    public bool Failed => Error != null;

    /// <summary>Saved to <paramref name="path"/>.</summary>
    public static SaveOutcome Saved(string path) => new(path, null);

    /// <summary>The save dialog was cancelled.</summary>
    public static SaveOutcome Cancelled() => new(null, null);

    /// <summary>The save failed with <paramref name="error"/>.</summary>
    public static SaveOutcome Failed_(string error) =>
        new(null, string.IsNullOrWhiteSpace(error) ? "The file could not be written." : error);
}
