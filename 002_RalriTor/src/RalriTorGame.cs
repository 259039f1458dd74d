using System.Diagnostics;
using System.Net.Http;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Audio;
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

    /// <summary>
    /// The client every fetch of the program's own files goes through (the changelog, the supporters,
    /// cursor art, the bundled demos): answered off disk from the data folder beside the program.
    /// </summary>
    internal HttpClient ContentHttp { get; private set; }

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
        Window.FileDrop += (_, e) =>
        {
            foreach (var file in e.Files) DropImport.Queue(file);
        };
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
        UserPreferences.ApplyWaveformPreferences();
        UserPreferences.ApplyMetronomePreferences();
        ApplyUiScale();
        Toasts.Attach(window);
        StartControlPlane();

        ContentHttp = new HttpClient(new LocalContentHandler()) { BaseAddress = new Uri("http://content.ralritor/") };
        ServiceHost.ApplyFirstRunDefaults();
        ServiceHost.EnsureStarted(ContentHttp);
        CursorLibrary.EnsureLoaded(ContentHttp);
        ChangelogService.EnsureLoaded(ContentHttp);
        SupporterRoll.EnsureLoaded(ContentHttp);
        LegacySongImportService.Open = OpenLegacyImport;
        // MIDI input: no device is here, so the stand-in plays the file a setting names (stubs/Devices).
        MidiInput.BackendName = "MIDI file (stand-in)";
        MidiInput.DesktopEnumerate = Stubs.Devices.MidiFileInput.Enumerate;
        MidiInput.DesktopOpen = device => Stubs.Devices.MidiFileInput.Open(device, MidiInput.Receive);
        MidiInput.DesktopClose = Stubs.Devices.MidiFileInput.Close;
        MidiInput.Start();
        UseCaptureStandIn();
        _ = BetaAccessGate.EvaluateAsync(window);

        ShowSequencer();
        if (!OpenStartSong()) ShowWelcome();
        StartCurtain.BeginIfRequested(this, window);
        if (UserPreferences.FullScreen) SetFullScreen(true);
    }

    /// <summary>
    /// Audio input: no capture device is here, so while a setting names a WAV file the stand-in delivers it
    /// (stubs/Devices) through the capture hooks; without the setting the device's own hooks stay.
    /// </summary>
    internal static void UseCaptureStandIn()
    {
        if (!Stubs.Devices.WavFileCapture.Named) return;
        AudioCapture.DesktopStart = Stubs.Devices.WavFileCapture.Start;
        AudioCapture.DesktopStop = Stubs.Devices.WavFileCapture.Stop;
        AudioCapture.DesktopDrain = Stubs.Devices.WavFileCapture.Drain;
        AudioCapture.DesktopSampleRate = Stubs.Devices.WavFileCapture.SampleRate;
        AudioCapture.DesktopStatus = Stubs.Devices.WavFileCapture.Status;
        AudioCapture.DesktopClock = Stubs.Devices.WavFileCapture.Clock;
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
        ApplyUiScale();

        var before = (input.CurrentMouseState, input.CurrentKeyboardState);
        input.Update(window, draw.RenderScale, IsActive || BenchmarkMode);
        if (input.CurrentMouseState != before.CurrentMouseState || input.CurrentKeyboardState != before.CurrentKeyboardState)
            sinceInput.Restart();

        UpdateViews(gameTime);
        window.Update();

        WelcomeReveal.Pump();
        StartCurtain.Pump();
        Toasts.Pump();
        FileDrops.Pump();
        PackArt.Pump();
        WaveBrowser.PumpAll();
        PresetBrowserModal.Pump();
        FileBrowserModal.Pump();
        RecordSampleModal.Pump();
        BuddiesModal.Pump();
        ServiceSignInDialog.Tick();
        BetaAccessGate.Tick();
        BuddyHost.Tick(IsActive);
        TransportRecorder.Pump();
        MidiInput.Pump(SongRepository.Song, LiveSequencer?.MidiTargetChannel());
        ServiceHost.TickServices(SongRepository.Song?.Bpm ?? 0, SongAudioBridge.IsPlaying);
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

    /// <summary>Leaves or enters full screen (borderless, the display's size), and remembers it.</summary>
    public void SetFullScreen(bool on)
    {
        UserPreferences.FullScreen = on;
        if (graphics.IsFullScreen == on) return;
        graphics.HardwareModeSwitch = false;
        graphics.IsFullScreen = on;
        graphics.ApplyChanges();
    }

    public void ToggleFullScreen() => SetFullScreen(!graphics.IsFullScreen);

    private bool exitAnswered;

    /// <summary>Quits the program the way closing its window does: unsaved changes are asked about first.</summary>
    public void RequestExit()
    {
        // One question at a time: a second quit while it is up leaves it be.
        if (window?.Children.Items.Any(e => e.ElementName == "unsavedChanges") == true) return;
        UnsavedChangesModal.Guard(window, "quit", () => MenuSaveProject(false), () =>
        {
            exitAnswered = true;
            Exit();
        });
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        // Closing the window asks the same question as quitting; it stays open until it is answered.
        if (!exitAnswered && SongRepository.IsSongDirty && window != null)
        {
            args.Cancel = true;
            RequestExit();
            return;
        }
        CloseAllViews();
        SongAudioBridge.Shutdown();
        UsageTelemetry.Shutdown();
        ControlServerBridge.SetEnabled(false, 0);
        base.OnExiting(sender, args);
    }
}
