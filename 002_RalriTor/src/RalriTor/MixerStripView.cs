/*
 * Builds one fixed-size strip per song channel inside the given panel, and lays the strips out as
 * a grid that wraps to the panel width. Each strip has a name, a color swatch, a volume knob with
 * a percent label and a VU meter, plus mute and solo chips on every channel but the Master. Knob
 * drags and chip clicks become edits pushed through the edit history. SyncFromSong copies model
 * state back into the controls, using the syncing flag so that setting knob values from code
 * records no edit. Update, called repeatedly, feeds the renderer's peak levels into each strip's
 * meter through that strip's peak-pair index.
 */
namespace RalriTor;

using System;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

/// <summary>
/// The Mixer's 1×(channels) strip grid: each strip has a volume dial, a VU meter, and
/// mute/solo buttons on every channel but the Master. These controls change the song
/// model through the edit history (§The mixer).
/// </summary>
public class MixerStripView
{
    public const int CellWidth = 92;
    public const int CellHeight = 116;

    private static Color NameColor => GustUI.Resources.StaticResources.Theme.BodyText;
    private static Color ValueColor => GustUI.Resources.StaticResources.Theme.SecondaryText;
    private static Color ToggleOffFill => GustUI.Resources.StaticResources.Theme.SurfaceRaised;
    private static Color ToggleBorder => GustUI.Resources.StaticResources.Theme.SurfaceBorder;
    private static Color MuteOnFill => GustUI.Resources.StaticResources.Theme.AccentMuteOn;
    private static readonly Color SoloOnFill = new Color(196, 168, 60);
    private static Color MuteOffText => GustUI.Resources.StaticResources.Theme.SecondaryText;

    private readonly SequencerModel model;
    private readonly EditHistory? history;
    /// <summary>
    /// Cache of the label texts for 0% to 100%, indexed by percent and filled lazily by
    /// SetValueText, so each percentage text object is created once and then reused.
    /// </summary>
    private readonly TVText[] percentTexts = new TVText[101];
    private readonly TVFillRoundedColor toggleOffFill = new(() => ToggleOffFill, rounding: 0,
        outlineColorProvider: () => ToggleBorder, outlineThickness: 1);
    private readonly TVFillRoundedColor muteOnFill = new(() => MuteOnFill, rounding: 0,
        outlineColorProvider: () => ToggleBorder, outlineThickness: 1);
    private readonly TVFillRoundedColor soloOnFill = new(() => SoloOnFill, rounding: 0,
        outlineColorProvider: () => ToggleBorder, outlineThickness: 1);
    private readonly TVColor toggleOffText = new(() => MuteOffText);
    private readonly TVColor toggleOnText = new(Color.White);
    private readonly TVFont fontMain;
    private readonly TVFont fontSmall;
    private readonly StripCell[] cells;

    private static TVFillRoundedColor CellRoundedFill => new(() => GustUI.Resources.StaticResources.Theme.SurfaceRaised, rounding: 0,
        outlineColorProvider: () => GustUI.Resources.StaticResources.Theme.SurfaceBorder, outlineThickness: 1);

    /// <summary>
    /// Starts empty and is reallocated in Update whenever it holds fewer than two floats per
    /// renderer peak pair; it never shrinks.
    /// </summary>
    private float[] peakBuffer = [];
    /// <summary>
    /// True while code assigns a knob value, so HandleVolumeChanged ignores the callback that
    /// assignment triggers instead of recording a volume edit.
    /// </summary>
    private bool syncing;
    private readonly System.Diagnostics.Stopwatch doubleClickClock = new();
    /// <summary>
    /// Double-click state is shared by all strips; -1 means no click has been seen yet, so a first
    /// click can never match a row.
    /// </summary>
    private int lastClickRow = -1;
    private readonly Action<Guid>? openModuleEditor;

