using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// A row of the file browser: icon at the left, the name, then dimmer detail
/// and date columns. Detail and date may be null.
internal static class FileRow
{
    internal const float Height = 24;
    private const float IconSize = 18;

    private static Color BodyText => StaticResources.Theme.BodyText;

    /// SurfacePanel toward BodyText at 0.62.
    private static Color DimText => Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, 0.62f);

    /// A standalone row.
    internal static FilledRectangleElement Build(float y, float width, string fileName, bool isFolder, bool songsOnly,
        string name, string detail, bool wideDetail, string date)
    {
        var row = new FilledRectangleElement(0, (int)y, (int)width, 22, new TVFillSolidColor(Color.Transparent));
        Populate(row, width, fileName, isFolder, songsOnly, name, detail, wideDetail, date);
        return row;
    }

    /// Fills a row that has already been placed.
    internal static void Populate(FilledRectangleElement row, float width, string fileName, bool isFolder, bool songsOnly,
        string name, string detail, bool wideDetail, string date)
    {
        row.AddChild(FileTypeIcon.For(fileName, isFolder, songsOnly, 4, 2, IconSize, DimText), "entryIcon");
        // The name column ends before the detail column starts: at width 400 it runs from 30 for
        // 180 − 18 − 6 = 156, ending at 186, while detail begins at 188.
        row.AddChild(Text(name, 30, width * 0.45f - IconSize - 6, () => BodyText), "entryName");
        if (detail is not null)
        {
            // Wide detail runs on into the room of the date column.
            row.AddChild(Text(detail, width * 0.47f, width * (wideDetail ? 0.50f : 0.35f), () => DimText), "meta");
        }
        // The date holds the last 0.16 of the width from 0.84; narrow detail ends at 0.82, wide
        // detail at 0.97, over the date.
        if (date is not null)
        {
            row.AddChild(Text(date, width * 0.84f, width * 0.16f, () => DimText), "when");
        }
    }

    /// <summary>
    /// Month abbreviation and digit order follow the current culture, so the text differs between
    /// locales.
    /// </summary>
    internal static string FormatDate(DateTime when) => when.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

    private static TextElement Text(string text, float x, float width, Func<Color> color)
    {
        var label = new TextElement { WordWrap = false };
        label.Set<PositionTrait>(new TVVector(x, 2));
        label.Set<SizeTrait>(new TVVector(width, 20));
        label.Set<FontTrait>(StaticResources.Theme.UiFontSmall);
        label.Set<ForegroundColorTrait>(new TVColor(color));
        // A null text shows as an empty label.
        label.Set<TextTrait>(new TVText(text ?? ""));
        return label;
    }
}
