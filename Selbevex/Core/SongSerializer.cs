using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>The song's saved form: plain JSON of the model, enums by name, empty values left out.</summary>
public static class SongSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        // Old files may spell a member differently; unknown members are skipped rather than refused.
        PropertyNameCaseInsensitive = true,
    };

    public static string Serialize(Song song) => JsonSerializer.Serialize(song, Options);

    /// <summary>The song a saved text holds; throws <see cref="JsonException"/> for text that is not one.</summary>
    public static Song? Deserialize(string json) => JsonSerializer.Deserialize<Song>(json, Options);

    /// <summary>The song as saved bytes, taken now so a later edit doesn't change what is written.</summary>
    public static SongCapture Capture(Song song) => new(JsonSerializer.SerializeToUtf8Bytes(song, Options));

    public static string SerializePreset(Preset preset) => JsonSerializer.Serialize(preset, Options);

    public static Preset? DeserializePreset(string json) => JsonSerializer.Deserialize<Preset>(json, Options);

    public static string SerializeUiLayout(ModuleUiLayout layout) => JsonSerializer.Serialize(layout, Options);

    /// <summary>The panel layout a saved text holds; throws <see cref="JsonException"/> for text that is not one.</summary>
    public static ModuleUiLayout DeserializeUiLayout(string json) =>
        JsonSerializer.Deserialize<ModuleUiLayout>(json, Options) ?? throw new JsonException("The text holds no panel layout.");

    public static Song? DeepClone(Song song) => CloneValue(song);

    public static Preset DeepClone(Preset preset) => CloneValue(preset);

    public static Pattern DeepClone(Pattern pattern) => CloneValue(pattern);

    /// <summary>A copy of any model value through its saved form, ids kept.</summary>
    public static T CloneValue<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
}
