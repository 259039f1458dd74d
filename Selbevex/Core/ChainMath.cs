namespace Selbevex.Core;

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
    public static ChainDevice? DeviceById(IEnumerable<ChainDevice> chain, Guid id)
    {
        foreach (var device in chain)
        {
            if (device.Id == id) return device;
            if (DeviceById(device.SubDevices, id) is { } sub) return sub;
            foreach (var component in device.Components)
                if (DeviceById(component.Chain, id) is { } inner) return inner;
        }
        return null;
    }
}
