namespace Selbevex.Core;

/// <summary>An automation lane of a device's dry/wet: it names the device itself and its "device.mix" parameter.</summary>
public static class DeviceMixLane
{
    /// <summary>The parameter a device mix lane drives.</summary>
    public const string ParamId = "device.mix";

    /// <summary>Whether a lane drives a device's dry/wet.</summary>
    public static bool IsMixLane(AutomationLane lane) => lane.ModuleInstanceId is not null && lane.ParamId == ParamId;
}
