using GustUI.Models;
using GustUI.Managers;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>The screens the game holds open and runs each frame: the sequencer and the editors opened from it.</summary>
public partial class RalriTorGame
{
    private PianoRollView pianoRoll;
    private DrumLaneView drumLanes;
    private ModuleEditorView moduleEditor;
    private ModuleUiEditorView moduleUiEditor;
    private ContentPickerView contentPicker;
    private bool closedWhileOpening;

    /// <summary>The sequencer: the studio's home screen, showing the open song (or a placeholder arrangement).</summary>
    public SequencerView LiveSequencer { get; private set; }

    /// <summary>The module panel open now, if any.</summary>
    public ModulePanelView OpenModulePanel { get; private set; }

    /// <summary>Whether the piano roll or the drum lanes are open.</summary>
    public bool PatternEditorOpen => pianoRoll != null || drumLanes != null;

    /// <summary>Builds the sequencer for the song open now, replacing the one showing.</summary>
    private void ShowSequencer()
    {
        CloseAllViews();
        LiveSequencer = new SequencerView(window, this, SequencerModel.Current());
    }

    /// <summary>The sequencer's own close: it goes, and the welcome screen comes back.</summary>
    public void CloseSequencer()
    {
        CloseAllViews();
        ShowWelcome();
    }

    private void CloseAllViews()
    {
        ClosePianoRoll();
        CloseDrumLaneView();
        CloseModuleUiEditor();
        CloseModuleEditor();
        CloseModulePanel();
        CloseContentPicker();
        var sequencer = LiveSequencer;
        LiveSequencer = null;
        sequencer?.Close();
    }

    private void UpdateViews(GameTime gameTime)
    {
        LiveSequencer?.Update(gameTime);
        LiveSequencer?.TickAutomationRecording();
        pianoRoll?.Update(gameTime);
        drumLanes?.Update(gameTime);
        moduleEditor?.Update(gameTime);
        moduleUiEditor?.Update(gameTime);
        OpenModulePanel?.Update(gameTime);
        contentPicker?.Update(gameTime);
    }

    /// <summary>
    /// Runs a view's constructor, which may close itself straight away (its song part is gone) by
    /// calling the game's matching close; then the half-made view is not kept.
    /// </summary>
    private T Opening<T>(Func<T> make) where T : class
    {
        closedWhileOpening = false;
        var view = make();
        bool closed = closedWhileOpening;
        closedWhileOpening = false;
        return closed ? null : view;
    }

    private void Closing(object view)
    {
        if (view == null) closedWhileOpening = true;
    }

    // ---- pattern editors ----

    /// <summary>Opens a pattern in the editor its channel uses: the piano roll, or the drum lanes for a kit.</summary>
    public void OpenPatternEditor(Guid patternId, Guid channelId)
    {
        ClosePianoRoll();
        CloseDrumLaneView();
        var channel = SongRepository.Song?.Channels.Find(c => c.Id == channelId);
        // A channel played by a drum kit gets the drum lanes: a GM pad is a drum, not a pitch.
        var generator = channel?.Chain.FirstOrDefault(d => d.Kind is ChainDeviceKind.Generator or ChainDeviceKind.Instrument);
        if (generator != null && DrumKitRegistry.Lookup(generator.SourceDefinitionId) != null)
            drumLanes = Opening(() => new DrumLaneView(window, this, patternId, channelId));
        else
            pianoRoll = Opening(() => new PianoRollView(window, this, patternId, channelId));
    }

    public void ClosePianoRoll()
    {
        var view = pianoRoll;
        pianoRoll = null;
        Closing(view);
        view?.Close();
    }

    public void CloseDrumLaneView()
    {
        var view = drumLanes;
        drumLanes = null;
        Closing(view);
        view?.Close();
    }

    // ---- module windows ----

    /// <summary>The module builder on a channel's device graph, or on the channel's own graph with no device.</summary>
    public void OpenModuleEditor(Guid channelId, Guid? deviceId)
    {
        CloseModuleEditor();
        moduleEditor = Opening(() => new ModuleEditorView(window, this, channelId, deviceId ?? Guid.Empty));
    }

    public void CloseModuleEditor()
    {
        var view = moduleEditor;
        moduleEditor = null;
        Closing(view);
        view?.Close();
    }

