using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// A module of the user's as a bundle (.ezmodsrc) to share or publish: the definition with the modules it
/// nests, the user's presets for it as its factory bank (not imported ones, not a package's), its panel and
/// the images the panel shows.
/// </summary>
public static class ModuleBundleExport
{
    /// <summary>A written bundle, or why it could not be written, with what was gathered for it.</summary>
    public sealed record Result(string FileName, byte[] Bytes, ModuleBundle.Failure? Error, ModuleBundleContent Content);

    /// <summary>The preset target type of devices built from <paramref name="definition"/>.</summary>
    public static string TargetTypeIdFor(ModuleDefinition definition)
        => PresetMath.ResolveTargetTypeId(ModuleRegistry.DeviceFromDefinition(definition));

    /// <summary>The voices the module plays with: a device built from it in the song says, else the definition.</summary>
    public static int MaxVoicesFor(ModuleDefinition definition, Song? song) => MaxVoicesFor(definition, song, out _);

    /// <summary>The voices the module plays with, and where that count came from.</summary>
    public static int MaxVoicesFor(ModuleDefinition definition, Song? song, out ModulePublish.VoiceCountSource source)
    {
        ArgumentNullException.ThrowIfNull(definition);
        foreach (var channel in song?.Channels ?? [])
            foreach (var device in channel.Chain)
                if (device.SourceDefinitionId == definition.Id && device.MaxVoices > 0)
                {
                    source = ModulePublish.VoiceCountSource.Device;
                    return device.MaxVoices;
                }
        if (definition.MaxVoices > 0)
        {
            source = ModulePublish.VoiceCountSource.Definition;
            return definition.MaxVoices;
        }
        source = ModulePublish.VoiceCountSource.Default;
        return 1;
    }

    /// <summary>How many of the user's presets for the module sit in an import folder, and so stay out of its bank.</summary>
    public static int ImportFolderPresetCount(ModuleDefinition definition)
        => OwnPresets(definition).Count(PresetFolders.IsImported);

    /// <summary>Everything that goes in the module's bundle, copied so later edits do not change it.</summary>
    public static ModuleBundleContent Gather(ModuleDefinition definition, Song? song, int maxVoices)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var closure = ModuleRegistry.CollectClosure(definition, ModuleLibrary.AllDefinitions(song));
        var root = SongSerializer.CloneValue(definition);
        root.MaxVoices = Math.Max(1, maxVoices);
        string targetTypeId = TargetTypeIdFor(definition);
        var layout = ModuleUiLibrary.LayoutFor(targetTypeId)?.Clone();
        var content = new ModuleBundleContent
        {
            Manifest = new ModuleBundleManifest
            {
                ModuleId = root.Id,
                Name = root.Name,
                Category = ModuleCategories.Normalise(root.Category),
                MaxVoices = root.MaxVoices,
                RemixOf = root.Origin?.RemixOf,
                AppVersion = AppVersion.Display,
                TargetTypeId = targetTypeId,
                TargetName = root.Name,
            },
            Definition = root,
            Nested = closure.Where(d => d.Id != definition.Id).Select(SongSerializer.CloneValue).ToList(),
            Presets = OwnPresets(definition).Where(p => !PresetFolders.IsImported(p)).Select(SongSerializer.DeepClone).ToList(),
            Layout = layout,
        };
        foreach (var id in ImagesOf(layout))
            if (ImageAssetLibrary.Find(id) is { } image)
                content.Images.Add(new PackageImage { Id = image.Id, Name = image.Name, Bytes = Convert.FromBase64String(image.Data) });
        return content;
    }

    /// <summary>Gathers the module and writes its bundle, or says why it cannot be shared.</summary>
    public static Result Write(ModuleDefinition definition, Song? song, int maxVoices)
    {
        ArgumentNullException.ThrowIfNull(definition);
        string fileName = ModuleBundle.FileNameFor(definition.Name);
        var content = Gather(definition, song, maxVoices);
        if (ModuleBundle.ExportRefusal(content.Definition, content.Nested) is { } refusal)
            return new Result(fileName, [], refusal, content);
        try
        {
            return new Result(fileName, ModuleBundle.Write(content), null, content);
        }
        catch (Exception ex)
        {
            return new Result(fileName, [], new ModuleBundle.Failure("Could not package this module: " + ex.Message), content);
        }
    }

    /// <summary>The user's own presets for the module: the saved ones a package did not bring.</summary>
    private static IEnumerable<Preset> OwnPresets(ModuleDefinition definition)
        => PresetLibrary.PresetsFor(TargetTypeIdFor(definition)).Where(p => !PresetLibrary.IsPackageOwned(p));

    /// <summary>The image assets a panel shows: its backdrop and its elements' images.</summary>
    private static IEnumerable<Guid> ImagesOf(ModuleUiLayout? layout)
    {
        if (layout == null) yield break;
        var seen = new HashSet<Guid>();
        if (layout.BackgroundImageAssetId is { } backdrop && seen.Add(backdrop)) yield return backdrop;
        foreach (var element in layout.Elements)
            if (element.ImageAssetId is { } id && seen.Add(id)) yield return id;
    }
}
