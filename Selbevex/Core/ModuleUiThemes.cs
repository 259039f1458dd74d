using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>The shelf of panel themes, and the theme a layout is drawn in.</summary>
public static class ModuleUiThemes
{
    /// <summary>The app's own look.</summary>
    public static ModuleUiTheme Default { get; } = new()
    {
        Id = "default", Name = "Studio", Description = "The app's own colours", IsDefault = true,
    };

    /// <summary>Every theme of the shelf, the default first.</summary>
    public static IReadOnlyList<ModuleUiTheme> All { get; } =
    [
        Default,
        new()
        {
            Id = "vintage", Name = "Vintage", Description = "Warm cream panel, brown knobs",
            Background = "#D9CBA8", Background2 = "#BFAE86", PanelFill = "#CDBD97", Accent = "#B5532A",
            ControlFace = "#5B3A24", ControlTrack = "#8C7A5B", Text = "#2B2118", DimText = "#5E5040",
            FontFamily = "", Skin = UiControlSkin.Vintage, UppercaseLabels = true,
        },
        new()
        {
            Id = "metal", Name = "Brushed metal", Description = "Grey steel with a blue accent",
            Background = "#7D838C", Background2 = "#5C6169", PanelFill = "#6C727B", Accent = "#3E8EDE",
            ControlFace = "#B9BEC5", ControlTrack = "#40444A", Text = "#101214", DimText = "#2E3236",
            Skin = UiControlSkin.Metal, UppercaseLabels = true,
        },
        new()
        {
            Id = "neon", Name = "Neon", Description = "Black glass lit in magenta and cyan",
            Background = "#0B0614", Background2 = "#160A26", PanelFill = "#120A1E", Accent = "#FF2BD6",
            ControlFace = "#1C1230", ControlTrack = "#2DE2E6", Text = "#F2E9FF", DimText = "#9C86C0",
            Skin = UiControlSkin.Neon,
        },
        new()
        {
            Id = "minimal", Name = "Minimal light", Description = "White paper, thin black lines",
            Background = "#F4F4F2", Background2 = "", PanelFill = "#FFFFFF", Accent = "#111111",
            ControlFace = "#FFFFFF", ControlTrack = "#D0D0CC", Text = "#111111", DimText = "#707070",
            Skin = UiControlSkin.Minimal,
        },
        new()
        {
            Id = "glass", Name = "Glass", Description = "Deep blue with frosted controls",
            Background = "#0E2238", Background2 = "#06121F", PanelFill = "#14304D", Accent = "#7FD4FF",
            ControlFace = "#2A4C6E", ControlTrack = "#0A1A2A", Text = "#E6F4FF", DimText = "#8FB3CF",
            Skin = UiControlSkin.Glass,
        },
    ];

    /// <summary>The theme a layout is drawn in: its embedded one, else the shelf's by id, else the default.</summary>
    public static ModuleUiTheme For(ModuleUiLayout? layout)
    {
        if (layout?.EmbeddedTheme is { } embedded) return embedded;
        if (!string.IsNullOrEmpty(layout?.ThemeId))
            foreach (var theme in All)
                if (string.Equals(theme.Id, layout.ThemeId, StringComparison.Ordinal)) return theme;
        return Default;
    }
}

/// <summary>A theme as a file to share: ".ezuitheme", a small JSON document.</summary>
public static class ModuleUiThemePackage
{
    public const string Extension = ".ezuitheme";
    private const string Format = "selbevex-ui-theme";
    private const int Version = 1;

    /// <summary>Why a package could not be read.</summary>
    public sealed record Failure(string Reason);

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    private sealed class Document
    {
        public string Format { get; set; } = "";
        public int Version { get; set; }
        public string Author { get; set; } = "";
        public ModuleUiTheme? Theme { get; set; }
    }

    /// <summary>A file name for the theme: its name with what a file name can't hold taken out.</summary>
    public static string FileNameFor(ModuleUiTheme theme)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string((theme.Name ?? "").Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return (name.Length == 0 ? "theme" : name) + Extension;
    }

    /// <summary>The theme as a package's bytes, naming its author.</summary>
    public static byte[] Write(ModuleUiTheme theme, string author) =>
        JsonSerializer.SerializeToUtf8Bytes(new Document
        {
            Format = Format, Version = Version, Author = author ?? "",
            Theme = SongSerializer.CloneValue(theme),
        }, Options);

    /// <summary>The theme a package holds, or why it holds none. The theme read is never the default.</summary>
    public static (ModuleUiTheme? Theme, Failure? Failure) Read(byte[] bytes)
    {
        Document? document;
        try
        {
            document = JsonSerializer.Deserialize<Document>(Encoding.UTF8.GetString(bytes ?? []), Options);
        }
        catch (JsonException)
        {
            return (null, new Failure("That file is not a theme package."));
        }
        if (document is null || !string.Equals(document.Format, Format, StringComparison.Ordinal))
            return (null, new Failure("That file is not a theme package."));
        if (document.Version > Version)
            return (null, new Failure("That theme was made by a newer version of the app."));
        if (document.Theme is not { } theme || string.IsNullOrWhiteSpace(theme.Name))
            return (null, new Failure("The theme package holds no theme."));
        theme.IsDefault = false;
        if (string.IsNullOrEmpty(theme.Id)) theme.Id = "imported." + Guid.NewGuid().ToString("N");
        return (theme, null);
    }
}
