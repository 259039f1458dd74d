using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;
using RalriTor.UI;
using GustUI.Elements;
using static GustUI.Managers.InputManager;
using GustUI.Resources;
using GustUI.TraitValues;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MenuItem = GustUI.Models.MenuItemModel;

namespace RalriTor;

/// <summary>
/// The Studio's clip editor: a dockable panel that shows one sample clip's waveform, its selection,
/// loop, intro and cues, with editing controls and the drum-chop and melody modes.
/// </summary>
public sealed partial class SampleClipEditorPanel
{
    public const float PanelHeight = 340;
    private const string BaseTitle = "Clip editor";
    /// <summary>
    /// These fields are static, so the edited clip and the copied audio outlive a closed panel and
    /// are shared by every panel instance.
    /// </summary>
    private static System.Guid? editedClipId;
    private static Selbevex.Core.SampleAudio clipboard;
    private const int Margin = 8;
    private const int CardGap = 8;
    private const int CardHeight = 100;
    private const int CardHeaderHeight = 18;
    private const int KnobSize = 34;
    private const int KnobPitch = 58;
    private const int RowHeight = 24;
    private const int ReadoutHeight = 18;
    /// <summary>The waveform shrinks towards this height when the window is short, before the rows do.</summary>
    private const int MinWaveHeight = 84;
    private const string ClearAreaLabel = "Clear area";

    /// <summary>
    /// With a weight of 0.4, the colour is 60% body text and 40% panel surface.
    /// </summary>
    private static Color TextDim => Color.Lerp(StaticResources.Theme.BodyText, StaticResources.Theme.SurfacePanel, 0.4f);
    private static Color TextBright => StaticResources.Theme.BodyText;

    private string lastSamples;
    private readonly WindowElement window;
    private readonly SequencerModel model;
    private readonly EditHistory history;
    private readonly TVFont fontSmall;
    private readonly Action togglePlay;
    private readonly List<KeyboardHook> hooks = new();
    private ModalWindowElement modal;
    private FilledRectangleElement content;
    private SampleWaveView wave;
    private SampleOverviewStrip overview;
    private TextElement readout;
    private VerticalScrollElement cards;
    private PanelChrome chrome;
    private bool closedWithTab;
    private FruitPopupMenu openMenu;
    /// <summary>Set while the panel is mirroring its waveform state out to the inspector rows that show the same clip.</summary>
    private bool syncing;

    /// <summary>What the control row and the readout were built from, so a drag that changes neither makes no new elements.</summary>
    private Selbevex.Core.SampleAudio shownAudio;
    private System.Guid shownEntry;
    private System.Guid? shownClip;

    private System.Guid previewSource;
    private long previewFrom;
    private long previewFrames;
    private bool draggingLoop;
    private bool draggingCue;
    private bool draggingIntro;

    /// <summary>What the editing controls were built from, so a no-op layout pass does not rebuild them.</summary>
    private string lastStructure = "";
    private string lastValues = "";
    private string lastTitle = BaseTitle;
    private string lastPrune;
    /// <summary>Pushes the waveform state to the inspector's copies of it (a vertical strip and the full wave slider).</summary>
    private readonly List<Action<SampleClipSource, LoopClip>> syncs = new();
    /// <summary>The marker being dragged on the drum-chop strip (a division), or -1 for none.</summary>
    private int chopDragIndex = -1;
    /// <summary>Re-lay-out actions, one per drum-chop summary strip, registered as each is built.</summary>
    private readonly List<Action> chopSyncs = new();
    /// <summary>The marker being dragged on the melody strip (a note onset), or -1 for none.</summary>
    private int melodyDragIndex = -1;
    /// <summary>Re-lay-out actions, one per melody summary strip, registered as each is built.</summary>
    private readonly List<Action> melodySyncs = new();

