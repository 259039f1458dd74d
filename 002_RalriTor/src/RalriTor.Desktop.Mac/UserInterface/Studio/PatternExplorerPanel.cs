/*
 * Shows a panel of draggable, previewable tiles with three tabs. The first tab holds the selected
 * channel's pattern bank, or its pack loops when it has no patterns, or a trick browser while an
 * automation lane is selected. The second holds the song's wave bank, and the third embeds a
 * sample browser. UpdateFrame must run every tick; it rebuilds every tile whenever a text
 * signature of the visible state or the content size changes, and otherwise only refreshes
 * waveforms and preview overlays. Folder, pattern and bank edits go through the shared EditHistory
 * and are followed by an immediate rebuild. Drags are tracked in a small press/drag state and
 * reported through the DragMoved, DragDropped and PlaceRequested callbacks, and previews are
 * mirrored on tiles by one PreviewFeedback instance.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Services;
using GustUI.Traits;
using GustUI.TraitValues;
using RalriTor.Data;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RalriTor;

/// <summary>
/// One instance owns one explorer, but activeTab, both search strings and trickSpeed are static, so
/// they survive panel rebuilds and reopenings and are shared by every instance.
/// </summary>
public class PatternExplorerPanel
{
    /// <summary>
    /// Initial height of the modal; BuildPanel lets it be resized down to 170 and up from there.
    /// </summary>
    public const float PanelHeight = 330;
    private const int TabHeight = 26;
    private const int RowHeight = 18;
    private const int ColumnGap = 6;
    /// <summary>
    /// A press becomes a drag once the pointer has moved this many pixels from where it went down;
    /// a release before that counts as a click and previews the tile.
    /// </summary>
    private const float DragStartPixels = 8;
    /// <summary>
    /// Width of pattern, pack-loop and bank tiles; their waveform or note miniature is drawn at x 6
    /// with width 188, leaving 6 pixels on each side.
    /// </summary>
    private const int TileWidth = 200;
    
    /// <summary>
    /// Theme colours are read through properties, and the TVColor lambdas that use them re-read
    /// them, so a theme switch shows up without rebuilding tiles.
    /// </summary>
    private static Microsoft.Xna.Framework.Color RowText => GustUI.Resources.StaticResources.Theme.BodyText;

    private static Microsoft.Xna.Framework.Color RowTextDim => GustUI.Resources.StaticResources.Theme.SecondaryText;

    private static Microsoft.Xna.Framework.Color Accent => GustUI.Resources.StaticResources.Theme.AccentSelection;

    private static readonly TVFillSolidColor RowClear = new(Microsoft.Xna.Framework.Color.Transparent);

    /// <summary>
    /// A new font value on each access: the theme's symbol family at the small UI size, with no
    /// border, used for glyph buttons.
    /// </summary>
    private static TVFont IconFont => new TVFont
    {
        Family = GustUI.Resources.StaticResources.Theme.SymbolFont.Family,
        Size = GustUI.Resources.StaticResources.Theme.UiFontSmall.Size,
        Border = 0
    };

    /// <summary>
    /// Raised-surface fill with a 1-pixel border, both read from the theme through lambdas; each
    /// access makes a new fill for the button that asks for it.
    /// </summary>
    private static TVFillRoundedColor ButtonFill => new(
        () => GustUI.Resources.StaticResources.Theme.SurfaceRaised,
        0,
        () => GustUI.Resources.StaticResources.Theme.SurfaceBorder,
        1);
    private readonly WindowElement window;
    private readonly SequencerModel model;
    private readonly EditHistory history;
    private readonly TVFont fontMain;
    private readonly TVFont fontSmall;
    /// <summary>
    /// Queried on each use rather than cached, so tiles, signatures and filters follow whatever the
    /// channel strip has selected right now.
    /// </summary>
    private readonly Func<Channel?> selectedChannel;
    /// <summary>
    /// Replaced by each BuildPanel and by HandleContentRehosted when the content moves into another
    /// modal, so Close and RaiseWithoutActivating act on the current host.
    /// </summary>
    private ModalWindowElement? modal;
    private FilledRectangleElement? content;
    private FilledRectangleElement? tabStrip;
    private PlayInTimeControl? playInTime;
    /// <summary>
    /// Null means the tab labels have not been synced since the last BuildPanel, which forces
    /// SyncTrickTabs to apply the current mode once even if it matches the previous one.
    /// </summary>
    private bool? tabsShowTricks;
    private readonly string[] tabNames = ["Patterns", "Wave bank", "Samples"];
    private readonly List<FilledRectangleElement> tabButtons = [];
    private readonly List<TextElement> tabLabels = [];
    /// <summary>
    /// 0 is Patterns (or Tricks), 1 is Wave bank, and any other value builds the Samples tab,
    /// matching the default branch in ReflowAndRebuild.
    /// </summary>
    private static int activeTab;
    private FilledRectangleElement? body;
    /// <summary>
    /// Recreated on every rebuild of the Samples tab; UpdateFrame drives it only while activeTab is
    /// 2.
    /// </summary>
    private WaveBrowser? sampleBrowser;
    private TextFieldElement? searchField;
    private const int SearchWidth = 220;

    /// <summary>
    /// Wired to the channel strip's +: drop the payload into a channel and drag it immediately.
    /// </summary>
    public Action<ExplorerDragPayload>? PlaceRequested;
    /// <summary>
    /// Compared each frame together with lastSignature; a resize alone is enough to trigger a full
    /// rebuild.
    /// </summary>
    private Vector2 lastModalSize;
    /// <summary>
    /// Every waveform element made by AddWave in the current build, with its source id; cleared on
    /// each rebuild and walked by UpdateWaveforms.
    /// </summary>
    private readonly List<(Selbevex.Audio.WaveformSourceId id, WaveformElement element)> waves = [];
    /// <summary>
    /// Converted waveform data per source, reused until the peaks cache hands out a new generation
    /// for that id.
    /// </summary>
    private readonly Dictionary<Selbevex.Audio.WaveformSourceId, WaveformData> waveData = [];
    /// <summary>
    /// Peaks generation each entry of waveData was built from; a mismatch makes UpdateWaveforms
    /// convert the peaks again.
    /// </summary>
    private readonly Dictionary<WaveformSourceId, int> waveGenerations = new();
    /// <summary>
    /// Reset to -1 by each rebuild so the version check in UpdateWaveforms does not skip the
    /// waveform elements that were just created.
    /// </summary>
    private int lastPeaksVersion = -1;
    /// <summary>
    /// Holds the playhead overlays, stop badges and waveforms registered under preview keys for the
    /// current build; cleared with the tiles.
    /// </summary>
    private readonly PreviewFeedback feedback = new();
    /// <summary>
    /// Horizontal pixel offset subtracted from every tile x in TileAt. Changing it does not move
    /// tiles; it clears lastSignature so the next frame rebuilds them at the new offset.
    /// </summary>
    private float stripScroll;
    /// <summary>
    /// Clearing this to "" forces a rebuild on the next UpdateFrame, because every signature
    /// BuildSignature returns starts with a prefix such as "p:" and so never equals it.
    /// </summary>
    private string lastSignature = "";

    /// <summary>
    /// Set by a press on a tile and cleared on release; while it is set, UpdateFrame does no work
    /// at all.
    /// </summary>
    private ExplorerDragPayload? pendingDrag;
    /// <summary>
    /// Becomes true once the pointer has moved at least DragStartPixels from dragPressScreen, and
    /// stays true until release.
    /// </summary>
    private bool dragging;
    private Vector2 dragPressScreen;

    /// <summary>
    /// Fires while a drag is in progress with the cursor's screen position; the canvas turns it
    /// into a drop guide (or a "won't fit" note) without anything having been moved.
    /// </summary>
    public Action<ExplorerDragPayload, Vector2>? DragMoved;
    private TVFileDrop? fileDrop;

    /// <summary>
    /// Stored so that BuildPanel can attach it to each freshly built content; when content already
    /// exists and the value is not null, the trait is attached right away too.
    /// </summary>
    public TVFileDrop? FileDrop
    {
        get => fileDrop;
        set
        {
            fileDrop = value;
            if (content is not null && value is not null)
                content.AddTrait<FileDropTrait>().Set(value);
        }
    }
    /// <summary>
    /// Raised with the payload and the screen position when a drag is released, unless
    /// TryDropOnFolderTab consumed the drop; Samples-tab drops are forwarded here as well.
    /// </summary>
    public Action<ExplorerDragPayload, Vector2>? DragDropped;

    /// <summary>
    /// The automation lane the canvas is thinking about right now. While one exists the
    /// Patterns tab becomes the trick browser.
    /// </summary>
    public Func<AutomationLane?>? SelectedLane;
    /// <summary>
    /// Read into the trick heading and into the trick-mode signature, so a label change rebuilds
    /// the tab.
    /// </summary>
    public Func<string?>? SelectedLaneLabel;
    /// <summary>
    /// Width of trick tiles, and also of the record and add buttons on the Wave bank tab.
    /// </summary>
    private const int TrickTileWidth = 132;
    /// <summary>
    /// Set when the content lost its host through HandleContentRehosted; the next Open then
    /// rebuilds the panel instead of re-adding the old modal.
    /// </summary>
    private bool closedWithTab;
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Builds the panel's element tree at once but does not show it; the modal is only added to the
    /// window by Open.
    /// </summary>
    public PatternExplorerPanel(WindowElement window, SequencerModel model, EditHistory history, TVFont fontMain, TVFont fontSmall, Func<Channel?> selectedChannel)
    {
        this.window = window;
        this.model = model;
        this.history = history;
        this.fontMain = fontMain;
        this.fontSmall = fontSmall;
        this.selectedChannel = selectedChannel;
        BuildPanel();
    }

    /// <summary>Opens the panel when closed, closes it when open.</summary>
    public void Toggle()
    {
        if (IsOpen)
            Close();
        else
            Open();
    }

    /// <summary>
    /// Reopening rebuilds when the content was closed as a tab or no longer sits directly in the
    /// modal, then docks the modal at the top of the window. The cleared signature makes the first
    /// UpdateFrame lay out the tiles. When the panel is already open, Open only brings its tab
    /// forward.
    /// </summary>
    public void Open()
    {
        if (IsOpen)
        {
            BringToFront();
            return;
        }
        IsOpen = true;
        // Either condition means the stored modal is no longer a usable host for the content, so a
        // fresh modal and content are built.
        if (closedWithTab || content!.Parent != modal)
        {
            closedWithTab = false;
            BuildPanel();
        }
        window.AddChild(modal!, "pattern-explorer");
        modal!.DockTo(DockSide.Top);
        lastSignature = "";
    }
    
    /// <summary>
    /// Walks up from the content to the nearest ModalWindowElement ancestor, which may not be this
    /// panel's own modal, and asks it to show the content as its tab. Nothing happens when there is
    /// no such ancestor.
    /// </summary>
    private void BringToFront()
    {
        for (Element? ancestor = content!.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ancestor is ModalWindowElement tabbed)
            {
                tabbed.ShowTab(content!);
                return;
            }
        }
    }

    /// <summary>
    /// Stops any running preview before closing. The host is asked first to close the content; only
    /// when CloseHostOf returns false is the panel's own modal killed.
    /// </summary>
    public void Close()
    {
        if (!IsOpen)
            return;
        IsOpen = false;
        PlayInTime.Stop();
        if (!ModalWindowElement.CloseHostOf(content!))
            modal!.Kill();
    }

    /// <summary>
    /// Callback from the modal when the content changes host. Null means it has no host, so the
    /// panel counts as closed and the next Open rebuilds. Otherwise the new modal is adopted so
    /// that later closes and raises reach it.
    /// </summary>
    private void HandleContentRehosted(ModalWindowElement? newModal)
    {
        if (newModal is null)
        {
            IsOpen = false;
            closedWithTab = true;
            return;
        }
        modal = newModal;
    }

    // === Building ===

    private void BuildPanel()
    {
        // Created at a nominal 400 by 10; the real size comes from the modal and is read with
        // GetSize in UpdateFrame and ReflowAndRebuild.
        content = new FilledRectangleElement(0, 0, 400, 10, new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent), 0, null);
        if (fileDrop is not null)
            content.AddTrait<FileDropTrait>().Set(fileDrop);
        tabStrip = new FilledRectangleElement(0, 0, 400, TabHeight, new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent), 0, null);
        content.AddChild(tabStrip, "tabs");
        
        // BuildPanel can run again on reopen, so the per-build lists are emptied, and
        // tabsShowTricks is reset to force SyncTrickTabs to relabel the new buttons.
        tabButtons.Clear();
        tabLabels.Clear();
        tabsShowTricks = null;
        float x = 8;
        for (int index = 0; index < tabNames.Length; index++)
        {
            // A per-iteration copy for the click lambda; capturing the for-loop variable itself
            // would make every button select the value it ends at.
            int tab = index;
            // Buttons are 110 wide and step by 114, so they sit at x 8, 122 and 236 with 4-pixel
            // gaps.
            var button = new FilledRectangleElement((int)x, 0, 110, 22, RowClear, 0, null);
            button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => SelectTab(tab)));
            tabStrip.AddChild(button, $"tab-{index}");
            tabButtons.Add(button);
            var label = MakeText(tabNames[index], fontSmall, new TVColor(() => RowText), 110);
            label.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            label.ElementTrait<PositionTrait>().Set(new TVVector(0, 3));
            button.AddChild(label, "label");
            tabLabels.Add(label);
            // The colour lambda reads the static activeTab on every draw, so the underline follows
            // tab switches without a rebuild of the strip.
            var underline = new FilledRectangleElement(0, 20, 110, 2,
                new TVFillSolidColor(() => activeTab == tab ? Accent : Microsoft.Xna.Framework.Color.Transparent), 0, null);
            button.AddChild(underline, "underline");
            x += 114;
        }

        searchField = new TextFieldElement
        {
            MaxLength = 80,
            Placeholder = "Search"
        };
        searchField.Font = fontSmall;
        searchField.FitText();
        // Only the filter text is stored here. The trimmed filter is part of the signature, so the
        // next UpdateFrame notices the change and rebuilds the tiles. Text typed while the Samples
        // tab is active is not kept.
        searchField.OnTextChanged = text =>
        {
            // Each tab keeps its own filter — the tile list below reads whichever one
            // matches the tab showing.
            if (activeTab == 0) patternSearch = text ?? "";
            else if (activeTab == 1) bankSearch = text ?? "";
        };
        tabStrip.AddChild(searchField, "explorer-search");
        
        TooltipElement.Attach(searchField, "Filter the tiles by name");

        // Any control from a previous build is detached before a new one is added to the new tab
        // strip.
        playInTime?.Detach();
        // The starting position is temporary; ReflowAndRebuild moves the control to the right edge
        // once the width is known.
        playInTime = PlayInTimeControl.AddTo(tabStrip, 216, 3, fontSmall);
        
        // Tiles scrolled past the left edge would otherwise draw over the tab strip and outside
        // the panel, so the body clips its children.
        body = new FilledRectangleElement(0, TabHeight, 400, 10, new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent), 0, null);
        body.ClipChildren = true;
        content.AddChild(body, "body");
        
        // One modal per build: closing destroys it whole, reopening builds fresh.
        modal = new ModalWindowElement("Pattern explorer", content, null,
            size: new TVVector(700, PanelHeight),
            movable: false, resizable: true, scrollableContent: true,
            minSize: new Vector2(560f, 170f),
            showCleanupButton: false);
        // The modal is docked rather than centred, and its title-bar close goes through Close so
        // that the preview is stopped.
        modal.AutoCenter = false;
        modal.BottomInset = FolderStripHeight;
        modal.OnCloseRequested = Close;
        modal.OnContentRehosted = HandleContentRehosted;
        modal.Tabable = true;

        TooltipElement.Attach(content, "Pattern explorer: click a waveform to preview it, drag it onto the timeline to place it");
    }

    /// <summary>Surfaces the panel on a tab by name (for example "Samples" from the Sample
    /// banks ribbon tab). Unknown names leave the panel closed.</summary>
    public bool ShowTab(string name)
    {
        // The comparison ignores case, so "samples" matches "Samples"; the panel is opened before
        // the tab is selected. An unknown name returns false without opening anything.
        for (int index = 0; index < tabNames.Length; index++)
        {
            if (string.Equals(tabNames[index], name, StringComparison.OrdinalIgnoreCase))
            {
                Open();
                SelectTab(index);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The tab names, in order.
    /// </summary>
    public IReadOnlyList<string> TabNames => tabNames;

    /// <summary>
    /// Runs every frame but acts only when the presence of a selected lane flips, as tracked in
    /// tabsShowTricks. Entering trick mode relabels the first tab, hides the others, the search
    /// field and the play-in-time control, and forces tab 0. Leaving it restores them, and
    /// activeTab stays at 0.
    /// </summary>
    private void SyncTrickTabs()
    {
        // While an automation lane has the focus the first tab becomes the trick browser
        // and shows "Tricks"; the other tabs are hidden.
        bool trickMode = SelectedLane?.Invoke() is not null;
        if (tabsShowTricks == trickMode)
            return;
        tabsShowTricks = trickMode;
        if (tabLabels.Count > 0)
            tabLabels[0].ElementTrait<TextTrait>().Set(new TVText(trickMode ? "Tricks" : tabNames[0]));
        for (int i = 1; i < tabButtons.Count; i++)
            tabButtons[i].Visible = !trickMode;
        SyncSearchField();
        // The play-in-time button belongs to the pattern-drag flow.
        if (playInTime is not null)
            playInTime.Element.Visible = !trickMode;
        // SelectTab(0) also clears the signature, so the trick tiles replace whatever tab was
        // showing on the next frame.
        if (trickMode && activeTab != 0)
            SelectTab(0);
    }

    /// <summary>
    /// Reselecting the current tab does nothing. A real switch stops the running preview, whose
    /// tiles are about to be destroyed, forces a rebuild and shows that tab's own filter text.
    /// </summary>
    private void SelectTab(int tab)
    {
        if (activeTab == tab) return;
        activeTab = tab;
        PlayInTime.Stop();
        lastSignature = "";
        SyncSearchField();
    }

    /// <summary>
    /// Per-tick work: track structural changes and keep the waveforms current.
    /// Safe to call whether or not the panel is open.
    /// </summary>
    public void UpdateFrame()
    {
        // Checking IsOpen first is what lets callers tick this every frame whether or not the
        // panel is showing.
        if (!IsOpen)
            return;
        // The whole frame is skipped while a press is armed or a drag runs. A rebuild would kill
        // the tile that holds pointer capture and delivers the hold and release events.
        if (dragging || pendingDrag is not null)
            return;
        SyncTrickTabs();

        var measured = content!.GetSize();
        var size = new Vector2(measured.X, measured.Y);
        // A changed signature or size triggers a full rebuild. Waveform data and playheads are
        // then refreshed every frame either way.
        string signature = BuildSignature();
        if (signature != lastSignature || size != lastModalSize)
        {
            lastSignature = signature;
            lastModalSize = size;
            ReflowAndRebuild();
        }
        UpdateWaveforms();
        UpdatePlayheads();
        if (activeTab == 2)
            sampleBrowser?.UpdateFrame();
    }

    /// <summary>Anything whose effect on the tiles we can't cheaply diff: pattern
    /// adds/removes, note edits, wave-bank changes.</summary>
    private string BuildSignature()
    {
        // Any difference from the previous string triggers a rebuild, so the string must cover
        // everything the current tab's tiles show. The default branch serves tab 0 and any value
        // other than 1 and 2.
        var song = model.Song;
        var channel = selectedChannel?.Invoke();
        switch (activeTab)
        {
            default:
                // Trick mode keys on the lane, the rate, the bar length and the label, so stepping
                // the rate rebuilds the tiles and their payloads carry the new rate.
                if (SelectedLane?.Invoke() is { } lane)
                    return $"t:{lane.Id}:{trickSpeed}:{song?.BeatsPerBar ?? 4}:{SelectedLaneLabel?.Invoke()}";
                if (song is null || channel is null) return "p:none";
                // Counts clips that reference a pattern, not distinct patterns, plus the note
                // totals of every pattern in the channel's folders, so placing, removing or
                // editing notes changes the string.
                int assigned = 0, totalNotes = 0;
                foreach (var clip in channel.Clips)
                    if (clip.PatternId is not null) assigned++;
                foreach (var id in channel.PatternFolders.SelectMany(f => f.PatternIds))
                {
                    var pattern = song.Patterns.Find(p => p.Id == id);
                    if (pattern is not null) totalNotes += pattern.Notes.Count;
                }
                // The note preview turns note edits into tile changes; Wave mode keeps them static.
                string mini = SequencerView.GlobalMiniRoll
                    && ChainMath.ChannelPatternEditor(channel) != PatternEditorKind.HybridMode
                    ? $":n{NotesHash(song)}" : $":w";
                // For example, "p:{channel id}:3:12:40:w:qkick" stands for 3 assigned clips, 12
                // patterns in the song, 40 notes, waveform faces and the filter "kick".
                return $"p:{channel.Id}:{assigned}:{song.Patterns.Count}:{totalNotes}{mini}:q{patternSearch.Trim()}";
            case 1:
                if (song is null) return "b:none";
                // The filter followed by every entry name in order, so adding, removing, renaming
                // or reordering bank entries all rebuild the tab.
                var sb = new System.Text.StringBuilder($"b:{bankSearch.Trim()}|");
                foreach (var entry in song.WaveBank.Entries)
                    sb.Append(entry.Name).Append('|');
                return sb.ToString();
            case 2:
                // The browser rebuilds its own rows; only the set of sources matters here.
                return $"s:{ServiceHost.Registry?.WaveSources().Count() ?? 0}";
        }
    }

    /// <summary>What the note tiles draw: pitch, timing, length and bend of every
    /// note of every pattern.</summary>
    private static int NotesHash(Song song)
    {
        // HashCode is seeded per process, so the value is only meaningful for comparison within
        // one run. Each note's Bend counts by reference identity through
        // RuntimeHelpers.GetHashCode, not by its contents, so a note gets a different hash when it
        // is given a different Bend object.
        var hash = new HashCode();
        foreach (var pattern in song.Patterns)
        {
            hash.Add(pattern.Id);
            hash.Add(pattern.LengthBars);
            foreach (var note in pattern.Notes)
            {
                hash.Add(note.Pitch);
                hash.Add(note.StartBeats);
                hash.Add(note.LengthBeats);
                hash.Add(note.Bend is null ? 0 : RuntimeHelpers.GetHashCode(note.Bend));
            }
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Does nothing while closed, so a hidden panel is not raised.
    /// </summary>
    internal void RaiseWithoutActivating()
    {
        if (IsOpen) modal?.RaiseWithoutActivating();
    }

    /// <summary>Called when the strip's selection changes: the Patterns tab presents the newly
    /// selected channel's bank, so the tiles are rebuilt at once.
    /// A no-op off the Patterns tab or while closed.</summary>
    public void RefreshForChannelChange()
    {
        // Does nothing while closed or off tab 0, because only the Patterns tab depends on the
        // selected channel's bank.
        if (!IsOpen || activeTab != 0) return;
        ReflowAndRebuild();
    }

    /// <summary>
    /// Lays out the header for the current width, then destroys and recreates every tile in the
    /// body. For a 700 by 330 content, the body is 700 wide and max(80, 330 - 26 - 6) = 298 high.
    /// </summary>
    private void ReflowAndRebuild()
    {
        var measured = content!.GetSize();
        float width = MathF.Max(1, measured.X);
        float bodyHeight = MathF.Max(80, measured.Y - TabHeight - ColumnGap);
        tabStrip!.ElementTrait<SizeTrait>().Set(new TVVector(width, TabHeight));
        // Three tab buttons stepping by 114 from x 8, plus an 8-pixel gap, put the search field at
        // x 358.
        float searchX = 8 + tabNames.Length * 114 + 8;
        // The Min is applied before the Max, so on a narrow panel the 100-pixel floor wins even if
        // the field then overlaps the play-in-time control.
        float fieldWidth = MathF.Max(100, MathF.Min(220, width - searchX - PlayInTimeControl.Width - 28));
        searchField?.Set<PositionTrait>(new TVVector(searchX, 1), nameof(ReflowAndRebuild));
        searchField?.Set<SizeTrait>(new TVVector(fieldWidth, 22), nameof(ReflowAndRebuild));
        SyncSearchField();
        // Right-aligned in the header so it stays where the player expects it as the window resizes.
        playInTime?.Element.Set<PositionTrait>(new TVVector(Math.Max(searchX + fieldWidth + 12, width - PlayInTimeControl.Width - 12), 3), nameof(ReflowAndRebuild));
        body!.ElementTrait<PositionTrait>().Set(new TVVector(0, TabHeight));
        body.ElementTrait<SizeTrait>().Set(new TVVector(width, bodyHeight));

        // Rebuild the tiles — nothing here is expensive (the peaks are cached), and
        // rebuilding keeps layout trivially correct across resizes.
        foreach (var child in new List<Element>(body.Children.Items))
            child.Kill();
        // All per-build bookkeeping refers to elements that were just killed, so it is emptied
        // before the new tab registers its own.
        waves.Clear();
        feedback.Clear();
        waveData.Clear();
        waveGenerations.Clear();
        lastPeaksVersion = -1;

        switch (activeTab)
        {
            case 0: BuildPatternsTab(width, bodyHeight); break;
            case 1: BuildBankTab(width, bodyHeight); break;
            default: BuildSamplesTab(width, bodyHeight); break;
        }
    }

    /// <summary>The channel folder currently showing: the remembered
    /// choice for that channel, falling back to the first.</summary>
    public PatternFolder? OpenFolderFor(Channel? channel)
    {
        // Null for no channel. Otherwise this goes through ActiveFolder, which may add a "Default"
        // folder to the channel.
        if (channel is null) return null;
        return ActiveFolder(channel);
    }

    /// <summary>
    /// A channel without folders gets a "Default" folder added straight to its list, outside the
    /// edit history, so there is always something to show. A remembered folder that no longer
    /// exists falls back to the first one.
    /// </summary>
    private PatternFolder ActiveFolder(Channel channel)
    {
        if (channel.PatternFolders.Count == 0)
            channel.PatternFolders.Add(new PatternFolder { Name = "Default" });
        if (_activeFolderByChannel.TryGetValue(channel.Id, out var wanted))
            foreach (var folder in channel.PatternFolders)
                if (folder.Id == wanted) return folder;
        return channel.PatternFolders[0];
    }

    /// <summary>Folder-name bar above the tiles: one click to switch, right-click for
    /// rename/move/delete, "+" to create.</summary>
    private void BuildFolderStrip(Channel channel, PatternFolder active)
    {
        // folderTabs is rebuilt with the strip so that TryDropOnFolderTab hit-tests the tabs on
        // screen now. Tabs are 104 wide with 4-pixel gaps, at x 8, 116, 224 and so on, with "+"
        // after the last one.
        folderTabs.Clear();
        float x = 8;
        for (int index = 0; index < channel.PatternFolders.Count; index++)
        {
            var folder = channel.PatternFolders[index];
            var folderId = folder.Id;
            // Fixed at build time and captured by the underline lambda; a click on another tab
            // rebuilds the strip, which recomputes it.
            bool isActive = folder.Id == active.Id;
            var tab = new FilledRectangleElement((int)x, 2, FolderTabWidth, RowHeight, RowClear, 0, null);
            tab.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                // The choice is remembered per channel id, so each channel reopens on the folder
                // last picked for it.
                _activeFolderByChannel[channel.Id] = folderId;
                ReflowAndRebuild();
            }));
            tab.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
                OpenFolderMenu(channel, folderId, args.GlobalMousePosition.AsXna)));
            body!.AddChild(tab, $"folder-tab-{index}");
            folderTabs.Add((tab, folderId));
            var label = MakeText(folder.Name, fontSmall, new TVColor(() => RowText), 96);
            label.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            label.ElementTrait<PositionTrait>().Set(new TVVector(4, 2));
            tab.AddChild(label, "label");
            var underline = new FilledRectangleElement(0, 16, FolderTabWidth, 2,
                new TVFillSolidColor(() => isActive ? Accent : Microsoft.Xna.Framework.Color.Transparent), 0, null);
            tab.AddChild(underline, "underline");
            x += FolderTabWidth + 4;
        }
        var add = new FilledRectangleElement((int)x, 2, 26, RowHeight, RowClear, 0, null);
        add.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => AskNewFolder(channel)));
        body!.AddChild(add, "folder-tab-add");
        var plusLabel = MakeText("+", fontSmall, new TVColor(() => RowText), 26);
        plusLabel.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        plusLabel.ElementTrait<PositionTrait>().Set(new TVVector(0, 2));
        add.AddChild(plusLabel, "label");
        TooltipElement.Attach(add, "New tab in this channel's pattern bank");
    }

    /// <summary>
    /// Blank names are ignored. The name is passed through UniqueFolderName, added through the edit
    /// history, made the channel's active folder and shown at once.
    /// </summary>
    private void AskNewFolder(Channel channel)
    {
        PromptModal.AskText(window, "New tab", "Name", "", "Create", name =>
        {
            if (string.IsNullOrWhiteSpace(name) || history is null) return;
            // A duplicate name just confuses the tab bar — suffix it quietly.
            var folder = new PatternFolder { Name = PatternBank.UniqueFolderName(channel, name) };
            history.Do(new AddPatternFolderEdit(channel.Id, folder));
            _activeFolderByChannel[channel.Id] = folder.Id;
            ReflowAndRebuild();
        });
    }

    /// <summary>
    /// The move items are enabled from the folder's current position, and delete is disabled for
    /// the last remaining folder. After a delete the remembered choice is dropped, so ActiveFolder
    /// falls back to the first folder.
    /// </summary>
    private void OpenFolderMenu(Channel channel, Guid folderId, Vector2 screenPos)
    {
        var folder = channel.PatternFolders.Find(f => f.Id == folderId);
        if (folder is null || history is null) return;
        int index = channel.PatternFolders.IndexOf(folder);
        var items = new List<MenuItemModel>
        {
            new() { Text = "Rename...",
                Action = _ => PromptModal.AskText(window, "Rename tab", "Name", folder.Name, "Rename", name =>
                {
                    if (string.IsNullOrWhiteSpace(name)) return;
                    history.Do(new RenamePatternFolderEdit(channel.Id, folderId, name.Trim()));
                    ReflowAndRebuild();
                })},
            new() { Text = "Move left", Enabled = index > 0,
                Action = _ => { history.Do(new MovePatternFolderEdit(channel.Id, folderId, -1)); ReflowAndRebuild(); }},
            new() { Text = "Move right", Enabled = index < channel.PatternFolders.Count - 1,
                Action = _ => { history.Do(new MovePatternFolderEdit(channel.Id, folderId, 1)); ReflowAndRebuild(); }},
            new() { Text = "Delete tab", Icon = UIFont.Icon(UIFont.Symbol.Cancel), Enabled = channel.PatternFolders.Count > 1,
                Action = _ => { history.Do(new DeletePatternFolderEdit(channel.Id, folderId)); _activeFolderByChannel.Remove(channel.Id); ReflowAndRebuild(); }},
        };
        ShowMenu(items, screenPos, "folder-menu", 260);
    }

    /// <summary>The pattern tile's right-click menu: move to another tab, rename,
    /// duplicate, export as MIDI, and both delete scopes (this channel's instances only,
    /// or the pattern itself).</summary>
    private void OpenPatternMenu(Channel channel, Guid patternId, Vector2 screenPos)
    {
        // The instance count and the list of other channels are taken when the menu opens; the
        // delete item hands that list to ConfirmDeletePattern.
        var song = model.Song;
        var pattern = song?.Patterns.Find(p => p.Id == patternId);
        if (pattern is null || history is null) return;
        int instances = channel.Clips.FindAll(c => c.PatternId == patternId).Count;
        // Other channels that play this same pattern: deleting it pulls those rows out from
        // under them, so the menu warns with the names.
        var elsewhere = PatternBank.OtherChannelsPlaying(song!, patternId, channel);

        var moveTargets = new List<MenuItemModel>();
        // Lists every folder except the one that holds the pattern now. With a single folder the
        // list stays empty and no "Move to" submenu is added.
        foreach (var folder in channel.PatternFolders)
        {
            var targetId = folder.Id;
            if (PatternBank.FolderOf(channel, patternId)?.Id != folder.Id)
                moveTargets.Add(new MenuItemModel { Text = folder.Name,
                    Action = _ => { history.Do(new MovePatternToFolderEdit(channel.Id, patternId, targetId)); ReflowAndRebuild(); } });
        }

        // The name is captured at open time; the rename edit receives both this old name and the
        // trimmed new one.
        string patternName = pattern.Name;
        var items = new List<MenuItemModel>
        {
            new() { Text = "Rename...", Action = _ =>
                PromptModal.AskText(window, "Rename pattern", "Name", patternName, "Rename", name =>
                {
                    if (string.IsNullOrWhiteSpace(name)) return;
                    history.Do(new RenamePatternEdit(patternId, patternName, name.Trim()));
                    ReflowAndRebuild();
                })},
            new() { Text = "Duplicate", Icon = UIFont.Icon(UIFont.Symbol.ContentCopy), Action = _ =>
            {
                // The clone gets a new pattern id and new note ids, so it shares no identity with
                // the original; its name comes from UniquePatternName.
                var copy = SongSerializer.DeepClone(pattern);
                copy.Id = Guid.NewGuid();
                foreach (var note in copy.Notes)
                    note.Id = Guid.NewGuid();
                copy.Name = UniquePatternName(song!, patternName);
                history.Do(new DuplicatePatternEdit(channel.Id, patternId, copy));
                ReflowAndRebuild();
            }},
        };
        if (moveTargets.Count > 0)
            items.Add(new MenuItemModel { Text = "Move to", SubItems = moveTargets });
        items.Add(new MenuItemModel { Text = "Export as MIDI file...", Icon = UIFont.Icon(UIFont.Symbol.Export),
            Enabled = pattern.Notes.Count > 0, Action = _ => MidiExportCommand.ExportPattern(song!, pattern) });
        // "Remove its 1 instance" for one clip and "Remove all N instances" otherwise; disabled
        // when the channel has no clips of this pattern.
        items.Add(new MenuItemModel
        {
            Text = instances == 1 ? "Remove its 1 instance from this channel"
                : $"Remove all {instances} instances from this channel",
            Enabled = instances > 0,
            Action = _ => { history.Do(new RemovePatternInstancesEdit(channel.Id, patternId)); ReflowAndRebuild(); }
        });
        items.Add(new MenuItemModel { Text = "Delete this pattern", Icon = UIFont.Icon(UIFont.Symbol.Cancel),
            Action = _ => ConfirmDeletePattern(pattern, elsewhere) });
        ShowMenu(items, screenPos, "pattern-menu", 340);
    }

    /// <summary>
    /// With no other channel playing the pattern, it is deleted at once. Otherwise a destructive
    /// confirmation names the channels, as in "Bass, Lead also play it.", and unnamed channels read
    /// "an unnamed channel".
    /// </summary>
    private void ConfirmDeletePattern(Pattern pattern, List<Channel> elsewhere)
    {
        if (elsewhere.Count == 0)
        {
            history!.Do(new DeletePatternEdit(pattern.Id));
            ReflowAndRebuild();
            return;
        }
        var names = new List<string>();
        foreach (var ch in elsewhere)
            names.Add(ch.Name.Length > 0 ? ch.Name : "an unnamed channel");
        string title = string.IsNullOrWhiteSpace(pattern.Name) ? "this pattern" : pattern.Name;
        // Only the id is captured for the deferred confirm action.
        var id = pattern.Id;
        PromptModal.AskConfirm(window, $"Delete {title}?",
            (names.Count == 1 ? $"{names[0]} also plays it." : string.Join(", ", names) + " also play it.") + " Deleting takes it off their rows too.",
            "Delete everywhere", () =>
            {
                history!.Do(new DeletePatternEdit(id));
                ReflowAndRebuild();
            }, destructive: true);
    }

    /// <summary>
    /// Always appends a number starting at 2, even when the bare name is free: with "Kick 2" taken,
    /// "Kick" gives "Kick 3". The comparison is ordinal, and blank names use "pattern".
    /// </summary>
    private static string UniquePatternName(Song song, string wanted)
    {
        string baseName = string.IsNullOrWhiteSpace(wanted) ? "pattern" : wanted.Trim();
        for (int n = 2; ; n++)
        {
            string candidate = $"{baseName} {n}";
            if (!song.Patterns.Exists(p => string.Equals(p.Name, candidate, StringComparison.Ordinal)))
                return candidate;
        }
    }

    /// <summary>Dropping a pattern onto a folder tab moves it (undoable) instead of
    /// placing a copy.</summary>
    private bool TryDropOnFolderTab(ExplorerDragPayload payload, Vector2 screenPos)
    {
        // Only pattern payloads with a selected channel qualify. A drop inside a tab's on-screen
        // rectangle, edges included, returns true even when nothing moves, so the caller does not
        // also place the pattern on the timeline. False means the drop missed every folder tab.
        if (payload is null || payload.Kind != ExplorerDragKind.Pattern || history is null)
            return false;
        var channel = selectedChannel?.Invoke();
        if (channel is null) return false;
        foreach (var (tab, folderId) in folderTabs)
        {
            var position = tab.GetActualXnaPosition(null, false);
            var size = tab.GetSize();
            if (screenPos.X < position.X || screenPos.X > position.X + size.X
                || screenPos.Y < position.Y || screenPos.Y > position.Y + size.Y)
                continue;
            var source = PatternBank.FolderOf(channel, payload.PatternId);
            // Dropping onto the tab it already sits in does nothing.
            if (source is null || source.Id == folderId) return true;
            history.Do(new MovePatternToFolderEdit(channel.Id, payload.PatternId, folderId));
            StatusBar.ShowTransient(
                $"Moved \"{payload.Name}\" to " +
                (channel.PatternFolders.Find(f => f.Id == folderId)?.Name ?? "another tab"));
            ReflowAndRebuild();
            return true;
        }
        return false;
    }

    /// <summary>
    /// At most one popup is kept; ShowMenu kills the previous one before opening another.
    /// </summary>
    private FruitPopupMenu? openMenu;

    private void ShowMenu(List<MenuItemModel> items, Vector2 screenPos, string name, int width)
    {
        openMenu?.Kill();
        openMenu = new FruitPopupMenu(items, width);
        openMenu.ElementTrait<PositionTrait>().Set(new TVVector(screenPos.X, screenPos.Y));
        // Added to the root window rather than the body, so a tile rebuild does not kill the menu
        // and the body's clipping does not cut it.
        GustUI.Resources.StaticResources.RootWindow.AddChild(openMenu, name);
    }
    // === Patterns tab ===

    private readonly Dictionary<Guid, Guid> _activeFolderByChannel = [];
    /// <summary>
    /// Each folder tab element with its folder id, filled by BuildFolderStrip for hit-testing
    /// drops.
    /// </summary>
    private readonly List<(FilledRectangleElement tab, Guid folderId)> folderTabs = [];
    /// <summary>
    /// Height reserved for the folder strip; the heading, hints and tile grid on the Patterns tab
    /// are offset by it, and the modal's BottomInset is set to it.
    /// </summary>
    private const int FolderStripHeight = 24;
    private const int FolderTabWidth = 104;

    /// <summary>
    /// The pack loops the player may put on a channel's timeline: the loops of the pack
    /// the channel is bound to, in the group the binding names, ordered by their ordinal.
    /// </summary>
    private List<(LoopPackContents pack, LoopPackLoop loop)> PackLoopsFor(Channel channel)
    {
        // Returns an empty list when there is no binding, the pack id is empty, SourceChannelId is
        // set, or the pack does not open. Tombstoned loops are skipped, the group matches without
        // regard to case, and List.Sort is not stable, so loops with equal ordinals may come out
        // in any order.
        var loops = new List<(LoopPackContents pack, LoopPackLoop loop)>();
        var binding = channel?.Pack;
        if (binding is null || binding.PackId == Guid.Empty || binding.SourceChannelId != Guid.Empty)
            return loops;
        var contents = InstalledLoopPacks.Current.Open(binding.PackId);
        if (contents is null)
            return loops;
        foreach (var loop in contents.Manifest.Loops)
        {
            if (!loop.Tombstone && string.Equals(loop.Group, binding.Group, StringComparison.OrdinalIgnoreCase))
                loops.Add((contents, loop));
        }
        loops.Sort((a, b) => a.loop.Ordinal.CompareTo(b.loop.Ordinal));
        return loops;
    }
    
    /// <summary>
    /// Trick mode comes first. Then missing channels and the master channel get a hint, a
    /// pack-bound channel holding no patterns gets its pack loops, and any other channel gets the
    /// active folder's tiles.
    /// </summary>
    private void BuildPatternsTab(float width, float height)
    {
        if (SelectedLane?.Invoke() is not null)
        {
            // Tricks mode takes over the tab body.
            BuildTricksTab(width, height);
            return;
        }
        var song = model.Song;
        var channel = selectedChannel?.Invoke();
        if (song is null || channel is null)
        {
            AddHint("No channel selected");
            return;
        }
        if (channel.IsMaster)
        {
            AddHint("Disabled on master channel");
            return;
        }

        var packLoops = PackLoopsFor(channel);

        // Pack-bound channel with no patterns yet: show its pack loops instead.
        int heldPatternCount = 0;
        foreach (var folder in channel.PatternFolders)
            heldPatternCount += folder.PatternIds.Count;

        // Patterns are counted across every folder, so a channel with patterns only in another
        // folder still gets the folder strip, not the pack loops.
        if (heldPatternCount == 0 && packLoops.Count > 0)
        {
            BuildPackLoopStrip(channel, packLoops, width, height);
            return;
        }

        // Tab bar (one-click switch) above the active tab's tiles.
        var folderTab = ActiveFolder(channel);
        BuildFolderStrip(channel, folderTab);
        var held = new List<Pattern>();
        foreach (var id in folderTab.PatternIds)
        {
            var pattern = song.Patterns.Find(p => p.Id == id);
            if (pattern is not null) held.Add(pattern);
        }
        // Each result keeps its index in the folder, so unnamed patterns keep the number they have
        // there ("pattern 3") even when filtered. Searching uses that same label.
        var filtered = ExplorerSearch.Filter(held, patternSearch, p => [PatternLabel(p, held.IndexOf(p))]);
        // Reads like "Drums / Default - 2 of 5 patterns"; the "2 of" part appears only while the
        // filter hides some tiles.
        AddHeading($"{channel.Name} / {folderTab.Name} - {(filtered.Count == held.Count ? "" : $"{filtered.Count} of ")}{held.Count} pattern{(held.Count == 1 ? "" : "s")}  (drag onto the timeline to place, click to preview, right-click for more)", topOffset: FolderStripHeight);
        // An active filter with no matches gets its own hint, separate from a folder that is truly
        // empty.
        if (filtered.Count == 0 && held.Count > 0)
        {
            AddHint($"No pattern here matches \"{patternSearch.Trim()}\"", topOffset: FolderStripHeight + TabHeight);
            return;
        }
        else if (filtered.Count == 0)
        {
            AddHint(channel.PatternFolders.Count > 1
                ? "This tab is empty — drag a pattern onto another tab to move it here, or paint a clip on this row"
                : $"\"{channel.Name}\" has no patterns yet — paint a clip on its row first", topOffset: FolderStripHeight + TabHeight);
            return;
        }

        // Note miniatures when the global mini-roll view is on, all scaled against the
        // channel's shared pitch range.
        bool liveNotePreview = SequencerView.GlobalMiniRoll
            && ChainMath.ChannelPatternEditor(channel) != PatternEditorKind.HybridMode;
        // The range is read only by AddNotePreview, which this method calls only when
        // liveNotePreview holds.
        var heldRange = liveNotePreview
            ? HeldPitchRange(channel, song)
            : (60f, 60f);

        // Row-first wrap: fill one column, carry on left to right; the body scrolls
        // horizontally for however many columns that makes.
        var (rows, tileHeight) = TileGrid(height - TabHeight - 8 - FolderStripHeight);
        for (int index = 0; index < filtered.Count; index++)
        {
            var (heldIndex, pattern) = filtered[index];
            string title = PatternLabel(pattern, heldIndex);
            var payload = new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.Pattern, PatternId = pattern.Id, Name = title
            };
            // Tiles start below the tab strip and the folder strip, 26 + 24 = 50 pixels down.
            var (tileX, tileY) = TileAt(index, rows, TileWidth, tileHeight, TabHeight + FolderStripHeight);
            float x = tileX;
            float y = tileY;

            // The subtitle reads like "4 bars  16 notes", with "bar" singular only for a length of
            // 1.
            var tile = MakeTile(x, y, TileWidth, tileHeight, title, $"{pattern.LengthBars} bar{(pattern.LengthBars == 1 ? "" : "s")}  {pattern.Notes.Count} notes", payload);
            var captured = pattern.Id;
            tile.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
                OpenPatternMenu(channel, captured, args.GlobalMousePosition.AsXna)));
            AddStopBadge(tile, payload, 0);
            // A pack-loop pattern that has no notes yet always gets its loop waveform, even with
            // the mini-roll view on.
            if (liveNotePreview && (pattern.LoopId is null || pattern.Notes.Count != 0))
                AddNotePreview(tile, 6, 38, 188, MathF.Max(12, tileHeight - 44), pattern, heldRange);
            else
            {
                // Pack-loop patterns show the loop's waveform; others their rendered face.
                WaveformSourceId pack;
                if (pattern.LoopId is { } loopId)
                {
                    // Pack-loop patterns use a waveform source keyed by the pattern id, ensured
                    // from their loop; other patterns get a rendered face whose id comes back from
                    // EnsureExplorerPatternFace.
                    pack = PackLoopWaveformSource.IdFor(pattern.Id);
                    SongRepository.EnsurePackLoopWaveformSource(pattern.Id, loopId);
                }
                else
                {
                    pack = new WaveformSourceId(SongRepository.EnsureExplorerPatternFace(pattern, channel), 0);
                }
                var wave = AddWave(tile, 6, 38, 188, MathF.Max(12, tileHeight - 44), pack, Accent);
                // Registered under the same key Preview plays with, so a running preview is
                // reflected on this tile.
                feedback.TrackWave(PreviewKey(payload), wave);
            }
        }
        // The scroll limit is based on the column count of the filtered tiles, not of all held
        // patterns.
        WireStripScroll(Columns(filtered.Count, rows), width);
    }

    /// <summary>The trick browser: every legacy trick drawn as its curve over a
    /// midline, plus the rate control at the top that sets what a dragged-out trick
    /// carries.</summary>
    private void BuildTricksTab(float width, float height)
    {
        // The "/2" button sits at x 8 and "x2" at 38, each 26 wide; the 56-wide rate box sits at
        // 68 and the heading at 130.
        int beatsPerBar = model.Song?.BeatsPerBar ?? 4;
        string rateLabel = TrickLaneMath.RateLabel(trickSpeed, beatsPerBar);
        AddTrickRateButton("/2", 8, faster: false);
        AddTrickRateButton("x2", 8 + TabHeight + 4, faster: true);
        var rate = new FilledRectangleElement(68, 2, 56, 20, ButtonFill, 0, null) { SwallowsPointer = true };
        rate.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args => OpenTrickRateMenu(args.GlobalMousePosition.AsXna, beatsPerBar)));
        var rateText = MakeText(rateLabel, fontSmall, new TVColor(() => RowText), 56);
        rateText.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        rateText.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
        rate.AddChild(rateText, "label");
        body!.AddChild(rate, "trick-rate");
        TooltipElement.Attach(rate, "One cycle of every trick below lasts this long — click for every rate");
        var heading = MakeText($"Tricks for {SelectedLaneLabel?.Invoke() ?? "this lane"}  (drag onto the lane to place; the rate buttons set what you drag)",
            fontSmall, new TVColor(() => RowTextDim), MathF.Max(100, width - 140));
        heading.ElementTrait<PositionTrait>().Set(new TVVector(130, 4));
        body.AddChild(heading, "heading");
        var catalog = Selbevex.Audio.LegacyTricks.Table;
        var (rows, tileHeight) = TileGrid(height - TabHeight - 8);
        // Entry 0 of the catalog is skipped, and TileAt and Columns are given index - 1 and Count
        // - 1, so the first shown trick takes the first slot.
        for (int index = 1; index < catalog.Count; index++)
        {
            var (type, label, _) = catalog[index];
            var payload = new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.Trick,
                TrickType = (short)type,
                TrickSpeed = trickSpeed,
                Name = $"{label} {rateLabel}"
            };
            var (x, y) = TileAt(index - 1, rows, TrickTileWidth, tileHeight, TabHeight);
            var tile = MakeTile(x, y, TrickTileWidth, tileHeight, label, rateLabel, payload);
            AddTrickPreview(tile, (short)type, TrickTileWidth, tileHeight, beatsPerBar);
        }
        WireStripScroll(Columns(catalog.Count - 1, rows), width, TrickTileWidth);
    }

    /// <summary>The rates a dragged-out trick can carry, on a menu; the current rate
    /// is checked.</summary>
    private void OpenTrickRateMenu(Vector2 screenPos, int beatsPerBar)
    {
        var items = new List<MenuItemModel>();
        // The current rate gets a check mark when it is within 0.0001 of a listed rate, so float
        // noise does not hide the mark.
        foreach (float rate in TrickLaneMath.LegacyRates)
        {
            float chosen = rate;
            items.Add(new MenuItemModel
            {
                Text = TrickLaneMath.RateLabel(rate, beatsPerBar),
                Icon = MathF.Abs(rate - trickSpeed) < 0.0001f ? UIFont.Icon(UIFont.Symbol.Check) : null,
                Action = _ => { trickSpeed = chosen; lastSignature = ""; },
            });
        }
        ShowMenu(items, screenPos, "trick-rate-menu", 160);
    }

    private void AddTrickRateButton(string text, float x, bool faster)
    {
        var button = new FilledRectangleElement((int)x, 2, TabHeight, 20, ButtonFill, 0, null) { SwallowsPointer = true };
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            // StepRate moves to the next rate in the chosen direction, and clearing the signature
            // rebuilds every trick tile with it.
            trickSpeed = TrickLaneMath.StepRate(trickSpeed, faster);
            lastSignature = "";
        }));
        var label = MakeText(text, fontSmall, new TVColor(() => RowText), TabHeight);
        label.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        label.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
        button.AddChild(label, "label");
        TooltipElement.Attach(button, faster ? "Double the rate of the tricks you drag out" : "Halve the rate of the tricks you drag out");
        body!.AddChild(button, $"trick-rate-{text}");
    }

    /// <summary>One bar of the trick's curve across the tile, at full depth.</summary>
    private static void AddTrickPreview(FilledRectangleElement tile, short type, float tileWidth, float tileHeight, int beatsPerBar)
    {
        // With a 132-wide tile the curve is 120 wide; the height is the tile height minus the
        // 38-pixel header and a 6-pixel margin, at least 12.
        float width = tileWidth - 2 * 6;
        float height = MathF.Max(12, tileHeight - 38 - 6);
        var midline = new FilledRectangleElement(6, (int)(38 + height / 2), (int)width, 1,
            new TVFillSolidColor(Microsoft.Xna.Framework.Color.White * 0.1f), 0, null);
        tile.AddChild(midline, "midline");
        var curve = new AutomationCurveElement { LineColor = Accent, Thickness = 2 };
        curve.ElementTrait<PositionTrait>().Set(new TVVector(6, 38));
        curve.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
        // A single bar from beat 0 at constant full depth, at the current static rate.
        var region = new TrickRegion
        {
            StartBeats = 0,
            EndBeats = beatsPerBar,
            Type = type,
            Speed = trickSpeed,
            DepthStart = 1,
            DepthEnd = 1
        };
        // One sample per pixel, at least 16. The position is clamped just below the bar's end so
        // the last point is still sampled inside the region.
        int samples = Math.Max(16, (int)width);
        for (int i = 0; i <= samples; i++)
        {
            double beats = beatsPerBar * i / (double)samples;
            float value = TrickPhase.Sample(region, Math.Min(beats, beatsPerBar - 1e-9));
            // The value is scaled to half the height less 2 pixels around the midline: at height
            // 196, a value of 1 lands at y 2 and 0 lands at y 98.
            curve.Points.Add(new Vector2((width * i) / samples, height / 2 - value * (height / 2 - 2)));
        }
        tile.AddChild(curve, "preview");
    }

    /// <summary>
    /// Tiles are never taller than this; TileGrid adds rows instead when there is height for them.
    /// </summary>
    private const float MaxTileHeight = 240;

    /// <summary>The pack-bound channel's own loops as the tab's only content: one tile
    /// per loop, dragged onto the timeline to place it.</summary>
    private void BuildPackLoopStrip(Channel channel, List<(LoopPackContents pack, LoopPackLoop loop)> loops, float width, float height)
    {
        // Every loop from PackLoopsFor comes out of one opened pack, so the first entry's manifest
        // names the pack. The heading reads like "X - 3 loops at 120 BPM", and the tempo is left
        // out when it is not positive.
        var pack = loops[0].pack.Manifest;
        AddHeading($"{pack.Name} - {loops.Count} loop{(loops.Count == 1 ? "" : "s")}{(pack.Bpm > 0 ? $" at {pack.Bpm} BPM" : "")}  (drag onto the timeline to place)");

        var (rows, tileHeight) = TileGrid(height - TabHeight - 8);
        for (int index = 0; index < loops.Count; index++)
        {
            var (contents, loop) = loops[index];
            var payload = new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.PackLoop,
                Name = loop.Name,
                PackId = pack.Id,
                PackLoopId = loop.Id
            };
            var (x, y) = TileAt(index, rows, TileWidth, tileHeight, TabHeight);
            // Bars can be fractional, so "bar" is singular only within 0.001 of 1; an attribution
            // is appended after a dot only when it is non-empty.
            var tile = MakeTile(x, y, TileWidth, tileHeight, loop.Name,
                $"{loop.Bars} bar{(Math.Abs(loop.Bars - 1) < 0.001 ? "" : "s")}{(loop.Attribution.Length > 0 ? $"  ·  {loop.Attribution}" : "")}", payload);

            // The loop's decoded face, decoded on demand.
            AddWave(tile, 6, 38, 188, MathF.Max(12, tileHeight - 44), LoopPackFaces.FaceId(loop), Accent);
            LoopPackFaces.Ensure(contents, loop);
        }
        WireStripScroll(Columns(loops.Count, rows), width);
    }

    // === Wave bank tab ===

    private void BuildBankTab(float width, float height)
    {
        // The record and add buttons are placed before the emptiness check, so they also appear on
        // an empty bank.
        var song = model.Song;
        AddRecordButton(width);
        if (song is null || song.WaveBank.Entries.Count == 0)
        {
            AddHint("The wave bank is empty — drop a .wav on the sequencer, record one, or add one from the Samples tab");
            return;
        }

        // Matches on the entry name alone; each result keeps its index in the full bank.
        var filtered = ExplorerSearch.Filter(song.WaveBank.Entries, bankSearch, e =>
        [
            e.Name
        ]);
        int count = song.WaveBank.Entries.Count;
        AddHeading($"{(filtered.Count == count ? "" : $"{filtered.Count} of ")}{count} wave{(count == 1 ? "" : "s")}  (drag onto a channel to create a sample pattern, click to preview)");
        if (filtered.Count == 0)
        {
            AddHint($"No wave matches \"{bankSearch.Trim()}\"", topOffset: TabHeight);
            return;
        }

        var (rows, tileHeight) = TileGrid(height - TabHeight - 8);
        for (int index = 0; index < filtered.Count; index++)
        {
            var (entryIndex, entry) = filtered[index];
            string name = string.IsNullOrWhiteSpace(entry.Name) ? "(unnamed)" : entry.Name;
            var payload = new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.BankEntry, BankEntryId = entry.Id, Name = name
            };
            // The waveform source is ensured before the tile's waveform element asks for it by
            // entry id.
            SongRepository.EnsureBankEntryWaveformSource(entry.Id);
            var (x, y) = TileAt(index, rows, TileWidth, tileHeight, TabHeight);
            // The title starts with the entry's index in the full bank, not its filtered position.
            // The subtitle says "embedded file" when either PCM buffer exists, and "pack loop"
            // otherwise.
            var tile = MakeTile(x, y, TileWidth, tileHeight, $"{entryIndex}  {name}",
                entry.Pcm is not null || entry.PcmWv is not null ? "embedded file" : "pack loop", payload);
            var wave = AddWave(tile, 6, 38, 188, MathF.Max(12, tileHeight - 44),
                new WaveformSourceId(entry.Id, 0), Accent);
            feedback.TrackWave(PreviewKey(payload), wave);
            // The removal goes through the edit history only; the tab rebuilds because the entry
            // names in the signature change.
            AddRemoveButton(tile, entry.Id);
            AddStopBadge(tile, payload, 24);
        }
        WireStripScroll(Columns(filtered.Count, rows), width);
    }

    // === Samples tab ===

    /// <summary>The group the Samples browser filters by: the channel's pack group,
    /// else its source channel type.</summary>
    private static string? GroupFilterFor(Channel? channel)
    {
        // Null for no channel; the channel's pack group when it is non-empty, otherwise its
        // SourceChannelType.
        if (channel is null) return null;
        string group = channel.Pack?.Group ?? "";
        return group.Length > 0 ? group : channel.SourceChannelType;
    }

    /// <summary>The Samples tab is a WaveBrowser over the sample services, filtered by
    /// the selected channel's group. Drag onto a channel to place; click to audition.</summary>
    private void BuildSamplesTab(float width, float height)
    {
        // A new browser is built on every rebuild of this tab, with its own play-in-time control
        // turned off and filtered by the selected channel's group.
        sampleBrowser = new WaveBrowser(window, model, fontMain, fontSmall)
        {
            ShowPlayInTime = false,
            ChannelTypeFilter = GroupFilterFor(selectedChannel?.Invoke()),
        };
        // Drag-outs carry a payload built from the browser's current source at drop time.
        sampleBrowser.ItemDragMoved = (item, quarter, pos) =>
        {
            // A payload is built afresh for each event; when PayloadFor returns null, the event is
            // not forwarded.
            var payload = PayloadFor(item, quarter);
            if (payload is not null) DragMoved?.Invoke(payload, pos);
        };
        sampleBrowser.ItemDragDropped = (item, quarters, pos) =>
        {
            var payload = PayloadFor(item, quarters);
            if (payload is not null) DragDropped?.Invoke(payload, pos);
        };
        sampleBrowser.ItemPlaceRequested = item =>
        {
            // A place request carries no quarters, so a pack-loop payload gets Quarter -1.
            var payload = PayloadFor(item, Array.Empty<int>());
            if (payload is not null) PlaceRequested?.Invoke(payload);
        };
        body!.AddChild(sampleBrowser.Root, "samples");
        // Inset so the thumbnail grid and tree don't sit flush against the body edges.
        sampleBrowser.Layout(4, 2, width - 8, height - 4);
        sampleBrowser.Refresh();
    }

    /// <summary>
    /// The item's handle type picks the payload: studio loop handles become PackLoop payloads, pack
    /// loop handles become Loop payloads with the first selected quarter (or -1), and anything else
    /// becomes External.
    /// </summary>
    private ExplorerDragPayload? PayloadFor(WaveItem item, IReadOnlyList<int> quarters)
    {
        if (item is null) return null;
        quarters ??= Array.Empty<int>();
        int quarter = quarters.Count > 0 ? quarters[0] : -1;
        if (item.Handle is SelbevexCentralService.StudioLoopHandle phantom)
            return new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.PackLoop,
                Name = item.Name,
                PackId = phantom.PackId,
                PackLoopId = phantom.LoopId,
            };
        if (item.Handle is SelbevexCentralService.PackLoopHandle packLoop)
            return new ExplorerDragPayload
            {
                Kind = ExplorerDragKind.Loop,
                Name = item.Name,
                Loop = packLoop.Loop,
                LoopGroup = packLoop.Pack,
                LoopType = packLoop.Type,
                Quarter = quarter,
                Quarters = quarters,
            };
        // External payloads need the browser's current source; without one the event is dropped.
        var source = sampleBrowser?.CurrentSource;
        if (source is null) return null;
        // Only an already-decoded item carries a fit length: dragging never triggers a decode.
        var decoded = sampleBrowser!.CachedAudio(item);
        return new ExplorerDragPayload
        {
            Kind = ExplorerDragKind.External,
            Name = item.Name,
            Item = item,
            Source = source,
            Service = sampleBrowser.CurrentService,
            ExternalBars = decoded is null ? 0 : ExternalFitBars(item, decoded),
        };
    }

    /// <summary>Bars a decoded buffer covers at the song's tempo, between 1 and 16,
    /// using the item's detected tempo unless it is a one-shot.</summary>
    private static int ExternalFitBars(WaveItem item, WaveAudio audio)
    {
        // Returns 0 without a song, with a non-positive sample rate or with an empty buffer.
        // Otherwise the drop region in ticks is divided by 192 and rounded up: 400 ticks give
        // 2.08, which becomes 3. The 1e-9 keeps an exact 384 at 2, and the result is clamped to
        // 1..16.
        var song = SongRepository.Song;
        int frames = Math.Min(audio.Left.Length, audio.Right.Length);
        if (song is null || audio.SampleRate <= 0 || frames == 0) return 0;
        // One-shots skip tempo detection and pass no bar count to the drop-region calculation.
        var tempo = item.Shape == WaveShape.OneShot
            ? SampleTempoResult.None
            : SampleTempo.Resolve(new SampleTempoQuery
            {
                Frames = frames,
                SampleRate = audio.SampleRate,
                FileName = item.Name,
                MetadataBpm = item.Bpm ?? 0,
                MetadataBars = item.Bars ?? 0,
                Acid = audio.Acid,
            });
        // A non-positive bar count from tempo detection is passed on as null.
        double? bars = tempo.Bars <= 0 ? null : tempo.Bars;
        double ticks = SampleClipMath.DropRegionTicks(frames, audio.SampleRate, song.Bpm,
            Math.Max(1, song.BeatsPerBar), bars, null);
        return Math.Clamp((int)Math.Ceiling(ticks / 192d - 1e-9), 1, 16);
    }

    /// <summary>Press on a tile arms a pending drag; motion past the threshold starts
    /// the drag. A release without a drag previews the tile.</summary>
    private void WireCell(FilledRectangleElement element, ExplorerDragPayload payload)
    {
        // A press arms the drag and captures the pointer, so hold and release events keep coming
        // to this tile even after the pointer leaves it.
        element.AddTrait<CursorTrait>().Set(new TVText("BrowserDrag"));
        element.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            pendingDrag = payload;
            dragging = false;
            dragPressScreen = args.GlobalMousePosition.AsXna;
            element.CapturePointer();
        }));
        element.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            if (pendingDrag is null) return;
            // Once the threshold is passed the drag stays on, even if the pointer comes back near
            // the press point.
            if (!dragging && Vector2.Distance(dragPressScreen, args.GlobalMousePosition.AsXna) >= DragStartPixels)
                dragging = true;
            if (dragging)
                DragMoved?.Invoke(pendingDrag, args.GlobalMousePosition.AsXna);
        }));
        element.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
        {
            // The state is read and reset before any callback runs, so UpdateFrame's guard lifts
            // even when a branch below returns early.
            var finished = pendingDrag;
            bool wasDragging = dragging;
            pendingDrag = null;
            dragging = false;
            if (finished is null) return;
            if (wasDragging)
            {
                // Dropping onto a folder tab moves the pattern instead of placing a copy.
                if (TryDropOnFolderTab(finished, args.GlobalMousePosition.AsXna)) return;
                DragDropped?.Invoke(finished, args.GlobalMousePosition.AsXna);
            }
            else
                Preview(finished);
        }));
    }

    /// <summary>
    /// Started without awaiting from Preview. The loop is looked up by the pattern's loop id and
    /// decoded on demand, and the loop's PCM is played at 44100 under "pattern:{id}", the same key
    /// PreviewKey gives the pattern, so tile feedback and click-to-stop work for it.
    /// </summary>
    private async Task PreviewPackLoopAsync(Guid patternId, Guid loopId, string name, double bars)
    {
        if (!SongRepository.LoopsByBetterId.TryGetValue(loopId, out var loop))
        {
            StatusBar.ShowTransient($"\"{name}\" is from a pack that is no longer installed");
            return;
        }
        if (!await SongRepository.EnsureLoopDecodedAsync(loop))
        {
            StatusBar.ShowTransient($"\"{name}\" could not be fetched");
            return;
        }
        // Nothing plays and no message appears when the renderer is missing or the decoded buffer
        // is empty.
        if (SongRepository.Renderer is { } renderer
            && renderer.TryGetLoopPcm(loop.BetterId, out var left, out var right)
            && left.Length != 0)
        {
            PlayInTime.Play($"pattern:{patternId}", left, right, 0, left.Length, 44100,
                patternId, bars);
            PreviewFeedback.Announce(name);
            // The decoded loop replaces the placeholder face.
            SongRepository.InvalidatePackLoopWaveform(patternId);
        }
    }

    /// <summary>Plays a tile's sound, or stops it when it is already playing.</summary>
    private void Preview(ExplorerDragPayload payload)
    {
        // Without a renderer nothing happens. Clicking a tile whose preview is active stops it
        // instead of restarting it.
        if (SongRepository.Renderer is null) return;
        string key = PreviewKey(payload);
        if (PreviewFeedback.IsActive(key))
        {
            PlayInTime.Stop();
            StatusBar.ShowTransient($"Stopped {payload.Name}");
            return;
        }
        switch (payload.Kind)
        {
            // Trick payloads have no sound of their own.
            case ExplorerDragKind.Trick:
                StatusBar.ShowTransient($"Drag {payload.Name} onto an automation lane to place it");
                break;
            // With play-in-time enabled and a known length, the buffer is cut to that many bars:
            // with a BarFrames of 88200, a 2-bar pattern plays 176400 frames, or the whole buffer
            // if it is shorter.
            case ExplorerDragKind.Pattern:
                var pattern = model.Song?.Patterns.Find(p => p.Id == payload.PatternId);
                // Pack-loop patterns have to be fetched and decoded first.
                if (pattern?.LoopId is { } loopId)
                {
                    _ = PreviewPackLoopAsync(payload.PatternId, loopId, payload.Name, pattern.LengthBars);
                }
                else if (SongRepository.Renderer.TryGetPatternBodyPcm(payload.PatternId, out var left, out var right)
                    && left.Length != 0)
                {
                    double barsHint = pattern?.LengthBars ?? 0;
                    int frames = left.Length;
                    if (PlayInTime.Enabled && barsHint > 0)
                        frames = Math.Clamp((int)System.Math.Round(barsHint * SongRepository.Renderer.BarFrames), 1, left.Length);
                    PlayInTime.Play(key, left, right, 0, frames, 44100, payload.PatternId, barsHint);
                    PreviewFeedback.Announce(payload.Name);
                }
                break;
            case ExplorerDragKind.BankEntry:
                // Bank entries play whole, at their own sample rate, with their length in bars as
                // the hint.
                if (!SongRepository.Renderer.TryGetBankEntryPcm(payload.BankEntryId, out var bankLeft, out var bankRight, out int bankRate)
                    || bankLeft.Length == 0)
                    break;
                PlayInTime.Play(key, bankLeft, bankRight, 0, bankLeft.Length, bankRate, payload.BankEntryId,
                    BankEntryBars(payload.BankEntryId));
                PreviewFeedback.Announce(payload.Name);
                break;
            // With play-in-time, a selected quarter plays a quarter of the shorter channel: a
            // 176400-frame buffer with Quarter 2 starts at 88200 and plays 44100 frames. Without
            // it, the offset steps by BarFrames and the length is one bar, or four bars when no
            // quarter is selected, cut at the buffer end.
            case ExplorerDragKind.Loop:
                if (SongRepository.Renderer.TryGetLoopPcm(payload.Loop.BetterId, out var packLeft, out var packRight))
                {
                    if (PlayInTime.Enabled)
                    {
                        // The buffer is four beats, so a quarter is a quarter of the buffer.
                        int len = Math.Min(packLeft.Length, packRight.Length);
                        int quarter = len / 4;
                        bool hasQuarter = payload.Quarter >= 0 && quarter > 0;
                        PlayInTime.Play(key, packLeft, packRight,
                            hasQuarter ? payload.Quarter * quarter : 0,
                            hasQuarter ? quarter : len,
                            44100,
                            payload.Loop.BetterId,
                            hasQuarter ? 1 : 4.0);
                    }
                    else
                    {
                        int barFrames = SongRepository.Renderer.BarFrames;
                        int offset = payload.Quarter < 0 ? 0 : payload.Quarter * barFrames;
                        int noClickLength = payload.Quarter < 0
                            ? 4 * barFrames
                            : barFrames;
                        PlayInTime.Play(key, packLeft, packRight, offset,
                            Math.Min(noClickLength, packLeft.Length - offset),
                            44100, payload.Loop.BetterId, 0);
                    }
                    PreviewFeedback.Announce(payload.Name);
                }
                else
                    StatusBar.ShowTransient($"Still decoding {payload.Loop.Name}…");
                break;
            case ExplorerDragKind.External:
                // External items are not played from here.
                break;
        }
    }

    /// <summary>Feedback/stop key for a payload.</summary>
    private static string PreviewKey(ExplorerDragPayload payload) => payload.Kind switch
    {
        ExplorerDragKind.Pattern => $"pattern:{payload.PatternId}",
        ExplorerDragKind.BankEntry => $"bank:{payload.BankEntryId}",
        ExplorerDragKind.Loop => $"loop:{payload.Loop.BetterId}:{payload.Quarter}",
        _ => $"other:{payload.Name}",
    };
    /// <summary>The bank entry's length in bars, or 0 when the entry is gone.</summary>
    private double BankEntryBars(Guid entryId)
    {
        // Looked up in the current song by id, so an entry removed since the tile was built gives
        // 0.
        var entry = model.Song?.WaveBank.Entries.Find(e => e.Id == entryId);
        return entry is null ? 0 : PlayInTime.BankEntryBars(entry);
    }

    /// <summary>Numbered names for unnamed patterns.</summary>
    private static string PatternLabel(Pattern pattern, int index)
        => string.IsNullOrWhiteSpace(pattern.Name) ? $"pattern {index + 1}" : pattern.Name;

    /// <summary>Click-to-stop badge on a tile; the overlay lights it while that
    /// preview plays.</summary>
    private void AddStopBadge(Element tile, ExplorerDragPayload payload, float inset)
    {
        // The badge is registered under the payload's preview key, so the feedback lights and
        // stops the right tile.
        var badge = PreviewFeedback.StopBadge(200, inset);
        tile.AddChild(badge, "stop");
        feedback.TrackStopBadge(PreviewKey(payload), badge);
    }

    // === Search & pitch previews ===

    /// <summary>The search field exists once and its filter belongs to the tab it was
    /// typed in; it shows on the Patterns and Wave bank tabs only.</summary>
    private void SyncSearchField()
    {
        // Visible only outside trick mode and on tabs 0 and 1; the uint cast makes a negative tab
        // fail the check as well. The stored filter is written back only when it differs from the
        // field's text.
        if (searchField is null) return;
        bool visible = SelectedLane?.Invoke() is null && (uint)activeTab <= 1;
        searchField.Visible = visible;
        string target = activeTab == 0 ? patternSearch
            : activeTab == 1 ? bankSearch
            : "";
        if (visible && searchField.Text != target)
            searchField.Text = target;
    }

    /// <summary>Themed, bordered tile with a truncated title over a tiny one-line
    /// subtitle.</summary>
    private FilledRectangleElement MakeTile(float x, float y, float width, float height,
        string title, string subtitle, ExplorerDragPayload payload)
    {
        // The fill reads the theme's panel colour at 70% on every draw. The title sits at y 4 and
        // the subtitle at y 20, which leaves y 38 downward for the waveform or miniature.
        var tile = new FilledRectangleElement((int)x, (int)y, (int)width, (int)height,
            new TVFillSolidColor(() => GustUI.Resources.StaticResources.Theme.SurfacePanel * 0.7f), 1,
            ColumnBorder);
        WireCell(tile, payload);
        // The child name includes the tile's x position, so tiles that share a payload name but
        // sit in different columns get different names.
        body!.AddChild(tile, $"tile-{payload.Name}-{x}");
        var titleText = MakeText(title, fontSmall, new TVColor(() => RowText), width - 12);
        titleText.ElementTrait<PositionTrait>().Set(new TVVector(6, 4));
        tile.AddChild(titleText, "title");
        var subText = MakeText(subtitle, fontSmall, new TVColor(() => RowTextDim), width - 12);
        subText.ElementTrait<PositionTrait>().Set(new TVVector(6, 20));
        tile.AddChild(subText, "subtitle");
        return tile;
    }

    private static readonly Microsoft.Xna.Framework.Color ColumnBorder = new Microsoft.Xna.Framework.Color(40, 40, 52);
    /// <summary>
    /// Both buttons are right-aligned on the body: at width 700 the record button sits at x 556 and
    /// the add button at x 418, each 132 wide; AddBankButton keeps them at x 8 or more.
    /// </summary>
    private void AddRecordButton(float width)
    {
        AddBankButton(width - TrickTileWidth - 12, UIFont.Symbol.Microphone, "Record a sample...",
            "Record from an input into this song's wave bank", () => RecordSampleModal.Show(window), "recordSample");
        AddBankButton(width - 2 * TrickTileWidth - 18, UIFont.Symbol.Plus, "Add a sample...",
            "Pick a sample from the sample sources into this song's wave bank", () =>
            {
                // The picker opens only when a song is loaded, and it is filtered by the selected
                // channel's group.
                if (model.Song is not null) AddSampleModal.Show(window, model, model.Song, history, fontMain, fontSmall,
                    GroupFilterFor(selectedChannel?.Invoke()), null);
            }, "addSample");
    }

    /// <summary>
    /// The glyph sits at x 8 and the 104-wide label at x 28 inside the 132-wide button.
    /// </summary>
    private void AddBankButton(float x, UIFont.Symbol symbol, string text, string tooltip, Action onClick, string name)
    {
        var button = new FilledRectangleElement((int)MathF.Max(8, x),
            2, TrickTileWidth, 20, ButtonFill, 0, null) { SwallowsPointer = true };
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onClick()));
        var glyph = MakeText(UIFont.Icon(symbol), IconFont, new TVColor(() => RowText), 16);
        glyph.ElementTrait<PositionTrait>().Set(new TVVector(8, 3));
        button.AddChild(glyph, "glyph");
        var label = MakeText(text, fontSmall, new TVColor(() => RowText), 104);
        label.ElementTrait<PositionTrait>().Set(new TVVector(28, 3));
        button.AddChild(label, "label");
        TooltipElement.Attach(button, tooltip);
        body!.AddChild(button, name);
    }

    private void AddRemoveButton(Element tile, Guid entryId)
    {
        // At x 174 and 20 wide in a 200-wide tile, the button ends 6 pixels from the right edge,
        // level with the waveform's margin.
        var button = new FilledRectangleElement(174, 4, 20, 20, ButtonFill, 0, null) { SwallowsPointer = true };
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            history?.Do(new RemoveWaveBankEntryEdit(entryId))));
        var glyph = MakeText(UIFont.Icon(UIFont.Symbol.Cancel), IconFont, new TVColor(() => RowText), 20);
        glyph.ElementTrait<PositionTrait>().Set(new TVVector(0, 2));
        glyph.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        button.AddChild(glyph, "label");
        TooltipElement.Attach(button, "Remove this wave from the bank (undoable)");
        tile.AddChild(button, "remove");
    }

    /// <summary>Called after the wave bank changes: rebuilds the Wave bank tab when
    /// it is showing.</summary>
    public void RefreshForBankChange()
    {
        // Does nothing while closed or off tab 1, since only the Wave bank tab shows bank entries.
        if (!IsOpen || activeTab != 1) return;
        ReflowAndRebuild();
    }
    // === Shared widget pieces ===

    private void AddNotePreview(Element parent, float x, float y, float width, float height, Pattern pattern,
        (float low, float high) range)
    {
        // All miniatures on the tab share one pitch range, so heights compare across tiles; at
        // least one bar's worth of beats is always visible.
        var miniRoll = new MiniPianoRollElement
        {
            MinPitch = range.low,
            MaxPitch = range.high,
            BeatsVisible = Math.Max(1, pattern.LengthBars) * PatternBeats.PerBar,
            NoteColor = Accent,
        };
        miniRoll.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
        miniRoll.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
        foreach (var note in pattern.Notes)
            miniRoll.Notes.Add(new MiniRollNote
            {
                Pitch = note.Pitch,
                StartBeats = note.StartBeats,
                LengthBeats = note.LengthBeats,
                Velocity = note.Velocity,
                BendOffsets = note.Bend is { Count: > 0 } bend
                    ? BendCurve.Sample(bend, note.LengthBeats)
                    : null
            });
        parent.AddChild(miniRoll, $"notes-{pattern.Id}");
        // Preview playhead over the miniature.
        var scrim = new FilledRectangleElement((int)x, (int)y, 0, (int)height,
            new TVFillSolidColor(Microsoft.Xna.Framework.Color.Black * 0.45f), 0, null);
        var playhead = new FilledRectangleElement((int)x, (int)y, 0, (int)height,
            new TVFillSolidColor(Microsoft.Xna.Framework.Color.White * 0.9f), 0, null);
        parent.AddChild(scrim, "notes-scrim");
        parent.AddChild(playhead, "notes-playhead");
        feedback.TrackOverlay($"pattern:{pattern.Id}", scrim, playhead, new Vector4(x, y, width, height));
    }

    /// <summary>Pitch span of every pattern this channel holds — its tab folders and
    /// its timeline clips — so each tile's miniature scales against the same range.</summary>
    private static (float low, float high) HeldPitchRange(Channel channel, Song song)
    {
        // Ids from the folders and from timeline clips are merged in a set, so a pattern used in
        // both counts once.
        var ids = new HashSet<Guid>();
        foreach (var folder in channel.PatternFolders)
            ids.UnionWith(folder.PatternIds);
        foreach (var clip in channel.Clips)
            if (clip.PatternId is { } id) ids.Add(id);
        return ChannelPitchRangeMath.ComputePitchRange(song.Patterns.Where(p => ids.Contains(p.Id)));
    }

    /// <summary>
    /// Every waveform created here is recorded in waves; until UpdateWaveforms finds peaks for its
    /// id, it has no data to draw.
    /// </summary>
    private WaveformElement AddWave(Element parent, float x, float y, float width, float height, WaveformSourceId id, Microsoft.Xna.Framework.Color tint)
    {
        var wave = new WaveformElement
        {
            RenderMode = WaveformRenderMode.Mirrored,
            Tint = tint,
            ShowCenterLine = true,
            CenterLineColor = Microsoft.Xna.Framework.Color.White * 0.1f,
        };
        wave.ElementTrait<PositionTrait>().Set(new TVVector(x, y));
        wave.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
        parent.AddChild(wave, $"wave-{id.Id}-{id.Slice}");
        waves.Add((id, wave));
        PreviewFeedback.Style(wave);
        return wave;
    }

    /// <summary>Playhead positions, scrims and stop badges of the running preview.</summary>
    private void UpdatePlayheads() => feedback.Update();

    /// <summary>New peaks (the decode cache is shared with the sequencer) rebuild the
    /// matching tile waveforms.</summary>
    private void UpdateWaveforms()
    {
        // Skips all work until the shared peaks cache reports a new version. Peaks are converted
        // again only for ids whose generation changed or that were never converted; ids with no
        // cached peaks keep whatever data they had.
        int version = SongRepository.PeaksCache.Version;
        if (version == lastPeaksVersion)
            return;
        lastPeaksVersion = version;
        foreach (var (id, element) in waves)
        {
            if (SongRepository.PeaksCache.TryGet(id, out var peaks))
            {
                if (!waveGenerations.TryGetValue(id, out var generation) || peaks.Generation != generation || !waveData.ContainsKey(id))
                {
                    waveData[id] = WaveformData.FromMinMax(peaks.MinMax, false, 0.4f, 1);
                    waveGenerations[id] = peaks.Generation;
                }
                element.Data = waveData[id];
            }
        }
    }

    /// <summary>Sizes the rows so the modal never scrolls vertically.</summary>
    private static (int rows, float tileHeight) TileGrid(float available)
    {
        // Adds a row for every 248 pixels (240 plus an 8-pixel gap): 240 available gives 1 row of
        // height 240, 500 gives 2 rows of 240, and 100 gives 1 row of height 100.
        int rows = Math.Max(1, (int)((available + 8) / (MaxTileHeight + 8)));
        return (rows, MathF.Min(available, MaxTileHeight));
    }

    /// <summary>Row-first wrap: row → column, with the horizontal scroll applied.</summary>
    private (float x, float y) TileAt(int index, int rows, float tileWidth, float tileHeight, float top)
    {
        // Fills each column top to bottom: index 5 with 2 rows lands in column 2, row 1, which is
        // x 8 + 2 * 208 = 424 minus the scroll for 200-wide tiles.
        int column = index / rows;
        int row = index % rows;
        return (8 + column * (tileWidth + 8) - stripScroll, top + row * (tileHeight + 8));
    }

    /// <summary>
    /// Ceiling division: 5 tiles in 2 rows need 3 columns.
    /// </summary>
    private static int Columns(int tileCount, int rows) => (tileCount + rows - 1) / rows;

    /// <summary>Horizontal scrolling over a tile strip with the mouse wheel.</summary>
    private void WireStripScroll(int columnCount, float width, float tileWidth = 200)
    {
        // Ten 200-wide columns span 8 + 10 * 208 = 2088 pixels, so a 700-wide body can scroll
        // 1388. A wheel delta of 120 moves 90 pixels, and the offset is clamped to that range.
        float contentWidth = 8 + columnCount * (tileWidth + 8);
        float maxScroll = MathF.Max(0, contentWidth - width);
        // A shrunk strip, for example after a filter or a resize, pulls the offset back inside the
        // new limit and rebuilds once more there.
        if (stripScroll > maxScroll)
        {
            stripScroll = maxScroll;
            lastSignature = ""; // rebuild next frame at the clamped offset
        }
        body!.AddTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(args =>
        {
            stripScroll = Math.Clamp(stripScroll - args.ScrollWheelDelta / 120f * 90f, 0, maxScroll);
            lastSignature = ""; // rebuild next frame at the new offset
        }));
    }

    private void AddHeading(string text, float topOffset = 0)
    {
        // Headings sit at y 4 and hints at y 12 below any offset, both 900 wide, wide enough for
        // the long instruction text.
        var heading = MakeText(text, fontSmall, new TVColor(() => RowTextDim), 900);
        heading.ElementTrait<PositionTrait>().Set(new TVVector(8, 4 + topOffset));
        body!.AddChild(heading, "heading");
    }

    private void AddHint(string text, float topOffset = 0)
    {
        var hint = MakeText(text, fontSmall, new TVColor(() => RowTextDim), 900);
        hint.ElementTrait<PositionTrait>().Set(new TVVector(10, 12 + topOffset));
        body!.AddChild(hint, "hint");
    }

    private TextElement MakeText(string text, TVFont font, TVColor color, float width)
    {
        // Single-line text sized to RowHeight + 2 = 20 pixels high.
        var element = new TextElement { WordWrap = false };
        element.ElementTrait<TextTrait>().Set(new TVText(text));
        element.ElementTrait<FontTrait>().Set(font);
        element.ElementTrait<ForegroundColorTrait>().Set(color);
        element.ElementTrait<SizeTrait>().Set(new TVVector(width, RowHeight + 2));
        return element;
    }

    // Remembered filters: each tab keeps its own wording across closes and reopens.
    private static string patternSearch = "";
    /// <summary>
    /// Static like patternSearch, so the Wave bank filter outlives rebuilds and is shared by every
    /// instance.
    /// </summary>
    private static string bankSearch = "";
    /// <summary>The rate a dragged-out trick gets; the / and x buttons step through
    /// the legacy rates.</summary>
    private static float trickSpeed = 4;
}
