using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor.Controls;

/// <summary>
/// The status line along the bottom of the window. <see cref="ShowTransient"/> puts a message there that
/// fades after a few seconds; <see cref="Pin"/> puts one there that stays until <see cref="Unpin"/>, and a
/// pinned message wins over the transient ones. The line hangs from the root window and shows only while
/// it has something to say.
/// </summary>
public static class StatusBar
{
    private const float Height = 22f;
    private const float TextInset = 10f;
    private const float FadeSeconds = 0.5f;
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(4);

    private static StatusLine? line;
    private static string transient = "";
    private static DateTime transientUntil;
    private static string? pinned;

    /// <summary>What the line says now: the pinned message, else the latest transient one still showing, else "".</summary>
    private static string Text => pinned ?? (DateTime.UtcNow < transientUntil + TimeSpan.FromSeconds(FadeSeconds) ? transient : "");

    /// <summary>Shows <paramref name="message"/> for a few seconds, replacing the one before.</summary>
    public static void ShowTransient(string message)
    {
        transient = message ?? "";
        transientUntil = DateTime.UtcNow + Lifetime;
        EnsureAttached();
    }

    /// <summary>Shows <paramref name="message"/> until <see cref="Unpin"/>, over any transient message.</summary>
    public static void Pin(string message)
    {
        pinned = message ?? "";
        EnsureAttached();
    }

    /// <summary>Takes the pinned message down; a transient one still in its time shows again.</summary>
    public static void Unpin() => pinned = null;

    /// <summary>Hangs the line from the root window, again if the window was rebuilt or the line was cleared away.</summary>
    private static void EnsureAttached()
    {
        WindowElement? window = StaticResources.RootWindow;
        if (window == null) return;
        if (line != null && !line.IsKilled && ReferenceEquals(line.Parent, window)) return;
        line = new StatusLine();
        window.AddChild(line, "statusBar");
    }

    /// <summary>How visible the line is now: 1 while a message is in its time, fading to 0 after.</summary>
    private static float Visibility()
    {
        if (pinned != null) return 1f;
        double past = (DateTime.UtcNow - transientUntil).TotalSeconds;
        if (past <= 0) return transient.Length > 0 ? 1f : 0f;
        return Math.Clamp(1f - (float)(past / FadeSeconds), 0f, 1f);
    }

    /// <summary>The strip itself: spans the window's width at its bottom edge and lets the pointer through.</summary>
    private sealed class StatusLine : FilledRectangleElement
    {
        public StatusLine()
            : base(0, 0, 0, Height, new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader), 1,
                () => StaticResources.Theme.SurfaceBorder)
        {
            Depth = 800_000;
            var text = new TextElement();
            text.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "StatusBar");
            text.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText), "StatusBar");
            text.Set<TextTrait>(new TVText(() => StatusBar.Text), "StatusBar");
            text.Set<PositionTrait>(new TVVector(TextInset, 3f), "StatusBar");
            AddChild(text, "text");
        }

        public override void Update(Element? parent = null)
        {
            TVVector area = Parent?.GetSize() ?? new TVVector(0, 0);
            Set<PositionTrait>(new TVVector(0, area.Y - Height));
            Set<SizeTrait>(new TVVector(area.X, Height));
            float shown = Visibility();
            Opacity = shown;
            Visible = shown > 0f;
            if (Children.Get("text") is TextElement text)
                text.Set<SizeTrait>(new TVVector(Math.Max(0f, area.X - 2 * TextInset), Height - 6f));
            base.Update(parent);
        }
    }
}
