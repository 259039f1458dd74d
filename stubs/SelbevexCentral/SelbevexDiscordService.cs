// Stand-in for: Discord (its Rich Presence status, reached through selbevex central's account link). Discord is
// not here, so the status the program would show there is kept on this computer instead: in Presence, and in
// "selbevex-discord-standin/presence.txt" under the program's service cache root.
namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// Shows what the person is making as their Discord status, following the song's tempo and the transport
/// every frame. Stood in for: the status is kept here rather than sent to Discord.
/// </summary>
public sealed class SelbevexDiscordService : ServiceBase, IServiceFrameTick
{
    public const string ServiceId = "selbevex-discord";

    private readonly SelbevexCentralService central;

    public SelbevexDiscordService(SelbevexCentralService central)
    {
        this.central = central ?? throw new ArgumentNullException(nameof(central));
    }

    public override string Id => ServiceId;
    public override string Name => "Discord";
    public override string Description =>
        "Shows what you're making as your Discord status. Discord isn't reachable from this build, so the status is kept on this computer.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.None;

    /// <summary>The status as it stands; empty until the first frame.</summary>
    public string Presence { get; private set; } = "";

    /// <summary>
    /// Always connects at once and reaches nothing; Discord's own Rich Presence needs a running
    /// Discord client to take the status.
    /// </summary>
    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        LastError = null;
        State = ServiceConnectionState.Connected;
        return Task.CompletedTask;
    }

    public override Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Show("");
        return base.DisconnectAsync(cancellationToken);
    }

    /// <summary>Follows the song: the status says whether a song is playing and at what tempo, and who is making it.</summary>
    public void Tick(double songBpm, bool transportPlaying)
    {
        if (State != ServiceConnectionState.Connected) return;
        var who = central.Account?.DisplayName;
        var doing = transportPlaying && songBpm > 0
            ? "Playing a song at " + Math.Round(songBpm).ToString(System.Globalization.CultureInfo.InvariantCulture) + " BPM"
            : "Making music";
        Show(string.IsNullOrEmpty(who) ? doing + " in ralritor" : who + ": " + doing + " in ralritor");
    }

    /// <summary>Sets the status, writing it out only when it changes.</summary>
    private void Show(string presence)
    {
        if (presence == Presence) return;
        Presence = presence;
        if (HostEnvironment?.CacheRoot is not { Length: > 0 } root) return;
        try
        {
            var folder = Path.Combine(root, "selbevex-discord-standin");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "presence.txt"), presence);
        }
        catch (IOException e)
        {
            LastError = "The status could not be kept: " + e.Message;
        }
    }
}