    private const double ChopGroupDelaySeconds = 0.15;
    private const double ThresholdMin = 0.02;
    private const double ThresholdMax = 0.6;
    private const double GapMin = 0.25;
    private const double GapMax = 2;
    private const double ToleranceMin = 0.2;
    private const double ToleranceMax = 0.8;
    private const double LayersMax = 0.6;
    /// <summary>
    /// The drum-chop and melody session state is static too, shared by every panel instance.
    /// </summary>
    private static bool chopWanted;
    private static DrumChopSession chop;
    private static (Guid, long, long, short[], double)? chopKey;
    private static Task<DrumLoopDecomposer.Analysis> chopAnalysing;
    private static (Guid, long, long, short[], double)? chopAnalysingKey;
    private static CancellationTokenSource chopAnalyseCancel;
    private static Task<DrumChopSession.Grouping> chopGrouper;
    private static CancellationTokenSource chopGroupCancel;
    private static DrumChopSession.Grouping chopGrouping;
    private static DateTime chopChangedAt;
    private static bool chopMaking;
    private static string chopLastMake;
    private long chopDragFrame;
    private static DateTime chopGroupStartedAt;
    private static double chopLastGroupSeconds;

    private const string MelodyMenuLabel = "Sequence the melody…";
    /// <summary>
    /// These bounds span 30 dB.
    /// </summary>
    private const double EnergyLoudest = -6;
    private const double EnergyQuietest = -36;
    /// <summary>
    /// The looser end is the larger number, so this range runs downward.
    /// </summary>
    private const double TwmLoosest = 1;
    private const double TwmStrictest = 0.3;
    private const double GridMin = 0.04;
    private const double GridMax = 0.5;
    private const double HoldMin = 0.05;
    private const double HoldMax = 1;
    private const double JumpMin = 0.3;
    private const double JumpMax = 3;
    private static bool melodyWanted;
    private static MelodySequenceSession melody;
    private static (Guid, long, long, short[], double)? melodyKey;
    private static Task<MelodicLoopDecomposer.Result> melodyDetecting;
    private static MelodicLoopDecomposer.Settings melodyDetectingSettings;
    private static CancellationTokenSource melodyDetectCancel;
    private static MelodicLoopDecomposer.Settings melodySeenSettings;
    private static DateTime melodyChangedAt;
    private static DateTime melodyDetectStartedAt;
    private static double melodyLastDetectSeconds;
    private static string melodyLastMake;
    private long melodyDragFrame;
    private bool melodyDragEnd;

    public bool IsOpen { get; private set; }

    /// <summary>The clip the editor is editing (survives reopening the window).</summary>
    public static Guid? EditedClipId => editedClipId;

    /// <summary>Brings the clip editor window to the front.</summary>
    internal void RaiseWithoutActivating()
    {
        // The window exists only after BuildPanel, and raising is skipped while the panel is
        // closed.
        if (IsOpen) modal?.RaiseWithoutActivating();
    }

    public SampleClipEditorPanel(
        WindowElement window,
        SequencerModel model,
        EditHistory history,
        TVFont fontSmall,
        Action togglePlay = null)
    {
        this.window = window;
        this.model = model;
        this.history = history;
        this.fontSmall = fontSmall;
        this.togglePlay = togglePlay;
    }

    /// <summary>The channel and clip the editor is showing, or null when there is none.</summary>
    public (Channel channel, LoopClip clip)? Edited => Resolve(model.Song);

    /// <summary>
    /// Opens the panel for this clip. Switching to another clip leaves the drum-chop and melody modes.
    /// </summary>
    public void Edit(LoopClip clip)
    {
        // A clip without a sample leaves the editor, its clip and its modes as they were.
        if (clip?.Sample is null) return;
        // The drum-chop and melody modes are left only when the clip changes, and while
        // editedClipId still names the old clip. Reopening the same clip keeps whichever mode was
        // on.
        if (editedClipId != clip.Id)
        {
            LeaveChop();
            LeaveMelody();
        }
        editedClipId = clip.Id;
        // Force a rebuild: this is typically called from a model change that itself schedules an
        // inspector rebuild, so the strips must pick up the newly-selected clip on the next pass.
        lastStructure = "";
        Open();
    }

