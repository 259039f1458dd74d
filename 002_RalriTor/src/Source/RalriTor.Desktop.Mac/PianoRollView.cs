using System;
using System.Collections.Generic;
using System.Linq;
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
/// The pitch-against-time editor for one pattern of a channel, shown in a
/// modal window: a toolbar, the ruler, the note canvas with its keyboard
/// column, and two scrollbars.
/// </summary>
public class PianoRollView : IViewMenuContext
{
    // Cells and columns
    private const int Margin = 10;
    /// <summary>
    /// Screen pixels the pointer must travel before a press counts as a drag. The same distance
    /// decides a note move, a forgotten double-click and a right-button marquee.
    /// </summary>
    private const float DragThresholdPixels = 4f;
    /// <summary>
    /// The grid cell in beats. New notes, moves and resizes snap to it. Half a cell, 0.125 beats,
    /// is the travel that turns a press on the empty grid into a new note.
    /// </summary>
    private const double Snap = 0.25;
    private const double DefaultNoteBeats = 1;
    private const float KeyboardWidth = 56f;
    /// <summary>
    /// Width of the pitch keyboard at the roll's left. Every beat's x is offset by it, and a press
    /// left of it auditions instead of editing.
    /// </summary>
    private const float ScrollbarThickness = 12f;
    /// <summary>
    /// Row height stays within these bounds, both under Ctrl+wheel and in the first fit.
    /// </summary>
    private const float MinRowHeight = 5f;
    private const float MaxRowHeight = 30f;
    /// <summary>
    /// Horizontal zoom stops here. It also cannot zoom out past the width that fits the whole
    /// pattern, or past this value when that fit is wider.
    /// </summary>
    private const float MaxPixelsPerBeat = 400f;
    private const float RulerHeight = 18f;
    /// <summary>
    /// The first fit waits until the roll is at least this big. A window still opening at a tiny
    /// size therefore never fixes a cramped zoom.
    /// </summary>
    private const float UsableRollWidth = 120f;
    private const float UsableRollHeight = 80f;

    /// <summary>
    /// Always zero, so the ruler sits at the top of the body.
    /// </summary>
    private int HeaderHeight => 0;
    /// <summary>
    /// Pixels per pitch row. The first fit replaces it, and SyncViewport copies it to the roll
    /// every frame.
    /// </summary>
    private float rowHeight = 14f;

    // Elements
    private readonly WindowElement window;
    private readonly RalriTorGame game;
    private readonly EditHistory history;
    private readonly Song song;
    private readonly Pattern pattern;
    private readonly Channel channel;
    private readonly LoopClip clip;

    private ModalViewHost host;
    private FilledRectangleElement body;
    private PianoRollElement roll;
    private PianoRollRulerElement ruler;
    private FilledRectangleElement marquee;
    private HorizontalScrollbarElement hScrollbar;
    private VerticalScrollbarElement vScrollbar;

    /// <summary>
    /// The hooks registered here, kept so Close can take each one back out of the shortcut sheet.
    /// </summary>
    private readonly List<KeyboardHook> hooks = [];
    /// <summary>
    /// The beat at the grid's left edge. ClampFirstBeat keeps it on the pattern after every scroll
    /// and layout.
    /// </summary>
    private double firstBeat;
    /// <summary>
    /// Zero until the first fit in Layout. This is why the horizontal scrollbar callback checks it
    /// before dividing.
    /// </summary>
    private float pixelsPerBeat;
    private readonly HashSet<Guid> selectedIds = [];

    // Waveforms
    // Each note's slice of the pattern's rendered waveform, normalised to
    // the loudest peak, with its start relative to the note.
    private readonly Dictionary<Guid, (float[] MinMax, double StartBeats)> noteWaveforms = [];

    // Render generation the waveforms were cut from - a new render raises it.
    private int noteWaveformGeneration = -1;

    // Beats per waveform column.
    private double noteWaveformColumnBeats;

    // PC-keyboard auditioning: the keys held down, so each plays on its
    // own press and stops on its own release.
    private readonly HashSet<Keys> heldAuditionKeys = [];

    /// <summary>
    /// The last body size laid out for. Update lays out again only when the size changes.
    /// </summary>
    private Vector2 lastWindowSize = Vector2.Zero;

    // The beat of the last click in the grid - what Ctrl+V pastes at
    private double lastClickBeats;
    /// <summary>
    /// The gesture the left button is in. A press is ignored unless this is None, and a release
    /// always returns it to None.
    /// </summary>
    private DragMode mode = DragMode.None;
    private EditMode editMode = EditMode.Notes;

    // Where the press landed, in window coordinates - how far the
    // cursor travels before a press on a note becomes a move rather
    // than a selection toggle
    private Vector2 pressScreen;
    private Guid dragNoteId;
    /// <summary>
    /// Beats between the grabbed note's start and the press, so the note keeps its place under the
    /// pointer while it moves.
    /// </summary>
    private double dragGrabOffsetBeats;
    /// <summary>
    /// Rows between the press and the grabbed note's row, for the same reason vertically.
    /// </summary>
    private int dragGrabRowOffset;
    /// <summary>
    /// Start beat of a note being drawn, fixed once the press turns into a draw.
    /// </summary>
    private double createAnchorBeats;

    // The clicked note plus every other selected note, each with
    // its pitch and beat at press time - a move nudges them all
    private readonly List<(Guid Id, float Pitch, double Beats)> dragFrom = [];
    /// <summary>
    /// Set once the view is torn down or never opened. After that, Update and Close return at once.
    /// </summary>
    private bool closed;
    /// <summary>
    /// The whole-pattern fit happens once. Later layouts keep the user's zoom and only clamp it.
    /// </summary>
    private bool fitted;

    // Rubber band
    private bool marqueeDragging;
    private Vector2 marqueePressScreen;
    private double marqueeAnchorBeat;
    private int marqueeAnchorPitch;
    private float marqueeAnchorX;
    private float marqueeAnchorY;

    // Velocity drag: the grabbed note's centre, and each dragged note's
    // velocity at press time
    private float velocityCentreY;
    private readonly List<(Guid Id, float Velocity)> velocityFrom = [];

    // The floating badge carrying the live velocity - built on the
    // first drag, shown while one is underway
    private VelocityBadge velocityBadge;

    // Bend editing state
    private int bendDragIndex;
    /// <summary>
    /// Curvature of the diamond's segment at press time. The drag adds to this value, not to the
    /// live one.
    /// </summary>
    private float bendTensionStart;
    private float bendPressY;
    /// <summary>
    /// Offset from the pointer to the grabbed point's centre, so the point does not jump to the
    /// pointer on press.
    /// </summary>
    private float bendGrabDx, bendGrabDy;
    /// <summary>
    /// Bend points stay within 48 semitones either side of the note's pitch.
    /// </summary>
    private const float MaxBendOffsetSemitones = 48f;

    // Double-click detection on note bodies, bend points and bend curves
    private Guid lastNotePressId;
    private int lastNotePressTick;
    private Guid lastBendBodyPressId;
    private int lastBendBodyPressTick;
    private double bendSegPressBeats;
    private float bendSegPressY;
    /// <summary>
    /// A copy of the bend at press time for a segment drag. Each frame moves the segment from this
    /// copy, so travel is never applied twice. Null when the press landed where no segment exists
    /// yet.
    /// </summary>
    private List<BendVertex> bendSegFrom;
    /// <summary>
    /// Two presses on the same note, point or curve within this many milliseconds count as a
    /// double-click.
    /// </summary>
    private const int DoubleClickMs = 400;

    // The two tool buttons in the toolbar, lit while their tool is active
    private FilledRectangleElement notesModeButton;
    private FilledRectangleElement bendModeButton;

    // Keyboard auditioning: a pitch being played, stopped on release
    private int auditionPitch = -1;

    // Pitches lit on the keyboard: held audition keys and the sounding audition pitch
    private readonly HashSet<int> highlightedPitches = [];

    // Beat where an empty-grid press landed; negative infinity when the
    // press cannot turn into a new note
    private double auditionPressBeat;

    // --------------------------------------------------- Constructor

    // Finds the pattern, its channel and its clip in the open song and builds
    // the modal; closes straight away when the pattern or channel is gone
    public PianoRollView(WindowElement window, RalriTorGame game, Guid patternId, Guid channelId)
    {
        this.window = window;
        this.game = game;
        song = SongRepository.Song;
        history = SongRepository.GetOrCreateHistory(song);
        pattern = song?.Patterns.Find(p => p.Id == patternId);
        channel = song?.Channels.Find(c => c.Id == channelId);
        clip = channel?.Clips.Find(c => c.PatternId == patternId);

        // Without the pattern or channel there is nothing to edit. No modal is built, and closed
        // keeps Update and Close away from elements that were never made.
        if (pattern is null || channel is null)
        {
            game.ClosePianoRoll();
            closed = true;

            return;
        }

        // Closing the modal by its own controls goes through the game, the same path Escape and
        // the menu take.
        host = ModalViewHost.Open(window, this.game.LiveSequencer?.Window, "pianoroll-modal", "Piano roll - " + PatternTitle(),
            () => this.game.ClosePianoRoll());

        body = host.Body;

        host.Window.SetMenu(MenuSections());

        BuildToolbar();

        // Every edit, undo or redo, made here or elsewhere, redraws the notes through
        // OnHistoryChanged. Close unsubscribes.
        history.Changed += OnHistoryChanged;

        BuildUi();
        // The roll must exist before the notes are copied into it.
        SyncNotesFromPattern();

        AddHook(new(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow), "Show the controls for this screen, and the quick tips");
        AddHook(new(Keys.Escape), () => game.ClosePianoRoll(), "Close the piano roll");
        AddHook(new(Keys.Tab), () => SetEditMode(editMode == EditMode.Notes ? EditMode.Bend : EditMode.Notes), "Switch between editing notes and editing pitch bend");
        AddHook(new(Keys.Space), TogglePlay, "Start or stop playback");
        AddHook(new(Keys.J, KeyboardModifiers.Ctrl), JammingShortcuts.Toggle, "Turn keyboard jamming on or off: the letter keys play notes, or work as shortcuts");
        AddHook(new(Keys.Home), JumpToClipStart, "Jump the playhead to the start of this clip");
        AddHook(new(Keys.End), JumpToClipEnd, "Jump the playhead to the end of this clip");

        AddHook(new(Keys.Delete), DeleteSelectedNotes, "Delete the selected notes");
        AddHook(new(Keys.A, KeyboardModifiers.Ctrl), SelectAllNotes, "Select every note in the pattern");
        AddHook(new(Keys.C, KeyboardModifiers.Ctrl), CopySelection, "Copy the selected notes");
        AddHook(new(Keys.X, KeyboardModifiers.Ctrl), CutSelection, "Cut the selected notes");
        AddHook(new(Keys.V, KeyboardModifiers.Ctrl), PasteAtCursor, "Paste at the beat last clicked");
        AddHook(new(Keys.D, KeyboardModifiers.Ctrl), DuplicateSelection, "Duplicate the selected notes after themselves");
        AddHook(new(Keys.Left, KeyboardModifiers.Ctrl), () => NudgeSelection(0, -1), "Move the selected notes a beat earlier");
        AddHook(new(Keys.Left, KeyboardModifiers.Ctrl, KeyboardModifiers.Shift), () => NudgeSelection(0, -PatternBeats.PerBar), "Move the selected notes a bar earlier");
        AddHook(new(Keys.Right, KeyboardModifiers.Ctrl), () => NudgeSelection(0, 1), "Move the selected notes a beat later");
        AddHook(new(Keys.Right, KeyboardModifiers.Ctrl, KeyboardModifiers.Shift), () => NudgeSelection(0, PatternBeats.PerBar), "Move the selected notes a bar later");
        AddHook(new(Keys.Up, KeyboardModifiers.Ctrl), () => NudgeSelection(1, 0), "Move the selected notes up a semitone");
        AddHook(new(Keys.Up, KeyboardModifiers.Ctrl, KeyboardModifiers.Shift), () => NudgeSelection(12, 0), "Move the selected notes up an octave");
        AddHook(new(Keys.Down, KeyboardModifiers.Ctrl), () => NudgeSelection(-1, 0), "Move the selected notes down a semitone");
        AddHook(new(Keys.Down, KeyboardModifiers.Ctrl, KeyboardModifiers.Shift), () => NudgeSelection(-12, 0), "Move the selected notes down an octave");
        AddHook(new(Keys.Q, KeyboardModifiers.Ctrl), () => OpenNoteTiming(NoteTimingCommand.Quantize), "Quantize the selected notes, or all of them");
        AddHook(new(Keys.Z, KeyboardModifiers.Ctrl), HandleUndoShortcut, "Undo the last edit");
        AddHook(new(Keys.Y, KeyboardModifiers.Ctrl), Redo, "Redo the last undone edit");
        AddHook(new(Keys.Z, KeyboardModifiers.Ctrl, KeyboardModifiers.Shift), Redo, "Redo the last undone edit");

        // Laid out last, once the ruler, roll and scrollbars exist. If the body is still too
        // small, the fit is skipped and Update tries again when the size changes.
        Layout();
    }