    public MixerStripView(FilledRectangleElement panel, SequencerModel model, EditHistory? history,
        TVFont fontMain, TVFont fontSmall, Action<Guid>? openModuleEditor = null)
    {
        this.model = model;
        this.history = history;
        this.fontMain = fontMain;
        this.fontSmall = fontSmall;
        this.openModuleEditor = openModuleEditor;

        // Non-master channels get consecutive peak pairs in row order. For channels A, Master, B
        // this gives A=0 and B=1, and the second pass then gives Master=2. With no song loaded,
        // every PeakPair stays 0.
        this.cells = new StripCell[model.ChannelCount];
        int peakPair = 0;
        for (int row = 0; row < model.ChannelCount; row++)
        {
            this.cells[row] = this.BuildCell(panel, row);
            if (model.Song is not null && !model.Song.Channels[row].IsMaster)
                this.cells[row].PeakPair = peakPair++;
        }
        // the Master strip shows the final output's own meter (§The mixer, "its own
        // VU meter") — the peak pair after every other channel's.
        if (model.Song is not null)
        {
            // This second pass must run after the loop above, because the Master's pair index is
            // only known once every other channel has been counted.
            for (int row = 0; row < model.ChannelCount; row++)
            {
                if (model.Song.Channels[row].IsMaster)
                    this.cells[row].PeakPair = peakPair;
            }
        }

        // BuildCell sets only the knob and the label, so this call is what first paints the mute
        // and solo chips from the channel state.
        this.SyncFromSong();
    }

    private Channel? ChannelAt(int row)
        => this.model.Song is null ? null : this.model.Song.Channels[row];

