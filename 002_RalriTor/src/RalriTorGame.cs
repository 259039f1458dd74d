using System.Diagnostics;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The program's game: it owns the window and the graphics device, sets up GustUI, and runs the
/// frame — input, the per-frame hooks the rest of the program leaves for it, drawing, and the
/// control plane's screenshots. Every part of the program reaches it as <see cref="Current"/>.
/// </summary>
public partial class RalriTorGame : Game
{
    private readonly GraphicsDeviceManager graphics;
    private WindowElement window;
    private DrawManager draw;
    private InputManager input;
    private readonly Stopwatch sinceInput = Stopwatch.StartNew();

    /// <summary>The running game, once it has been made.</summary>
    public static RalriTorGame Current { get; private set; }

    /// <summary>Benchmark mode: VSync off and focus held, for measuring frame times.</summary>
    public static bool BenchmarkMode { get; private set; }

    public RalriTorGame()
    {
        Current = this;
        graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1440,
            PreferredBackBufferHeight = 900,
            SynchronizeWithVerticalRetrace = true,
            GraphicsProfile = GraphicsProfile.HiDef,
        };
        Content.RootDirectory = "Content";
        IsMouseVisible = true;
        IsFixedTimeStep = false;
        Window.AllowUserResizing = true;
        Window.Title = "ralritor";
    }

    protected override void Initialize()
    {
        base.Initialize();
        Window.ClientSizeChanged += (_, _) => KeepBackBufferOnWindow();
    }

    protected override void LoadContent()
    {
        StaticResources.GraphicsDevice = GraphicsDevice;
        draw = StaticResources.DrawManager = new DrawManager(GraphicsDevice);
        input = StaticResources.InputManager = new InputManager();
        window = StaticResources.RootWindow = new WindowElement { ElementName = "window" };
        Window.TextInput += (_, e) => input.QueueText(e.Character);

        UserPreferences.ApplyThemePreferences();
        UserPreferences.ApplyStartupOverride();
        ApplyUiScale();
        Toasts.Attach(window);
        StartControlPlane();

        ShowWelcome();
        StartCurtain.BeginIfRequested(this, window);
    }

    /// <summary>Starts the control server for a port given on the command line, else as Preferences › Advanced says.</summary>
    private static void StartControlPlane()
    {
        if (StudioOptions.ControlPort > 0)
            ControlServerBridge.SetEnabled(true, StudioOptions.ControlPort);
        else if (UserPreferences.ControlApiEnabled)
            ControlServerBridge.SetEnabled(true, UserPreferences.ControlApiPort);
    }

    /// <summary>The UI scale: the Preferences override, else the display's own.</summary>
    private void ApplyUiScale()
    {
        float scale = UserPreferences.DpiScaleOverride ?? 1f;
        draw.RenderScale = Math.Clamp(scale, 0.5f, 4f);
    }

    private void KeepBackBufferOnWindow()
    {
        var bounds = Window.ClientBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        if (graphics.PreferredBackBufferWidth == bounds.Width && graphics.PreferredBackBufferHeight == bounds.Height) return;
        graphics.PreferredBackBufferWidth = bounds.Width;
        graphics.PreferredBackBufferHeight = bounds.Height;
        graphics.ApplyChanges();
    }

    protected override void Update(GameTime gameTime)
    {
        GameThreadSyncContext.PumpCurrent();
        ControlCommandExecutor.Advance();

        var before = (input.CurrentMouseState, input.CurrentKeyboardState);
        input.Update(window, draw.RenderScale, IsActive || BenchmarkMode);
        if (input.CurrentMouseState != before.CurrentMouseState || input.CurrentKeyboardState != before.CurrentKeyboardState)
            sinceInput.Restart();
        window.Update();

        WelcomeReveal.Pump();
        StartCurtain.Pump();
        Toasts.Pump();
        SettleCompactor.Tick(this, sinceInput.Elapsed);
        UsageTelemetry.Tick(this);
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(StaticResources.Theme.SurfaceBackdrop);
        draw.Begin();
        window.Render();
        draw.End();
        base.Draw(gameTime);

        while (ControlCommandExecutor.TryTakeScreenshotRequest(out var shot))
            TakeScreenshot(shot);
        ControlCommandExecutor.FrameDrawn();
        FrameGate.Game.Tick();
    }

    /// <summary>Answers a /screenshot request with a PNG of the frame just drawn, cropped if it asked.</summary>
    private void TakeScreenshot(ControlCommand command)
    {
        try
        {
            var pp = GraphicsDevice.PresentationParameters;
            var area = new Rectangle(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
            if (ControlCommandExecutor.TryReadScreenshotCrop(command, out var logical, out var error))
            {
                if (error != null)
                {
                    ControlCommandExecutor.FailScreenshot(command, error);
                    return;
                }
                float s = draw.RenderScale;
                area = Rectangle.Intersect(area, new Rectangle((int)(logical.X * s), (int)(logical.Y * s),
                    (int)Math.Ceiling(logical.Width * s), (int)Math.Ceiling(logical.Height * s)));
                if (area.Width <= 0 || area.Height <= 0)
                {
                    ControlCommandExecutor.FailScreenshot(command, "the crop lies outside the window");
                    return;
                }
            }
            var pixels = new Color[area.Width * area.Height];
            GraphicsDevice.GetBackBufferData(area, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i++) pixels[i].A = 255;
            using var texture = new Texture2D(GraphicsDevice, area.Width, area.Height);
            texture.SetData(pixels);
            using var png = new MemoryStream();
            texture.SaveAsPng(png, area.Width, area.Height);
            ControlCommandExecutor.CompleteScreenshot(command, png.ToArray());
        }
        catch (Exception ex)
        {
            ControlCommandExecutor.FailScreenshot(command, ex.Message);
        }
    }

    /// <summary>Turns benchmark mode on (VSync off, focus held) or off.</summary>
    public void SetBenchmarkMode(bool on)
    {
        BenchmarkMode = on;
        graphics.SynchronizeWithVerticalRetrace = !on;
        graphics.ApplyChanges();
    }

    /// <summary>Leaves or enters full screen (borderless, the display's size).</summary>
    public void SetFullScreen(bool on)
    {
        UserPreferences.FullScreen = on;
        if (graphics.IsFullScreen == on) return;
        graphics.HardwareModeSwitch = false;
        graphics.IsFullScreen = on;
        graphics.ApplyChanges();
    }

    /// <summary>Quits the program the way closing its window does.</summary>
    public void RequestExit() => Exit();

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        UsageTelemetry.Shutdown();
        ControlServerBridge.SetEnabled(false, 0);
        base.OnExiting(sender, args);
    }
}