    // ------------------------------------------------------- Shortcut plumbing

    // Registers a keyboard hook in the shortcut sheet under "Piano roll"
    private void AddHook(KeyboardShortcut shortcut, Action action, string description)
        => hooks.Add(ShortcutRegistry.Add("Piano roll", shortcut, action, description));

    // Tears the window down: the shortcuts come back out of the sheet, any edit gesture ends, deferred pattern faces are flushed and every audition stops
    public void Close()
    {
        // Only the first call tears down. Later calls return at once.
        if (closed) return;

        closed = true;
        velocityBadge?.Remove();
        velocityBadge = null;

        foreach (KeyboardHook hook in hooks) ShortcutRegistry.Remove(hook);

        hooks.Clear();
        // Ends any edit gesture whose release never arrived.
        SongRepository.EndPatternEditGesture(this);
        SongRepository.FlushDeferredPatternFaces();
        if (history is not null) history.Changed -= OnHistoryChanged;
        heldAuditionKeys.Clear();
        auditionPitch = -1;
        // Every live note is stopped, not only the tracked pitch.
        LiveAudition.AllOff();
        LoopPreview.Stop();
        host?.Close();
    }

    // ------------------------------------------------------------ View

    private void BuildToolbar()
    {
        // Builds the toolbar: the two tool buttons, which SyncToolButtons lights, and the jumps to
        // the clip's ends.
        HorizontalStackElement toolbar = new () { Spacing = 6f };

        toolbar.Set<PositionTrait>(new TVVector(10, 3));
        host.Window.AddToolbarItem(toolbar, "pianoroll-tools");

        // The two tools: notes and pitch bend
        notesModeButton = BuildToolButton(toolbar, UIFont.Icon(UIFont.Symbol.RoundedSquare),
            "Notes tool: draw, move, resize and delete notes (Tab switches tools)", () => SetEditMode(EditMode.Notes), "tool-notes");

        bendModeButton = BuildToolButton(toolbar, UIFont.Icon(UIFont.Symbol.Bendy),
            "Bend tool: DRAG the curve between two points to move that stretch, points and all; double-click it to add a point and drag it; drag a segment's diamond to curve it; double-click a point to remove it (Tab switches tools)",
            () => SetEditMode(EditMode.Bend), "tool-bend");

        // Jumps to this clip's two ends
        BuildToolButton(toolbar, UIFont.Icon(UIFont.Symbol.ArrowToLineLeft), "Jump the playhead to the start of this clip (Home)", JumpToClipStart, "tool-to-start");
        BuildToolButton(toolbar, UIFont.Icon(UIFont.Symbol.ArrowToLineRight), "Jump the playhead to the end of this clip (End)", JumpToClipEnd, "tool-to-end");

        SyncToolButtons();
    }

