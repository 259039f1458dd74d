using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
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
            SampleSlotName = slot => song.WaveBank?.Entries.ElementAtOrDefault(slot)?.Name,
            SampleSlotSpan = SlotSpan,
            AttachedSampleName = spec => SampleHolder(spec) is { } holder ? holder.LuaFile?.Name ?? "No sample" : null,
            OnPickSample = PickSample,
        };
        surface.Build(new Vector2(Margin, Margin), new Vector2(area.X - Margin * 2, area.Y - Margin * 2));
    }

    /// <summary>The wave bank slots a sample-picking control spreads over; null for anything else.</summary>
    private (float Start, float End)? SlotSpan(UiElementSpec spec) =>
        ModuleUiMath.ResolveComponent(device, spec.ComponentSlot) is { } component
            ? SampleSlotMath.SlotSpan(component, device.Components, device.Wires) : null;

    /// <summary>The component a picker bound to no parameter points at, when it plays a sample of its own.</summary>
    private ModuleInstance SampleHolder(UiElementSpec spec) =>
        string.IsNullOrEmpty(spec.ParamId) && ModuleUiMath.ResolveComponent(device, spec.ComponentSlot) is { } component
        && ModuleRegistry.Find(component, song.ModuleDefinitions)?.FindPort("content")?.Formats?.Contains("wav") == true
            ? component : null;

    /// <summary>
    /// A sample picker's click: the wave bank's samples at the pointer. A control with a slot range is set to the
    /// chosen slot; a component that plays its own sample gets a copy of it, so it stays with the sound.
    /// </summary>
    private void PickSample(UiElementSpec spec)
    {
        var span = SlotSpan(spec);
        var holder = SampleHolder(spec);
        var binding = ModuleUiBinding.Binder(song, channel, device, history)(spec);
        var items = new List<MenuItemModel>();
        var entries = song.WaveBank?.Entries ?? [];
        for (int slot = 0; slot < entries.Count; slot++)
        {
            var entry = entries[slot];
            float at = slot;
            if (span is { } s && binding != null && at >= s.Start && at < s.End)
                items.Add(new MenuItemModel { Text = entry.Name, Action = _ =>
                {
                    binding.Write(binding.Desc.Min + (at - s.Start + 0.5f) / (s.End - s.Start) * (binding.Desc.Max - binding.Desc.Min));
                    binding.Commit?.Invoke();
                    Rebuild();
                } });
            else if (holder != null && WaveBankWav.For(entry) is { } wav)
                items.Add(new MenuItemModel { Text = entry.Name, Action = _ =>
                {
                    history.Do(new SetLuaSourceEdit(channel.Id, device.Id, holder.Id, holder.LuaSource, holder.LuaSource, holder.LuaFile,
                        new LuaComponentFile { Name = entry.Name, Format = "wav", Data = wav }, "choose the sample"));
                    Rebuild();
                } });
        }
        if (items.Count == 0)
        {
            StatusBar.ShowTransient("The wave bank has no sample to pick: add one on its tab first");
            return;
        }
        var mouse = StaticResources.InputManager.CurrentMouseState;
        var menu = new FruitPopupMenu(items, 240);
        menu.ElementTrait<PositionTrait>().Set(new TVVector(mouse.X, mouse.Y + 14)); // below the pointer, clear of the press's release
        StaticResources.RootWindow.AddChild(menu, "sample-pick-menu");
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
