using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using static GustUI.Managers.InputManager;

namespace RalriTor;

/// <summary>
/// A drum pattern drawn the way every drum machine shows one: each <i>drum</i> gets its own lane,
/// and a hit is a block in that lane at the beat it lands on. Everything underneath the picture is
/// the note list the generator already renders, so there is no second copy to fall out of step.
///
/// Why this exists as its own window: a GM drum pad is not a pitch, so laying a kick and a snare
/// out as rows on the piano roll buries both. Here the kit is the row order, which means "which
/// drum" and "when" are the only two things on the screen. The map is Selbevex.Audio's
/// DrumKitRegistry, so the lanes and the sound are the same fact.
/// </summary>
public class DrumLaneView : IViewMenuContext
{
    private const int Margin = 10;
    private const int GutterWidth = 170;
    private const int RowHeight = 40;
    private const float DragThresholdPixels = 4f;
    private const double Snap = 0.25;
    private const int ToolbarHeight = 30;

    /// <summary>
    /// The lane map's toolbar. It only hosts the snap switch: once hits can land between the 16th
    /// lines, "snap to what" has to be somewhere you can see and change, or the groove it writes
    /// is impossible to explain.
    /// </summary>
    private GustUI.Elements.FilledRectangleElement toolbar;
    private GustUI.Elements.FilledRectangleElement snapButton;
    private TextElement snapLabel;
    private TextElement toolbarHint;

    /// <summary>
    /// The length a drag-created hit gets. A 16th is enough room for a kick, a snare and a hat to
    /// share a grid line without their boxes swallowing each other.
    /// </summary>
    private const double DefaultBlockBeats = 0.25;

    private readonly WindowElement window;
    private readonly RalriTorGame game;
    private readonly EditHistory history;
    private readonly Song song;
    private readonly Pattern pattern;
    private readonly Channel channel;
    private readonly LoopClip clip;

    /// <summary>
    /// The lanes, top to bottom, each paired with the note number its block is written at, in the
    /// order the kit's registry entry lists them.
    /// </summary>
    private readonly (string name, int pitch)[] drums;

    private ModalViewHost host;
    private FilledRectangleElement body;
    private FilledRectangleElement gutterPanel;
    private FilledRectangleElement gridPanel;
    private FilledRectangleElement playhead;
    private FilledRectangleElement ghost;
    private double lastClickBeats;

    /// <summary>
    /// Whether the snap switch is on. When it is off, dropping or moving a hit lands exactly
    /// where the pointer was rather than on the nearest 16th line — for the grooves a kit's swing
    /// and a drummer's pocket actually live between.
    /// </summary>
    private bool snapEnabled = true;

    /// <summary>
    /// What a drag in the grid is doing. Decided once, on the press, and then fixed: a hit you
    /// pressed on moves and one you pressed on nothing is drawn, rather than the break over from
    /// one mode to the other wandering as the pointer crosses blocks.
    /// </summary>
    private enum DragMode { None, PendingBlock, CreateBlock, MoveBlock, ResizeBlock, Velocity }

    private DragMode mode = DragMode.None;
    private Vector2 pressScreen;
    private Guid dragNoteId;
    private double dragGrabOffsetBeats;
    private int dragGrabRowOffset;

    /// <summary>
    /// A hit's full height in its lane. Its drawn height shrinks from there with its velocity
    /// (see <see cref="PianoRollElement"/>.VelocityHeight).
    /// </summary>
    private const int HitFullHeight = 34;

    /// <summary>
    /// The centre of the grabbed hit's lane, fixed for the gesture like move's grab offset, so
    /// every velocity the drag writes is measured against the same point.
    /// </summary>
    private float velocityCentreY;

    /// <summary>
    /// The floating readout beside the pointer during a velocity drag. Created lazily and
    /// reused, like the ghost, so repeat drags do not rebuild it.
    /// </summary>
    private VelocityBadge velocityBadge;
    private FilledRectangleElement marquee;
    private bool marqueeDragging;
    private Vector2 marqueePressScreen;
    private float marqueeAnchorX;
    private float marqueeAnchorY;
    private readonly HashSet<Guid> selectedIds = new HashSet<Guid>();
    /// <summary>
    /// Press-time snapshots. Every held event recomputes from these rather than from the live
    /// notes, so a drag's result depends only on where it started and where the pointer is now.
    /// </summary>
    private readonly List<(Guid id, int row, double beats)> dragFrom = new List<(Guid id, int row, double beats)>();
    private readonly List<(Guid id, double start, double length)> resizeFrom = new List<(Guid id, double start, double length)>();
    private readonly List<(Guid id, float velocity)> velocityFrom = new List<(Guid id, float velocity)>();
    private double createAnchorBeats;
    private int createRow;
    private int topRow;

    private int HeaderHeight => 0;

    private double SnapBeats(double beats)
    {
        // With snap off the beat is only kept from going negative; with snap on it rounds to the
        // nearest 16th, so 1.13 becomes 1.25 (4.52 sixteenths rounds to 5).
        if (!snapEnabled) return Math.Max(0d, beats);
        return Math.Round(beats / Snap) * Snap;
    }

    private double SnapFloor(double beats)
    {
        if (!snapEnabled) return Math.Max(0d, beats);
        // Floors instead of rounding, so a press lands on the grid line at or before the pointer:
        // 1.13 becomes 1.0 with snap on.
        return Math.Floor(beats / Snap) * Snap;
    }

    /// <summary>
    /// The shortest a hit can be drawn or resized to: a 16th with snap on, a 128th without.
    /// </summary>
    private double MinBlockBeats => snapEnabled ? Snap : 0.03125;

    private static Microsoft.Xna.Framework.Color RowText => StaticResources.Theme.BodyText;