    // The fills of a tool button whose tool is off
    private static readonly ButtonStates ToolButtonStates = new()
    {
        NormalFill = new TVFillRoundedColor(() => StaticResources.Theme.SurfaceRaised, 0, () => StaticResources.Theme.SurfaceBorder),
        HoveredFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.18f), 0, () => StaticResources.Theme.AccentSelection),
        PressedFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.32f), 0, () => StaticResources.Theme.AccentSelection)
    };

    // The fills a tool button wears while its tool is on, whatever the
    // pointer is doing
    private static readonly ButtonStates ToolButtonActiveStates = new()
    {
        NormalFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.4f), 0, () => StaticResources.Theme.AccentSelection),
        HoveredFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.55f), 0, () => StaticResources.Theme.AccentSelection),
        PressedFill = new TVFillRoundedColor(() => Color.Lerp(StaticResources.Theme.SurfaceRaised, StaticResources.Theme.AccentSelection, 0.7f), 0, () => StaticResources.Theme.AccentSelection)
    };

    /// <summary>
    /// Builds a 30 by 22 button carrying a glyph. Its action runs on release, not on press.
    /// </summary>
    private FilledRectangleElement BuildToolButton(HorizontalStackElement stack, string glyph, string tooltip, Action onClick, string name)
    {
        TVFont glyphFont = new()
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = StaticResources.Theme.UiFontSmall.Size,
            Border = 0
        };

        // The fill is a TVSmartFill. SyncToolButtons casts it back to swap its state set.
        FilledRectangleElement square = new (0, 0, 30, 22, new TVSmartFill { States = ToolButtonStates });

        square.OnMouseRelease().Set(new(_ => onClick()));
        stack.AddChild(square, name);

        // The glyph is placed by its measured size
        Vector2 glyphSize = StaticResources.FontManager.MeasureSdfText(glyphFont, glyph);

        TextElement label = new ();
        label.TextTrait().Set(new(glyph));
        label.FontTrait().Set(glyphFont);
        label.ForegroundColorTrait().Set(new(() => StaticResources.Theme.BodyText));
        label.SizeTrait().Set(new TVVector(glyphSize.X, glyphSize.Y));
        label.PositionTrait().Set(new TVVector((34 - glyphSize.X) / 2, (22 - glyphSize.Y) / 2));
        square.AddChild(label, "label");

        TooltipElement.Attach(square, tooltip);

        return square;
    }

    // Flips between drawing notes and bending them, dropping any drag in
    // progress so a switch never strands a gesture.
    private void SetEditMode(EditMode newMode)
    {
        // Choosing the tool already active keeps any gesture and shows no status.
        if (editMode == newMode)
        {
            return;
        }

        editMode = newMode;
        // A drag begun under one tool is dropped, and the ghost of a note being drawn goes with
        // it, so the coming release meets None.
        mode = DragMode.None;
        roll.GhostNote = null;
        roll.BendEditMode = editMode == EditMode.Bend;
        SyncToolButtons();
        StatusBar.ShowTransient(editMode == EditMode.Bend ? "Bend tool: drag the curve between two points to move that stretch, double-click to add a point, drag diamonds to curve" : "Notes tool");
    }

    /// <summary>
    /// Lights the active tool's button by giving it the active state set and the other one the
    /// plain set.
    /// </summary>
    private void SyncToolButtons()
    {
        // Nothing to light until BuildToolbar has made the buttons.
        if (notesModeButton is null)
        {
            return;
        }

        ((TVSmartFill)notesModeButton.BackgroundFillTrait().Value()).States = editMode == EditMode.Notes ? ToolButtonActiveStates : ToolButtonStates;
        ((TVSmartFill)bendModeButton.BackgroundFillTrait().Value()).States = editMode == EditMode.Bend ? ToolButtonActiveStates : ToolButtonStates;
    }

    /// <summary>
    /// Creates the roll, ruler, marquee and scrollbars and wires their input. Their sizes come
    /// later, from Layout.
    /// </summary>
    private void BuildUi()
    {
        roll = new PianoRollElement
        {
            BeatsVisible = TotalBeats,
            BeatsPerBar = PatternBeats.PerBar,
            GridBeats = Snap,
            TopPitch = InitialTopPitch(),
            KeyboardWidth = KeyboardWidth,
            RowHeight = rowHeight
        };

        roll.OnMousePress().Set(new(HandlePress));
        roll.OnMouseButtonHeldDown().Set(new(HandleHeld));
        roll.OnMouseRelease().Set(new(HandleRelease));
        roll.AddTrait<OnScrollWheelChanged>().Set(new(HandleScroll));
        roll.AddTrait<OnHoverTrait>().Set(new(HandleRollHover));
        body.AddChild(roll, "pianoroll-surface");

        ruler = new PianoRollRulerElement
        {
            BeatsPerBar = PatternBeats.PerBar,
            BeatsVisible = TotalBeats,
            KeyboardWidth = KeyboardWidth,
            FirstBarNumber = 0
        };

        body.AddChild(ruler, "pianoroll-ruler");

        marquee = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(new Color(120, 160, 255) * 0.18f));
        marquee.BorderFillTrait().Set(new TVBorderColorFill(new Color(150, 185, 255)));
        marquee.BorderSizeTrait().Set(new TVInt(1));

        body.AddChild(marquee, "pianoroll-marquee");
        BindMarquee();

        hScrollbar = new HorizontalScrollbarElement();
        hScrollbar.OnUserScroll = pos =>
        {
            // pixelsPerBeat is zero before the first fit, and dividing by it would give infinity.
            if (pixelsPerBeat > 0)
            {
                // The scrollbar works in pixels. For example, 320 pixels at 40 pixels per beat
                // gives beat 8, which is then clamped to keep the view on the pattern.
                firstBeat = PianoRollViewMath.ClampFirstBeat(pos / pixelsPerBeat, TotalBeats, GridWidth, pixelsPerBeat);
            }
        };

        body.AddChild(hScrollbar, "pianoroll-hscroll");

        vScrollbar = new VerticalScrollbarElement();
        vScrollbar.OnUserScroll = pos =>
        {
            // Position 0 puts pitch 127 at the top, and each row of scroll lowers the top pitch by
            // one. With 14-pixel rows, a position of 140 gives a top pitch of 117.
            roll.TopPitch = Math.Clamp(127 - (int)Math.Round(pos / rowHeight), MinTopPitch(), 127);
        };

        body.AddChild(vScrollbar, "pianoroll-vscroll");
    }

    /// <summary>
    /// A pattern of zero bars still shows one bar, so the grid width and the fit never divide by
    /// zero.
    /// </summary>
    private double TotalBeats => Math.Max(1, pattern.LengthBars) * PatternBeats.PerBar;
    /// <summary>
    /// At least one pixel, so the fit is never zero.
    /// </summary>
    private float GridWidth => Math.Max(1f, RollWidth - KeyboardWidth);

    /// <summary>
    /// Pixels per beat that show the whole pattern across the grid, never below 0.05. A 704-pixel
    /// grid over 16 beats gives 44.
    /// </summary>
    private float FitPixelsPerBeat => (float)Math.Max(0.05, GridWidth / TotalBeats);

    /// <summary>
    /// The lowest top pitch that still fills the roll's height with rows.
    /// </summary>
    private int MinTopPitch()
        => PianoRollViewMath.MinTopPitch(roll.GetSize().AsXna.Y, rowHeight);

    /// <summary>
    /// An unnamed one-bar pattern reads "pattern  (1 bar)"; a four-bar pattern named Lead reads
    /// "Lead  (4 bars)".
    /// </summary>
    private string PatternTitle()
        => (string.IsNullOrWhiteSpace(pattern.Name) ? "pattern" : pattern.Name) + "  (" + pattern.LengthBars + " bar" + (pattern.LengthBars == 1 ? "" : "s") + ")";

    // Opens a little above the highest sounding note
    private int InitialTopPitch()
    {
        (float lowest, float highest) = PianoRollViewMath.SoundingPitchRange(pattern.Notes);

        // Three rows of headroom above the highest note, kept between 12 and 127. A highest pitch
        // of 60.5 opens with 64 at the top.
        return Math.Clamp((int)float.Ceiling(highest) + 3, 12, 127);
    }

    /// <summary>
    /// Places the ruler, roll and scrollbars inside the body. The first time there is room, it fits
    /// the pattern; every time, it clamps the view to the new size.
    /// </summary>
    private void Layout()
    {
        Vector2 size = body.GetSize().AsXna;
        // Subtracts a margin on each side and the vertical scrollbar, never going below 64 pixels.
        // An 800-pixel body gives 768.
        float contentWidth = Math.Max(64f, size.X - Margin * 2 - ScrollbarThickness);
        // Subtracts the ruler, the bottom margin and the horizontal scrollbar. A 600-pixel body
        // gives 600 - 18 - 10 - 12 = 560.
        float contentHeight = Math.Max(64f, size.Y - HeaderHeight - RulerHeight - Margin - ScrollbarThickness);
        float canvasTop = HeaderHeight + RulerHeight;

        ruler.PositionTrait().Set(new TVVector(Margin, HeaderHeight));
        ruler.SizeTrait().Set(new TVVector(contentWidth, RulerHeight));
        roll.PositionTrait().Set(new TVVector(Margin, canvasTop));
        roll.SizeTrait().Set(new TVVector(contentWidth, contentHeight));
        hScrollbar.PositionTrait().Set(new TVVector(Margin + KeyboardWidth, canvasTop + contentHeight));
        hScrollbar.SizeTrait().Set(new TVVector(Math.Max(16f, contentWidth - KeyboardWidth), ScrollbarThickness));
        vScrollbar.PositionTrait().Set(new TVVector(Margin + contentWidth, canvasTop));
        vScrollbar.SizeTrait().Set(new TVVector(ScrollbarThickness, contentHeight));

        // Both sides must reach the usable size. Until they do, fitted stays false and each later
        // layout tries again.
        if (!fitted && contentWidth >= UsableRollWidth && contentHeight >= UsableRollHeight)
        {
            // The first layout big enough to use fits the whole pattern
            // across and its sounding pitches down.
            fitted = true;
            pixelsPerBeat = FitPixelsPerBeat;

            (float lowest, float highest) = PianoRollViewMath.SoundingPitchRange(pattern.Notes);
            (rowHeight, int top) = PianoRollViewMath.FitPitchView(lowest, highest, contentHeight, MinRowHeight, MaxRowHeight);

            // The fitted row height goes to the roll now, and SyncViewport repeats it every frame.
            roll.RowHeight = rowHeight;
            roll.TopPitch = Math.Clamp(top, MinTopPitch(), 127);
        }

        // Every layout, fitted or not, pulls the top pitch and first beat back into range. A
        // taller roll or wider grid leaves less room to scroll.
        roll.TopPitch = Math.Clamp(roll.TopPitch, MinTopPitch(), 127);
        firstBeat = PianoRollViewMath.ClampFirstBeat(firstBeat, TotalBeats, GridWidth, pixelsPerBeat);
        SyncViewport();
    }

    // The canvas, ruler and scrollbars follow the same view
    private void SyncViewport()
    {
        roll.FirstBeat = firstBeat;
        roll.PixelsPerBeat = pixelsPerBeat;
        roll.RowHeight = rowHeight;
        ruler.FirstBeat = firstBeat;
        ruler.PixelsPerBeat = pixelsPerBeat;
        ruler.BeatsVisible = TotalBeats;

        ruler.BeatsPerBar = PatternBeats.PerBar;

        // Copies the playhead the roll already holds. Update runs this before UpdatePlayhead, so
        // the ruler shows the value set on the previous frame.
        ruler.PlayheadBeats = roll.PlayheadBeats;

        // Scrollbar units are pixels: the content is the whole pattern at the current zoom, and
        // the viewport is the grid width.
        hScrollbar.ContentSize = (float)(TotalBeats * pixelsPerBeat);
        hScrollbar.ViewportSize = GridWidth;
        hScrollbar.ScrollPosition = (float)(firstBeat * pixelsPerBeat);

        float rollHeight = roll.GetSize().AsXna.Y;

        // 128 rows, one for each pitch from 0 to 127.
        vScrollbar.ContentSize = 128f * rowHeight;
        vScrollbar.ViewportSize = rollHeight;
        vScrollbar.ScrollPosition = (127 - roll.TopPitch) * rowHeight;
    }

    // ------------------------------------------------------ Play and the playhead

    /// <summary>
    /// Per frame: lays out again when the window was resized, follows the
    /// view and the playhead, refreshes the note waveforms and lights the
    /// pitches being auditioned.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        if (closed)
        {
            return;
        }

        Vector2 size = body.GetSize().AsXna;

        // A zero-size body, as while the window is still opening, is skipped without being
        // remembered. It is laid out once it has area.
        if (size != lastWindowSize && size.X > 0 && size.Y > 0)
        {
            lastWindowSize = size;
            Layout();
        }

        SyncViewport();
        UpdatePlayhead();

        // Waveforms are cut again only when a new render has raised the generation.
        if (NoteWaveformRenders.Generation != noteWaveformGeneration) RequestNoteWaveforms();

        // The held PC keys start and stop their own notes here, frame by frame.
        NoteAudition.Update(heldAuditionKeys, channel, song);

        // Rebuilt every frame from the held keys and the audition pitch, so a released key goes
        // dark on the next frame.
        highlightedPitches.Clear();

        foreach (Keys key in heldAuditionKeys)
        {
            if (MusicalTypingKeyboard.TryPitch(key, out float held))
            {
                // A fractional pitch from the typing keyboard lights the nearest key.
                highlightedPitches.Add((int)Math.Round(held));
            }
        }

        if (auditionPitch >= 0)
        {
            highlightedPitches.Add(auditionPitch);
        }

        roll.HighlightedPitches = highlightedPitches;
    }

    // Home/End: move the playhead to this clip's start or end, and restart
    // playback there when the song is playing.
    private void JumpToClipStart() => JumpToClipEdge(true);
    private void JumpToClipEnd() => JumpToClipEdge(false);

    private void JumpToClipEdge(bool start)
    {
        // A pattern with no clip has no place on the song clock to jump to.
        if (clip is null)
        {
            StatusBar.ShowTransient("This pattern is not placed in the song yet");

            return;
        }

        long tick = start ? ClipPlacementMath.EffectiveStartTick(clip) : ClipPlacementMath.EffectiveEndTick(clip);
        // 192 ticks to a bar, so tick 960 is bar 5.0.
        double bars = tick / 192.0;

        game?.SeekSongToBars(bars);

        // The seek moves the playhead. A playing song also restarts at the new bar.
        if (SongAudioBridge.IsPlaying)
        {
            SongAudioBridge.RequestPlay(bars, false);
        }

        StatusBar.ShowTransient(start ? "Jumped to the start of this clip" : "Jumped to the end of this clip");
    }

    // Space: play from this clip's bar on the song clock, or stop
    private void TogglePlay()
    {
        if (SongAudioBridge.IsPlaying)
        {
            SongAudioBridge.RequestStop();

            return;
        }

        if (clip is not null)
        {
            // Pending pattern faces are written before playback starts.
            SongRepository.FlushDeferredPatternFaces();
            // Plays from the clip's bar. Nothing happens when the pattern has no clip.
            SongAudioBridge.RequestPlay(clip.Bar, true);
        }
    }

    /// <summary>
    /// The pattern-local beat under the song's bar clock when the transport is
    /// inside this pattern's clip; -1 when there is no clip, the transport is
    /// stopped or the position falls outside it - no line is drawn then.
    /// </summary>
    private void UpdatePlayhead()
    {
        double local = -1;

        if (clip is not null && SongAudioBridge.IsPlaying)
        {
            // Null when the song position lies outside the clip, which leaves -1 and no line.
            double? mapped = PatternSignals.PatternBeatAt(pattern, clip, SongAudioBridge.PositionBars);

            if (mapped is not null)
            {
                local = mapped.Value;
            }
        }

        roll.PlayheadBeats = local;
    }

    // ----------------------------------------------- Mapping screen to music

    private float RollWidth => roll.GetSize().AsXna.X;

    // The beat under an x relative to the roll
    private double BeatAt(float relX)
        => PianoRollViewMath.BeatAtGridX(relX - KeyboardWidth, firstBeat, pixelsPerBeat);

    // The x relative to the roll of a beat
    private float XAtBeat(double beats)
        => KeyboardWidth + (float)PianoRollViewMath.GridXForBeat(beats, firstBeat, pixelsPerBeat);

    /// <summary>
    /// The pitch of the row under a y relative to the roll.
    /// </summary>
    private int RowPitchAt(float relY)
        => PianoRollViewMath.PitchAtY(relY, roll.TopPitch, roll.RowHeight);

    private Note FindNote(Guid id) => pattern.Notes.Find(n => n.Id == id);

    /// <summary>
    /// One pixel shorter than the row and never under 3, so a 14-pixel row draws 13-pixel notes.
    /// </summary>
    private float NoteFullHeight => Math.Max(3, (int)rowHeight - 1);

    // The vertical centre of a note's body at a beat, following its bend
    private float NoteCentreY(Note note, double beat)
        => (float)PianoRollViewMath.YTopForPitch(note.Pitch + BendCurve.Offset(note.Bend, beat - note.StartBeats), roll.TopPitch, rowHeight) + 1 + NoteFullHeight * 0.5f;

    // The note whose velocity edge is nearest the press at this beat; null
    // when the press lands inside a drawn note body instead, in the bend
    // tool, or when the rows are too small to grab an edge
    private Note HitVelocityEdge(double beat, float relY)
    {
        // Only the notes tool has velocity edges. Rows under 12 pixels are too small to tell an
        // edge from a body.
        if (editMode != EditMode.Notes || rowHeight < 12 || pattern is null)
        {
            return null;
        }

        float thickness = NoteFullHeight;
        Note best = null;
        float bestDistance = float.MaxValue;

        foreach (Note note in pattern.Notes)
        {
            // Only notes sounding at the pressed beat are candidates, and a note's end beat is
            // outside it.
            if (beat < note.StartBeats || beat >= note.StartBeats + note.LengthBeats)
            {
                continue;
            }

            float centreY = NoteCentreY(note, beat);
            NoteVelocityMath.Edge edge = NoteVelocityMath.HitEdge(centreY, thickness, note.Velocity, relY, rowHeight);

            if (edge == NoteVelocityMath.Edge.None)
            {
                (float top, float bottom) = NoteVelocityMath.DrawnSpan(centreY, thickness, note.Velocity);

                // A press inside any drawn body beats every edge, so the note moves instead of
                // changing velocity.
                if (relY > top && relY < bottom)
                {
                    return null;
                }

                continue;
            }

            // Among the edges hit, the nearest wins. On a tie, the earlier note stays.
            float distance = NoteVelocityMath.EdgeDistance(centreY, thickness, note.Velocity, relY, edge);

            if (distance < bestDistance)
            {
                best = note;
                bestDistance = distance;
            }
        }

        return best;
    }

    // Starts a velocity drag: a selected note drags the whole selection,
    // any other note drags alone
    private void StartVelocityDrag(Note grabbed, double beat)
    {
        mode = DragMode.Velocity;
        dragNoteId = grabbed.Id;
        // Forgets the last note press, so the next click on this note is not taken as a
        // double-click delete.
        lastNotePressId = Guid.Empty;
        velocityCentreY = NoteCentreY(grabbed, beat);
        velocityFrom.Clear();

        // A note that is the only selected one drags alone, like an unselected note.
        if (selectedIds.Contains(grabbed.Id) && selectedIds.Count > 1)
        {
            foreach (Note note in pattern.Notes)
            {
                if (selectedIds.Contains(note.Id))
                {
                    velocityFrom.Add((note.Id, note.Velocity));
                }
            }
        }
        else
        {
            velocityFrom.Add((grabbed.Id, grabbed.Velocity));
        }
    }

    // The velocity under the pointer, applied to every dragged note as the
    // same change from its press-time value, with the badge showing the
    // grabbed note's velocity
    private void DragVelocity(float relY, Vector2 globalPointer)
    {
        if (history is null || pattern is null || velocityFrom.Count == 0)
        {
            return;
        }

        // The grabbed note's press-time velocity anchors the drag. StartVelocityDrag always puts
        // it in the list, so the first entry is only a starting value.
        float anchorVelocity = velocityFrom[0].Velocity;

        foreach ((Guid id, float velocity) in velocityFrom)
        {
            if (id == dragNoteId)
            {
                anchorVelocity = velocity;
            }
        }

        float pointed = NoteVelocityMath.VelocityAt(velocityCentreY, relY, NoteFullHeight);
        // Every dragged note shifts by the grabbed note's change. Pointing at 0.8 when it was 0.6
        // adds 0.2 to each note's press-time value, so one frame never builds on the last.
        float delta = pointed - anchorVelocity;
        List<SetNotesVelocityEdit.Change> changes = new (velocityFrom.Count);
        bool changed = false;
        float shown = pointed;

        foreach ((Guid id, float fromVelocity) in velocityFrom)
        {
            Note note = FindNote(id);

            if (note is null)
            {
                continue;
            }

            float velocity = NoteVelocityMath.Offset(fromVelocity, delta);

            // Every found note is listed, but an edit is written only when at least one velocity
            // actually changed.
            changed |= Math.Abs(velocity - note.Velocity) > 1e-6f;
            changes.Add(new(id, note.Velocity, velocity));

            if (id == dragNoteId)
            {
                shown = velocity;
            }
        }

        if (changed && changes.Count > 0)
        {
            history.Do(new SetNotesVelocityEdit(pattern.Id, changes, null));
        }

        // The badge is made on the first drag and kept for later ones. Close removes it.
        if (velocityBadge is null)
        {
            velocityBadge = new VelocityBadge(window, "pianoroll-velocity-badge");
        }

        velocityBadge.Show(globalPointer, shown);
    }

    // Ends a velocity drag; the grabbed note's velocity becomes the one new
    // notes are drawn with
    private void EndVelocityDrag()
    {
        // Marks the end of the drag in the history.
        history?.BreakCoalescing();
        velocityBadge?.Hide();

        Note dragged = pattern?.Notes.Find(n => n.Id == dragNoteId);

        if (dragged is not null)
        {
            // If the note was removed during the drag, the remembered velocity stays as it was.
            NewNoteVelocity.Remember(dragged.Velocity);
        }

        velocityFrom.Clear();
    }

    // The last note in the pattern covering this beat on this row
    private Note HitNote(double beat, int rowPitch)
    {
        Note hit = null;

        foreach (Note note in pattern.Notes)
        {
            // A note's row is the floor of its pitch, so 60.75 sits on row 60. Later notes replace
            // earlier hits, matching the ones drawn on top.
            if (beat >= note.StartBeats && beat < note.StartBeats + note.LengthBeats && (int)Math.Floor(note.Pitch) == rowPitch)
            {
                hit = note;
            }
        }

        return hit;
    }

    // --------------------------------------------------- Pitch bend editing

    // The vertical centre of the row a (fractional) pitch sits on
    private float RowCenterY(float pitch)
        => (float)PianoRollViewMath.YTopForPitch(pitch, roll.TopPitch, rowHeight) + rowHeight * 0.5f;

    // The bend offset from a note's pitch to the height under the pointer,
    // in quarter semitones and limited to the bend range
    private float OffsetForRow(Note note, float relY)
        => Math.Clamp((float)Math.Round((roll.TopPitch - relY / rowHeight + 0.5f - note.Pitch) * 4f) / 4f, -MaxBendOffsetSemitones, MaxBendOffsetSemitones);

    // The bend point or segment diamond under the pointer: the note, the
    // point or segment index, and whether it is a segment's tension diamond
    private (Note note, int index, bool onTension) HitBendHandleAt(float relX, float relY)
    {
        // Later notes win the hit, the ones drawn on top
        for (int i = pattern.Notes.Count - 1; i >= 0; i--)
        {
            // Within one note, points are tested before diamonds. Any hit in a later note beats an
            // earlier note's handles.
            Note note = pattern.Notes[i];

            if (note.Bend is not { Count: > 0 } bend)
            {
                continue;
            }

            for (int j = 0; j < bend.Count; j++)
            {
                float handleX = XAtBeat(note.StartBeats + bend[j].Beats);
                float handleY = RowCenterY(note.Pitch + bend[j].Semitones);

                // Each point has a 20 by 20 pixel hit square.
                if (Math.Abs(relX - handleX) <= 10 && Math.Abs(relY - handleY) <= 10)
                {
                    return (note, j, false);
                }
            }

            for (int j = 0; j + 1 < bend.Count; j++)
            {
                // A segment's diamond sits at its middle beat and on the curve there, not at the
                // midpoint of a straight line between the points.
                double middleBeats  = (bend[j].Beats + bend[j + 1].Beats) * 0.5;
                float seatX        = XAtBeat(note.StartBeats + middleBeats);
                float seatY         = RowCenterY(note.Pitch + BendCurve.Offset(bend, middleBeats));

                if (Math.Abs(relX - seatX) <= 10 && Math.Abs(relY - seatY) <= 10)
                {
                    return (note, j, true);
                }
            }
        }

        return (null, -1, false);
    }

    // The note whose bend curve passes within a row and a half of the
    // pointer at this beat; later notes win the hit
    private Note HitBendBody(double beat, float relY)
    {
        for (int i = pattern.Notes.Count - 1; i >= 0; i--)
        {
            Note note = pattern.Notes[i];

            // Unlike HitNote, the end beat counts, so the curve's last stretch can still be
            // grabbed at the note's end.
            if (beat < note.StartBeats || beat > note.StartBeats + note.LengthBeats)
            {
                continue;
            }

            float curveY = RowCenterY(note.Pitch + BendCurve.Offset(note.Bend, beat - note.StartBeats));

            // Within 1.5 rows above or below the curve at that beat, which is 21 pixels with
            // 14-pixel rows.
            if (Math.Abs(relY - curveY) <= rowHeight * 1.5f)
            {
                return note;
            }
        }

        return null;
    }

    // Whether a press on a note's bend curve is the second of a double-click
    private bool IsBendBodyDoubleClick(Note note)
        => note.Id == lastBendBodyPressId && Environment.TickCount - lastBendBodyPressTick <= DoubleClickMs;

    // A deep copy of a bend, so edits never change the vertices the history holds
    private static List<BendVertex> CloneBend(List<BendVertex> bend)
    {
        // A null bend comes back as an empty list.
        List<BendVertex> copy = new (bend?.Count ?? 2);

        if (bend is not null)
        {
            foreach (BendVertex vertex in bend)
            {
                // Each vertex is new, so changing the copy leaves the bend held by an earlier edit
                // as it was.
                copy.Add(new() { Beats = vertex.Beats, Semitones = vertex.Semitones, Curvature = vertex.Curvature });
            }
        }

        return copy;
    }

    // The cursor tells what a press would do at the pointer
    private void HandleRollHover(ClickEventArgs args)
    {
        // The cursor is left alone while a gesture is underway.
        if (mode is not DragMode.None)
        {
            return;
        }

        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;

        if (relX < KeyboardWidth)
        {
            CursorManager.Use("Audition");

            return;
        }

        if (editMode == EditMode.Bend)
        {
            CursorManager.Use("PitchBend");

            return;
        }

        if (HitVelocityEdge(BeatAt(relX), relY) is not null)
        {
            CursorManager.Use("MidiVelocity");

            return;
        }

        Note hit = HitNote(BeatAt(relX), RowPitchAt(relY));
        // The resize handle is judged from the note's drawn width and its right edge.
        bool onResizeHandle = hit is not null &&
            PianoRollViewMath.InResizeHandle((float)(hit.LengthBeats * pixelsPerBeat), relX, XAtBeat(hit.StartBeats + hit.LengthBeats));

        CursorManager.Use(hit is null ? "MidiDraw" : onResizeHandle ? "NoteLength" : "NoteSelect");
    }

    private void HandlePress(ClickEventArgs args)
    {
        // A press during another gesture, or with no history, does nothing and opens no edit
        // gesture.
        if (mode is not DragMode.None || history is null)
        {
            return;
        }

        // Paired with EndPatternEditGesture at the end of HandleRelease, and with the one in Close
        // when no release comes.
        SongRepository.BeginPatternEditGesture(this);
        pressScreen = args.GlobalMousePosition.AsXna;
        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;
        double rawBeat = BeatAt(relX);
        int rowPitch = RowPitchAt(relY);

        // Only grid presses move the paste point. It snaps down to a cell and is never before beat
        // 0, so a press at beat 3.4 pastes at 3.25.
        if (relX >= KeyboardWidth)
        {
            lastClickBeats = Math.Max(0, PianoRollViewMath.SnapFloor(rawBeat, Snap));
        }

        // Keyboard column: the pitch starts sounding now and is held for
        // as long as the button is - a drag along the column slides it
        // from key to key.
        if (relX < KeyboardWidth)
        {
            // Negative infinity means a drag from the keyboard column slides the sound but never
            // draws a note.
            StartAudition(rowPitch, double.NegativeInfinity);
            roll.CapturePointer();

            return;
        }

        // The bend tool has its own press handling
        if (editMode == EditMode.Bend)
        {
            HandleBendPress(relX, relY, rawBeat, rowPitch);

            return;
        }

        // A press on a note's velocity edge drags its velocity
        Note velocityEdge = HitVelocityEdge(rawBeat, relY);

        if (velocityEdge is not null)
        {
            StartVelocityDrag(velocityEdge, rawBeat);
            roll.CapturePointer();

            return;
        }

        Note grabbed = HitNote(rawBeat, rowPitch);

        // A double-click on a note deletes it
        if (grabbed is not null)
        {
            // Same note, second press within 400 ms. The remembered id is cleared so a third click
            // starts afresh.
            if (grabbed.Id == lastNotePressId && Environment.TickCount - lastNotePressTick <= DoubleClickMs)
            {
                lastNotePressId = Guid.Empty;
                selectedIds.Remove(grabbed.Id);
                history.Do(new DeleteNoteEdit(pattern.Id, grabbed.Id));

                return;
            }

            // A first press on a note is remembered for a possible second one.
            lastNotePressId = grabbed.Id;
            lastNotePressTick = Environment.TickCount;

            // Audition the note's own pitch rather than the row's
            auditionPitch = (int)Math.Round(grabbed.Pitch);

            // Live jamming first, the preview when that cannot play it
            if (!LiveAudition.TryNoteOn(channel, song, grabbed.Pitch))
            {
                NoteAudition.PlayPreview(channel, song, grabbed.Pitch);
            }

            float rightEdge = XAtBeat(grabbed.StartBeats + grabbed.LengthBeats);

            // A press in the right-edge handle resizes. Anywhere else, the press waits to see
            // whether the pointer travels.
            if (PianoRollViewMath.InResizeHandle((float)(grabbed.LengthBeats * pixelsPerBeat), relX, rightEdge))
            {
                mode = DragMode.ResizeNote;
                dragNoteId = grabbed.Id;
            }
            else
            {
                mode = DragMode.PendingNote;
                dragNoteId = grabbed.Id;
                dragGrabOffsetBeats = rawBeat - grabbed.StartBeats;
                // Only the whole part of the pitch counts for the row, so a note at 60.5 grabbed
                // on row 61 gives an offset of 1.
                dragGrabRowOffset = rowPitch - (int)Math.Floor(grabbed.Pitch);
                dragFrom.Clear();

                // Pressing a note inside a larger selection moves the whole selection. Pressing
                // any other note moves only that note, and the selection stays as it is until
                // release.
                if (selectedIds.Contains(grabbed.Id) && selectedIds.Count > 1)
                {
                    foreach (Note note in pattern.Notes)
                    {
                        if (selectedIds.Contains(note.Id))
                        {
                            dragFrom.Add((note.Id, note.Pitch, note.StartBeats));
                        }
                    }
                }
                else
                {
                    dragFrom.Add((grabbed.Id, grabbed.Pitch, grabbed.StartBeats));
                }
            }
        }
        else
        {
            // A press on empty grid ends any double-click on a note.
            lastNotePressId = Guid.Empty;
            StartAudition(rowPitch, rawBeat);
        }

        // Capturing keeps held and release events coming after the pointer leaves the roll.
        roll.CapturePointer();
    }

    // Bend tool press: a point is grabbed, or removed on a double-click; a
    // segment's diamond changes its curvature; a press on a note's curve
    // drags that stretch, or adds a point there on a double-click; anywhere
    // else auditions the row
    private void HandleBendPress(float relX, float relY, double beat, int rowPitch)
    {
        (Note handleNote, int index, bool onTension) = HitBendHandleAt(relX, relY);

        if (handleNote is not null && !onTension)
        {
            // Same point of the same note within 400 ms. bendDragIndex still holds the index
            // grabbed by the first press.
            if (handleNote.Id == lastNotePressId && bendDragIndex == index && Environment.TickCount - lastNotePressTick <= DoubleClickMs)
            {
                // Inner points go; the end points go back to level, and a
                // bend left flat is removed altogether
                lastNotePressId = Guid.Empty;
                List<BendVertex> trimmed = CloneBend(handleNote.Bend);

                // Only inner points are removed. The first and last stay so the bend still spans
                // the note.
                if (index > 0 && index < trimmed.Count - 1)
                {
                    trimmed.RemoveAt(index);
                }
                else
                {
                    trimmed[index].Semitones = 0;
                }

                // When only two level end points remain, the bend is stored as null rather than as
                // a flat line.
                bool flat = trimmed.Count <= 2 && trimmed.TrueForAll(v => Math.Abs(v.Semitones) < 0.001f);

                history.Do(new SetNoteBendEdit(pattern.Id, handleNote.Id, handleNote.Bend, flat ? null : trimmed));
                // A removal stands alone in the history rather than joining a following drag.
                history.BreakCoalescing();

                return;
            }

            lastNotePressId = handleNote.Id;
            lastNotePressTick = Environment.TickCount;
            mode = DragMode.BendVertex;
            dragNoteId = handleNote.Id;
            bendDragIndex = index;
            // The gap from the pointer to the point's centre, added back on every drag frame.
            bendGrabDx = XAtBeat(handleNote.StartBeats + handleNote.Bend[index].Beats) - relX;
            bendGrabDy = RowCenterY(handleNote.Pitch + handleNote.Bend[index].Semitones) - relY;
            roll.CapturePointer();

            return;
        }

        // A diamond press never counts toward a double-click.
        if (handleNote is not null && onTension)
        {
            lastNotePressId = Guid.Empty;
            mode = DragMode.BendTension;
            dragNoteId = handleNote.Id;
            bendDragIndex = index;
            bendTensionStart = handleNote.Bend[index].Curvature;
            // Curvature is measured from this y, not from the previous frame.
            bendPressY = relY;
            roll.CapturePointer();

            return;
        }

        Note bodyNote = HitBendBody(beat, relY);

        // A first press on a curve, or a second one too late to be a double-click, drags the
        // stretch under the pointer.
        if (bodyNote is not null && !IsBendBodyDoubleClick(bodyNote))
        {
            lastBendBodyPressId = bodyNote.Id;
            lastBendBodyPressTick = Environment.TickCount;
            lastNotePressId = Guid.Empty;

            // Sounds the bent pitch at the pressed beat, with the beat held inside the note.
            float pressPitch = bodyNote.Pitch + BendCurve.Offset(bodyNote.Bend, Math.Clamp(beat - bodyNote.StartBeats, 0, bodyNote.LengthBeats));

            auditionPitch = (int)Math.Round(pressPitch);

            if (!LiveAudition.TryNoteOn(channel, song, pressPitch))
            {
                NoteAudition.PlayPreview(channel, song, pressPitch);
            }

            mode = DragMode.BendSegment;
            dragNoteId = bodyNote.Id;
            bendSegPressBeats = beat - bodyNote.StartBeats;
            bendSegPressY = relY;
            // -1 when no segment lies there, as when the note has no bend. The first real drag
            // then seeds one.
            bendDragIndex = BendCurve.SegmentAt(bodyNote.Bend, bendSegPressBeats);
            bendSegFrom = bendDragIndex < 0 ? null : CloneBend(bodyNote.Bend);
            roll.CapturePointer();

            return;
        }

        // The second press of a double-click on a curve adds a point there.
        if (bodyNote is not null)
        {
            lastNotePressId = Guid.Empty;
            lastBendBodyPressId = Guid.Empty;

            List<BendVertex> points = CloneBend(bodyNote.Bend);

            // A note with no bend gets level end points at 0 and at its length, so the new point
            // lies between them.
            if (points.Count == 0)
            {
                points.Add(new() { Beats = 0, Semitones = 0, Curvature = 0 });
                points.Add(new() { Beats = bodyNote.LengthBeats, Semitones = 0, Curvature = 0 });
            }

            double atBeats = Math.Clamp(beat - bodyNote.StartBeats, 0, bodyNote.LengthBeats);
            float semitones = OffsetForRow(bodyNote, relY);
            // Defaults to after the last point. Otherwise the new point goes before the first
            // point at or after its beat, which keeps the points in beat order.
            int insertAt = points.Count;

            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].Beats >= atBeats)
                {
                    insertAt = i;

                    break;
                }
            }

            points.Insert(insertAt, new() { Beats = atBeats, Semitones = semitones, Curvature = 0 });
            mode = DragMode.BendVertex;
            dragNoteId = bodyNote.Id;
            bendDragIndex = insertAt;
            // The new point is placed under the pointer, so there is no grab offset.
            bendGrabDx = 0;
            bendGrabDy = 0;
            // The point is inserted now, and the same press carries straight on as a point drag.
            history.Do(new SetNoteBendEdit(pattern.Id, bodyNote.Id, bodyNote.Bend, points));
            roll.CapturePointer();

            return;
        }

        // A press away from every point, diamond and curve only auditions. It never draws a note.
        lastNotePressId = Guid.Empty;
        StartAudition(rowPitch, double.NegativeInfinity);
        roll.CapturePointer();
    }

    // Starts sounding a row's pitch for as long as the button is held; a
    // press on the empty grid remembers its beat so travel can draw a note
    private void StartAudition(int rowPitch, double pressBeat)
    {
        // Entered even for a row outside 0 to 127, where nothing sounds, so the release still ends
        // the gesture.
        mode = DragMode.Audition;
        auditionPressBeat = pressBeat;

        if (rowPitch >= 0 && rowPitch <= 127)
        {
            auditionPitch = rowPitch;

            // Live jamming first, the held preview when that cannot play it
            if (!LiveAudition.TryNoteOn(channel, song, rowPitch))
            {
                NoteAudition.PlayHeldPreview(channel, song, rowPitch);
            }
        }
    }

    // The grabbed note's press-time entry among the dragged notes
    private (Guid, float, double) FindDragAnchor()
    {
        // The grabbed note's press-time entry, or the first entry when the grabbed note is not
        // among them.
        foreach ((Guid id, float pitch, double beat) in dragFrom)
        {
            if (id == dragNoteId)
            {
                return (id, pitch, beat);
            }
        }

        // dragFrom is never empty here, because MoveNote checks its count first.
        return dragFrom[0];
    }

    // Limits a group move so no dragged note leaves the pattern or the pitch range
    private (double, float) ClampGroupDelta(double deltaBeats, float deltaPitch)
    {
        List<NoteGroupMath.Member> members = new (dragFrom.Count);

        foreach ((Guid id, float pitch, double beats) in dragFrom)
        {
            // A note removed during the drag counts as zero length.
            members.Add(new(beats, FindNote(id)?.LengthBeats ?? 0, pitch));
        }

        (double deltaX, double deltaY) = NoteGroupMath.ClampGroupDelta(members, deltaBeats, deltaPitch, TotalBeats, 0, 127);

        // The pitch delta comes back as a double and is narrowed for the note's float pitch.
        return (deltaX, (float)deltaY);
    }

    // --------------------------------------------- Drag, release and scroll
    // Held presses: editing gestures respond while the button is held
    private void HandleHeld(ClickEventArgs args)
    {
        // Runs each frame while the left button stays down. The mode set by the press decides what
        // happens.
        float relX = args.RelativeMousePosition.X;
        float relY = args.RelativeMousePosition.Y;
        double beat = BeatAt(relX);

        // A press on a note becomes a move once the pointer travels far enough
        if (mode == DragMode.PendingNote && Vector2.Distance(pressScreen, args.GlobalMousePosition.AsXna) >= DragThresholdPixels)
        {
            // Once a press has become a move, its release no longer toggles the selection.
            mode = DragMode.MoveNote;
        }

        switch (mode)
        {
            case DragMode.Audition:
            {
                // Follows the pointer onto another pitch while the
                // button stays held down
                int pitch = RowPitchAt(relY);

                // A new pitch sounds only when the pointer enters another row, and only within 0
                // to 127.
                if (pitch != auditionPitch && pitch >= 0 && pitch <= 127)
                {
                    LiveAudition.NoteOff(auditionPitch);
                    auditionPitch = pitch;

                    if (!LiveAudition.TryNoteOn(channel, song, pitch))
                    {
                        NoteAudition.PlayHeldPreview(channel, song, pitch);
                    }
                }

                // A press on the empty grid becomes a new note once the
                // pointer travels half a grid cell, drawn as a ghost until
                // the release
                if (!double.IsNegativeInfinity(auditionPressBeat) && Math.Abs(beat - auditionPressBeat) > 0.125)
                {
                    // The held audition stops before drawing starts. The anchor is the earlier of
                    // the press and pointer beats, snapped down and kept low enough for one cell
                    // to fit, so in a 16-beat pattern the latest anchor is 15.75.
                    StopAudition();
                    mode = DragMode.CreateNote;
                    createAnchorBeats = Math.Clamp(PianoRollViewMath.SnapFloor(Math.Min(beat, auditionPressBeat), Snap), 0, Math.Max(0, TotalBeats - Snap));
                    // The ghost takes the row under the pointer now, which may differ from the
                    // pressed row, and the velocity last remembered from a velocity drag.
                    roll.GhostNote = new PianoRollNoteView
                    {
                        Id = Guid.NewGuid(),
                        Pitch = pitch,
                        StartBeats = createAnchorBeats,
                        LengthBeats = Snap,
                        Velocity = NewNoteVelocity.Current
                    };
                }

                break;
            }

            case DragMode.Velocity:
                DragVelocity(relY, args.GlobalMousePosition.AsXna);
                CursorManager.Use("MidiVelocity");

                break;

            case DragMode.CreateNote:
            {
                // At least one cell, rounded to the grid, and no further than the pattern's end.
                // From an anchor of 2 with the pointer at 3.1, the length is 1.0.
                double length = Math.Max(Snap, PianoRollViewMath.SnapRound(beat - createAnchorBeats, Snap));
                length = Math.Min(length, TotalBeats - createAnchorBeats);

                // The ghost is touched only when the length really changes.
                if (roll.GhostNote is not null && Math.Abs(roll.GhostNote.LengthBeats - length) > 1e-9)
                {
                    roll.GhostNote.LengthBeats = length;
                }

                break;
            }

            case DragMode.MoveNote:
            {
                // Every change the pointer makes is written as an edit straight away
                Note dragged = FindNote(dragNoteId);

                if (dragged is null || dragFrom.Count == 0)
                {
                    break;
                }

                (Guid anchorId, float anchorPitch, double anchorBeats) = FindDragAnchor();
                // The start rounds to the nearest cell while the grab point stays under the
                // pointer. With a grab offset of 0.5 and the pointer at 4.3, the start is 3.75.
                double newStart = PianoRollViewMath.SnapRound(beat - dragGrabOffsetBeats, Snap);
                // The row moves in whole semitones while the fraction above the row carries over.
                // A note at 60.25 grabbed on its own row and dragged to row 62 lands on 62.25.
                float newPitch = RowPitchAt(relY) - dragGrabRowOffset + (anchorPitch - (float)Math.Floor(anchorPitch));
                double deltaBeats = newStart - anchorBeats;
                float deltaPitch = newPitch - anchorPitch;
                (deltaBeats, deltaPitch) = ClampGroupDelta(deltaBeats, deltaPitch);

                // Every member takes the same clamped delta, so the group keeps its shape. It
                // stops as a whole at the pattern's edges and at pitches 0 and 127.
                List<ChangeNotesEdit.Move> moves = new (dragFrom.Count);
                bool changed = false;

                // Moves are computed from press-time positions, not current ones, so each frame
                // sets the move rather than adding to it.
                foreach ((Guid id, float oldPitch, double oldBeats) in dragFrom)
                {
                    Note member = FindNote(id);

                    if (member is null)
                    {
                        continue;
                    }

                    float pitch = oldPitch + deltaPitch;
                    double startBeat = oldBeats + deltaBeats;

                    changed |= Math.Abs(startBeat - member.StartBeats) > 1e-9 || Math.Abs(pitch - member.Pitch) > 1e-6;
                    moves.Add(new(id, member.Pitch, member.StartBeats, pitch, startBeat));
                }

                // A pointer that has not moved the notes writes no edit.
                if (changed && moves.Count > 0)
                {
                    history.Do(new ChangeNotesEdit(pattern.Id, moves,
                        moves.Count == 1 ? "move note" : "move " + moves.Count + " notes"));
                }

                // The grabbed note sounds again whenever it lands on another pitch
                float landed = dragged.Pitch;
                int landedMidi = (int)Math.Round(landed);

                // The grabbed note sounds again only when its rounded pitch changes and stays
                // within 0 to 127.
                if (landedMidi != auditionPitch && landedMidi >= 0 && landedMidi <= 127)
                {
                    LiveAudition.NoteOff(auditionPitch);
                    auditionPitch = landedMidi;

                    if (!LiveAudition.TryNoteOn(channel, song, landedMidi))
                    {
                        NoteAudition.PlayPreview(channel, song, landed);
                    }
                }

                break;
            }

            case DragMode.ResizeNote:
            {
                // The length snaps to the grid, at least one cell and no further than the pattern's end
                Note sized = FindNote(dragNoteId);

                if (sized is not null)
                {
                    double length = Math.Max(Snap, PianoRollViewMath.SnapRound(
                        beat - sized.StartBeats, Snap));
                    // A note starting at beat 15 of a 16-beat pattern can grow to 1 beat at most.
                    length = Math.Min(length, TotalBeats - sized.StartBeats);

                    if (Math.Abs(length - sized.LengthBeats) > 1e-9)
                    {
                        history.Do(new ChangeNoteEdit(pattern.Id, sized.Id,
                            sized.Pitch, sized.StartBeats, sized.LengthBeats,
                            sized.Pitch, sized.StartBeats, length));
                    }
                }

                break;
            }

            case DragMode.BendVertex:
            {
                // The end points keep to the note's ends; inner points stay between their neighbours
                Note note = FindNote(dragNoteId);

                if (note?.Bend is { Count: > 0 } bend && bendDragIndex < bend.Count)
                {
                    List<BendVertex> updated = CloneBend(bend);
                    BendVertex vertex = updated[bendDragIndex];
                    // The pointer plus the grab offset, as beats into the note, held inside the
                    // note.
                    double beats = Math.Clamp(BeatAt(relX + bendGrabDx) - note.StartBeats, 0, note.LengthBeats);

                    if (bendDragIndex == 0)
                    {
                        beats = 0;
                    }
                    else if (bendDragIndex == updated.Count - 1)
                    {
                        beats = note.LengthBeats;
                    }
                    else
                    {
                        // Inner points keep 0.01 beat from each neighbour so no two share a beat.
                        // Between neighbours at 0.5 and 1.0, a point stays within 0.51 to 0.99.
                        beats = Math.Max(beats, updated[bendDragIndex - 1].Beats + 0.01);
                        beats = Math.Min(beats, updated[bendDragIndex + 1].Beats - 0.01);
                    }

                    vertex.Beats = beats;
                    // OffsetForRow snaps the height to quarter semitones within 48 semitones
                    // either way.
                    vertex.Semitones = OffsetForRow(note, relY + bendGrabDy);
                    // Each frame writes a whole new bend built from a copy, so the previous edit's
                    // vertices stay as they were.
                    history.Do(new SetNoteBendEdit(pattern.Id, note.Id, note.Bend, updated));
                }
                break;
            }

            case DragMode.BendSegment:
            {
                // The stretch of the curve under the press moves with the pointer, points and all
                Note note = FindNote(dragNoteId);

                if (note is not null)
                {
                    double pointerBeats = BeatAt(relX) - note.StartBeats;
                    // Both contributions are measured from the press and applied to the press-time
                    // copy.
                    double contribution = pointerBeats - bendSegPressBeats;
                    // Vertical travel in rows, rounded to quarter semitones
                    float semitoneContribution = (float)Math.Round((bendSegPressY - relY) / rowHeight * 4) / 4;

                    // No bend yet: the first gesture seeds a two-
                    // vertex line from level zero, so the segment
                    // being dragged has somewhere to go
                    if (bendDragIndex < 0)
                    {
                        // A press that has not moved yet seeds nothing, so a plain click on an
                        // unbent note leaves it unbent.
                        if (Math.Abs(contribution) < 1e-9 && Math.Abs(semitoneContribution) < 1e-6)
                        {
                            break;
                        }

                        List<BendVertex> seeded = [new() { Beats = 0, Semitones = 0, Curvature = 0 }, new() { Beats = note.LengthBeats, Semitones = 0, Curvature = 0 }];

                        history.Do(new SetNoteBendEdit(pattern.Id, note.Id, note.Bend, seeded));
                        bendDragIndex = 0;
                        // The seeded line becomes the press-time bend, and index 0 is its only
                        // segment.
                        bendSegFrom = CloneBend(seeded);
                    }

                    if (bendSegFrom is not null && bendDragIndex + 1 < bendSegFrom.Count)
                    {
                        // The segment is always moved from the press-time copy by the total
                        // travel.
                        List<BendVertex> slid = BendCurve.MoveSegment(bendSegFrom, bendDragIndex, contribution, semitoneContribution, note.LengthBeats);

                        history.Do(new SetNoteBendEdit(pattern.Id, note.Id, note.Bend, slid));

                        // The audition follows the bent pitch at the
                        // pointer's time
                        float swapPitch = note.Pitch + BendCurve.Offset(slid, Math.Clamp(pointerBeats, 0, note.LengthBeats));
                        int swappedMidi = (int)Math.Round(swapPitch);

                        if (swappedMidi != auditionPitch && swappedMidi >= 0 && swappedMidi <= 127)
                        {
                            LiveAudition.NoteOff(auditionPitch);
                            auditionPitch = swappedMidi;

                            if (!LiveAudition.TryNoteOn(channel, song, swapPitch))
                            {
                                NoteAudition.PlayPreview(channel, song, swapPitch);
                            }
                        }
                    }
                }

                break;
            }

            case DragMode.BendTension:
            {
                // Vertical travel curves the segment, in the direction that follows its rise or fall
                Note note = FindNote(dragNoteId);

                if (note?.Bend is { Count: > 0 } bend && bendDragIndex + 1 < bend.Count)
                {
                    List<BendVertex> updated = CloneBend(bend);
                    float dragPixels = bendPressY - relY;
                    // On a rising or level segment, dragging up gives negative curvature; on a
                    // falling one, positive.
                    float tensionSign = updated[bendDragIndex + 1].Semitones >= updated[bendDragIndex].Semitones ? -1f : 1f;

                    // 80 pixels of travel change curvature by 1, clamped to -1 through 1. Dragging
                    // 40 pixels up on a rising segment that starts at 0 gives -0.5.
                    updated[bendDragIndex].Curvature = Math.Clamp(bendTensionStart + tensionSign * (dragPixels / 80f), -1f, 1f);
                    history.Do(new SetNoteBendEdit(pattern.Id, note.Id, note.Bend, updated));
                }
                break;
            }
        }
    }

    // Stops the audition tone
    private void StopAudition()
    {
        // Nothing sounding, nothing to stop.
        if (auditionPitch >= 0)
        {
            LiveAudition.NoteOff(auditionPitch);
            LoopPreview.Stop();
            auditionPitch = -1;
        }
    }

    /// <summary>
    /// Ends the left-button gesture in order: the sound stops, the mode finishes its work, then the
    /// mode returns to None and the edit gesture ends.
    /// </summary>
    private void HandleRelease(ClickEventArgs args)
    {
        // Only an audition also stops the preview loop. Other gestures release just the live note.
        if (mode is DragMode.Audition)
        {
            StopAudition();
        }
        else
        {
            LiveAudition.NoteOff(auditionPitch);
            auditionPitch = -1;
        }

        switch (mode)
        {
            case DragMode.PendingNote:
            {
                // A press on a note that never travelled toggles its selection
                if (selectedIds.Contains(dragNoteId))
                {
                    selectedIds.Remove(dragNoteId);
                }
                else
                {
                    selectedIds.Add(dragNoteId);
                }

                // Selection is not kept in the history, so the notes are redrawn here.
                SyncNotesFromPattern();
                break;
            }

            case DragMode.CreateNote:
                // The ghost becomes a real note, selected alone
                PianoRollNoteView ghost = roll.GhostNote;
                roll.GhostNote = null;

                if (ghost is not null && history is not null)
                {
                    // The new note keeps the ghost's id, so the selection set below matches it.
                    Note created = new()
                    {
                        Id = ghost.Id,
                        Pitch = ghost.Pitch,
                        StartBeats = ghost.StartBeats,
                        LengthBeats = ghost.LengthBeats,
                        Velocity = ghost.Velocity
                    };

                    history.Do(new AddNoteEdit(pattern.Id, created));
                    // The new note becomes the only selection.
                    selectedIds.Clear();
                    selectedIds.Add(created.Id);
                    SyncNotesFromPattern();
                }

                break;

            case DragMode.Velocity:
                EndVelocityDrag();

                break;

            case DragMode.MoveNote:
            case DragMode.ResizeNote:
            case DragMode.BendVertex:
            case DragMode.BendTension:
            case DragMode.BendSegment:
                // A gesture that travelled cannot be the first half of a double-click
                if (Vector2.Distance(pressScreen, args.GlobalMousePosition.AsXna) >= DragThresholdPixels)
                {
                    lastNotePressId = Guid.Empty;
                    lastBendBodyPressId = Guid.Empty;
                }

                if (mode is DragMode.BendSegment)
                {
                    bendSegFrom = null;
                }

                // A travelled gesture ends its run in the history here.
                history?.BreakCoalescing();

                break;
        }

        mode = DragMode.None;
        // Runs for every mode, closing the edit gesture HandlePress began.
        SongRepository.EndPatternEditGesture(this);
    }

    // ----------------------------------------------------------------- Zoom

    // The wheel: with Ctrl it changes the row height about the pitch under
    // the cursor; with Shift, or over the keyboard column, it scrolls the
    // pitches; elsewhere it zooms the beats about the cursor.
    private void HandleScroll(ScrollEventArgs args)
    {
        // 120 wheel units make one step, with the sign flipped: a delta of 120 gives -1, and -240
        // gives 2.
        float wheelDelta = -args.ScrollWheelDelta / 120f;

        // An event without a wheel change does nothing.
        if (wheelDelta == 0)
        {
            return;
        }

        KeyboardState keyboard = StaticResources.InputManager.CurrentKeyboardState;
        bool ctrl = keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl);
        bool shift = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
        // Scroll events give a global position, so the roll's on-screen position is subtracted.
        Vector2 windowPosition = roll.GetActualPosition().AsXna;
        float relX = args.GlobalMousePosition.X - windowPosition.X;
        float relY = args.GlobalMousePosition.Y - windowPosition.Y;
        bool overKeyboard = relX < KeyboardWidth;

        if (ctrl)
        {
            int anchorPitch = RowPitchAt(relY);

            // Each step scales the row height by 1.15, within 5 to 30. A 14-pixel row becomes 16.1
            // or 12.17.
            rowHeight = Math.Clamp(rowHeight * (float)Math.Pow(1.15, wheelDelta), MinRowHeight, MaxRowHeight);
            // Keeps the pitch under the pointer near the pointer: the top pitch is that pitch plus
            // the rows above it at the new height. Pitch 60 at y 70 with 14-pixel rows gives a top
            // of 65.
            roll.TopPitch = Math.Clamp(anchorPitch + (int)Math.Round(relY / rowHeight), MinTopPitch(), 127);
        }
        else if (shift || overKeyboard)
        {
            // Two pitches per step.
            roll.TopPitch = Math.Clamp(roll.TopPitch + (int)Math.Round(wheelDelta * 2), MinTopPitch(), 127);
        }
        else
        {
            (double zoomedFirst, float zoomedPpb) = PianoRollViewMath.ZoomAtX(firstBeat, pixelsPerBeat, Math.Pow(1.15, wheelDelta), relX - KeyboardWidth, TotalBeats, GridWidth, Math.Min(FitPixelsPerBeat, MaxPixelsPerBeat), MaxPixelsPerBeat);
            firstBeat = zoomedFirst; pixelsPerBeat = zoomedPpb;
        }

        // The roll, ruler and scrollbars follow at once rather than waiting for the next frame.
        SyncViewport();
    }

    // Right-drag draws a selection rectangle; with Shift it adds to the selection.
    private void BindMarquee()
    {
        roll.AddTrait<OnRightMousePress>().Set(new(args =>
        {
            marqueeDragging = false;
            marqueePressScreen = args.GlobalMousePosition.AsXna;
            // The anchor never lies over the keyboard column.
            marqueeAnchorX = Math.Max(KeyboardWidth, args.RelativeMousePosition.X);
            marqueeAnchorY = args.RelativeMousePosition.Y;
            marqueeAnchorBeat = BeatAt(marqueeAnchorX);
            marqueeAnchorPitch = RowPitchAt(marqueeAnchorY);
            roll.CaptureRightPointer();
        }));

        roll.AddTrait<OnRightMouseHeldDown>().Set(new(args =>
        {
            // Nothing is drawn or selected until the right button travels, so a plain right-click
            // changes no selection.
            if (!marqueeDragging && Vector2.Distance(marqueePressScreen, args.GlobalMousePosition.AsXna) < DragThresholdPixels)
            {
                return;
            }

            marqueeDragging = true;
            float endX = Math.Max(KeyboardWidth, args.RelativeMousePosition.X);
            float endY = args.RelativeMousePosition.Y;
            // The marquee is a child of the body, so roll coordinates are shifted by the roll's
            // position.
            Vector2 origin = roll.PositionTrait().Value().AsXna;

            marquee.PositionTrait().Set(new TVVector(origin.X + Math.Min(marqueeAnchorX, endX), origin.Y + Math.Min(marqueeAnchorY, endY)));
            marquee.SizeTrait().Set(new TVVector(Math.Abs(endX - marqueeAnchorX), Math.Abs(endY - marqueeAnchorY)));
            // The selection is worked out again from the anchor every frame. Without Shift,
            // shrinking the box drops notes it no longer touches; with Shift, notes once touched
            // stay.
            ApplyMarquee(BeatAt(endX), RowPitchAt(endY), IsShiftDown());
        }));

        roll.AddTrait<OnRightMouseRelease>().Set(new(_ =>
        {
            marqueeDragging = false;
            marquee.SizeTrait().Set(new TVVector(0, 0));
        }));
    }

    private void ApplyMarquee(double beatTo, int pitchTo, bool additive)
    {
        // Without Shift, the box replaces the selection.
        if (!additive)
        {
            selectedIds.Clear();
        }

        foreach (Note note in pattern.Notes)
        {
            if (PianoRollViewMath.NoteTouchesBox(note.StartBeats, note.LengthBeats, note.Pitch, marqueeAnchorBeat, beatTo, marqueeAnchorPitch, pitchTo))
            {
                selectedIds.Add(note.Id);
            }
        }

        SyncNotesFromPattern();
    }

    /// <summary>
    /// Reads the keyboard state directly, not through the input manager.
    /// </summary>
    private static bool IsShiftDown()
    {
        KeyboardState keyboard = Keyboard.GetState();

        return keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
    }

    // Ctrl+arrow keys: move the whole selection a semitone or a beat, without the
    // mouse. Refuses as one group if any note would leave the pattern.
    private void NudgeSelection(int semitones, double beats)
    {
        // No selection or no history means nothing to nudge.
        if (history is null || selectedIds.Count == 0)
        {
            return;
        }

        // Moves are collected first and written only if every selected note fits.
        List<ChangeNotesEdit.Move> moves = [];

        foreach (Note note in pattern.Notes)
        {
            if (selectedIds.Contains(note.Id))
            {
                float pitch = note.Pitch + semitones;
                double startBeat = note.StartBeats + beats;

                // The 1e-9 tolerance lets a note end exactly at the pattern's end. A note at beat
                // 15 with length 1 in a 16-beat pattern cannot move later.
                if (pitch < 0 || pitch > 127 || startBeat < 0 || startBeat + note.LengthBeats > TotalBeats + 1e-9)
                {
                    StatusBar.ShowTransient("That would move a note off the pattern");

                    return;
                }

                moves.Add(new(note.Id, note.Pitch, note.StartBeats, pitch, startBeat));
            }
        }

        if (moves.Count == 0)
        {
            return;
        }

        // Breaks before and after make the nudge a history step of its own.
        history.BreakCoalescing();
        history.Do(new ChangeNotesEdit(pattern.Id, moves,
            "nudge " + moves.Count + " note" + (moves.Count == 1 ? "" : "s")));
        history.BreakCoalescing();
        SyncNotesFromPattern();
    }

    private void SelectAllNotes()
    {
        selectedIds.Clear();

        foreach (Note note in pattern.Notes)
        {
            selectedIds.Add(note.Id);
        }

        SyncNotesFromPattern();
    }

    // Clears the pattern by selecting and deleting every note
    private void ClearAllNotes()
    {
        // The pattern ends up empty with nothing selected.
        SelectAllNotes();
        DeleteSelectedNotes();
    }

    /// <summary>
    /// The window's menu: a Pattern menu holding the note commands.
    /// </summary>
    public List<MenuItemModel> MenuSections()
        => [
            new() { Text = "Pattern", Icon = UIFont.Icon(UIFont.Symbol.MusicNote),
                SubItems =
                [
                    new() { Text = "Select all notes", Icon = UIFont.Icon(UIFont.Symbol.CheckSquare),
                        Shortcut = new(Keys.A, KeyboardModifiers.Ctrl), Action = _ => SelectAllNotes()
                    },
                    new() { Text = "Delete selected notes", Icon = UIFont.Icon(UIFont.Symbol.Trash), Shortcut = new(Keys.Delete), Action = _ => DeleteSelectedNotes() },
                    new() { Text = "Copy selected notes", Icon = UIFont.Icon(UIFont.Symbol.ClipboardDocument), Shortcut = new(Keys.C, KeyboardModifiers.Ctrl), Action = _ => CopySelection() },
                    new() { Text = "Cut selected notes", Icon = UIFont.Icon(UIFont.Symbol.Scissors), Shortcut = new(Keys.X, KeyboardModifiers.Ctrl), Action = _ => CutSelection() },
                    new() { Text = "Paste at the beat last clicked", Icon = UIFont.Icon(UIFont.Symbol.Clipboard), Shortcut = new(Keys.V, KeyboardModifiers.Ctrl), Action = _ => PasteAtCursor() },
                    new() { Text = "Duplicate selected notes", Icon = UIFont.Icon(UIFont.Symbol.ClipboardDocument), Shortcut = new(Keys.D, KeyboardModifiers.Ctrl), Action = _ => DuplicateSelection() },
                    new() { Text = "Clear all notes", Icon = UIFont.Icon(UIFont.Symbol.XMark), Action = _ => ClearAllNotes() },
                    new() { Text = "Clear bend on selected notes", Icon = UIFont.Icon(UIFont.Symbol.Percent), Action = _ => ClearBendOnSelection() },
                    new() { Text = "", Icon = null },
                    new() { Text = "Quantize...", Icon = UIFont.Icon(UIFont.Symbol.ArrowsTriangleCircle), Shortcut = new(Keys.Q, KeyboardModifiers.Ctrl), Action = _ => OpenNoteTiming(NoteTimingCommand.Quantize) },
                    new() { Text = "Swing...", Icon = UIFont.Icon(UIFont.Symbol.ArrowUpTurn), Action = _ => OpenNoteTiming(NoteTimingCommand.Swing) },
                    new() { Text = "Humanize...", Icon = UIFont.Icon(UIFont.Symbol.Sparkles), Action = _ => OpenNoteTiming(NoteTimingCommand.Humanize) },
                    new() { Text = "", Icon = null },
                    new() { Text = "Close piano roll", Icon = UIFont.Icon(UIFont.Symbol.Xmark), Shortcut = new(Keys.Escape), Action = _ => game.ClosePianoRoll() }
                ]
            }
        ];

    // Quantize, swing and humanize share one modal, working on the selection or the whole pattern
    private void OpenNoteTiming(NoteTimingCommand command)
    {
        if (history is null || pattern is null)
        {
            return;
        }

        // The modal receives the live selection. When the selection is empty, the command covers
        // the whole pattern.
        NoteTimingModal.Show(window, command, pattern, selectedIds, history, () => { });
    }

    private void ClearBendOnSelection()
    {
        if (history is null)
        {
            return;
        }

        int cleared = 0;

        // Each cleared bend is written as its own edit, split from the next by a break.
        foreach (Guid id in selectedIds)
        {
            Note note = FindNote(id);

            if (note?.Bend is not null)
            {
                history.Do(new SetNoteBendEdit(pattern.Id, note.Id, note.Bend, null));
                history.BreakCoalescing();
                cleared++;
            }
        }

        StatusBar.ShowTransient(cleared > 0 ? "Cleared bend on " + cleared + " note" + (cleared == 1 ? "" : "s") : "No bent notes selected");
    }

    // Delete: removes the selected notes as one edit
    private void DeleteSelectedNotes()
    {
        if (history is null || selectedIds.Count == 0)
        {
            return;
        }

        // A copy, because the set is cleared next.
        List<Guid> targets = [.. selectedIds];

        // Cleared before the edits, so the redraw from OnHistoryChanged shows nothing selected.
        selectedIds.Clear();

        List<IEdit> deletes = [];

        foreach (Guid id in targets)
        {
            // Ids of notes already gone are skipped.
            if (FindNote(id) is not null)
            {
                deletes.Add(new DeleteNoteEdit(pattern.Id, id));
            }
        }

        if (deletes.Count == 0)
        {
            return;
        }

        // One edit, so one Ctrl+Z restores the lot.
        history.BreakCoalescing();

        // A single delete is written as itself; several are wrapped in one composite.
        history.Do(deletes.Count == 1
            ? deletes[0]
            : new CompositeEdit("delete " + deletes.Count + " notes", deletes));

        history.BreakCoalescing();

        StatusBar.ShowTransient("Deleted " + deletes.Count + " note" + (deletes.Count == 1 ? "" : "s"));
    }

    // Ctrl+C: copies the selected notes to the note clipboard
    private void CopySelection()
    {
        List<Note> sources = [];

        foreach (Guid id in selectedIds)
        {
            if (FindNote(id) is Note found)
            {
                sources.Add(found);
            }
        }

        // The count actually copied decides the message; zero means nothing was selected.
        int copied = NoteClipboard.CopyFrom(sources);

        StatusBar.ShowTransient(copied == 0 ? "Select some notes first, then Ctrl+C" : "Copied " + copied + " note" + (copied == 1 ? "" : "s"));
    }

    // Ctrl+X: copy, then delete
    private void CutSelection()
    {
        if (selectedIds.Count == 0)
        {
            StatusBar.ShowTransient("Select some notes first, then Ctrl+X");

            return;
        }

        // Copy comes first, because the delete clears the selection.
        CopySelection();
        DeleteSelectedNotes();
    }

    // Adds the clipboard's notes at a beat and selects them
    private void PasteAt(double atBeats)
    {
        if (history is null || NoteClipboard.IsEmpty)
        {
            StatusBar.ShowTransient("Nothing copied yet");

            return;
        }

        // Notes come from the clipboard placed at the given beat.
        List<Note> pasted = NoteClipboard.PasteAt(atBeats);

        // The pasted notes replace the selection.
        selectedIds.Clear();

        foreach (Note note in pasted)
        {
            history.Do(new AddNoteEdit(pattern.Id, note));

            selectedIds.Add(note.Id);
        }

        history.BreakCoalescing();

        StatusBar.ShowTransient("Pasted " + pasted.Count + " note" + (pasted.Count == 1 ? "" : "s"));
    }

    /// <summary>
    /// Pastes at the beat of the last grid click, which is 0 before any click.
    /// </summary>
    private void PasteAtCursor() => PasteAt(lastClickBeats);

    // Ctrl+D: copies the selection and pastes it right after itself
    private void DuplicateSelection()
    {
        if (selectedIds.Count == 0)
        {
            StatusBar.ShowTransient("Select some notes first, then Ctrl+D");

            return;
        }

        CopySelection();

        // The start is read after the copy, so it follows the notes just copied.
        PasteAt(NoteClipboard.DuplicateStartBeats());
    }

    // --------------------------------------------------- History and render

    // Ctrl+Z: undo the last edit
    private void HandleUndoShortcut()
    {
        // With no history, ?. gives null, which is not false, so no message appears.
        if (history?.Undo() == false)
        {
            StatusBar.ShowTransient("Nothing to undo");
        }
    }

    private void Redo()
    {
        if (history?.Redo() == false)
        {
            StatusBar.ShowTransient("Nothing to redo");
        }
    }

    // Any change to the history redraws the notes, reindexes the renderer,
    // schedules the pattern's face and names an undo or redo
    private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
    {
        // Any edit - typed, dragged, undone, anything - means the drawn
        // waveforms may no longer match the notes beneath them
        RequestNoteWaveforms();

        SyncNotesFromPattern();

        // The renderer is reindexed and the pattern's face rescheduled after every history change.
        SongRepository.Renderer?.Reindex();
        SongRepository.SchedulePatternFace(pattern, channel);

        // Plain edits show no status; only undo and redo name the edit.
        switch (kind)
        {
            case EditHistoryChangeKind.Undone: StatusBar.ShowTransient("Undid: " + edit.Description); break;
            case EditHistoryChangeKind.Redone: StatusBar.ShowTransient("Redid: " + edit.Description); break;
        }
    }

    private void RequestNoteWaveforms()
    {
        if (pattern is null || channel is null)
        {
            return;
        }

        // The generation is read before the request. When it matches the one the waveforms were
        // cut from, the kept slices stand; a raise during the request is caught by Update's
        // comparison.
        int generation = NoteWaveformRenders.Generation;
        NoteWaveforms rendered = NoteWaveformRenders.Request(pattern, channel);

        if (generation == noteWaveformGeneration)
        {
            return;
        }

        noteWaveformGeneration = generation;
        noteWaveforms.Clear();

        // With no render, silence or a zero-length bar, the waveforms stay empty and the notes are
        // redrawn without them.
        if (rendered is null || rendered.Peak <= 0 || rendered.BarFrames <= 0)
        {
            SyncNotesFromPattern();

            return;
        }

        // With 4 beats to a bar and 96000 frames to a bar, one frame is 1/24000 of a beat and a
        // 128-frame column is about 0.00533 beats.
        double beatsPerFrame = PatternBeats.PerBar / (double)rendered.BarFrames;

        // Each waveform column covers 128 rendered frames
        noteWaveformColumnBeats = 128 * beatsPerFrame;

        // Scaled so the loudest peak reaches 1
        float scale = 1 / rendered.Peak;

        foreach (Note note in pattern.Notes)
        {
            // A note with no slice in the render, or one with no columns, draws without a
            // waveform.
            if (!rendered.Notes.TryGetValue(note.Id, out NoteWaveform wave) || wave.Columns == 0)
            {
                continue;
            }

            // Each value is multiplied by 1 / Peak into a new array, so the render's own arrays
            // are left as they are.
            float[] normalised = new float[wave.MinMax.Length];

            for (int i = 0; i < normalised.Length; i++)
            {
                normalised[i] = wave.MinMax[i] * scale;
            }

            // The start is kept relative to the note. SyncNotesFromPattern adds the note's current
            // start back, so a moved note carries its waveform along until the next cut.
            noteWaveforms[note.Id] = (normalised, wave.StartFrame * beatsPerFrame - note.StartBeats);
        }

        SyncNotesFromPattern();
    }

    // The note snapshots the canvas draws, rebuilt from the pattern on
    // every change whether made here or elsewhere
    private void SyncNotesFromPattern()
    {
        // Rebuilt whole on every call; the selection flag and waveform are read fresh for each
        // note.
        List<PianoRollNoteView> views = new (pattern.Notes.Count);

        foreach (Note note in pattern.Notes)
        {
            PianoRollNoteView view = new ()
            {
                Id = note.Id,
                Pitch = note.Pitch,
                StartBeats = note.StartBeats,
                LengthBeats = note.LengthBeats,
                Velocity = note.Velocity,
                Selected = selectedIds.Contains(note.Id)
            };

            if (noteWaveforms.TryGetValue(note.Id, out (float[] MinMax, double StartBeats) wave))
            {
                view.Waveform = wave.MinMax;
                view.WaveformStartBeats = note.StartBeats + wave.StartBeats;
                view.WaveformColumnBeats = noteWaveformColumnBeats;
            }

            if (note.Bend is { Count: > 0 })
            {
                // The sampled offsets draw the curve, and the copied points draw the handles.
                view.BendOffsets = BendCurve.Sample(note.Bend, note.LengthBeats);
                List<PianoRollBendPointView> anchors = new (note.Bend.Count);

                foreach (BendVertex vertex in note.Bend)
                {
                    anchors.Add(new() { Beats = vertex.Beats, Semitones = vertex.Semitones, Curvature = vertex.Curvature });
                }

                view.BendPoints = anchors;
            }

            views.Add(view);
        }

        roll.Notes = views;
    }

    /// <summary>
    /// The left-button gesture in progress. Set by HandlePress, changed in HandleHeld, and cleared
    /// by HandleRelease or SetEditMode.
    /// </summary>
    private enum DragMode
    {
        None,
        Audition,
        /// <summary>
        /// A press on a note that has not yet travelled; it becomes MoveNote, or toggles the
        /// selection on release.
        /// </summary>
        PendingNote,
        CreateNote,
        MoveNote,
        ResizeNote,
        BendVertex,
        BendTension,
        BendSegment,
        Velocity
    }

    /// <summary>
    /// The active tool, switched by Tab or the toolbar.
    /// </summary>
    private enum EditMode
    {
        Notes,
        Bend
    }
}
