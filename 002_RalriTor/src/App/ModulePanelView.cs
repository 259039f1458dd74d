using GustUI.Elements;
using GustUI.Extensions;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// A device's panel: its controls laid out by the device's UI layout, bound to the song and armed,
/// so turning a knob edits the song and the meters follow the engine. The game keeps the open one
/// as <see cref="RalriTorGame.OpenModulePanel"/>; the panel designer opens as a tab of its window.
/// </summary>
public sealed class ModulePanelView
{
    private const float Margin = 10f;

    private readonly RalriTorGame game;
    private readonly Song song;
    private readonly EditHistory history;
    private readonly Channel channel;
    private readonly ChainDevice device;
    private readonly FilledRectangleElement body;
    private ModuleUiSurface surface;
    private Vector2 builtFor;
    private bool closed;

    public ModulePanelView(WindowElement window, RalriTorGame game, Guid channelId, Guid deviceId)
    {
        this.game = game;
        song = SongRepository.Song;
        channel = song?.Channels.Find(c => c.Id == channelId);
        device = ChainMath.DeviceById(channel?.Chain, deviceId);
        if (song == null || channel == null || device == null)
        {
            game.CloseModulePanel();
            closed = true;
            return;
        }
        history = SongRepository.GetOrCreateHistory(song);
        CurrentLayout = ModuleUiLibrary.ShownLayoutFor(device)?.Clone() ?? new ModuleUiLayout
        {
            Name = ModuleRegistry.DeviceDisplayName(device, song.ModuleDefinitions) + " UI",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
        };

        Vector2 area = window.GetSize().AsXna;
        var size = new Vector2(Math.Clamp(CurrentLayout.Width + Margin * 2, 360f, area.X * 0.9f),
            Math.Clamp(CurrentLayout.Height + Margin * 2, 240f, area.Y * 0.8f));
        body = new FilledRectangleElement(0, 0, size.X, size.Y, new TVFillSolidColor(new Color(13, 13, 17)));
        Window = new ModalWindowElement(ModuleRegistry.DeviceDisplayName(device, song.ModuleDefinitions), body, null, null,
            new TVVector(size.X, size.Y + ModalWindowElement.TitleHeight), false, true, closable: true,
            minSize: new Vector2(320f, 200f))
        {
            OnCloseRequested = () => game.CloseModulePanel(),
            Tabable = true,
        };
        window.AddChild(Window, "module-panel-modal");
    }

    /// <summary>The window the panel is shown in.</summary>
    public ModalWindowElement Window { get; }

    /// <summary>The layout the panel is built from.</summary>
    public ModuleUiLayout CurrentLayout { get; private set; }

    public Guid ChannelId => channel?.Id ?? Guid.Empty;
    public Guid DeviceId => device?.Id ?? Guid.Empty;

    /// <summary>Reads the device's layout again (after it was edited or reseeded) and rebuilds the panel; false when closed.</summary>
    public bool ReloadLayout()
    {
        if (closed) return false;
        CurrentLayout = ModuleUiLibrary.ShownLayoutFor(device)?.Clone() ?? CurrentLayout;
        Rebuild();
        return true;
    }

    private void Rebuild()
    {
        surface?.Close();
        Vector2 area = body.GetSize().AsXna;
        builtFor = area;
        if (area.X < 20 || area.Y < 20) return;
        surface = new ModuleUiSurface(body, CurrentLayout, true)
        {
            Binder = ModuleUiBinding.Binder(song, channel, device, history),
            DeviceProvider = () => device,
            Definitions = () => song?.ModuleDefinitions,
            WaveBankProvider = () => SongRepository.Renderer?.GraphServices.WaveBank,
            OpenTableDesigner = (osc, accent) => TableDesignerModal.Open(GustUI.Resources.StaticResources.RootWindow, osc, accent,
                (component, before, after, what) => history.Do(new SetComponentParamsEdit(channel.Id, component.Id, before, after, what, device.Id))),
        };
        surface.Build(new Vector2(Margin, Margin), new Vector2(area.X - Margin * 2, area.Y - Margin * 2));
    }

    /// <summary>Each frame: rebuilds when the window was resized, pulls values in and follows the engine.</summary>
    public void Update(GameTime gameTime)
    {
        if (closed) return;
        if (Window.Parent == null)
        {
            game.CloseModulePanel();
            return;
        }
        if (surface == null || body.GetSize().AsXna != builtFor) Rebuild();
        surface?.SyncValues();
        surface?.UpdateLive(channel.Id);
    }

    public void Close()
    {
        if (closed) return;
        closed = true;
        surface?.Close();
        surface = null;
        Window?.Kill();
    }
}
