using System.Diagnostics.CodeAnalysis;

namespace Selbevex.Core;

/// <summary>Which editor a device's patterns open in.</summary>
public enum PatternEditorKind
{
    PianoRoll = 0,
    /// <summary>The device's own wave picker.</summary>
    ModuleWaves = 1,
    /// <summary>A channel whose instrument picks waves: its tiles show the waves, not the notes.</summary>
    HybridMode = 2,
}

/// <summary>How the devices of a chain connect.</summary>
public static class ChainMath
{
    public const string AudioIn = "audio.in";
    public const string AudioOut = "audio.out";

    /// <summary>The chain wired as a straight line: each device's output into the next one's input.</summary>
    public static List<Wire> DefaultFlowWires(IReadOnlyList<ChainDevice> chain)
    {
        var wires = new List<Wire>();
        for (var i = 0; i + 1 < chain.Count; i++)
            wires.Add(new Wire { FromModuleId = chain[i].Id, FromPortId = AudioOut, ToModuleId = chain[i + 1].Id, ToPortId = AudioIn });
        return wires;
    }

    /// <summary>The device with this id anywhere in the chain, sub-devices and chain components included.</summary>
    public static ChainDevice? DeviceById(IEnumerable<ChainDevice>? chain, Guid id)
    {
        if (chain is null) return null;
        foreach (var device in chain)
        {
            if (device.Id == id) return device;
            if (DeviceById(device.SubDevices, id) is { } sub) return sub;
            foreach (var component in device.Components)
                if (DeviceById(component.Chain, id) is { } inner) return inner;
        }
        return null;
    }

    /// <summary>Every device nested in <paramref name="device"/>, each as the path of devices leading down to it (the last is the nested one).</summary>
    public static IEnumerable<IReadOnlyList<ChainDevice>> DescendantPaths(ChainDevice device)
    {
        var paths = new List<IReadOnlyList<ChainDevice>>();
        Collect(device, [], paths);
        return paths;
    }

    private static void Collect(ChainDevice device, List<ChainDevice> above, List<IReadOnlyList<ChainDevice>> into)
    {
        foreach (var child in device.SubDevices.Concat(device.Components.SelectMany(c => c.Chain)))
        {
            var path = new List<ChainDevice>(above) { child };
            into.Add(path);
            Collect(child, path, into);
        }
    }

    private const string ParamPortPrefix = "param:";
    private const string CustomPortPrefix = "custom:";

    /// <summary>The port a user module exposes for one of its inner components' parameters.</summary>
    public static string ParamPortId(Guid innerComponentId, string innerPortId) =>
        ParamPortPrefix + innerComponentId.ToString("N") + ":" + innerPortId;

    /// <summary>The inner component and port a user module's exposed parameter port stands for.</summary>
    public static bool TryParseParamPortId(string? portId, out Guid innerComponentId, [NotNullWhen(true)] out string? innerPortId)
    {
        innerComponentId = Guid.Empty;
        innerPortId = null;
        if (portId is null || !portId.StartsWith(ParamPortPrefix, StringComparison.Ordinal)) return false;
        var rest = portId.AsSpan(ParamPortPrefix.Length);
        var colon = rest.IndexOf(':');
        if (colon <= 0 || colon == rest.Length - 1 || !Guid.TryParse(rest[..colon], out innerComponentId)) return false;
        innerPortId = rest[(colon + 1)..].ToString();
        return true;
    }

    /// <summary>The port id of a device's custom bank port.</summary>
    public static string CustomPortId(Guid customPortId) => CustomPortPrefix + customPortId.ToString("N");

    /// <summary>The custom bank port a port id names.</summary>
    public static bool TryParseCustomPortId(string? portId, out Guid customPortId)
    {
        customPortId = Guid.Empty;
        return portId is not null && portId.StartsWith(CustomPortPrefix, StringComparison.Ordinal)
            && Guid.TryParse(portId.AsSpan(CustomPortPrefix.Length), out customPortId);
    }

    /// <summary>The editor a channel's patterns open in: hybrid when an instrument of its chain picks waves.</summary>
    public static PatternEditorKind ChannelPatternEditor(Channel channel) =>
        channel.Chain.Any(d => d.PatternEditor == PatternEditorKind.ModuleWaves)
            ? PatternEditorKind.HybridMode
            : PatternEditorKind.PianoRoll;
}
