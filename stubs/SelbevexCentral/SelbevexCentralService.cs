// Stand-in for: selbevex central, the online service (account sign-in, store, purchases, licences, beta
// access, publishing, buddies, reviews, cloud songs). The real service is not rebuilt. This stand-in runs in
// process and keeps its state in a folder under the program's data root (the service cache root the program
// passes in, "selbevex-central-standin"). It signs in a name typed on this computer, answers every purchase
// as unpaid and every licence or beta-access check as refused, stores what is published locally and lists
// it back. Nothing here touches the network.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// selbevex central as the program sees it, stood in for on this computer: an account signed in by name,
/// a store that holds only what this account published and licenses nothing, cloud songs in a local folder,
/// and buddies with nobody else on them.
/// </summary>
public sealed partial class SelbevexCentralService : ServiceBase
{
    public const string ServiceId = "selbevex-central";

    /// <summary>The folder under the cache root that the stand-in keeps its state in.</summary>
    public const string StateFolderName = "selbevex-central-standin";

    private const string StateFile = "central.json";

    /// <summary>Said wherever the real service would have been asked for money or a licence.</summary>
    internal const string NoPurchases =
        "selbevex central is stood in for on this computer: nothing can be bought, and no licence is granted.";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object gate = new();
    private readonly TypedNameSignIn signIn;
    private CentralState? state;

    public SelbevexCentralService()
    {
        signIn = new TypedNameSignIn(this);
    }

    public override string Id => ServiceId;
    public override string Name => "selbevex central";
    public override string Description =>
        "Your selbevex central account: the store, your licences, publishing, buddies and songs kept online. "
        + "In this build it is stood in for on this computer: you sign in with a name, what you publish is kept "
        + "here, and nothing can be bought.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities =>
        ServiceCapabilities.SongStorage | ServiceCapabilities.AudioLibrary | ServiceCapabilities.SamplePacks | ServiceCapabilities.Publishing;

    public override IServiceAuthenticator Authenticator => signIn;

    /// <summary>The signed-in account, while connected.</summary>
    public override ServiceAccount? Account
    {
        get
        {
            var account = Load().Account;
            if (account is null || State != ServiceConnectionState.Connected) return null;
            return new ServiceAccount
            {
                Id = account.Id,
                DisplayName = account.Name,
                Details = ["Signed in on this computer since " + account.SignedInUtc.ToLocalTime().ToString("d MMMM yyyy"),
                           "selbevex central is stood in for here: nothing can be bought"],
            };
        }
    }

