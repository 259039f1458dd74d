using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Imports a module bundle (.ezmodsrc) a collaborator shared: its module and the modules nested in it go into the
/// library, its presets into the preset library, its panel and the images the panel shows into theirs.
/// </summary>
public static class ModuleBundleImport
{
    /// <summary>What an import did: the module it brought in and a sentence saying so, or why it brought in nothing.</summary>
    public sealed record Result(ModuleBundle.Failure? Error, ModuleDefinition? Definition, string Summary);

    public static Result Read(byte[] bytes)
    {
        ModuleBundleContent content;
        try
        {
            content = ModuleBundle.Read(bytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or NotSupportedException)
        {
            return new Result(new ModuleBundle.Failure(ex.Message), null, "");
        }
        if (content.Manifest.Kind == PresetPackExport.Kind)
            return new Result(new ModuleBundle.Failure("That is a preset pack; install it from the store, or open it from the preset browser."), null, "");
        if (ModuleBundle.ExportRefusal(content.Definition, content.Nested) is { } refusal)
            return new Result(refusal, null, "");

        var closure = content.Nested.Prepend(content.Definition).ToList();
        foreach (var nested in content.Nested)
            ModuleLibrary.SaveToLibrary(nested, closure, null);
        ModuleLibrary.SaveToLibrary(content.Definition, closure, null);

        foreach (var image in content.Images)
            ImageAssetLibrary.Save(new ImageAssetLibrary.ImageAsset { Id = image.Id, Name = image.Name, Data = Convert.ToBase64String(image.Bytes) });
        if (content.Layout is not null)
            ModuleUiLibrary.Save(content.Layout);
        foreach (var preset in content.Presets)
            PresetLibrary.Save(preset);

        var name = string.IsNullOrWhiteSpace(content.Definition.Name) ? "the module" : content.Definition.Name;
        var parts = new List<string>();
        if (content.Nested.Count > 0) parts.Add($"{content.Nested.Count} nested module{(content.Nested.Count == 1 ? "" : "s")}");
        if (content.Presets.Count > 0) parts.Add($"{content.Presets.Count} preset{(content.Presets.Count == 1 ? "" : "s")}");
        if (content.Layout is not null) parts.Add("its panel");
        var summary = $"Imported {name}" + (parts.Count > 0 ? " with " + string.Join(", ", parts) : "") + " — it is in your library";
        Console.WriteLine("[modules] " + summary);
        return new Result(null, content.Definition, summary);
    }
}
