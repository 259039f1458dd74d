namespace Selbevex.Core;

/// <summary>What sharing a song says about the store modules in it that listeners need a licence to hear.</summary>
public static class ModuleShareWarnings
{
    /// <summary>One warning per store module in the song that its author does not let be heard without a licence.</summary>
    public static List<ModuleShareWarning> For(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var channelsOf = new Dictionary<string, (ModuleRef Ref, List<string> Channels)>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < song.Channels.Count; index++)
        {
            var channel = song.Channels[index];
            foreach (var device in Devices(channel.Chain))
            {
                if (device.Ref is not { } reference || string.IsNullOrWhiteSpace(reference.ProductCode)
                    || reference.Permissions?.LicenceToHear == true)
                    continue;
                if (!channelsOf.TryGetValue(reference.ProductCode, out var seen))
                    channelsOf[reference.ProductCode] = seen = (reference, []);
                var name = ChannelName(channel, index);
                if (!seen.Channels.Contains(name)) seen.Channels.Add(name);
            }
        }
        return channelsOf.Values.Select(v => new ModuleShareWarning(v.Ref.ProductCode,
            $"Listeners without {v.Ref.Name}{(string.IsNullOrWhiteSpace(v.Ref.AuthorName) ? "" : " by " + v.Ref.AuthorName)} will not hear "
            + (v.Channels.Count == 1 ? v.Channels[0] : $"{v.Channels.Count} channels ({string.Join(", ", v.Channels)})")
            + ": its author asks for a licence to hear it.")).ToList();
    }

    /// <summary>A channel's name as lists show it: its own name, else its number.</summary>
    public static string ChannelName(Channel channel, int index) =>
        !string.IsNullOrWhiteSpace(channel.CustomName) ? channel.CustomName!
        : !string.IsNullOrWhiteSpace(channel.Name) ? channel.Name
        : $"Channel {index + 1}";

    private static IEnumerable<ChainDevice> Devices(IEnumerable<ChainDevice> chain)
    {
        foreach (var device in chain)
        {
            yield return device;
            foreach (var sub in Devices(device.SubDevices)) yield return sub;
            foreach (var component in device.Components)
                foreach (var inner in Devices(component.Chain)) yield return inner;
        }
    }
}

/// <summary>The facts a module's About window shows as chips, and the newest version it could move to.</summary>
public static class ModuleAbout
{
    /// <summary>The newest version installed here; 0 when none is.</summary>
    public static int HighestUsable(IReadOnlyList<SealedHeaderVersion>? versions) =>
        versions is null || versions.Count == 0 ? 0 : versions.Max(v => v.N);

    /// <summary>The chips: the version played, how it is pinned, a newer version, whether it is bypassed, and what the licence allows.</summary>
    public static List<ModuleBadge> Badges(ModuleRef reference, IReadOnlyList<SealedHeaderVersion>? versions,
        ModuleAccessDecision decision, string? bypassReason)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var badges = new List<ModuleBadge>();
        if (reference.Version > 0) badges.Add(new ModuleBadge("v" + reference.Version, ModuleBadgeTone.Neutral));
        if (reference.PinPolicy is ModulePinPolicy.Pinned or ModulePinPolicy.ExactVersion)
            badges.Add(new ModuleBadge("pinned", ModuleBadgeTone.Neutral));
        else if (reference.PinPolicy == ModulePinPolicy.Follow)
            badges.Add(new ModuleBadge("follows updates", ModuleBadgeTone.Good));
        var newest = HighestUsable(versions);
        if (newest > reference.Version && reference.Version > 0)
            badges.Add(new ModuleBadge($"v{newest} installed", ModuleBadgeTone.Warn));
        if (bypassReason is not null)
            badges.Add(new ModuleBadge("bypassed", ModuleBadgeTone.Bad));
        if (decision is not null)
        {
            if (decision.CanUse) badges.Add(new ModuleBadge("licensed", ModuleBadgeTone.Good));
            else if (decision.CanHear) badges.Add(new ModuleBadge(decision.Reason == "listen-session" ? "listen only" : "hear only", ModuleBadgeTone.Warn));
            else badges.Add(new ModuleBadge("no licence", ModuleBadgeTone.Bad));
        }
        if (reference.Permissions?.LicenceToHear == true)
            badges.Add(new ModuleBadge("free to hear", ModuleBadgeTone.Good));
        return badges;
    }
}
