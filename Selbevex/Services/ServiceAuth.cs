namespace Selbevex.Services;

/// <summary>
/// How a service signs in: a session is begun (an address to approve, a code, or a value to paste), then
/// polled until it completes.
/// </summary>
public interface IServiceAuthenticator
{
    /// <summary>The sign-in button's words.</summary>
    string SignInLabel { get; }
    /// <summary>Why signing in can't be done here; null when it can.</summary>
    string? BlockedReason { get; }
    Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default);
    /// <summary>Where the session has got to; <see cref="SignInStatus.Complete"/> once it is over either way.</summary>
    Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default);
}

/// <summary>One sign-in under way: what to show the person, and what they typed back.</summary>
public sealed class SignInSession : IDisposable
{
    private int disposed;

    /// <summary>What the person has to do, in words.</summary>
    public string Instructions { get; init; } = "";
    /// <summary>The page to approve the sign-in on; null when there is none.</summary>
    public string? VerificationUrl { get; init; }
    /// <summary>The code to enter on that page; null when there is none.</summary>
    public string? UserCode { get; init; }
    /// <summary>True to open the page's compact form (a popup) rather than the full page.</summary>
    public bool CompactPage { get; init; }
    /// <summary>True when the person types or pastes a value back (a name, a code) for the poll to use.</summary>
    public bool NeedsPastedValue { get; init; }
    /// <summary>The label over the box the value goes in.</summary>
    public string PasteLabel { get; init; } = "";
    /// <summary>What the person has typed into the box so far.</summary>
    public string? PastedValue { get; set; }
    /// <summary>How long to wait between polls.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>How long the session may take before it is given up.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Runs once when the session is disposed, to let go of what the service holds for it.</summary>
    public Action? OnDisposed { get; init; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) OnDisposed?.Invoke();
    }
}

/// <summary>What a poll of a sign-in found.</summary>
/// <param name="Complete">True once the sign-in is over, successful or not.</param>
/// <param name="Success">True when it ended signed in.</param>
/// <param name="Message">What to tell the person.</param>
public sealed record SignInStatus(bool Complete, bool Success, string Message)
{
    /// <summary>Still waiting, saying on what.</summary>
    public static SignInStatus Waiting(string message) => new(false, false, message);

    /// <summary>Signed in.</summary>
    public static SignInStatus Succeeded(string message) => new(true, true, message);

    /// <summary>Over, without signing in.</summary>
    public static SignInStatus Failed(string message) => new(true, false, message);
}

/// <summary>A service refused the credentials it was given: the person has to sign in again.</summary>
public sealed class ServiceAuthException : Exception
{
    /// <summary>How every refusal's message begins, so a refusal can be told from it alone.</summary>
    public const string Prefix = "Sign-in refused: ";

    public ServiceAuthException(string reason) : base(Prefix + reason) { }

    /// <summary>Whether an error message is a refusal of the sign-in rather than any other failure.</summary>
    public static bool IsRejection(string? error)
        => error is not null && error.StartsWith(Prefix, StringComparison.Ordinal);
}
