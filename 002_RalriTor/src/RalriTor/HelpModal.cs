/*
 * Builds and opens the Help modal: a Controls section listing the shortcuts active on the current
 * screen, then the Quick Tips glossary. Show fills one vertical stack through the small row
 * helpers (Line, Heading, Gap, Shortcut), and each helper names its child from the shared rowSeq
 * counter. The static field live holds the one open modal, so a second Show replaces it rather
 * than stacking another, and Close clears it.
 */
using System;
using System.Collections.Generic;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

// The Help screen. Its shortcut list is not written here: it is read from
// ShortcutRegistry, so the page follows the key handling. The glossary runs from
// what you will meet in the first minute to what you reach for later.
internal static class HelpModal
{
    private const float Width = 700f;
    private const float Pad = 20f;
    /// <summary>
    /// Usable width inside the padding: 700 - 2 * 20 = 660.
    /// </summary>
    private const float ContentWidth = Width - Pad * 2;

    private const float RailWidth = 24f;
    private const float KeyColumn = 150f;

    private static readonly Color Accent = new(120, 205, 140);
    private static readonly Color KeyText = new(140, 200, 255);
    private static Color Body => StaticResources.Theme.BodyText;
    private static Color Dim => StaticResources.Theme.SecondaryText;

    /// <summary>
    /// Each pair becomes an accent-coloured heading followed by a body paragraph and a gap, shown
    /// in array order.
    /// </summary>
    private static readonly (string Term, string Meaning)[] QuickTips =
    {
        ("Channels", "A channel is one track: a sound source plus everything that shapes it. " +
            "The strip on the left is its header — volume, mute, solo — and the row to the right of it is " +
            "its timeline. The + row under the last channel adds another."),
        ("Loops and slices", "A loop is a bar or more of audio from a pack. A slice is one part of that loop, " +
            "cut at its beats — dragging slices instead of whole loops is how you build a part that is " +
            "yours rather than the pack's."),
        ("Clips", "A clip is a block on a channel's timeline, a window onto a pattern or a loop. Past the " +
            "end of what it holds it repeats, so a one-bar loop dragged out to four bars plays four times. " +
            "Drag a clip's edge by its top half to change its length, or by its bottom half to stretch it, " +
            "which changes its speed; the corner shows the speed (2x, 0.5x) whenever it is not 1x."),
        ("Patterns and the piano roll", "A pattern is written notes rather than recorded audio. Double-click a " +
            "pattern clip, or press Enter with one selected, to open the piano roll and edit those notes. " +
            "Patterns live in the song, so the same one can be placed more than once."),
        ("Modules and stacks", "A module is an instrument or an effect. A stack is the chain of them on one " +
            "channel, in order, each feeding the next. Open a channel's stack to see what it is actually " +
            "made of and to change it."),
        ("The module builder", "Modules are not fixed. The builder shows a module as a graph of parts and " +
            "wires, and you can rewire it, add parts, and save the result as your own module. This is where " +
            "selbevex stops being a sequencer and starts being a synth."),
        ("Wave banks", "A wave bank is the set of samples a song carries with it. Anything you import lands " +
            "there, which is why a saved project still plays on another machine without the original files."),
        ("Automation", "An automation lane draws a value over time — a filter opening, a volume falling. " +
            "Add one under a channel with + Add lane, and pick which control it drives."),
        ("TriggerFX", "TriggerFX are effects you fire by hand while the song plays, rather than automating " +
            "in advance. They are meant to be performed."),
        ("Saving and exporting", "Ctrl+S saves the project. To get the song out as audio (MP3, FLAC, Ogg or " +
            "WAV) use File > Share, which can also save it to a file; File > Export has the same audio " +
            "route and writes the song as a MIDI file too. Either way you get something any player opens, " +
            "not a project that needs selbevex."),
    };

    /// <summary>
    /// The Help modal currently on screen, or null; Show kills any previous one before assigning,
    /// and Close sets it back to null.
    /// </summary>
    private static GustUI.Elements.ModalWindowElement live;
    /// <summary>
    /// Counter that gives every stack child a distinct name (r0, r1, ...); Show resets it to zero
    /// because each call builds a fresh stack.
    /// </summary>
    private static int rowSeq;

