using System;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;

namespace RalriTor;

// Keeps the first frames off the screen when a run asked to hold for a click.
//
// A black sheet covers the window until somebody clicks it, so a screen recording
// can be started before anything moves; the click lifts the sheet and restarts the
// welcome screen. StudioOptions.HoldForClick is the only switch.
internal sealed class StartCurtain
{
    private static StartCurtain live;
    private readonly RalriTorGame game;
    private readonly FilledRectangleElement sheet;
    private bool maximised;

    /// <summary>
    /// True from BeginIfRequested until the sheet is lifted or removed.
    /// </summary>
    internal static bool Active => live != null;

    private StartCurtain(RalriTorGame game, WindowElement window)
    {
        this.game = game;
        // Starts at 1×1; Pump sizes it to the window every frame.
        sheet = new FilledRectangleElement(0, 0, 1, 1, new TVFillSolidColor(Microsoft.Xna.Framework.Color.Black), 0)
        {
            // The click must not also reach what lies behind the sheet.
            SwallowsPointer = true,
            // Above everything else on the window.
            Depth = 100_000,
        };
        sheet.ElementTrait<GustUI.Traits.OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => Lift()));
        window.AddChild(sheet, "start-curtain");
    }

    internal static void BeginIfRequested(RalriTorGame game, WindowElement window)
    {
        // Only one curtain at a time; a call while one is up does nothing.
        if (!StudioOptions.HoldForClick || window == null || live != null) return;
        live = new StartCurtain(game, window);
        Console.WriteLine("[curtain] holding — click to begin");
    }

    // Called each frame.
    internal static void Pump()
    {
        if (live == null) return;
        // Something else removed the sheet, so it is forgotten and Pump stops working on it.
        if (live.sheet.Parent == null) { live = null; return; }

        if (!live.maximised)
        {
            // Set before trying, so maximising is attempted once even when it fails.
            live.maximised = true;
            if (!WindowControlBridge.Maximize()) Console.WriteLine("[curtain] could not maximise the window");
        }

        // The sheet follows the root window's size.
        TVVector screen = StaticResources.RootWindow.GetSize();
        live.sheet.Set(new TVVector(screen.X, screen.Y));
    }

    private void Lift()
    {
        // Cleared first, so Active is already false when the welcome screen restarts.
        live = null;
        sheet.Kill();
        game.RestartWelcome();
        Console.WriteLine("[curtain] lifted");
    }
}