    private static TVFillSolidColor RowEven => new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel);

    private static TVFillSolidColor RowOdd => new TVFillSolidColor(() => StaticResources.Theme.SurfaceBackdrop);

    /// <summary>
    /// One painted hit, kept between rebuilds so a drag can move it without the whole grid being
    /// thrown away every frame. <see cref="Row"/> is the lane it was last painted in; the
    /// position and size live on <see cref="Box"/> itself.
    /// </summary>
    private sealed class BlockView
    {
        public FilledRectangleElement Box { get; }
        public TextElement Label { get; }
        public Rectangle Bounds { get; set; }
        public int Row { get; set; }
        public bool Selected { get; set; }

        public BlockView(FilledRectangleElement box, TextElement label)
        {
            Box = box;
            Label = label;
        }
    }

    private readonly List<Element> gridChildren = new List<Element>();
    private readonly List<Element> gutterChildren = new List<Element>();
    private readonly Dictionary<Guid, BlockView> blockViews = new Dictionary<Guid, BlockView>();
    /// <summary>
    /// Scratch collections reused by SyncBlocks so a sync does not allocate.
    /// </summary>
    private readonly HashSet<Guid> syncSeen = new HashSet<Guid>();
    private readonly List<Guid> syncGone = new List<Guid>();
    private readonly List<GustUI.Managers.InputManager.KeyboardHook> hooks = new List<GustUI.Managers.InputManager.KeyboardHook>();
    private bool closed;

    private Vector2 lastWindowSize = Vector2.Zero;

    public DrumLaneView(WindowElement window, RalriTorGame game, Guid patternId, Guid channelId)
    {
        this.window = window;
        this.game = game;
        song = SongRepository.Song;
        history = SongRepository.GetOrCreateHistory(song);
        pattern = song?.Patterns.Find(p => p.Id == patternId);
        channel = song?.Channels.Find(c => c.Id == channelId);
        // The clip can be missing even when the view opens. Playback and the playhead then do
        // nothing.
        clip = channel?.Clips.Find(c => c.PatternId == patternId);
        // closed is set before any UI is built, so Close and Update return at once. host, body and
        // drums stay unset.
        if (pattern == null || channel == null)
        {
            game.CloseDrumLaneView();
            closed = true;
            return;
        }
        // A channel with no generator passes a null id. Either a null id or an unknown kit falls
        // back to the generic lanes.
        drums = DrumKitRegistry.Lookup(FirstGeneratorDevice(channel)?.SourceDefinitionId)
            ?? GenericFallback();

        host = ModalViewHost.Open(window, this.game?.LiveSequencer?.Window, "drumlanes-modal",
            "Drum lanes - " + PatternTitle(),
            () => this.game.CloseDrumLaneView());
        body = host.Body;
        host.Window.SetMenu(MenuSections());

        // The subscription is undone in Close. Every edit from anywhere resyncs the blocks through
        // it.
        history.Changed += OnHistoryChanged;
        BuildUi();
        RebuildGrid();

        AddHook(new KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow),
            "Show the controls for this screen, and the quick tips");
        AddHook(new KeyboardShortcut(Keys.Escape), () => this.game.CloseDrumLaneView(),
            "Close the drum lanes");
        AddHook(new KeyboardShortcut(Keys.Space), TogglePlay, "Start or stop playback");
        AddHook(new KeyboardShortcut(Keys.Delete), DeleteSelectedBlocks, "Delete the selected blocks");
        AddHook(new KeyboardShortcut(Keys.S), JammingShortcuts.Guard("S", ToggleSnap),
            "Turn snapping to the grid on or off; with keyboard jamming off");
        AddHook(new KeyboardShortcut(Keys.J, KeyboardModifiers.Control), (Action)JammingShortcuts.Toggle,
            "Turn keyboard jamming on or off: the letter keys play notes, or work as shortcuts");
        AddHook(new KeyboardShortcut(Keys.C, KeyboardModifiers.Control), CopySelection,
            "Copy the selected blocks");
        AddHook(new KeyboardShortcut(Keys.X, KeyboardModifiers.Control), CutSelection,
            "Cut the selected blocks");
        AddHook(new KeyboardShortcut(Keys.V, KeyboardModifiers.Control), PasteAtCursor,
            "Paste at the beat last clicked");
        AddHook(new KeyboardShortcut(Keys.D, KeyboardModifiers.Control), DuplicateSelection,
            "Duplicate the selected blocks after themselves");
        AddHook(new KeyboardShortcut(Keys.Q, KeyboardModifiers.Control),
            () => OpenNoteTiming(NoteTimingCommand.Quantize),
            "Quantize the selected notes, or all of them");
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Control), HandleUndoShortcut,
            "Undo the last edit");
        AddHook(new KeyboardShortcut(Keys.Y, KeyboardModifiers.Control), Redo,
            "Redo the last undone edit");
        // Ctrl+Y and Ctrl+Shift+Z both redo.
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Control, KeyboardModifiers.Shift), Redo,
            "Redo the last undone edit");

        // The panels are sized to the body last. Update runs Layout again whenever the body's size
        // changes.
        Layout();
    }

    /// <summary>
    /// The channel's first GENERATOR device, if it has one. A channel is a generator at the
    /// head of a chain with effects after it, so a panned or filtered "Open Kit" still
    /// resolves to the same kit definition.
    /// </summary>
    private static ChainDevice FirstGeneratorDevice(Channel channel)
    {
        foreach (var d in channel.Chain)
            if (d.Kind == ChainDeviceKind.Generator) return d;
        return null;
    }

    /// <summary>
    /// Lanes for a channel whose definition the registry does not know — a future third-party
    /// kit, or a preset whose kitId drifted. Nine generic lanes rather than refusing to open,
    /// so a kit that arrives without a map in this table still shows and edits its notes.
    /// </summary>
    private static (string name, int pitch)[] GenericFallback()
    {
        var lanes = new (string, int)[9];
        for (int i = 0; i < lanes.Length; i++)
            lanes[i] = ("Row " + i, 36 + i);
        return lanes;
    }

    private void AddHook(GustUI.Managers.InputManager.KeyboardShortcut shortcut, Action action, string description)
        => hooks.Add(ShortcutRegistry.Add("Drum lanes", shortcut, action, description));

    public void Close()
    {
        // Repeat calls do nothing after the first.
        if (closed) return;
        closed = true;
        velocityBadge?.Remove();
        velocityBadge = null;
        foreach (var hook in hooks) ShortcutRegistry.Remove(hook);
        hooks.Clear();
        // Ending the gesture here covers a window closed mid-drag. Faces scheduled by
        // OnHistoryChanged are flushed before the view goes, as they are before playback.
        SongRepository.EndPatternEditGesture(this);
        SongRepository.FlushDeferredPatternFaces();
        if (history != null) history.Changed -= OnHistoryChanged;
        host?.Close();
    }

    private string PatternTitle()
    {
        var name = string.IsNullOrWhiteSpace(pattern.Name) ? "pattern" : pattern.Name;
        return name + "  (" + pattern.LengthBars + " bar" + (pattern.LengthBars == 1 ? "" : "s")
            + ", " + drums.Length + " drum" + (drums.Length == 1 ? "" : "s") + ")";
    }

    private void BuildUi()
    {
        BuildToolbar();

        // Two columns rather than one pass two ways, for the same reason every other editor's
        // header sits in its own left gutter: the drum names and the hits beside them scroll
        // different ways it is time on both sides, and one labelled row cannot do both at once.
        gutterPanel = new FilledRectangleElement(Margin, HeaderHeight + ToolbarHeight, GutterWidth, 100,
            new TVFillSolidColor(new Microsoft.Xna.Framework.Color(20, 20, 26)), 1,
            new Microsoft.Xna.Framework.Color(40, 40, 52));
        gutterPanel.ClipChildren = true;
        body.AddChild(gutterPanel, "drumlanes-gutter");

        gridPanel = new FilledRectangleElement(Margin + GutterWidth, HeaderHeight + ToolbarHeight, 100, 100,
            new TVFillSolidColor(new Microsoft.Xna.Framework.Color(16, 16, 21)), 1,
            new Microsoft.Xna.Framework.Color(40, 40, 52));
        gridPanel.ClipChildren = true;
        gridPanel.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(HandlePress));
        gridPanel.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(HandleHeld));
        gridPanel.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(HandleRelease));
        gridPanel.AddTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(HandleScroll));
        gridPanel.AddTrait<OnHoverTrait>().Set(new TVEvent<ClickEventArgs>(HandleHover));
        body.AddChild(gridPanel, "drumlanes-grid");

        playhead = new FilledRectangleElement(0, 0, 2, 100,
            PlayheadFill, 0, null) { Depth = 100 };
        gridPanel.AddChild(playhead, "playhead");

        // Above the hits, so a marquee drawn through a block is still visible over it.
        marquee = new FilledRectangleElement(0, 0, 0, 0,
            new TVFillSolidColor(new Microsoft.Xna.Framework.Color(120, 160, 255) * 0.18f), 0, null)
        {
            Depth = 95,
        };
        marquee.ElementTrait<BorderFillTrait>().Set(new TVBorderColorFill(new Microsoft.Xna.Framework.Color(150, 185, 255)));
        marquee.ElementTrait<BorderSizeTrait>().Set(new TVInt(1));
        gridPanel.AddChild(marquee, "drumlanes-marquee");

        BindMarquee();
    }

    /// <summary>
    /// The strip across the top of the lanes, holding the snap switch and a hint of what it
    /// currently does.
    /// </summary>
    private void BuildToolbar()
    {
        toolbar = new FilledRectangleElement(Margin, HeaderHeight, 100, 26,
            new TVFillSolidColor(new Microsoft.Xna.Framework.Color(20, 20, 26)), 1,
            new Microsoft.Xna.Framework.Color(40, 40, 52));
        body.AddChild(toolbar, "drumlanes-toolbar");

        snapButton = new FilledRectangleElement(6, 2, 96, 22,
            new TVFillSolidColor(new Microsoft.Xna.Framework.Color(42, 42, 54)), 1,
            new Microsoft.Xna.Framework.Color(70, 70, 86));
        snapButton.SwallowsPointer = true;
        snapButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ToggleSnap()));
        toolbar.AddChild(snapButton, "snap");

        snapLabel = MakeText("", new TVColor(Microsoft.Xna.Framework.Color.White), 96f);
        snapLabel.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        snapLabel.ElementTrait<PositionTrait>().Set(new TVVector(0f, 3f));
        snapButton.AddChild(snapLabel, "label");

        toolbarHint = MakeText("", new TVColor(() => StaticResources.Theme.SecondaryText), 640f);
        toolbarHint.ElementTrait<PositionTrait>().Set(new TVVector(112f, 6f));
        toolbar.AddChild(toolbarHint, "hint");

        PaintSnap();
    }

    private void ToggleSnap()
    {
        snapEnabled = !snapEnabled;
        PaintSnap();
        StatusBar.ShowTransient(snapEnabled ? "Snap on — hits land on the 16th grid"
            : "Snap off — hits land anywhere, for grooves that sit between the lines");
    }

    private void PaintSnap()
    {
        var accent = StaticResources.Theme.AccentSelection;
        snapButton.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(snapEnabled
            ? Microsoft.Xna.Framework.Color.Lerp(new Microsoft.Xna.Framework.Color(42, 42, 54), accent, 0.55f)
            : new Microsoft.Xna.Framework.Color(42, 42, 54)));
        snapButton.ElementTrait<BorderFillTrait>().Set(new TVBorderColorFill(
            snapEnabled ? accent : new Microsoft.Xna.Framework.Color(70, 70, 86)));
        snapLabel.ElementTrait<TextTrait>().Set(new TVText(snapEnabled ? "Snap 1/16" : "Snap off"));
        toolbarHint.ElementTrait<TextTrait>().Set(new TVText(snapEnabled
            ? "Hits land on the 16th grid  ·  S toggles"
            : "Free placement — hits land exactly where you put them  ·  S toggles"));
    }

    private void Layout()
    {
        var windowSize = body.GetSize().AsXna;
        // Never shorter than 64, so the panels keep a usable size in a tiny window; 10 points are
        // left below the lanes.
        var lanesHeight = Math.Max(64f, windowSize.Y - HeaderHeight - ToolbarHeight - 10);
        float lanesTop = HeaderHeight + ToolbarHeight;

        toolbar.ElementTrait<PositionTrait>().Set(new TVVector(Margin, HeaderHeight));
        toolbar.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(64f, windowSize.X - Margin * 2), 26));
        gutterPanel.ElementTrait<PositionTrait>().Set(new TVVector(Margin, lanesTop));
        gutterPanel.ElementTrait<SizeTrait>().Set(new TVVector(GutterWidth, lanesHeight));
        gridPanel.ElementTrait<PositionTrait>().Set(new TVVector(Margin + GutterWidth, lanesTop));
        gridPanel.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(64f, windowSize.X - Margin * 2 - GutterWidth), lanesHeight));
        playhead.ElementTrait<SizeTrait>().Set(new TVVector(2, lanesHeight));
        RebuildGrid();
    }

    public void Update(GameTime gameTime)
    {
        if (closed) return;
        var size = body.GetSize().AsXna;
        // Relayout happens only on a real size change and never at a zero size, so it does not run
        // every frame.
        if (size != lastWindowSize && size.X > 0 && size.Y > 0)
        {
            lastWindowSize = size;
            Layout();
        }
        UpdatePlayhead();
    }

    private void TogglePlay()
    {
        if (SongAudioBridge.IsPlaying)
        {
            SongAudioBridge.RequestStop();
            return;
        }
        if (clip != null)
        {
            SongRepository.FlushDeferredPatternFaces();
            SongAudioBridge.RequestPlay(clip.Bar, true);
        }
    }

    private void UpdatePlayhead()
    {
        double beat = -1;
        if (clip != null && SongAudioBridge.IsPlaying)
        {
            var signalBeat = PatternSignals.PatternBeatAt(pattern, clip, SongAudioBridge.PositionBars, 4);
            if (signalBeat is { } b) beat = b;
        }
        // With no beat to show, the playhead is parked left of the grid, where clipping hides it.
        if (beat < 0)
        {
            playhead.ElementTrait<PositionTrait>().Set(new TVVector(-10, 0));
            return;
        }
        playhead.ElementTrait<PositionTrait>().Set(new TVVector((float)(beat * BeatWidth), 0));
    }

    /// <summary>
    /// At least one bar, even when LengthBars is zero or negative, so BeatWidth never becomes a
    /// division by zero.
    /// </summary>
    private double BeatsVisible => Math.Max(1.0, pattern.LengthBars) * PatternBeats.PerBar;
    private float BeatWidth => (float)(gridPanel.GetSize().AsXna.X / BeatsVisible);
    private int RowCount => drums.Length;

    /// <summary>
    /// Clamped to the pattern. A press at the far right edge gives exactly BeatsVisible, which no
    /// hit's half-open span contains.
    /// </summary>
    private double BeatAt(float relX) => Math.Clamp(relX / BeatWidth, 0.0, BeatsVisible);

    /// <summary>
    /// Can return a row past the last lane. Callers check it against RowCount.
    /// </summary>
    private int RowAt(float relY) => topRow + Math.Max(0, (int)(relY / RowHeight));

    private Note FindNote(Guid id) => pattern.Notes.Find(n => n.Id == id);

    /// <summary>
    /// The lane a hit is drawn in, or -1 for one whose pitch is not on the kit's map. The map
    /// is matched in note numbers, not by position in the note list, so a hit added as a note
    /// first and misread as a hit second cannot appear in two lanes at once.
    /// </summary>
    private int NoteRow(Note note)
    {
        // Pitch is stored as a float, so it is rounded before matching the integer map: 38.4
        // matches lane pitch 38.
        int pitch = (int)Math.Round(note.Pitch);
        for (int i = 0; i < drums.Length; i++)
            if (drums[i].pitch == pitch) return i;
        return -1;
    }

    /// <summary>
    /// The hit under a point, by beat span rather than by beat alone, so a point on the tail
    /// of a long hit still finds it. The last one drawn wins where two overlap, the same rule
    /// the piano roll uses.
    /// </summary>
    private Note HitBlock(double beat, int row)
    {
        Note found = null;
        foreach (var note in pattern.Notes)
            if (beat >= note.StartBeats && beat < note.StartBeats + note.LengthBeats && NoteRow(note) == row)
                found = note;
        return found;
    }

    private void HandlePress(ClickEventArgs args)
    {
        // A second press during a gesture is ignored. Without a history nothing can be edited, so
        // presses do nothing.
        if (mode != DragMode.None || history == null) return;

        pressScreen = args.GlobalMousePosition.AsXna;
        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;
        double beat = BeatAt(relX);
        int row = RowAt(relY);
        // Paste lands on the grid line at or before the last press. With snap off it lands on the
        // exact beat.
        lastClickBeats = Math.Max(0, SnapFloor(beat));

        var edge = HitVelocityEdge(beat, relY);
        if (edge != null)
        {
            StartVelocityDrag(edge);
            // The velocity path returns early, so it needs its own begin and capture. Every press
            // that starts a gesture is paired with EndPatternEditGesture in HandleRelease.
            SongRepository.BeginPatternEditGesture(this);
            gridPanel.CapturePointer();
            return;
        }

        var hit = HitBlock(beat, row);
        if (hit != null)
        {
            if (InResizeHandle(hit, relX))
            {
                mode = DragMode.ResizeBlock;
                dragNoteId = hit.Id;

                resizeFrom.Clear();
                // Same rule as a move: the whole selection resizes only when the grabbed hit is
                // one of several selected.
                if (selectedIds.Contains(hit.Id) && selectedIds.Count > 1)
                {
                    foreach (var note in pattern.Notes)
                    {
                        if (NoteRow(note) < 0 || !selectedIds.Contains(note.Id)) continue;
                        resizeFrom.Add((note.Id, note.StartBeats, note.LengthBeats));
                    }
                }
                else resizeFrom.Add((hit.Id, hit.StartBeats, hit.LengthBeats));
            }
            else
            {
                mode = DragMode.PendingBlock;
                dragNoteId = hit.Id;
                // The grab offsets are kept so the hit does not jump to put its start under the
                // pointer once the drag begins.
                dragGrabOffsetBeats = beat - hit.StartBeats;
                dragGrabRowOffset = row - NoteRow(hit);
                dragFrom.Clear();
                // A group drag only happens when the pressed hit is part of a multi-selection.
                // Otherwise only the pressed hit moves, whatever else is selected. Hits off the
                // kit map are never included.
                if (selectedIds.Contains(hit.Id) && selectedIds.Count > 1)
                {
                    foreach (var note in pattern.Notes)
                    {
                        int r = NoteRow(note);
                        if (r < 0 || !selectedIds.Contains(note.Id)) continue;
                        dragFrom.Add((note.Id, r, note.StartBeats));
                    }
                }
                else dragFrom.Add((hit.Id, NoteRow(hit), hit.StartBeats));
            }
        }
        else
        {
            // Empty space below the last lane creates nothing.
            if (row < 0 || row >= RowCount) return;
            mode = DragMode.CreateBlock;
            createAnchorBeats = Math.Max(0, SnapFloor(beat));
            createRow = row;
            // The ghost starts a 16th long, clipped at the pattern end. With a 4-beat pattern and
            // snap off, an anchor at 3.9 gives 0.1.
            ShowGhost(createRow, createAnchorBeats, Math.Min(DefaultBlockBeats, BeatsVisible - createAnchorBeats));
        }
        SongRepository.BeginPatternEditGesture(this);
        gridPanel.CapturePointer();
    }

    private void HandleHeld(ClickEventArgs args)
    {
        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;
        double beat = BeatAt(relX);

        // A press becomes a move only after 4 points of travel. A release before that is a click,
        // which toggles selection below.
        if (mode == DragMode.PendingBlock
            && Vector2.Distance(pressScreen, args.GlobalMousePosition.AsXna) >= DragThresholdPixels)
            mode = DragMode.MoveBlock;

        switch (mode)
        {
            case DragMode.CreateBlock:
            {
                double length = Math.Max(MinBlockBeats,
                    SnapBeats(beat - createAnchorBeats));
                length = Math.Min(length, BeatsVisible - createAnchorBeats);
                // Until the pointer has gone a 16th past the anchor, the hit keeps the default
                // 16th length. This matters with snap off, where the floor is only 1/32 of a beat.
                if (length < DefaultBlockBeats && beat - createAnchorBeats < DefaultBlockBeats)
                    length = Math.Min(DefaultBlockBeats, BeatsVisible - createAnchorBeats);
                ShowGhost(createRow, createAnchorBeats, length);
                break;
            }
            case DragMode.MoveBlock:
                MoveGroup(beat, relY);
                break;
            case DragMode.Velocity:
                DragVelocity(relY, args.GlobalMousePosition.AsXna);
                break;
            case DragMode.ResizeBlock:
                ResizeGroup(beat);
                break;
        }

        // A press that has not yet become a move already shows the select cursor.
        string cursor = mode switch
        {
            DragMode.CreateBlock => "DrumHit",
            DragMode.PendingBlock or DragMode.MoveBlock => "NoteSelect",
            DragMode.ResizeBlock => "NoteLength",
            DragMode.Velocity => "MidiVelocity",
            _ => null,
        };
        if (cursor != null) CursorManager.Use(cursor);
    }

    private void ResizeGroup(double beat)
    {
        if (history == null || resizeFrom.Count == 0) return;
        var anchor = ResizeAnchor();

        // The delta is measured against the anchor's press-time length. For example, anchor start
        // 1.0 and length 0.25 with the pointer at 1.8 snaps to 0.75, a delta of 0.5. The upper
        // bound stops at the pattern end but never falls below MinBlockBeats, even when the anchor
        // starts closer than that to the end.
        double delta = Math.Min(
            Math.Max(MinBlockBeats, SnapBeats(beat - anchor.start)),
            Math.Max(MinBlockBeats, BeatsVisible - anchor.start)
        ) - anchor.length;

        // history.Do runs on every held event. The release handler's BreakCoalescing is what
        // closes the gesture into one undo step.
        var changes = new List<ResizeNotesEdit.Resize>(resizeFrom.Count);
        bool any = false;
        foreach (var item in resizeFrom)
        {
            var note = FindNote(item.id);
            if (note == null) continue;
            double length = NoteGroupMath.ResizedLength(item.length, item.start, delta,
                MinBlockBeats, BeatsVisible);
            // Held events arrive every frame. Without this check a still pointer would push a
            // no-op edit into the history each frame.
            any |= Math.Abs(length - note.LengthBeats) > 1e-9;
            changes.Add(new ResizeNotesEdit.Resize(item.id, note.LengthBeats, length));
        }
        if (any && changes.Count > 0)
            history.Do(new ResizeNotesEdit(pattern.Id, changes,
                changes.Count == 1 ? "resize hit" : "resize " + changes.Count + " hits"));
    }

    /// <summary>
    /// The hit whose right-edge handle the drag is growing. See DragAnchor: the same hit the grab
    /// was on, falling back to the first entry.
    /// </summary>
    private (Guid id, double start, double length) ResizeAnchor()
    {
        foreach (var item in resizeFrom)
            if (item.id == dragNoteId) return item;
        return resizeFrom[0];
    }

    /// <summary>
    /// Drums have no resize handle in the audio sense — a hit's length only changes how long
    /// the generator gives the voice to ring — but a fixed-length block is just as fiddly to
    /// lengthen as the pitched notes' was, so the same right-edge margin is kept here.
    /// </summary>
    private bool InResizeHandle(Note hit, float relX)
    {
        float width = (float)(hit.LengthBeats * BeatWidth);
        float end = (float)((hit.StartBeats + hit.LengthBeats) * BeatWidth);
        return PianoRollViewMath.InResizeHandle(width, relX, end);
    }

    private void HandleHover(ClickEventArgs args)
    {
        // Hover is ignored mid-gesture, so the cursor HandleHeld chose stays put.
        if (mode != DragMode.None) return;
        float relX = args.RelativeMousePosition.X;
        int row = RowAt(args.RelativeMousePosition.Y);
        if (row < 0 || row >= RowCount) return;
        if (HitVelocityEdge(BeatAt(relX), args.RelativeMousePosition.Y) != null)
        {
            CursorManager.Use("MidiVelocity");
            return;
        }
        var hit = HitBlock(BeatAt(relX), row);
        CursorManager.Use(hit == null ? "DrumHit" : (InResizeHandle(hit, relX) ? "NoteLength" : "NoteSelect"));
    }

    private void HandleRelease(ClickEventArgs args)
    {
        switch (mode)
        {
            case DragMode.PendingBlock:
                // A click without a drag adds or removes just this hit and leaves the rest of the
                // selection as it was.
                if (selectedIds.Contains(dragNoteId)) selectedIds.Remove(dragNoteId);
                else selectedIds.Add(dragNoteId);
                SyncBlocks();
                break;

            case DragMode.CreateBlock:
                if (ghost != null && history != null)
                {
                    // The ghost's geometry is the source of the new hit. Start and length go back
                    // through SnapBeats after the pixel-to-beat conversion, so what is written
                    // sits on the grid when snap is on.
                    var pos = ghost.ElementTrait<PositionTrait>().Value();
                    var size = ghost.ElementTrait<SizeTrait>().Value();
                    var note = new Note
                    {
                        Pitch = drums[createRow].pitch,
                        StartBeats = SnapBeats(pos.X / BeatWidth),
                        LengthBeats = Math.Max(MinBlockBeats, SnapBeats(size.X / BeatWidth)),
                        Velocity = NewNoteVelocity.Current,
                    };
                    HideGhost();
                    history.Do(new AddNoteEdit(pattern.Id, note));
                    // The new hit becomes the only selection.
                    selectedIds.Clear();
                    selectedIds.Add(note.Id);
                    SyncBlocks();
                }
                break;

            case DragMode.MoveBlock:
            case DragMode.ResizeBlock:
                // The move and resize edits were pushed on every held event. Breaking coalescing
                // here makes the drag one undo step.
                history?.BreakCoalescing();
                break;

            case DragMode.Velocity:
                EndVelocityDrag();
                break;
        }
        // The ghost is hidden for every mode, including a create whose ghost or history was
        // missing.
        HideGhost();
        mode = DragMode.None;
        SongRepository.EndPatternEditGesture(this);
    }

    private void MoveGroup(double beat, float relY)
    {
        if (dragFrom.Count == 0 || history == null) return;
        var anchor = DragAnchor();

        // Clamped as a group, so a drag towards one edge holds the whole selection's shape
        // rather than squashing whichever hits happened to reach the edge first.
        double desiredBeats = SnapBeats(beat - dragGrabOffsetBeats);
        int desiredRow = RowAt(relY) - dragGrabRowOffset;

        var members = new List<NoteGroupMath.Member>(dragFrom.Count);
        foreach (var item in dragFrom)
            members.Add(new NoteGroupMath.Member(item.beats, FindNote(item.id)?.LengthBeats ?? 0d, item.row));
        (double beatsDelta, double rowsDelta) = NoteGroupMath.ClampGroupDelta(members,
            desiredBeats - anchor.beats, desiredRow - anchor.row, BeatsVisible, 0, RowCount - 1);

        var changes = new List<ChangeNotesEdit.Move>(dragFrom.Count);
        bool any = false;
        // Rows come back from the group clamp as a double and are rounded to whole lanes. The
        // per-hit clamp below keeps the lane index inside drums anyway.
        int rowDelta = (int)Math.Round(rowsDelta);
        foreach (var item in dragFrom)
        {
            var note = FindNote(item.id);
            if (note == null) continue;
            // The new pitch comes from the target lane's map entry, so a hit moved to another lane
            // takes that drum's note number.
            float newPitch = drums[Math.Clamp(item.row + rowDelta, 0, RowCount - 1)].pitch;
            double start = item.beats + beatsDelta;
            any |= Math.Abs(start - note.StartBeats) > 1e-9 || Math.Abs(newPitch - note.Pitch) > 1e-6;
            changes.Add(new ChangeNotesEdit.Move(item.id, note.Pitch, note.StartBeats, newPitch, start));
        }
        if (any && changes.Count > 0)
            history.Do(new ChangeNotesEdit(pattern.Id, changes,
                changes.Count == 1 ? "move hit" : "move " + changes.Count + " hits"));
    }

    /// <summary>
    /// The hit a <see cref="DragMode.MoveBlock"/> gesture grabbed, so everyone else can be held at
    /// the offset THEY had from it rather than from wherever the list's first entry happens
    /// to sit. <see cref="dragNoteId"/> is the note <see cref="dragGrabOffsetBeats"/> was measured
    /// from; the first entry stands in only when it is not in the list.
    /// </summary>
    private (Guid id, int row, double beats) DragAnchor()
    {
        foreach (var item in dragFrom)
            if (item.id == dragNoteId) return item;
        return dragFrom[0];
    }

    private void BindMarquee()
    {
        gridPanel.AddTrait<OnRightMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            marqueeDragging = false;
            marqueePressScreen = args.GlobalMousePosition.AsXna;
            marqueeAnchorX = args.RelativeMousePosition.X;
            marqueeAnchorY = args.RelativeMousePosition.Y;
            gridPanel.CaptureRightPointer();
        }));
        gridPanel.AddTrait<OnRightMouseHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // A right press turns into a marquee only after 4 points of travel, so a plain right
            // click neither draws a box nor clears the selection.
            if (!marqueeDragging && Vector2.Distance(marqueePressScreen, args.GlobalMousePosition.AsXna) < DragThresholdPixels)
                return;
            marqueeDragging = true;
            float x = args.RelativeMousePosition.X;
            float y = args.RelativeMousePosition.Y;
            marquee.ElementTrait<PositionTrait>().Set(new TVVector(Math.Min(marqueeAnchorX, x), Math.Min(marqueeAnchorY, y)));
            marquee.ElementTrait<SizeTrait>().Set(new TVVector(Math.Abs(x - marqueeAnchorX), Math.Abs(y - marqueeAnchorY)));
            ApplyMarquee(x, y, IsShiftDown());
        }));
        gridPanel.AddTrait<OnRightMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            marqueeDragging = false;
            // Collapsing the box hides it. The selection it made stays.
            marquee.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        }));
    }

    private void ApplyMarquee(float x, float y, bool additive)
    {
        // Without Shift the selection is rebuilt from nothing on every held event, so shrinking
        // the box deselects. With Shift, anything the box has touched stays selected.
        if (!additive) selectedIds.Clear();
        // Clamping at zero keeps a pointer dragged left of or above the grid inside it.
        double startBeat = BeatAt(Math.Max(0, marqueeAnchorX));
        double endBeat = BeatAt(Math.Max(0, x));
        // This local shares the field's name. RowAt still reads the field, so both rows already
        // include the scroll offset.
        int topRow = RowAt(Math.Max(0, marqueeAnchorY));
        int bottomRow = RowAt(Math.Max(0, y));
        foreach (var note in pattern.Notes)
        {
            int row = NoteRow(note);
            if (row < 0) continue;
            if (PianoRollViewMath.NoteTouchesBox(note.StartBeats, note.LengthBeats, row, startBeat, endBeat, topRow, bottomRow))
                selectedIds.Add(note.Id);
        }
        SyncBlocks();
    }

    private static bool IsShiftDown()
    {
        var kb = StaticResources.InputManager.CurrentKeyboardState;
        return kb.IsKeyDown(Keys.LeftShift) || kb.IsKeyDown(Keys.RightShift);
    }

    private void HandleScroll(ScrollEventArgs args)
    {
        // The wheel reports 120 per notch, so a delta of 240 moves the top lane by 2. A partial
        // delta under half a notch rounds to no move and triggers no rebuild.
        float notches = args.ScrollWheelDelta / 120f;
        if (notches == 0) return;
        // Only fully visible rows count here, so the last lane can be scrolled fully into view.
        // For example, 9 lanes in a 200-point grid fit 5 rows, giving a largest top row of 4.
        int visibleRows = Math.Max(1, (int)(gridPanel.GetSize().AsXna.Y / RowHeight));
        int maxTop = Math.Max(0, RowCount - visibleRows);
        int newTop = Math.Clamp(topRow + (int)Math.Round(notches), 0, maxTop);
        if (newTop != topRow)
        {
            topRow = newTop;
            RebuildGrid();
        }
    }

    private void ShowGhost(int row, double startBeats, double lengthBeats)
    {
        if (ghost == null)
        {
            // Created lazily and reused for the rest of the gesture; HideGhost kills it at
            // release.
            ghost = new FilledRectangleElement(0, 0, Margin, HitFullHeight,
                GhostFill, 0, null) { Depth = 90 };
            gridPanel.AddChild(ghost, "ghost");
        }
        int height = PianoRollElement.VelocityHeight(HitFullHeight, NewNoteVelocity.Current);
        ghost.ElementTrait<PositionTrait>().Set(new TVVector(
            (float)(startBeats * BeatWidth),
            (row - topRow) * RowHeight + 3 + (HitFullHeight - height) / 2));
        // Never narrower than 6, matching the narrowest block.
        ghost.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(6f, (float)(lengthBeats * BeatWidth)), height));
    }

    private void HideGhost()
    {
        ghost?.Kill();
        ghost = null;
    }

    public List<MenuItemModel> MenuSections()
    {
        return new List<MenuItemModel>
        {
            new MenuItemModel
            {
                Text = "Pattern",
                Icon = UIFont.Icon(UIFont.Symbol.play),
                SubItems = new List<MenuItemModel>
                {
                    new MenuItemModel { Text = "Delete selected blocks", Icon = UIFont.Icon(UIFont.Symbol.trash2), Shortcut = new KeyboardShortcut(Keys.Delete), Action = _ => DeleteSelectedBlocks() },
                    new MenuItemModel { Text = "Copy selected blocks", Icon = UIFont.Icon(UIFont.Symbol.clipboardCopy), Shortcut = new KeyboardShortcut(Keys.C, KeyboardModifiers.Control), Action = _ => CopySelection() },
                    new MenuItemModel { Text = "Cut selected blocks", Icon = UIFont.Icon(UIFont.Symbol.clipboardList), Shortcut = new KeyboardShortcut(Keys.X, KeyboardModifiers.Control), Action = _ => CutSelection() },
                    new MenuItemModel { Text = "Paste at the beat last clicked", Icon = UIFont.Icon(UIFont.Symbol.clipboardPaste), Shortcut = new KeyboardShortcut(Keys.V, KeyboardModifiers.Control), Action = _ => PasteAtCursor() },
                    new MenuItemModel { Text = "Duplicate selected blocks", Icon = UIFont.Icon(UIFont.Symbol.clipboardCopy), Shortcut = new KeyboardShortcut(Keys.D, KeyboardModifiers.Control), Action = _ => DuplicateSelection() },
                    new MenuItemModel { Text = "-", Icon = null },
                    new MenuItemModel { Text = "Quantize...", Icon = UIFont.Icon(UIFont.Symbol.rulers), Shortcut = new KeyboardShortcut(Keys.Q, KeyboardModifiers.Control), Action = _ => OpenNoteTiming(NoteTimingCommand.Quantize) },
                    new MenuItemModel { Text = "Swing...", Icon = UIFont.Icon(UIFont.Symbol.repeat), Action = _ => OpenNoteTiming(NoteTimingCommand.Swing) },
                    new MenuItemModel { Text = "Humanize...", Icon = UIFont.Icon(UIFont.Symbol.microphone), Action = _ => OpenNoteTiming(NoteTimingCommand.Humanize) },
                    new MenuItemModel { Text = "-", Icon = null },
                    new MenuItemModel { Text = "Close drum lanes", Icon = UIFont.Icon(UIFont.Symbol.x), Shortcut = new KeyboardShortcut(Keys.Escape), Action = _ => game.CloseDrumLaneView() },
                },
            },
        };
    }

    private void OpenNoteTiming(NoteTimingCommand command)
    {
        if (history == null || pattern == null) return;
        NoteTimingModal.Show(window, command, pattern, selectedIds, history, () =>
        {
        });
    }

    private void DeleteSelectedBlocks()
    {
        if (history == null || selectedIds.Count == 0) return;
        // The ids are copied and the selection cleared first, so the syncs each delete triggers
        // never draw a removed hit as selected.
        var ids = new List<Guid>(selectedIds);
        selectedIds.Clear();
        foreach (var id in ids)
            if (FindNote(id) != null) history.Do(new DeleteNoteEdit(pattern.Id, id));
        StatusBar.ShowTransient("Deleted " + ids.Count + " block" + (ids.Count == 1 ? "" : "s"));
    }

    /// <summary>
    /// Takes a copy of the selection on <see cref="NoteClipboard"/> and does not touch the song,
    /// so it is never an edit and is safe with an empty selection.
    /// </summary>
    private void CopySelection()
    {
        var chosen = new List<Note>();
        foreach (var id in selectedIds)
        {
            var note = FindNote(id);
            if (note != null) chosen.Add(note);
        }
        int copied = NoteClipboard.CopyFrom(chosen);
        StatusBar.ShowTransient(copied == 0
            ? "Select some blocks first, then Ctrl+C"
            : "Copied " + copied + " block" + (copied == 1 ? "" : "s"));
    }

    private void CutSelection()
    {
        if (selectedIds.Count == 0)
        {
            StatusBar.ShowTransient("Select some blocks first, then Ctrl+X");
            return;
        }
        // Copy must come before delete, because deleting clears the selection the copy reads.
        CopySelection();
        DeleteSelectedBlocks();
    }

    /// <summary>
    /// Pastes the clipboard with its first block starting at <paramref name="atBeats"/>. The
    /// relative layout — which row each hit is on and how far apart they sit — is the whole
    /// point of copying several at once, so it is preserved rather than snapping the first one
    /// to the grid and letting the rest follow.
    /// </summary>
    private void PasteAt(double atBeats)
    {
        if (history == null || NoteClipboard.IsEmpty)
        {
            StatusBar.ShowTransient("Nothing copied yet");
            return;
        }
        var pasted = NoteClipboard.PasteAt(atBeats);
        // The selection becomes the pasted hits, added as each edit lands.
        selectedIds.Clear();
        foreach (var note in pasted)
        {
            history.Do(new AddNoteEdit(pattern.Id, note));
            selectedIds.Add(note.Id);
        }
        // Closes the paste off as its own history step, apart from whatever edit comes next.
        history.BreakCoalescing();
        StatusBar.ShowTransient("Pasted " + pasted.Count + " block" + (pasted.Count == 1 ? "" : "s"));
    }

    private void PasteAtCursor()
    {
        PasteAt(lastClickBeats);
    }

    private void DuplicateSelection()
    {
        if (selectedIds.Count == 0)
        {
            StatusBar.ShowTransient("Select some blocks first, then Ctrl+D");
            return;
        }
        CopySelection();
        // The copy comes first so DuplicateStartBeats reads this selection, not an older
        // clipboard.
        PasteAt(NoteClipboard.DuplicateStartBeats());
    }

    private void HandleUndoShortcut()
    {
        if (history != null && !history.Undo()) StatusBar.ShowTransient("Nothing to undo");
    }

    private void Redo()
    {
        if (history != null && !history.Redo()) StatusBar.ShowTransient("Nothing to redo");
    }

    /// <summary>
    /// Redraws from the note list on every edit, regardless of what made it — the same
    /// rebuild-from-the-source approach ArrangementView and PianoRollView take, so a hit
    /// changed here and a hit changed elsewhere can never disagree about where it is.
    /// </summary>
    private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
    {
        SyncBlocks();
        // This runs for edits made elsewhere and for undo and redo too, so the renderer and the
        // pattern face follow every change.
        SongRepository.Renderer?.Reindex();
        SongRepository.SchedulePatternFace(pattern, channel);
        switch (kind)
        {
            case EditHistoryChangeKind.Undo:
                StatusBar.ShowTransient("Undid: " + edit.Description);
                break;
            case EditHistoryChangeKind.Redo:
                StatusBar.ShowTransient("Redid: " + edit.Description);
                break;
        }
    }

    /// <summary>
    /// Builds the static half of the grid: the lanes, their labels and the beat grid. Runs on
    /// resize and scroll, never per-frame — the same life story ArrangementView's
    /// RebuildTrackHeaders and PianoRollView's RebuildStaticGrid give themselves.
    /// </summary>
    private void RebuildGrid()
    {
        foreach (var child in gridChildren) child.Kill();
        gridChildren.Clear();
        foreach (var child in gutterChildren) child.Kill();
        gutterChildren.Clear();

        var innerSize = gridPanel.GetSize().AsXna;
        // The ceiling draws a partly visible bottom lane too. The panel's clipping trims it.
        var rowsVisible = Math.Max(1, (int)Math.Ceiling(innerSize.Y / RowHeight));
        for (int visible = 0; visible < rowsVisible && topRow + visible < drums.Length; visible++)
        {
            int row = topRow + visible;
            // Stripe colour follows the absolute lane, not the visible index, so a lane keeps its
            // colour as it scrolls.
            var lane = new FilledRectangleElement(0, visible * RowHeight, (int)innerSize.X, RowHeight,
                (row & 1) == 0 ? RowEven : RowOdd, 0, null) { Depth = -20 };
            gridPanel.AddChild(lane, "stripe-" + row);
            gridChildren.Add(lane);

            var heading = new FilledRectangleElement(0, visible * RowHeight, GutterWidth, RowHeight,
                (row & 1) == 0 ? RowEven : RowOdd, 0, null);
            gutterPanel.AddChild(heading, "gutter-" + row);
            gutterChildren.Add(heading);

            var label = MakeText(drums[row].name, new TVColor(() => RowText), GutterWidth - 12);
            label.ElementTrait<PositionTrait>().Set(new TVVector(8, 10));
            heading.AddChild(label, "label");
        }

        // One line per whole beat, drawn brighter on every PatternBeats.PerBar-th beat where a bar
        // starts.
        for (int beat = 1; beat < (int)BeatsVisible; beat++)
        {
            var line = new FilledRectangleElement((int)(beat * BeatWidth), 0, 1, (int)innerSize.Y,
                beat % PatternBeats.PerBar == 0 ? BarLine : BeatLine, 0, null) { Depth = -10 };
            gridPanel.AddChild(line, "beatline-" + beat);
            gridChildren.Add(line);
        }

        // Every cached block is dropped after a rebuild, so the sync below creates each visible
        // hit against the new BeatWidth and topRow rather than diffing against bounds from the old
        // layout.
        foreach (var view in blockViews.Values) view.Box.Kill();
        blockViews.Clear();
        SyncBlocks();
    }

    /// <summary>
    /// Brings the hit blocks in line with the note list WITHOUT touching the static grid, so a
    /// drag that moves one hit repositions one element rather than rebuilding every lane and
    /// every hit under the pointer.
    /// </summary>
    private void SyncBlocks()
    {
        var innerSize = gridPanel.GetSize().AsXna;
        int visibleRows = Math.Max(1, (int)Math.Ceiling(innerSize.Y / RowHeight));

        // The scratch set is reused on every sync, so a drag's many syncs allocate nothing.
        syncSeen.Clear();
        foreach (var note in pattern.Notes)
        {
            int row = NoteRow(note);
            int visible = row - topRow;
            // Hits whose pitch is off the map (row -1), or whose lane is scrolled out of view, get
            // no view. Any view they had is removed below.
            if (row < 0 || visible < 0 || visible >= visibleRows) continue;
            syncSeen.Add(note.Id);

            bool isSelected = selectedIds.Contains(note.Id);
            // The full-height box as the fixed centre every hit's drawn height is measured
            // from (PianoRollElement.VelocityHeight), so changing ONE hit's velocity only
            // ever moves that hit's own edges.
            int drawnHeight = PianoRollElement.VelocityHeight(HitFullHeight, note.Velocity);
            // Worked numbers: RowHeight 40 less HitFullHeight 34 leaves 6 points, so a
            // full-velocity hit sits 3 below its lane top. In visible row 2 that is y = 80 + 3 =
            // 83. A 16th at 40 points a beat is 10 wide, less 1, giving 9. The 1-point gap keeps
            // hits that touch end to start apart, and no block is narrower than 6.
            var bounds = new Rectangle(
                (int)(note.StartBeats * BeatWidth),
                visible * RowHeight + 3 + (HitFullHeight - drawnHeight) / 2,
                Math.Max(6, (int)(note.LengthBeats * BeatWidth) - 1),
                drawnHeight);

            if (!blockViews.TryGetValue(note.Id, out var view))
            {
                // Blocks sit at depth 10 (Margin's value): above the stripes at -20 and the beat
                // lines at -10, below the ghost at 90, the marquee at 95 and the playhead at 100.
                var box = new FilledRectangleElement(bounds.X, bounds.Y, bounds.Width, bounds.Height,
                    isSelected ? BlockSelectedFill : BlockFill, 1,
                    isSelected ? Microsoft.Xna.Framework.Color.White : BlockBorder) { Depth = Margin };
                gridPanel.AddChild(box, "block-" + note.Id);

                var label = MakeText(drums[row].name, new TVColor(Microsoft.Xna.Framework.Color.White), LabelWidth(bounds.Width));
                // The 20-point label is centred in the box: a 34-point box puts it 7 down.
                label.ElementTrait<PositionTrait>().Set(new TVVector(5, (bounds.Height - 20) / 2f));
                label.Depth = 1;
                label.Visible = LabelFits(bounds.Height);
                box.AddChild(label, "label");

                blockViews[note.Id] = new BlockView(box, label)
                {
                    Bounds = bounds, Row = row, Selected = isSelected,
                };
            }
            else
            {
                // Trait writes happen only for what actually changed against the cached view, so a
                // drag that moves one hit touches one element and leaves the rest alone.
                if (view.Bounds.X != bounds.X || view.Bounds.Y != bounds.Y)
                    view.Box.ElementTrait<PositionTrait>().Set(new TVVector(bounds.X, bounds.Y));
                if (view.Bounds.Width != bounds.Width || view.Bounds.Height != bounds.Height)
                {
                    view.Box.ElementTrait<SizeTrait>().Set(new TVVector(bounds.Width, bounds.Height));
                    view.Label.ElementTrait<SizeTrait>().Set(new TVVector(LabelWidth(bounds.Width), 20));
                    view.Label.ElementTrait<PositionTrait>().Set(new TVVector(5, (bounds.Height - 20) / 2f));
                    view.Label.Visible = LabelFits(bounds.Height);
                }
                // A move can carry a hit into a different lane, which the box alone cannot
                // say — its label belongs to a lane, not to the hit.
                if (view.Row != row) view.Label.ElementTrait<TextTrait>().Set(new TVText(drums[row].name));
                if (view.Selected != isSelected)
                {
                    view.Box.ElementTrait<BackgroundFillTrait>().Set(isSelected ? BlockSelectedFill : BlockFill);
                    view.Box.ElementTrait<BorderFillTrait>().Set(new TVBorderColorFill(
                        isSelected ? Microsoft.Xna.Framework.Color.White : BlockBorder));
                }
                view.Bounds = bounds;
                view.Row = row;
                view.Selected = isSelected;
            }
        }

        // Views are collected first and removed after, because removing from a Dictionary while
        // enumerating it throws. This drops hits that were deleted, scrolled out of view or moved
        // off the kit map.
        syncGone.Clear();
        foreach (var pair in blockViews)
            if (!syncSeen.Contains(pair.Key)) syncGone.Add(pair.Key);
        foreach (var id in syncGone)
        {
            blockViews[id].Box.Kill();
            blockViews.Remove(id);
        }
    }

    /// <summary>
    /// A hit can get narrower than its own label at a zoomed-out view, where the label would
    /// otherwise spill into the next beat. Clamping keeps a too-short hit's label clipped to its
    /// own box rather than to the lane.
    /// </summary>
    private static float LabelWidth(int boxWidth) => Math.Max(20, boxWidth - 9);

    /// <summary>
    /// Below 18 points of height a hit's 20-point label has nowhere to draw that does not clip,
    /// so what remains of a hit that short is the box's own colour and its place along the beat
    /// grid.
    /// </summary>
    private static bool LabelFits(int boxHeight) => boxHeight >= 18;

    /// <summary>
    /// The centre of a lane's full-height hit box — the point a quieter hit's drawn height
    /// shrinks toward, and the fixed point the velocity drag measures from.
    /// </summary>
    private float RowCentreY(int row) => (row - topRow) * RowHeight + 3 + HitFullHeight / 2f;

    /// <summary>
    /// The hit whose velocity edge a press at this point grabbed, or null — most often null,
    /// since the edge is only a few points tall and an ordinary press is meant to land
    /// somewhere that moves or creates a hit. Closest edge wins where two hits' edges cover
    /// the pointer's height; a press inside any hit's drawn body grabs no edge at all.
    /// </summary>
    private Note HitVelocityEdge(double beat, float relY)
    {
        if (pattern == null) return null;
        Note best = null;
        float bestDistance = float.MaxValue;
        foreach (var note in pattern.Notes)
        {
            int row = NoteRow(note);
            if (row < 0) continue;
            // The same half-open span as HitBlock, so an edge and a body are found over the same
            // beats.
            if (beat < note.StartBeats || beat >= note.StartBeats + note.LengthBeats) continue;
            float centreY = RowCentreY(row);
            var edge = NoteVelocityMath.HitEdge(centreY, HitFullHeight, note.Velocity, relY, RowHeight);
            if (edge == NoteVelocityMath.Edge.None)
            {
                var (top, bottom) = NoteVelocityMath.DrawnSpan(centreY, HitFullHeight, note.Velocity);
                // A press inside a hit's drawn body means "move or select". It returns at once,
                // even if another hit's edge was nearer, so a body always wins over an edge.
                if (relY > top && relY < bottom) return null;
                continue;
            }
            float distance = NoteVelocityMath.EdgeDistance(centreY, HitFullHeight, note.Velocity, relY, edge);
            // Where several hits' edges cover the pointer's height, the nearest edge wins.
            if (distance < bestDistance)
            {
                best = note;
                bestDistance = distance;
            }
        }
        return best;
    }

    private void StartVelocityDrag(Note grabbed)
    {
        mode = DragMode.Velocity;
        dragNoteId = grabbed.Id;
        // The lane centre is fixed at the press, so scrolling or re-rendering mid-drag does not
        // shift the reference point.
        velocityCentreY = RowCentreY(NoteRow(grabbed));
        velocityFrom.Clear();
        if (selectedIds.Contains(grabbed.Id) && selectedIds.Count > 1)
        {
            foreach (var note in pattern.Notes)
            {
                if (NoteRow(note) < 0 || !selectedIds.Contains(note.Id)) continue;
                velocityFrom.Add((note.Id, note.Velocity));
            }
        }
        else velocityFrom.Add((grabbed.Id, grabbed.Velocity));
    }

    /// <summary>
    /// Resets the grabbed hit's velocity so its edge sits wherever the pointer is, and the
    /// rest of the selection keeps the offset it started with — the same offset-preserving
    /// shape the move and resize drags already use.
    /// </summary>
    private void DragVelocity(float relY, Vector2 globalPointer)
    {
        if (history == null || pattern == null || velocityFrom.Count == 0) return;
        // The anchor defaults to the first entry and is replaced by the grabbed hit's starting
        // velocity. Deltas are taken from the press-time snapshot, not from the current
        // velocities, so repeated held events never add up.
        float anchorVelocity = velocityFrom[0].velocity;
        foreach (var item in velocityFrom)
            if (item.id == dragNoteId) anchorVelocity = item.velocity;

        float newAnchorVelocity = NoteVelocityMath.VelocityAt(velocityCentreY, relY, HitFullHeight);
        float delta = newAnchorVelocity - anchorVelocity;

        var changes = new List<SetNotesVelocityEdit.Change>(velocityFrom.Count);
        bool any = false;
        float newValue = newAnchorVelocity;
        foreach (var item in velocityFrom)
        {
            var note = FindNote(item.id);
            if (note == null) continue;
            // Each hit moves by the same delta from its own starting velocity, which keeps the
            // selection's spread intact.
            float v = NoteVelocityMath.Offset(item.velocity, delta);
            any |= Math.Abs(v - note.Velocity) > 1e-6f;
            changes.Add(new SetNotesVelocityEdit.Change(item.id, note.Velocity, v));
            // The badge reports the grabbed hit's resulting value, not the raw pointer value.
            if (item.id == dragNoteId) newValue = v;
        }
        if (any && changes.Count > 0)
            history.Do(new SetNotesVelocityEdit(pattern.Id, changes,
                changes.Count == 1 ? "set hit velocity" : "set velocity of " + changes.Count + " hits"));

        if (velocityBadge == null) velocityBadge = new VelocityBadge(window, "drumlanes-velocity-badge");
        velocityBadge.Show(globalPointer, newValue);
    }

    /// <summary>
    /// Settles the edit's coalescing and remembers the released loudness for the next hit
    /// drawn. Breaking the coalescing here is what makes the whole drag a single undo step
    /// rather than one merged with whatever edit comes next.
    /// </summary>
    private void EndVelocityDrag()
    {
        history?.BreakCoalescing();
        velocityBadge?.Hide();
        var note = FindNote(dragNoteId);
        if (note != null) NewNoteVelocity.Remember(note.Velocity);
        velocityFrom.Clear();
    }

    /// <summary>
    /// Text in the theme's small UI font, set explicitly: a drum's whole identity here is its
    /// name being readable.
    /// </summary>
    private TextElement MakeText(string text, TVColor color, float width)
    {
        var element = new TextElement { WordWrap = false };
        element.ElementTrait<TextTrait>().Set(new TVText(text));
        element.ElementTrait<FontTrait>().Set(StaticResources.Theme.UiFontSmall);
        element.ElementTrait<ForegroundColorTrait>().Set(color);
        element.ElementTrait<SizeTrait>().Set(new TVVector(width, 20));
        return element;
    }

    private static readonly TVFillSolidColor BeatLine = new TVFillSolidColor(new Microsoft.Xna.Framework.Color(40, 40, 52));
    private static readonly TVFillSolidColor BarLine = new TVFillSolidColor(new Microsoft.Xna.Framework.Color(58, 58, 70));
    private static readonly TVFillSolidColor BlockFill = new TVFillSolidColor(new Microsoft.Xna.Framework.Color(70, 120, 90));
    private static readonly TVFillSolidColor BlockSelectedFill = new TVFillSolidColor(new Microsoft.Xna.Framework.Color(110, 170, 120));
    private static readonly Microsoft.Xna.Framework.Color BlockBorder = new Microsoft.Xna.Framework.Color(40, 60, 46);
    // Not derived from the theme: the ghost is a fixed tint of the block colour.
    private static readonly TVFillSolidColor GhostFill = new TVFillSolidColor(new Microsoft.Xna.Framework.Color(70, 120, 90, 140));
    private static readonly TVFillSolidColor PlayheadFill = new TVFillSolidColor(new Microsoft.Xna.Framework.Color(255, 255, 255, 180));
}
