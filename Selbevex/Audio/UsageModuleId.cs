using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// How usage statistics name the module a device plays, without naming anything of the user's: a store module by its
/// product code, a factory module or device by its factory name, anything else as a user module.
/// </summary>
public static class UsageModuleId
{
    /// <summary>The device's module as statistics name it.</summary>
    public static string For(ChainDevice device, Func<Guid, string?> factoryNamesById, Func<string, bool> isFactoryName)
    {
        if (device.Ref is { ProductCode.Length: > 0 } reference) return "store:" + reference.ProductCode;
        if (device.SourceDefinitionId is { } id)
        {
            if (factoryNamesById(id) is { Length: > 0 } factoryName) return "factory:" + factoryName;
            if (BuiltInEffects.Find(id) is { } effect) return "factory:" + effect.Name;
            return "user";
        }
        return isFactoryName(device.Name) ? "factory:" + device.Name.Trim() : "user";
    }
}
