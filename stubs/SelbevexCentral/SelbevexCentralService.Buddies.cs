// Stand-in for: selbevex central's buddies server (presence, buddy list, requests, messages). Only this
// computer's account exists here, so the list is empty and there is nobody to write to. See
// SelbevexCentralService.cs.
namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed partial class SelbevexCentralService : IBuddyTransport
{
    /// <summary>The account's buddies, requests and new messages: none, as no one else has an account here.</summary>
    public Task<BuddyPulse> PulseAsync(PulseRequest request, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        return Task.FromResult(new BuddyPulse { Since = DateTime.UtcNow });
    }

    public Task<IReadOnlyList<BuddyMessage>> ConversationAsync(string userId, long? before, int take, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        throw NoSuchBuddy(userId);
    }

    public Task<BuddyMessage> SendAsync(string userId, string body, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        throw NoSuchBuddy(userId);
    }

    public Task MarkReadAsync(string userId, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        throw NoSuchBuddy(userId);
    }

    public Task AnswerAsync(string userId, bool accept, CancellationToken cancellationToken = default)
    {
        RequireAccount();
        throw new InvalidOperationException("There is no buddy request from " + userId + ".");
    }

    private static InvalidOperationException NoSuchBuddy(string userId)
        => new("There is no buddy " + userId + " on selbevex central here: only this computer's account exists.");
}