    private StripCell BuildCell(FilledRectangleElement panel, int row)
    {
        var cell = new StripCell();
        bool isMaster = this.ChannelAt(row)?.IsMaster == true;

        cell.Cell = new FilledRectangleElement(
            0, 0, CellWidth - 4, CellHeight - 4,
            fill: CellRoundedFill, rounding: 0, shadowColor: null);
        panel.AddChild(cell.Cell, "strip" + row);
        if (this.openModuleEditor is not null)
        {
            // The release handler exists only when an editor callback was supplied. It checks the
            // channel again on every click, so a song swapped in later is read fresh.
            cell.Cell.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                Channel? channel = this.ChannelAt(row);
                // Clicks on non-module channels are ignored, and so are clicks at Y 88 or lower in
                // the strip, which is the band where the mute and solo chips sit at y 90.
                if (channel is null || !channel.IsModuleChannel() || args.RelativeMousePosition.Y >= 88)
                    return;
                // A double click is a second release on the same row within 400 ms. The clock
                // restarts on every accepted release, so a third quick click also counts as a
                // double click.
                bool isDoubleClick = this.lastClickRow == row
                    && this.doubleClickClock.IsRunning
                    && this.doubleClickClock.ElapsedMilliseconds <= 400;
                this.lastClickRow = row;
                this.doubleClickClock.Restart();
                if (isDoubleClick)
                    this.openModuleEditor(channel.Id);
            }));
            if (this.ChannelAt(row)?.IsModuleChannel() == true)
                TooltipElement.Attach(cell.Cell, "Module channel (double-click to open the module builder)");
        }

        TextElement nameText = this.MakeText(
            this.model.ChannelNames[row], this.fontMain, new TVColor(() => NameColor), 84);
        nameText.ElementTrait<PositionTrait>().Set(new TVVector(2, 2));
        nameText.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.LEFT });
        cell.Cell.AddChild(nameText, "name");

        // A small swatch of the channel's identifying color (§The mixer).
        var swatch = new FilledRectangleElement(
            4, 22, 8, 8,
            fill: new TVFillSolidColor(this.model.RowColors[row]),
            rounding: 0, shadowColor: null);
        cell.Cell.AddChild(swatch, "swatch");

        // A volume dial (white pointer, §The mixer).
        cell.Knob = new KnobElement
        {
            DragRangePixels = 150,
            FaceColor = new Color(54, 54, 66),
            PointerColor = Color.White,
        };
        cell.Knob.ElementTrait<CursorTrait>().Set(new TVText("VolumeFader"));
        cell.Knob.ElementTrait<PositionTrait>().Set(new TVVector(8, 26));
        cell.Knob.ElementTrait<SizeTrait>().Set(new TVVector(44, 44));
        cell.Cell.AddChild(cell.Knob, "dial");
        TooltipElement.Attach(cell.Knob, "Channel volume (drag up/down)");

        cell.ValueText = this.MakeText("", this.fontSmall, new TVColor(() => ValueColor), 56);
        cell.ValueText.ElementTrait<PositionTrait>().Set(new TVVector(2, 72));
        cell.ValueText.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.LEFT });
        cell.Cell.AddChild(cell.ValueText, "value");

        cell.Vu = new VuMeterElement();
        cell.Vu.ElementTrait<PositionTrait>().Set(new TVVector(62, 24));
        cell.Vu.ElementTrait<SizeTrait>().Set(new TVVector(20, 64));
        cell.Cell.AddChild(cell.Vu, "vu");

        int captureRow = row;
        // The knob reports through the row copy. HandleVolumeChanged then writes the edit and
        // updates this strip's percent label.
        cell.Knob.OnValueChanged = v => this.HandleVolumeChanged(captureRow, v);
        // One undo step per drag (§The mixer).
        cell.Knob.OnDragCompleted = _ => this.history?.BreakCoalescing();

        if (!isMaster)
        {
            // Mute and solo each get their own small fixed-size button (§The mixer).
            (cell.MuteButton, cell.MuteText) = this.BuildToggle(cell.Cell, 8, "M", "mute-" + row, "Mute channel");
            (cell.SoloButton, cell.SoloText) = this.BuildToggle(cell.Cell, 34, "S", "solo-" + row, "Solo channel");
            cell.MuteButton.AddTrait<CursorTrait>().Set(new TVText("Mute"));
            cell.SoloButton.AddTrait<CursorTrait>().Set(new TVText("Solo"));
            cell.MuteButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => this.ToggleMute(captureRow)));
            cell.SoloButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => this.ToggleSolo(captureRow)));
        }

        // Falls back to 0.75 when there is no song. The syncing flag around the assignment keeps
        // this initial value from becoming an edit.
        float volume = this.ChannelAt(row)?.MixerVolume ?? 0.75f;
        this.syncing = true;
        cell.Knob.Value = volume;
        this.syncing = false;
        this.SetValueText(cell, volume);
        return cell;
    }

    private (FilledRectangleElement Border, TextElement Text) BuildToggle(FilledRectangleElement parent, int x, string label,
        string name, string tooltip)
    {
        // Places a 22×18 chip at y 90 at the given x. The mute chip sits at x 8 and the solo chip
        // at x 34.
        return StateChip.Build(parent, x, 90, 22, 18, label, this.fontSmall, name, tooltip);
    }

    private TextElement MakeText(string text, TVFont font, TVColor color, float width)
    {
        // The label is single-line and 20 px tall. Its width is chosen by the caller: 84 px for
        // the channel name and 56 px for the value.
        var element = new TextElement { WordWrap = false };
        element.ElementTrait<TextTrait>().Set(new TVText(text));
        element.ElementTrait<FontTrait>().Set(font);
        element.ElementTrait<ForegroundColorTrait>().Set(color);
        element.ElementTrait<SizeTrait>().Set(new TVVector(width, 20));
        return element;
    }

    private void HandleVolumeChanged(int row, float value)
    {
        // Programmatic knob updates end here. The caller refreshes the label itself.
        if (this.syncing)
            return;
        var channel = this.ChannelAt(row);
        if (channel is not null && this.history is not null)
        {
            // Each applied change is an edit (§The mixer).
            this.history.Do(new SetChannelVolumeEdit(channel.Id, channel.MixerVolume, value));
        }
        this.SetValueText(this.cells[row], value);
    }

    private void ToggleMute(int row)
    {
        var channel = this.ChannelAt(row);
        if (channel is null || this.history is null)
            return;
        // The new mute state is the negation of the current one. The chip is not repainted here;
        // it changes when SyncFromSong runs.
        this.history.Do(new SetChannelMuteEdit(channel.Id, channel.IsMuted, !channel.IsMuted));
    }

    private void ToggleSolo(int row)
    {
        var channel = this.ChannelAt(row);
        if (channel is null || this.history is null)
            return;
        this.history.Do(new SetChannelSoloEdit(channel.Id, channel.IsSolo, !channel.IsSolo));
    }

    /// <summary>Refresh every control from the song model (after an undo/redo elsewhere).</summary>
    public void SyncFromSong()
    {
        // Rows whose channel cannot be resolved, as when no song is loaded, keep their current
        // control state.
        for (int row = 0; row < this.cells.Length; row++)
        {
            var channel = this.ChannelAt(row);
            if (channel is null)
                continue;
            var cell = this.cells[row];
            this.syncing = true;
            cell.Knob.Value = channel.MixerVolume;
            this.syncing = false;
            this.SetValueText(cell, channel.MixerVolume);
            if (cell.MuteButton is not null)
                StateChip.Paint(cell.MuteButton, cell.MuteText, channel.IsMuted, StateChip.MuteOn);
            if (cell.SoloButton is not null)
                StateChip.Paint(cell.SoloButton, cell.SoloText, channel.IsSolo, StateChip.SoloOn);
        }
    }

    private void SetValueText(StripCell cell, float value)
    {
        // The value becomes a rounded, clamped percent. For example, 0.754 gives 75.4, which
        // rounds to 75 and shows "75%", while 1.3 gives 130 and is clamped to 100.
        int percent = Math.Clamp((int)Math.Round(value * 100f), 0, 100);
        this.percentTexts[percent] ??= new TVText(percent + "%");
        cell.ValueText.ElementTrait<TextTrait>().Set(this.percentTexts[percent]);
    }

    /// <summary>Stream the renderer's per-channel peaks into every VU meter.</summary>
    public void Update()
    {
        // Without audio or a renderer the meters are not touched, so they keep their last levels.
        if (!this.model.HasAudio || SongRepository.Renderer is null)
            return;
        int pairCount = SongRepository.Renderer!.PeakChannelCount;
        // The buffer holds two floats per pair, so 5 pairs need 10 floats.
        if (this.peakBuffer.Length < pairCount * 2)
            this.peakBuffer = new float[pairCount * 2];
        // When playback is stopped the buffer is zeroed, so every meter drops to zero instead of
        // freezing on its last peak.
        if (Audio.SongAudioBridge.IsPlaying)
            Audio.SongAudioBridge.CopyChannelPeaks(this.peakBuffer);
        else
            Array.Clear(this.peakBuffer, 0, this.peakBuffer.Length);
        for (int row = 0; row < this.cells.Length; row++)
        {
            int index = this.cells[row].PeakPair * 2;
            // A strip whose pair lies beyond what the renderer reports is skipped rather than read
            // out of range.
            if (index + 1 < this.peakBuffer.Length)
                this.cells[row].Vu.SetLevels(this.peakBuffer[index], this.peakBuffer[index + 1]);
        }
    }

    /// <summary>Arranges the strips for the current panel width. Returns the cell grid's
    /// natural section size (one column wide when the panel is too narrow).</summary>
    public Vector2 Layout(float panelWidth)
    {
        // Columns are the number of whole 92 px cells that fit after 12 px of margin, clamped
        // between 1 and the cell count. For example, a 400 px panel gives 388/92 = 4.2, so 4
        // columns; rows is then the ceiling of cells divided by columns.
        int columns = Math.Max(1, Math.Min(this.cells.Length, (int)((panelWidth - 12) / CellWidth)));
        int rows = (this.cells.Length + columns - 1) / columns;
        for (int row = 0; row < this.cells.Length; row++)
        {
            // Cells fill each row left to right from a 6 px margin; row / columns picks the grid
            // line.
            this.cells[row].Cell.ElementTrait<PositionTrait>().Set(new TVVector(
                6 + (row % columns) * CellWidth, 6 + (row / columns) * CellHeight));
        }

        // For example, 6 cells in 4 columns make 2 rows and return 376 × 240.
        return new Vector2(columns * CellWidth + 8, rows * CellHeight + 8);
    }

    /// <summary>
    /// Holds one strip's elements. BuildCell sets the null! fields, while the mute and solo fields
    /// stay null on the Master strip.
    /// </summary>
    private sealed class StripCell
    {
        public FilledRectangleElement Cell = null!;
        public KnobElement Knob = null!;
        public VuMeterElement Vu = null!;
        public TextElement ValueText = null!;
        public FilledRectangleElement? MuteButton, SoloButton;
        public TextElement? MuteText, SoloText;
        /// <summary>
        /// Index of this strip's peak pair; Update reads peakBuffer at PeakPair*2 and PeakPair*2+1.
        /// </summary>
        public int PeakPair;
    }
}