    public void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        // Reopening resets this, so a later Close closes the window again.
        closedWithTab = false;
        BuildPanel();
        window.AddChild(modal, "clip-editor");
        modal.DockTo(DockSide.Right);
        lastStructure = "";
    }

    public void Close()
    {
        if (!IsOpen) return;
        // IsOpen is cleared first, so a second Close that arrives while this one is running
        // returns at once instead of closing the window twice.
        IsOpen = false;
        openMenu?.Kill();
        openMenu = null;
        LeaveChop();
        LeaveMelody();
        // Closing stops any preview that is playing.
        LoopPreview.Stop();
        RemoveHooks();
        // A panel hosted in a tab closes its host instead of its own window.
        if (!closedWithTab && !ModalWindowElement.CloseHostOf(content))
            modal.Close();
    }

    /// <summary>
    /// The content was opened in, or left, a tab. Opened: follow it to its new window, so the
    /// close button and title go there. Closed: end the session; the tab's host does the rest.
    /// </summary>
    private void HandleContentRehosted(ModalWindowElement newModal)
    {
        if (newModal == null)
        {
            closedWithTab = true;
            IsOpen = false;
            RemoveHooks();
            LoopPreview.Stop();
        }
        else
        {
            // Later calls such as Close and RaiseWithoutActivating act on this field, so they now
            // reach the tab's window rather than the old one.
            modal = newModal;
            chrome?.Rehosted(newModal); // the chrome menus attach to whichever window hosts it
        }
    }

    /// <summary>Removes this panel's keyboard hooks from the shared registry.</summary>
    private void RemoveHooks()
    {
        // Clearing the list after removal means a second call removes nothing.
        foreach (KeyboardHook hook in hooks) ShortcutRegistry.Remove(hook);
        hooks.Clear();
    }

    /// <summary>Creates the window, the control buttons and, filling the rest, the waveform.</summary>
    private void BuildPanel()
    {
        // BuildPanel can run again for an existing panel. Clearing the old hooks first keeps each
        // shortcut from being registered twice.
        RemoveHooks();
        content = new FilledRectangleElement(
            0, 0, 400, 10, // grows with the window (sizing below)
            new TVFillSolidColor(Color.Transparent),
            0, default);
        // Clipping keeps the wave, readout and cards inside the content when the window is shorter
        // than they are.
        content.ClipChildren = true;
        // The title is stored so later passes can compare it and retitle only when it changes.
        lastTitle = TitleFor(Resolve(model.Song));
        modal = new ModalWindowElement(
            lastTitle,
            content,
            null,
            null,
            new TVVector(1240, PanelHeight),
            false,
            true,
            true,
            new Vector2(420, 170),
            true,
            true);
        // The panel docks to the right when opened, so centring would only move it away.
        modal.AutoCenter = false;
        modal.BottomInset = RowHeight; // the chrome's menus sit above the panels at the base
        modal.OnCloseRequested = Close;
        modal.OnContentRehosted = HandleContentRehosted;
        modal.Tabable = true;
        chrome = new PanelChrome(modal, MenuSections(), "clip-editor-tools");
        chrome.Button(Icon(Symbol.play), "clip-preview",
            "Preview the selection, or the loop (press again to stop)", TogglePreview);
        chrome.Button(Icon(Symbol.cut), "clip-cut", "Cut the selected audio (Ctrl+X)", Cut);
        chrome.Button(Icon(Symbol.copy), "clip-copy", "Copy the selected audio (Ctrl+C)", Copy);
        chrome.Button(Icon(Symbol.paste), "clip-paste",
            "Paste over the selection, or at the cursor (Ctrl+V)", Paste);
        chrome.Button(Icon(Symbol.tab_close), "clip-delete", "Delete the selected audio (Delete)",
            () => Run(SampleEditOp.DeleteSelection, 0, null));
        chrome.Button(Icon(Symbol.cut_to), "clip-trim", "Trim the sample to the selection",
            () => Run(SampleEditOp.TrimToSelection, 0, null));
        chrome.Button(Icon(Symbol.resample), "clip-reverse", "Reverse the selected audio",
            () => Run(SampleEditOp.Reverse, 0, null));
        chrome.Button(Icon(Symbol.pulseline), "clip-gain",
            "Gain: louder or quieter, or normalise, the selected audio",
            () => ShowMenu(GainItems(), MousePosition(), "clip-gain-menu", 200));
        chrome.Button(Icon(Symbol.loop), "clip-loop",
            "Loop the selection (what the clip plays and repeats)", LoopSelection);
        chrome.Button(Icon(Symbol.playlist_add), "clip-cue", "Add a cue at the cursor (M)", AddCueAtCursor);
        chrome.Button(Icon(Symbol.view_strip), "clip-chop",
            "Drum chop: show where the loop would be cut into drums, adjust it, and make a kit (press again to leave)",
            ToggleChop);
        chrome.Button(Icon(Symbol.song_notes), "clip-melody",
            "Sequence melody: show the notes the loop would be played as, adjust them, and make one sample and a pattern that plays it (press again to leave)",
            ToggleMelody);
        // Zoom takes a factor, and zooming in and out use reciprocal factors (0.5 and 2).
        chrome.Button(Icon(Symbol.zoom_plus), "clip-zoom-in", "Zoom in", () => Zoom(0.5));
        chrome.Button(Icon(Symbol.zoom_minus), "clip-zoom-out", "Zoom out", () => Zoom(2));
        chrome.Button(Icon(Symbol.zoom_fit), "clip-zoom-fit", "Show the whole sample", () => wave?.ZoomToFit());
        AddHook(new KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow), "Show the controls for this screen, and the quick tips");
        AddHook(new KeyboardShortcut(Keys.Space), () => togglePlay?.Invoke(), "Start or stop playback");
        // Redo is bound twice: Ctrl+Y and Ctrl+Shift+Z both reach RedoKey.
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Ctrl), UndoKey, "Undo the last edit (in Drum chop or Sequence melody, the last marker change)");
        AddHook(new KeyboardShortcut(Keys.Y, KeyboardModifiers.Ctrl), RedoKey, "Redo the last undone edit");
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Ctrl, KeyboardModifiers.Shift), RedoKey, "Redo the last undone edit");
        AddHook(new KeyboardShortcut(Keys.Escape), EscapeKey, "Clear the audio selection (in Drum chop or Sequence melody, leave it)");
        // When keyboard jamming is on, the letter keys play notes, so the guard lets M add a cue
        // only when jamming is off.
        AddHook(new KeyboardShortcut(Keys.M), JammingShortcuts.Guard("M", AddCueAtCursor), "Add a cue at the cursor; with keyboard jamming off");
        AddHook(new KeyboardShortcut(Keys.J, KeyboardModifiers.Ctrl), JammingShortcuts.Toggle, "Turn keyboard jamming on or off: the letter keys play notes, or work as shortcuts");

        wave = new SampleWaveView();
        wave.OnSelectionChanged = () => lastValues = ""; // the readout changes
        wave.OnLoopChanged = HandleLoopDrag;
        wave.OnCueMoved = HandleCueDrag;
        wave.OnAddCue = AddCueAt;
        wave.OnRenameCue = AskCueName;
        wave.OnIntroChanged = HandleIntroDrag;
        wave.LabelFont = fontSmall;
        // The menu is built for the frame and any cue under the pointer.
        wave.OnContextMenu = (at, frame, cue) =>
            ShowMenu(ContextItems(frame, cue), at, "clip-wave-menu", 250);
        WireChopGestures();
        content.AddChild(wave, "sample-wave");
        // The whole recording in a rail beside the wave.
        overview = new SampleOverviewStrip(wave);
        content.AddChild(overview, "sample-overview");
        readout = MakeText("", () => TextDim, 400);
        content.AddChild(readout, "sample-readout");
        cards = new VerticalScrollElement();
        cards.Set<GustUI.Traits.BackgroundFillTrait>(new TVFillSolidColor(Color.Transparent), "BuildPanel");
        // 48 is two RowHeight rows per wheel step.
        cards.WheelStep = 48;
        content.AddChild(cards, "sample-cards");
        // A rebuild replaces every control, so the last shown state is stale.
        shownAudio = null;
        shownClip = null;
        lastStructure = "";
        lastValues = "";
    }

    /// <summary>
    /// Undo: in Sequence melody or Drum chop the last marker change, otherwise the last edit.
    /// </summary>
    private void UndoKey()
    {
        // Sequence melody is checked before Drum chop, so if both flags are set, melody gets the
        // keystroke. RedoKey and EscapeKey follow the same order.
        if (melodyWanted) MelodyUndo();
        else if (chopWanted) ChopUndo();
        else history?.Undo();
    }

    private void RedoKey()
    {
        if (melodyWanted) MelodyRedo();
        else if (chopWanted) ChopRedo();
        else history?.Redo();
    }

    /// <summary>
    /// Leaves Sequence melody or Drum chop when one is on; otherwise clears the audio selection.
    /// </summary>
    private void EscapeKey()
    {
        if (melodyWanted) LeaveMelody();
        else if (chopWanted) LeaveChop();
        else ClearSelection();
    }

    /// <summary>Registers a keyboard shortcut for the clip editor; its help screen lists it.</summary>
    private void AddHook(KeyboardShortcut shortcut, Action action, string description)
    {
        // Hooks are grouped under the fixed BaseTitle rather than the live window title, so the
        // help screen's group name does not change with the clip.
        hooks.Add(ShortcutRegistry.Add(BaseTitle, shortcut, action, description));
    }

    /// <summary>The panel's menus: Edit, Audio, Loop and cues, Drum chop and Sequence melody.</summary>
    private List<MenuItem> MenuSections()
    {
        return new List<MenuItem>
        {
            new()
            {
                Text = "Edit",
                SubItems = new List<MenuItem>
                {
                    Item("Cut", Symbol.cut, () => Cut(), new KeyboardShortcut(Keys.X, KeyboardModifiers.Ctrl)),
                    Item("Copy", Symbol.copy, () => Copy(), new KeyboardShortcut(Keys.C, KeyboardModifiers.Ctrl)),
                    Item("Paste", Symbol.paste, () => Paste(), new KeyboardShortcut(Keys.V, KeyboardModifiers.Ctrl)),
                    Live(Item("Paste over", Symbol.paste, () => Run(SampleEditOp.PasteOver, 0, null)), CanPasteOver),
                    Live(Item("Paste over repeating", Symbol.loop, () => Run(SampleEditOp.PasteOverRepeating, 0, null)), CanPasteOver),
                    Item("Delete", Symbol.tab_close, () => Run(SampleEditOp.DeleteSelection, 0, null), new KeyboardShortcut(Keys.Delete)),
                    Live(Item(ClearAreaLabel, Symbol.stop, () => Run(SampleEditOp.ClearSelection, 0, null)), HasSelection),
                    Item("Trim to selection", Symbol.cut_to, () => Run(SampleEditOp.TrimToSelection, 0, null)),
                    Item("Select all", Symbol.select_all, () => SelectAll(), new KeyboardShortcut(Keys.A, KeyboardModifiers.Ctrl)),
                    Item("Slice the clip at its cues", Symbol.playlist_add, () => Report(SliceEdited())),
                    Item("Send cues to drum pads", Symbol.view_strip, () => SendEditedCuesToPads()),
                    Item("Remove unused waves from the song", Symbol.folder_minus, () => Report(RemoveUnusedWaves()))
                }
            },
            new()
            {
                Text = "Audio",
                SubItems = new List<MenuItem>
                {
                    Item("Reverse", Symbol.resample, () => Run(SampleEditOp.Reverse, 0, null)),
                    new()
                    {
                        Text = "Gain",
                        Icon = Icon(Symbol.pulseline),
                        SubItems = GainItems()
                    },
                    Item("Normalise", null, () => Run(SampleEditOp.Normalize, 0, null)),
                    Item("Fade in", null, () => Run(SampleEditOp.FadeIn, 0, null)),
                    Item("Fade out", null, () => Run(SampleEditOp.FadeOut, 0, null)),
                    Live(Item(ClearAreaLabel, Symbol.stop, () => Run(SampleEditOp.ClearSelection, 0, null)), HasSelection)
                }
            },
            new()
            {
                Text = "Loop and cues",
                SubItems = new List<MenuItem>
                {
                    Item("Loop the selection", Symbol.loop, () => LoopSelection()),
                    Item("Loop the whole sample", null, () => LoopWholeSample()),
                    Item("Play from the cursor once, then loop", Symbol.play,
                        () => Report(SetIntroAtCursor())),
                    Item("Remove the intro", null,
                        () => SetIntro(null, "remove intro")),
                    Item("Add a cue at the cursor", Symbol.playlist_add, () => AddCueAtCursor(),
                        new KeyboardShortcut(Keys.M)),
                    Item("Remove every cue", Symbol.folder_minus, () => RemoveAllCues()),
                    Item(ChopMenuLabel, Symbol.view_strip, () => EnterChop()),
                    Item(MelodyMenuLabel, Symbol.song_notes, () => EnterMelody()),
                    Item("Snap to zero crossings (on/off)", null, () =>
                    {
                        // The menus are built before the wave exists (the chrome is made first in
                        // BuildPanel), so the action checks for it when it runs.
                        if (wave != null)
                        {
                            wave.SnapToZero = !wave.SnapToZero;
                            // Clearing this forces the values to be rebuilt on the next layout
                            // pass, so the new snap setting shows.
                            lastValues = "";
                        }
                    })
                }
            },
            new()
            {
                Text = "Drum chop",
                SubItems = ChopMenu()
            },
            new()
            {
                Text = "Sequence melody",
                SubItems = MelodyMenu()
            }
        };
    }

    /// <summary>The melody items: the drop-down's entry, then the underlying commands.</summary>
    private List<MenuItem> MelodyMenu()
    {
        var items = new List<MenuItem> { Item(MelodyMenuLabel, Symbol.song_notes, () => EnterMelody()) };
        items.AddRange(MelodyCommandItems());
        return items;
    }

    /// <summary>
    /// This label is shared by the Loop and cues menu and the Drum chop menu, so both rows read the
    /// same.
    /// </summary>
    private const string ChopMenuLabel = "Chop into a drum kit…";

    /// <summary>The drum-chop items: the drop-down's entry, then the underlying commands.</summary>
    private List<MenuItem> ChopMenu()
    {
        var items = new List<MenuItem>
        {
            Item(ChopMenuLabel, Symbol.view_strip, () => EnterChop())
        };
        items.AddRange(ChopCommandItems());
        return items;
    }

    /// <summary>A menu row that runs the action.</summary>
    private static MenuItem Item(string text, Symbol? icon, Action action, KeyboardShortcut shortcut = null)
        => new()
        {
            Text = text,
            Icon = icon.HasValue ? Icon(icon.Value) : null,
            Shortcut = shortcut,
            Action = _ => action()
        };

    /// <summary>Marks a row as greyed out whenever `enabled` does not hold, re-checked each time the menu opens.</summary>
    private static MenuItem Live(MenuItem item, Func<bool> enabled)
    {
        item.EnabledWhen = enabled;
        return item;
    }

    /// <summary>
    /// With no audio shown, a selection the wave still holds does not count.
    /// </summary>
    private bool HasSelection() => shownAudio != null && wave is { HasSelection: true };

    /// <summary>
    /// A clipboard with zero frames also disables the paste-over rows, not just an empty one.
    /// </summary>
    private bool CanPasteOver() => HasSelection() && clipboard is { Frames: > 0 };

    private List<MenuItem> GainItems()
    {
        var items = new List<MenuItem>();
        // The steps are symmetric around 0 dB. +6 dB multiplies amplitude by about 1.995 (roughly
        // double), and -6 dB by about 0.501 (roughly half).
        foreach (double db in new[] { 6d, 3d, 1d, -1d, -3d, -6d })
        {
            // Each item captures its own value.
            double chosen = db;
            // Only positive values get a "+" added, since negatives format with their own minus
            // sign. For example, 6 gives "+6 dB" and -3 gives "-3 dB".
            items.Add(Item((db > 0 ? "+" : "") + db.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " dB",
                null, () => Run(SampleEditOp.Gain, chosen, null)));
        }
        items.Add(Item("Normalise (peak to -0.1 dB)", null, () => Run(SampleEditOp.Normalize, 0, null)));
        return items;
    }
}
