using System.Security.Cryptography;
using System.Text;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A module's interface as presets address it, hashed: every component's slot and the controls its type offers, and
/// the voice count. Two builds with the same hash take the same presets; a change of slot or control changes it.
/// </summary>
public static class InterfaceHash
{
    /// <summary>The hash of <paramref name="definition"/>'s interface, its inner modules found in <paramref name="definitions"/>.</summary>
    public static string Compute(ModuleDefinition definition, IReadOnlyList<ModuleDefinition>? definitions, int maxVoices)
    {
        var text = new StringBuilder().Append("voices=").Append(Math.Max(1, maxVoices)).Append('\n');
        var slots = PresetMath.ComponentSlots(definition.Components);
        foreach (var component in definition.Components.OrderBy(c => slots[c.Id], StringComparer.Ordinal))
        {
            text.Append(slots[component.Id]).Append(':');
            var controls = ModuleRegistry.FindWithGrowth(component, definitions)?.Ports
                .Where(p => p.Direction == PortDirection.InControl)
                .Select(p => p.Id)
                .Order(StringComparer.Ordinal) ?? component.Params.Keys.Order(StringComparer.Ordinal);
            text.AppendJoin(',', controls).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..16].ToLowerInvariant();
    }
}
