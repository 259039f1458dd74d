namespace Selbevex.Core;

/// <summary>The store modules a song plays: the devices that refer to one.</summary>
public static class SongModules
{
    /// <summary>Every device of the song, at any depth, that refers to a store module.</summary>
    public static IEnumerable<ChainDevice> ReferencedDevices(this Song song) => song.Channels.SelectMany(ReferencedDevices);

    /// <summary>Every device of the channel's chain, at any depth, that refers to a store module.</summary>
    public static IEnumerable<ChainDevice> ReferencedDevices(this Channel channel) => Walk(channel.Chain).Where(d => d.Ref is not null);

    /// <summary>True for a channel built as a module: its chain holds a device made of components, which the module builder opens.</summary>
    public static bool IsModuleChannel(this Channel channel) => channel.Chain.Exists(d => d.Components.Count > 0);

    internal static IEnumerable<ChainDevice> Walk(IEnumerable<ChainDevice> chain)
    {
        foreach (var device in chain)
        {
            yield return device;
            foreach (var inner in Walk(device.SubDevices.Concat(device.Components.SelectMany(c => c.Chain)))) yield return inner;
        }
    }
}