    internal static void Show(WindowElement window)
    {
        // With no window nothing is built, and any modal already open is left as it is.
        if (window == null) return;
        rowSeq = 0;

        VerticalStackElement stack = new VerticalStackElement { Spacing = 4f, Padding = Pad };
        // Height 0 here; only the width of the stack is fixed at this point.
        stack.Set(new TVVector(Width, 0f));
        stack.Set(new TVFillSolidColor(() => Opaque(StaticResources.Theme.SurfacePanel)));

        // What the keys do right now. The list is read rather than written here, and it
        // changes with the screen you are on.
        IReadOnlyList<ShortcutRegistry.Entry> bindings = ShortcutRegistry.ForActiveScope();
        Line(stack, "Controls", Body, StaticResources.Theme.UiFontSecondary);
        Line(stack, "What the keys do right now.", Dim);
        Gap(stack);
        // When nothing is bound, the screens list below stays empty and the grouping loop adds
        // nothing, so this line stands alone under the heading.
        if (bindings.Count == 0) Line(stack, "Nothing is bound on this screen.", Dim);

        // The screens in the reverse of the order they first turn up in the list.
        List<string> screens = new();
        foreach (ShortcutRegistry.Entry e in bindings) if (!screens.Contains(e.Screen)) screens.Add(e.Screen);
        screens.Reverse();

        foreach (string screen in screens)
        {
            // With one heading it would just be noise above a single group.
            if (screens.Count > 1) Heading(stack, screen);

            List<ShortcutRegistry.Entry> rows = new();
            foreach (ShortcutRegistry.Entry e in bindings) if (e.Screen == screen) rows.Add(e);
            // Within one screen, rows are ordered by description regardless of case, so "add lane"
            // and "Add clip" sort together rather than by capital letter first.
            rows.Sort((a, b) => String.Compare(a.Description, b.Description, StringComparison.OrdinalIgnoreCase));
            foreach (ShortcutRegistry.Entry e in rows) Shortcut(stack, e.Keys, e.Description);
            Gap(stack);
        }
        // These two gaps plus the one closing the last group leave three spacers before the
        // glossary.
        Gap(stack);
        Gap(stack);

        // The glossary. Shortcuts tell you what a key does; this tells you what the
        // program's words mean, so a channel or a clip is not a guess.
        Line(stack, "Quick Tips", Body, StaticResources.Theme.UiFontSecondary);
        Line(stack, "The words this app uses, and what they mean.", Dim);
        Gap(stack);
        foreach ((string term, string meaning) in QuickTips)
        {
            Heading(stack, term);
            Line(stack, meaning, Body);
            Gap(stack);
        }

        // The button has a zero size and is placed in the modal footer; clicking it goes through
        // Close so live is cleared as well as killed.
        BasicButtonElement close = new("Close", () => StaticResources.Theme.BodyText, new TVSmartFill
        {
            States = StaticResources.Theme.NeutralButtonStates,
        }, new TVVector(0f, 0f), ModalButtons.Footer, new TVEvent<ClickEventArgs>(_ => Close()));
        close.Set(StaticResources.Theme.UiFontSecondary);

        // Only one Help modal can exist: reopening Help kills the old one before the new one is
        // assigned.
        live?.Kill();

        // The modal is 24 pixels wider than the stack (724 in all).
        live = new GustUI.Elements.ModalWindowElement("Help", stack,
            new List<BasicButtonElement> { close },
            null, new TVVector(Width + 24f, 0f),
            true, false, true, null, false, true);
        live.BodyBleed = true;
        // Closing the window by other means takes the same path as the Close button, so live never
        // points at a killed modal.
        live.OnCloseRequested = Close;
        window.AddChild(live, "help");
    }

    private static void Close()
    {
        live?.Kill();
        live = null;
    }

    // A row that puts its label in the key column, so every description lines up down
    // the page.
    private static void Shortcut(VerticalStackElement stack, string keys, string description)
    {
        TextElement key = Text(keys, KeyText);
        // The key label sits at the left edge, 150 pixels wide, with a first height equal to Pad.
        key.Set<GustUI.Traits.PositionTrait>(new TVVector(0f, 0f));
        key.Set(new TVVector(KeyColumn, Pad));

        // The description is given a lambda, so it picks up the theme's body colour each time it
        // is read; Line and Heading fix their colour when the row is built.
        TextElement what = Text(description, () => Body);
        what.Set<GustUI.Traits.PositionTrait>(new TVVector(KeyColumn, 0f));
        // The width is set before measuring, so the text wraps at 660 - 150 = 510 pixels, and the
        // measured height is then applied.
        what.Set(new TVVector(ContentWidth - KeyColumn, Pad));
        float whatHeight = what.CalculatedSize().Y;
        what.Set(new TVVector(ContentWidth - KeyColumn, whatHeight));

        // The row is as tall as the wrapped description, but never shorter than 22 pixels, so
        // one-line rows keep a steady pitch while a three-line description pushes the next row
        // down.
        FilledRectangleElement row = new(0, 0, (int)ContentWidth, (int)Math.Max(22f, whatHeight),
            new TVFillSolidColor(Color.Transparent), 0);
        row.AddChild(key, "keys");
        row.AddChild(what, "what");
        stack.AddChild(row, "r" + rowSeq++);
    }

    private static void Heading(VerticalStackElement stack, string text)
    {
        // Heading uses the theme's UiFont, while Line defaults to UiFontSmall.
        stack.AddChild(Text(text, Accent, StaticResources.Theme.UiFont), "r" + rowSeq++);
    }

    private static void Line(VerticalStackElement stack, string text, Color colour,
        TVFont font = null) => stack.AddChild(Text(text, colour, font), "r" + rowSeq++);

    private static void Gap(VerticalStackElement stack)
    {
        // An empty, transparent 8-pixel strip; any stack spacing is added around it as well.
        stack.AddChild(new FilledRectangleElement(0, 0, (int)ContentWidth, 8,
            new TVFillSolidColor(Color.Transparent), 0), "r" + rowSeq++);
    }

    private static TextElement Text(string text, Func<Color> colour, TVFont font = null)
    {
        // The width is set before CalculatedSize is measured, so the measured height reflects
        // wrapping at the full content width; the height is then replaced with that measurement.
        TextElement t = new();
        t.Set(font ?? StaticResources.Theme.UiFontSmall);
        t.Set(new TVColor(colour));
        t.Set(new TVVector(ContentWidth, Pad));
        // Null text is drawn as empty rather than passed through.
        t.Set(new TVText(text ?? ""));
        t.Set(new TVVector(ContentWidth, t.CalculatedSize().Y));
        return t;
    }

    /// <summary>
    /// Wraps a fixed colour in a lambda that always returns the value captured at build time.
    /// </summary>
    private static TextElement Text(string text, Color colour, TVFont font = null)
        => Text(text, () => colour, font);

    // The panel is drawn fully opaque, whatever alpha the theme gives it.
    private static Color Opaque(Color c) => new(c.R, c.G, c.B, (byte)255);
}