    /// <summary>Whether an account is signed in, connected or not.</summary>
    public bool HasSignIn => Load().Account is not null;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (StateFolder() is null)
        {
            LastError = "selbevex central's stand-in has no folder to keep its state in.";
            State = ServiceConnectionState.Error;
            return Task.CompletedTask;
        }
        LastError = null;
        State = HasSignIn ? ServiceConnectionState.Connected : ServiceConnectionState.SignedOut;
        return Task.CompletedTask;
    }

    public override Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        Update(s => s.Account = null);
        HostEnvironment?.Secrets.ClearService(Id);
        LastError = null;
        State = ServiceConnectionState.SignedOut;
        return Task.CompletedTask;
    }

    // ---- beta access ------------------------------------------------------------------------------

    /// <summary>Asks whether the account may run betas. The stand-in always refuses (false), and remembers when it was asked.</summary>
    public Task<bool?> CheckBetaAccessAsync(CancellationToken cancellationToken = default)
    {
        Update(s => s.BetaCheckedUtc = DateTime.UtcNow);
        return Task.FromResult<bool?>(false);
    }

    /// <summary>Whether the account may run betas: never, here.</summary>
    public async Task<bool> HasBetaAccessAsync(CancellationToken cancellationToken = default)
        => await CheckBetaAccessAsync(cancellationToken).ConfigureAwait(false) == true;

    /// <summary>The answer of the last beta-access check and when it was given.</summary>
    public (bool Allowed, DateTime? CheckedUtc) CachedBetaAccess() => (false, Load().BetaCheckedUtc);

    // ---- what a store item hands the wave browser --------------------------------------------------

    /// <summary>A loop of an installed studio loop pack, as an item's handle.</summary>
    public sealed record StudioLoopHandle(Guid PackId, Guid LoopId);

    /// <summary>A loop of a licensed legacy pack, as an item's handle.</summary>
    public sealed record PackLoopHandle(Selbevex.Legacy.Packs.LegacyChannelType Type, Selbevex.Legacy.Packs.LegacyLoopPack Pack,
        Selbevex.Legacy.Packs.LegacyLoop Loop);

    /// <summary>How a preset pack upload, art, preview or publish went.</summary>
    public sealed record PublishOutcome(bool Ok, string? Flc, string? Error);

    // ---- sign-in ------------------------------------------------------------------------------------

    /// <summary>
    /// Signing in by a name typed on this computer. The name is taken once it has stayed the same between
    /// two polls, so it isn't cut off while it is still being typed.
    /// </summary>
    private sealed class TypedNameSignIn(SelbevexCentralService owner) : IServiceAuthenticator
    {
        private string? lastSeen;

        public string SignInLabel => "Sign in to selbevex central";

        public string? BlockedReason => owner.StateFolder() is null
            ? "selbevex central's stand-in has no folder to keep an account in."
            : null;

        public Task<SignInSession> BeginSignInAsync(CancellationToken cancellationToken = default)
        {
            if (BlockedReason is { } blocked) throw new InvalidOperationException(blocked);
            lastSeen = null;
            owner.LastError = null;
            owner.State = ServiceConnectionState.SigningIn;
            return Task.FromResult(new SignInSession
            {
                Instructions = "selbevex central can't be reached from this build, so it is stood in for on this computer. "
                               + "Type the name to sign in as; it is taken once you stop typing.",
                NeedsPastedValue = true,
                PasteLabel = "Your name",
                PollInterval = TimeSpan.FromSeconds(1.5),
                Timeout = TimeSpan.FromMinutes(10),
                OnDisposed = () => lastSeen = null,
            });
        }

        public Task<SignInStatus> PollAsync(SignInSession session, CancellationToken cancellationToken = default)
        {
            var typed = (session.PastedValue ?? "").Trim();
            if (typed.Length == 0) return Task.FromResult(SignInStatus.Waiting("Type your name."));
            if (CheckName(typed) is { } wrong) return Task.FromResult(SignInStatus.Waiting(wrong));
            if (!string.Equals(typed, lastSeen, StringComparison.Ordinal))
            {
                lastSeen = typed;
                return Task.FromResult(SignInStatus.Waiting("Signing in as " + typed + "…"));
            }
            owner.SignInAs(typed);
            return Task.FromResult(SignInStatus.Succeeded("Signed in as " + typed + "."));
        }

        /// <summary>Why a name won't do; null when it will.</summary>
        private static string? CheckName(string name)
        {
            if (name.Length < 2) return "A name needs two letters at least.";
            if (name.Length > 32) return "That name is too long: 32 letters at most.";
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c is not (' ' or '_' or '-' or '.'))
                    return "A name may hold letters, digits, spaces and _ - . only.";
            return null;
        }
    }

    private void SignInAs(string name)
    {
        var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())).AsSpan(0, 16)).ToString();
        Update(s => s.Account = new StoredAccount { Id = id, Name = name, SignedInUtc = DateTime.UtcNow });
        LastError = null;
        State = ServiceConnectionState.Connected;
    }

    // ---- state on disk ------------------------------------------------------------------------------

    /// <summary>The folder the stand-in keeps its state in; null before the program has handed one over.</summary>
    internal string? StateFolder()
        => HostEnvironment?.CacheRoot is { Length: > 0 } root ? Path.Combine(root, StateFolderName) : null;

    /// <summary>A path under the state folder, its folder made; throws when there is no state folder.</summary>
    internal string PathIn(params string[] parts)
    {
        var folder = StateFolder() ?? throw new InvalidOperationException("selbevex central's stand-in has no folder to keep its state in.");
        var path = Path.Combine([folder, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    /// <summary>The stored state, read once.</summary>
    private CentralState Load()
    {
        lock (gate)
        {
            if (state is not null) return state;
            var folder = StateFolder();
            if (folder is null) return new CentralState();
            var file = Path.Combine(folder, StateFile);
            try
            {
                state = File.Exists(file) ? JsonSerializer.Deserialize<CentralState>(File.ReadAllText(file), Json) ?? new() : new();
            }
            catch (JsonException e)
            {
                HostEnvironment?.Log("[central] stored state unreadable, starting afresh: " + e.Message);
                state = new CentralState();
            }
            return state;
        }
    }

    /// <summary>Changes the state and writes it back.</summary>
    private T Update<T>(Func<CentralState, T> change)
    {
        lock (gate)
        {
            var current = Load();
            var result = change(current);
            if (StateFolder() is not null)
            {
                var file = PathIn(StateFile);
                var temporary = file + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(current, Json));
                File.Move(temporary, file, overwrite: true);
            }
            return result;
        }
    }

    private void Update(Action<CentralState> change) => Update(s => { change(s); return 0; });

    /// <summary>The signed-in account; throws the refusal the store gives when nobody is.</summary>
    private StoredAccount RequireAccount()
        => Load().Account ?? throw new ServiceAuthException("not signed in to selbevex central.");

    /// <summary>The stand-in's stored state.</summary>
    private sealed class CentralState
    {
        public StoredAccount? Account { get; set; }
        public DateTime? BetaCheckedUtc { get; set; }
        public List<StoredModule> Modules { get; set; } = [];
        public List<StoredPresetPack> PresetPacks { get; set; } = [];
        public List<StoredContentPack> ContentPacks { get; set; } = [];
        public List<StoredLoopPack> LoopPacks { get; set; } = [];
    }

    private sealed class StoredAccount
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime SignedInUtc { get; set; }
    }
}
