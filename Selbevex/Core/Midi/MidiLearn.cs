using System.Text.Json;

namespace Selbevex.Core.Midi;

/// <summary>
/// A controller bound to one parameter: which CC on which channel (-1 for any) moves which module's parameter,
/// over what range; a switch jumps between its ends.
/// </summary>
public sealed record MidiMapping(int Controller, int Channel, Guid ModuleInstanceId, string ParamId,
    float Min, float Max, bool Switch, string Label)
{
    /// <summary>The parameter value a controller value (0..127) stands for.</summary>
    public float ValueFor(int value)
    {
        var v = Math.Clamp(value, 0, 127);
        return Switch ? (v >= 64 ? Max : Min) : Min + (Max - Min) * v / 127f;
    }

    public bool SameTarget(Guid moduleInstanceId, string paramId) =>
        ModuleInstanceId == moduleInstanceId && string.Equals(ParamId, paramId, StringComparison.Ordinal);
}

/// <summary>The learned controllers: one binding per parameter, kept in the preferences as JSON.</summary>
public sealed class MidiLearnMap
{
    private readonly List<MidiMapping> mappings;

    private MidiLearnMap(List<MidiMapping> mappings) => this.mappings = mappings;

    public IReadOnlyList<MidiMapping> Mappings => mappings;

    /// <summary>The map a saved text holds; empty for nothing or for text that is not one.</summary>
    public static MidiLearnMap Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new MidiLearnMap([]);
        try
        {
            var read = JsonSerializer.Deserialize<List<MidiMapping>>(text) ?? [];
            return new MidiLearnMap(read.Where(m => m is not null && m.ParamId is not null).ToList());
        }
        catch (JsonException)
        {
            return new MidiLearnMap([]);
        }
    }

    public string Serialize() => JsonSerializer.Serialize(mappings);

    /// <summary>Binds a controller to a parameter, replacing the parameter's earlier binding.</summary>
    public void Bind(MidiMapping mapping)
    {
        mappings.RemoveAll(m => m.SameTarget(mapping.ModuleInstanceId, mapping.ParamId));
        mappings.Add(mapping);
    }

    /// <summary>Removes the parameter's binding; false when it had none.</summary>
    public bool Forget(Guid moduleInstanceId, string paramId) =>
        mappings.RemoveAll(m => m.SameTarget(moduleInstanceId, paramId)) > 0;

    public void Clear() => mappings.Clear();

    /// <summary>The parameter's binding, or null.</summary>
    public MidiMapping? For(Guid moduleInstanceId, string paramId) =>
        mappings.Find(m => m.SameTarget(moduleInstanceId, paramId));

    /// <summary>The bindings a control change on this channel moves.</summary>
    public IEnumerable<MidiMapping> Matching(int channel, int controller) =>
        mappings.Where(m => m.Controller == controller && (m.Channel < 0 || m.Channel == channel));
}