    /// <summary>A device's panel: its controls as its UI layout lays them out.</summary>
    public void OpenModuleUi(Guid channelId, Guid deviceId)
    {
        CloseModulePanel();
        OpenModulePanel = Opening(() => new ModulePanelView(window, this, channelId, deviceId));
    }

    public void CloseModulePanel()
    {
        var view = OpenModulePanel;
        OpenModulePanel = null;
        Closing(view);
        view?.Close();
    }

    /// <summary>The panel designer for a device, as a tab of its panel when one is open.</summary>
    public void OpenModuleUiEditor(Guid channelId, Guid deviceId)
    {
        CloseModuleUiEditor();
        moduleUiEditor = Opening(() => new ModuleUiEditorView(window, this, channelId, deviceId, OpenModulePanel?.Window));
    }

    public void CloseModuleUiEditor()
    {
        var view = moduleUiEditor;
        moduleUiEditor = null;
        Closing(view);
        view?.Close();
    }

    /// <summary>After an edit removed devices: the windows showing one of them close.</summary>
    public void CloseWindowsOfRemovedDevices()
    {
        var song = SongRepository.Song;
        bool Gone(Guid channelId, Guid deviceId)
        {
            var channel = song?.Channels.Find(c => c.Id == channelId);
            return channel == null || (deviceId != Guid.Empty && ChainMath.DeviceById(channel.Chain, deviceId) == null);
        }
        if (moduleUiEditor != null && Gone(moduleUiEditor.ChannelId, moduleUiEditor.DeviceId)) CloseModuleUiEditor();
        if (OpenModulePanel != null && Gone(OpenModulePanel.ChannelId, OpenModulePanel.DeviceId)) CloseModulePanel();
        if (moduleEditor != null && Gone(moduleEditor.ChannelId, moduleEditor.DeviceId)) CloseModuleEditor();
    }

    /// <summary>The content-pack picker for one slot.</summary>
    public void OpenContentPicker(ContentSelection selection)
    {
        CloseContentPicker();
        contentPicker = Opening(() => new ContentPickerView(window, this, selection));
    }

    public void CloseContentPicker()
    {
        var view = contentPicker;
        contentPicker = null;
        Closing(view);
        view?.Close();
    }

    // ---- the sequencer's state, for the rest of the program ----

    public void RefreshSequencerPreferences() => LiveSequencer?.RefreshForPreferences();

    public void RefreshMetronomeButton() => LiveSequencer?.RefreshMetronomeButton();

    /// <summary>Measures the recording latency through the song's transport; false with no song open.</summary>
    public bool MeasureRecordingLatency(Action<string> report)
    {
        if (LiveSequencer == null || SongRepository.Song == null) return false;
        LiveSequencer.MeasureRecordingLatency(report);
        return true;
    }

    /// <summary>Moves the playhead to <paramref name="bars"/> (bars of the song from 0).</summary>
    public void SeekSongToBars(double bars) => LiveSequencer?.SeekToBars(bars);

    /// <summary>Restarts into the update the self-updater has downloaded.</summary>
    public void RestartToUpdate()
    {
        if (SelfUpdater.ApplyOnExit()) Exit();
    }

    /// <summary>View › Performance log: writes per-frame timings to the console while on.</summary>
    public static MenuItemModel PerfLogItem() => new()
    {
        TextWhen = () => StudioOptions.PerfLog ? "Performance log: on" : "Performance log: off",
        Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Heartbeat),
        Action = _ =>
        {
            StudioOptions.PerfLog = !StudioOptions.PerfLog;
            FrameProfiler.Enabled = StudioOptions.PerfLog || ControlServer.IsRunning;
        },
    };

    /// <summary>View › CPU telemetry: times the engine's and the UI's scopes while on.</summary>
    public static MenuItemModel CpuTelemetryItem() => new()
    {
        TextWhen = () => Telemetry.Enabled ? "CPU telemetry: on" : "CPU telemetry: off",
        Icon = GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Percent),
        Action = _ =>
        {
            Telemetry.Enabled = !Telemetry.Enabled;
            if (!Telemetry.Enabled) Telemetry.Reset();
        },
    };
}
