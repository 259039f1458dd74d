/*
 * Keeps a pool of block views on the sequencer's body panel and binds each one to a block every
 * time the sequencer lays blocks out. CreateBlockView builds a view's element tree once and adds
 * it to host.blockPool; AttachBlockView and DetachBlockView hang views on the body panel and take
 * them off again, and DeactivateBlock drops their data, but in every case the view stays in the
 * pool. BindBlock places the block's rect, then either moves only the rect and tail (a pan over an
 * unchanged binding) or rebinds the face, the detail parts and the tail. UpdateClipDimming runs
 * once a frame, easing a per-row opacity in dimShown that BindBlock also reads when it binds.
 */
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>
/// Builds and binds the sequencer's pooled block views: a block's face (fill, outline, waveform tiles, intro,
/// fades, mini piano roll), the pattern tail that rings on past it, its loop seams, speed label, edit mark,
/// render bar and trigger-effect markers, and the dimming of blocks on channels that are not heard.
/// </summary>
internal sealed class SequencerBlockBinder
{
    /// <summary>How long a block takes to fade to or from its dimmed look.</summary>
    private const float DimSeconds = 0.15f;

    /// <summary>How dim a block on a channel that is not heard is drawn.</summary>
    private const float DimmedOpacity = 0.4f;

    /// <summary>Bars of trigger-effect markers a block shows at most.</summary>
    private const int MaxFxBars = 16;

    /// <summary>
    /// Side in px of the square pending badge, which sits 2 px in from the block's top-right
    /// corner.
    /// </summary>
    private const float BadgeSize = 6f;
    /// <summary>
    /// Edge in px of the corner tab that marks the clip open in an editor; BindEditMark caps it to
    /// the block's size.
    /// </summary>
    private const float EditMarkSize = 7f;

    private readonly ISequencerBlockHost host;
    /// <summary>
    /// Opacity currently shown, keyed by owner row rather than by view, so every block on a row
    /// fades together and a view rebound to another block on the same row carries on from the row's
    /// value.
    /// </summary>
    private readonly Dictionary<int, float> dimShown = new();
    /// <summary>
    /// One border fill per outline colour, reused on every bind so BindFace does not build a new
    /// fill each time.
    /// </summary>
    private readonly Dictionary<Color, TVBorderColorFill> outlines = new();

    public SequencerBlockBinder(ISequencerBlockHost host) => this.host = host ?? throw new ArgumentNullException(nameof(host));

    /// <summary>The clip a block shows: its own, or for a whole-clip ghost the clip it shadows.</summary>
    public static LoopClip? ClipOfBlock(SequencerBlockVm block) => block?.Clip ?? block?.GhostSourceClip;

    // ---- the pool ----

    /// <summary>A new view in the pool, hung on the body panel.</summary>
    public SequencerView.BlockView CreateBlockView()
    {
        // Starts with the first palette fill, or transparent when the host has none; BindFace sets
        // the real fill on bind. ClipChildren keeps every part inside the block's rect.
        var rect = new FilledRectangleElement(0, 0, 0, 0, host.fillNormal.Length > 0 ? host.fillNormal[0] : new TVFillSolidColor(Color.Transparent))
        {
            Depth = host.DepthBlock,
            ClipChildren = true,
        };
        // Every part is made once here and reused across binds; later binds hide parts by giving
        // them zero size or setting Visible to false instead of removing them.
        var view = new SequencerView.BlockView
        {
            Rect = rect,
            Wave = new WaveformElement(),
            IntroWave = new WaveformElement(),
            IntroVeil = new FilledRectangleElement(0, 0, 0, 0, host.introVeilFill),
            TailGhost = new WaveformElement { Depth = host.DepthGhostTail, Visible = false },
            MiniRoll = new MiniPianoRollElement { Visible = false },
            PendingBadge = new FilledRectangleElement(0, 0, 0, 0, host.pendingBadgeFill),
            ResizeModeLabel = new TextElement(),
            RenderProgress = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentSelection)),
            EditMark = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentWarning)),
            EditMarkBar = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentWarning * 0.8f)),
            LoopOutlineFill = new TVFillLoopOutline(Color.White * 0.35f),
            LeftHandle = new FilledRectangleElement(0, 0, 0, 0, host.resizeHandleFill),
            RightHandle = new FilledRectangleElement(0, 0, 0, 0, host.resizeHandleFill),
            FadeInCurve = new AutomationCurveElement { LineColor = Color.White * 0.7f, Thickness = 1f },
            FadeOutCurve = new AutomationCurveElement { LineColor = Color.White * 0.7f, Thickness = 1f },
            FadeInHandle = new FilledRectangleElement(0, 0, 0, 0, host.fadeHandleFill),
            FadeOutHandle = new FilledRectangleElement(0, 0, 0, 0, host.fadeHandleFill),
        };
        // Made after the initializer because it needs view.LoopOutlineFill, which only exists once
        // the view is built; BindLoopOutline sets the seams through that fill.
        view.LoopOutline = new FilledRectangleElement(0, 0, 0, 0, view.LoopOutlineFill);
        view.ResizeModeLabel.Set<FontTrait>(host.fontSmall);
        view.ResizeModeLabel.Set<ForegroundColorTrait>(new TVColor(Color.White));
        view.ResizeModeLabel.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Right });

        // TailGhost is not added here: it is drawn past the block's right edge, where the rect's
        // ClipChildren would cut it off, so AttachBlockView hangs it on the body panel instead.
        rect.AddChild(view.Wave, "wave");
        rect.AddChild(view.IntroWave, "introWave");
        rect.AddChild(view.IntroVeil, "introVeil");
        rect.AddChild(view.MiniRoll, "miniRoll");
        rect.AddChild(view.LoopOutline, "loopOutline");
        rect.AddChild(view.FadeInCurve, "fadeInCurve");
        rect.AddChild(view.FadeOutCurve, "fadeOutCurve");
        rect.AddChild(view.FadeInHandle, "fadeInHandle");
        rect.AddChild(view.FadeOutHandle, "fadeOutHandle");
        rect.AddChild(view.LeftHandle, "leftHandle");
        rect.AddChild(view.RightHandle, "rightHandle");
        rect.AddChild(view.RenderProgress, "renderProgress");
        rect.AddChild(view.EditMarkBar, "editMarkBar");
        rect.AddChild(view.EditMark, "editMark");
        rect.AddChild(view.PendingBadge, "pendingBadge");
        rect.AddChild(view.ResizeModeLabel, "resizeModeLabel");
        // The intro parts start with zero size; host.BindIntro sizes them for blocks that show an
        // intro.
        HideIntroParts(view);

        // After the Add, the view's index is Count - 1, which names its children on the body panel
        // ("block-N", "blockTail-N").
        host.blockPool.Add(view);
        AttachBlockView(view, host.blockPool.Count - 1);
        return view;
    }

    /// <summary>Hangs a pooled view on the body panel again.</summary>
    public void AttachBlockView(SequencerView.BlockView view, int index)
    {
        // The parent checks make attaching repeatable: a view already on the body panel is not
        // added a second time.
        if (!ReferenceEquals(view.Rect.Parent, host.bodyPanel)) host.bodyPanel.AddChild(view.Rect, "block-" + index);
        if (!ReferenceEquals(view.TailGhost.Parent, host.bodyPanel)) host.bodyPanel.AddChild(view.TailGhost, "blockTail-" + index);
    }

    /// <summary>Takes a view off the body panel; it stays in the pool.</summary>
    public void DetachBlockView(SequencerView.BlockView view)
    {
        // Clearing BoundBlock and setting BindGeneration to -1 makes the next BindBlock see a new
        // binding and do a full bind rather than the pan-only shortcut.
        host.bodyPanel.RemoveChild(view.Rect);
        host.bodyPanel.RemoveChild(view.TailGhost);
        view.BoundBlock = null;
        view.BindGeneration = -1;
    }

    /// <summary>Lets a pooled view drop what it holds while it is not used: its waveforms and notes.</summary>
    public void DeactivateBlock(SequencerView.BlockView view)
    {
        // Nulling the waveform data and clearing the notes lets an idle pooled view stop holding
        // them; the reset binding fields also force a full bind on next use.
        view.Wave.Data = null;
        view.IntroWave.Data = null;
        view.TailGhost.Data = null;
        view.TailGhost.Visible = false;
        view.MiniRoll.Notes.Clear();
        view.RenderPatternId = null;
        view.BoundBlock = null;
        view.BindGeneration = -1;
    }

    // ---- binding ----

    /// <summary>Binds a view to a block on row <paramref name="channel"/>, <paramref name="x"/> px in and <paramref name="width"/> px wide.</summary>
    public void BindBlock(SequencerView.BlockView view, SequencerBlockVm block, int channel, float x, float width, float lengthBars)
    {
        var rect = view.Rect;
        // On a hidden row only the rect and tail are hidden; nothing else about the view or its
        // binding fields changes.
        if (host.RowIsHidden(channel))
        {
            rect.Visible = false;
            view.TailGhost.Visible = false;
            return;
        }
        rect.Visible = true;
        // The block is inset 1 px inside its row: height is the row height minus 2 (at least 1)
        // and top is the row's top plus 1, so a 40 px row gives a 38 px block.
        int height = Math.Max(1, host.RowHeightOf(channel) - 2);
        float top = host.RowScreenTop(channel) + 1f;
        rect.Set<PositionTrait>(new TVVector(x, top));
        rect.Set<SizeTrait>(new TVVector(Math.Max(1f, width), height));
        // Takes the row's current eased opacity, so a freshly bound view starts at the same level
        // as the other blocks on its row.
        rect.Opacity = DimShownOf(block);

        // Same block object, channel, width and host bind generation mean only the position can
        // have changed; with host.rebindPanOnly set, the face and details are kept and only the
        // rect and tail move. Changing host.bindGeneration forces every view through a full bind.
        bool sameBinding = view.BoundBlock == block && view.BoundChannel == channel && view.BoundWidth == width
            && view.BindGeneration == host.bindGeneration;
        view.BoundBlock = block;
        view.BoundChannel = channel;
        view.BoundWidth = width;
        view.BindGeneration = host.bindGeneration;
        if (sameBinding && host.rebindPanOnly)
        {
            PlaceTail(view, block, x, top, width, lengthBars, height);
            return;
        }

        int ci = ColourIndex(channel);
        var clip = ClipOfBlock(block);
        bool pending = IsPending(block, clip);
        BindFace(view, block, ci, pending);

        // Below MinDetailBlockWidth only the face is drawn: the detail parts and the tail are
        // hidden and nothing more is bound.
        bool detail = width >= host.MinDetailBlockWidth;
        view.DetailDetached = !detail;
        SetDetailVisible(view, detail);
        if (!detail)
        {
            view.TailGhost.Visible = false;
            return;
        }

        // The waveform, tiled once a repeat, after any intro.
        float pxPerBar = lengthBars > 0 ? width / lengthBars : 0f;
        var layout = host.IntroLayoutOf(block, lengthBars);
        // Width given to the intro, as a fraction of the block clamped to its width; 0 when there
        // is no layout or it shows no intro.
        float introPx = layout is { ShowsIntro: true } face ? Math.Clamp(face.IntroBlockFraction * width, 0f, width) : 0f;
        float startFraction = host.ContentStartFraction(block);
        // With no tile length set, one tile spans the whole block. tilePx is floored at 0.0001 so
        // a block of 0 bars (pxPerBar 0) does not divide by zero.
        float tileBars = (float)(block.TileLengthBars ?? lengthBars);
        float tilePx = Math.Max(0.0001f, tileBars * pxPerBar);
        // Example: width 200, 4 bars, no intro gives 50 px a bar; 1-bar tiles starting halfway in
        // (startFraction 0.5) give exact 4.5, so 5 tiles with the last one half drawn. The 0.0001
        // keeps a whole exact such as 4.0 at 4 tiles instead of 5.
        float exact = Math.Max(0f, width - introPx) / tilePx + startFraction;
        int tiles = Math.Max(1, (int)Math.Ceiling(exact - 0.0001f));
        float lastTileFraction = Math.Clamp(exact - (tiles - 1), 0.0001f, 1f);

        // With waves off or no wave source this is the default value, so Data is null and no
        // waveform is drawn.
        var wave = host.wavesEnabled && block.WaveSource is { } source ? host.GetWaveData(source) : default;
        view.Wave.Data = wave.Data;
        view.Wave.RenderMode = host.waveRenderMode;
        view.Wave.TileCount = tiles;
        view.Wave.FirstTileStartFraction = startFraction;
        view.Wave.LastTileFraction = lastTileFraction;
        view.Wave.Tint = block.IsGhost ? host.waveTint[ci] * host.GhostWaveAlpha : host.waveTint[ci];
        view.Wave.Set<PositionTrait>(new TVVector(0f, 0f));
        view.Wave.Set<SizeTrait>(new TVVector(width, height));
        host.BindIntro(view, block, layout, introPx, width, height, ci);

        BindMiniRoll(view, block, clip, width, height, lengthBars);
        BindLoopOutline(view, block, width, tiles, lastTileFraction, height, introPx);

        // Only a real, non-ghost, non-hoisted clip gets resize handles; others get zero-width
        // handles. A handle is at most a quarter of the block, so a 40 px block with a 12 px
        // handle width gets 10 px handles.
        bool resizable = !block.IsGhost && !block.IsHoisted && block.Clip != null;
        float handle = resizable ? Math.Min(host.ClipEdgeHandleWidth, width / 4f) : 0f;
        view.LeftHandle.Set<PositionTrait>(new TVVector(0f, 0f));
        view.LeftHandle.Set<SizeTrait>(new TVVector(handle, height));
        view.RightHandle.Set<PositionTrait>(new TVVector(width - handle, 0f));
        view.RightHandle.Set<SizeTrait>(new TVVector(handle, height));
        host.BindFades(view, block, width, height, resizable);

        // Math.Max keeps the badge from going off the left edge on narrow blocks; when the block
        // is not pending the badge is given zero size.
        view.PendingBadge.Set<PositionTrait>(new TVVector(Math.Max(0f, width - BadgeSize - 2f), 2f));
        view.PendingBadge.Set<SizeTrait>(pending ? new TVVector(BadgeSize, BadgeSize) : new TVVector(0f, 0f));

        // The render bar follows this pattern id; ghost blocks have none.
        view.RenderPatternId = block.IsGhost ? null : clip?.PatternId;
        view.RenderProgressWidth = width;
        view.RenderProgressHeight = height;

        BindResizeModeLabel(view, block, clip?.PatternId != null, width);
        BindEditMark(view, block, width, height);
        BindTriggerFxIndicators(view, block, width);
        // Also run on the pan-only path, since the tail is placed in body-panel coordinates and
        // must follow the block.
        PlaceTail(view, block, x, top, width, lengthBars, height);
    }

    /// <summary>Marks where each repeat of a looped block begins after the first, when the repeats are wide enough to tell apart.</summary>
    public void BindLoopOutline(SequencerView.BlockView view, SequencerBlockVm block, float width, int tiles, float lastTileFraction,
        int height, float introPx = 0f)
    {
        var fill = view.LoopOutlineFill;
        float loopWidth = Math.Max(0f, width - introPx);
        // Counts the tile widths the loop area holds. With the example above (5 tiles, last 0.5,
        // start 0.5) that is 4, so tilePx is 200 / 4 = 50.
        float fullTiles = tiles - 1 + lastTileFraction - host.ContentStartFraction(block);
        float tilePx = fullTiles > 0 ? loopWidth / fullTiles : 0f;
        // No seams for a single tile, a zero-width block or tiles narrower than
        // MinLoopSeamTileWidth: the fill is emptied and the outline sized to nothing.
        if (tiles <= 1 || width <= 0f || tilePx < host.MinLoopSeamTileWidth)
        {
            fill.Repeats = Array.Empty<float>();
            view.LoopOutline.Set<SizeTrait>(new TVVector(0f, 0f));
            return;
        }
        var seams = new List<float>();
        // The first seam is where the partial first tile ends. In the example it falls at 25 px,
        // then 75, 125 and 175, stored as fractions of the width (0.125 to 0.875) so they follow
        // the rect's size. It stops short of the right edge and at MaxLoopSeams.
        float first = introPx + (1f - host.ContentStartFraction(block)) * tilePx;
        for (float at = first; at < width - 0.5f && seams.Count < host.MaxLoopSeams; at += tilePx)
            seams.Add(at / width);
        fill.Repeats = seams.ToArray();
        // The seam colour comes from the block's own Channel through ColourIndex, not from the row
        // passed to BindBlock.
        fill.Colour = (block.IsGhost ? host.ghostOutlineColor : host.blockOutlineColor)[ColourIndex(block.Channel)];
        view.LoopOutline.Set<PositionTrait>(new TVVector(0f, 0f));
        view.LoopOutline.Set<SizeTrait>(new TVVector(width, height));
    }

    /// <summary>The speed a stretched clip plays at ("2x", "0.5x") in its corner; nothing at 1x.</summary>
    public void BindResizeModeLabel(SequencerView.BlockView view, SequencerBlockVm block, bool isPatternClip, float width)
    {
        var clip = block.Clip;
        // A missing clip counts as 1x; the label shows only for a non-ghost clip whose ratio is
        // more than 0.001 away from 1, on a block at least 28 px wide.
        double ratio = clip == null ? 1 : ClipPlacementMath.TempoRatio(clip);
        bool shows = clip != null && !block.IsGhost && Math.Abs(ratio - 1) > 0.001 && width >= 28f;
        if (!shows)
        {
            view.ResizeModeLabel.Visible = false;
            return;
        }
        // From 10x up the speed is a whole number ("12x"); below that it has up to two decimals
        // ("0.5x", "1.33x"). The invariant culture keeps the decimal point a dot.
        string text = ratio.ToString(ratio >= 10 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
        view.ResizeModeLabel.Visible = true;
        view.ResizeModeLabel.Text = text;
        view.ResizeModeLabel.Set<PositionTrait>(new TVVector(2f, isPatternClip ? 10f : 1f));
        // Right-aligned (set in CreateBlockView) in the block's width less 12 px.
        view.ResizeModeLabel.Set<SizeTrait>(new TVVector(Math.Max(0f, width - 12f), 12f));
    }

    /// <summary>Marks the block whose clip is open in an editor: a corner tab and a bar along its top.</summary>
    public void BindEditMark(SequencerView.BlockView view, SequencerBlockVm block, float width, float height)
    {
        // Only a non-ghost block whose own clip id equals host.markedClipId is marked; otherwise
        // both parts get zero size.
        bool marked = block.Clip != null && !block.IsGhost && host.markedClipId == block.Clip.Id;
        view.EditMark.Set<PositionTrait>(new TVVector(0f, 0f));
        view.EditMark.Set<SizeTrait>(marked ? new TVVector(Math.Min(EditMarkSize, width), Math.Min(EditMarkSize, height)) : new TVVector(0f, 0f));
        view.EditMarkBar.Set<PositionTrait>(new TVVector(0f, 0f));
        view.EditMarkBar.Set<SizeTrait>(marked ? new TVVector(width, 2f) : new TVVector(0f, 0f));
    }

    /// <summary>
    /// Marks, along the block's bottom, the beats where a trigger effect of its channel plays: one marker a beat of
    /// each bar, labelled with the effect's initial where a run of it starts.
    /// </summary>
    public void BindTriggerFxIndicators(SequencerView.BlockView view, SequencerBlockVm block, float width)
    {
        var channel = host.ChannelAt(block.OwnerRow);
        var song = host.model.Song;
        var clip = block.Clip;
        // Markers show only for a real, non-ghost clip on a channel that has at least one
        // trigger-effect lane with regions.
        bool shows = clip != null && channel != null && song != null && !block.IsGhost && channel.TfxLanes.Exists(l => l.Regions.Count > 0);
        if (!shows)
        {
            HideFx(view);
            return;
        }
        int beatsPerBar = Math.Max(1, song!.BeatsPerBar);
        // At most MaxFxBars bars get markers. EnsureFx can leave a bigger grid than this block
        // needs, so the loop covers the whole grid and inBlock hides the extra cells.
        int bars = Math.Clamp(block.LengthBars, 1, MaxFxBars);
        EnsureFx(view, bars, beatsPerBar);
        view.FxIndicatorsDetached = false;
        float pxPerBeat = width / Math.Max(1, block.LengthBars) / beatsPerBar;
        int height = Math.Max(1, host.RowHeightOf(block.Channel) - 2);
        // The clip's start in song beats: ticks divided by ticks a bar, times beats a bar (a start
        // two bars in at 4 beats a bar is beat 8). SlotAt compares these beat numbers with the
        // regions' beats.
        double startBeat = ClipPlacementMath.EffectiveStartTick(clip!) / (double)LoopClip.TicksPerBar * beatsPerBar;
        for (int bar = 0; bar < view.FxQuarters.Length; bar++)
        {
            for (int beat = 0; beat < view.FxQuarters[bar].Length; beat++)
            {
                var marker = view.FxQuarters[bar][beat];
                var label = view.FxLabels[bar][beat];
                bool inBlock = bar < bars && beat < beatsPerBar;
                double at = startBeat + bar * beatsPerBar + beat;
                var slot = inBlock ? SlotAt(channel!, at) : null;
                // Cells outside the block, with no slot, or narrower than 3 px a beat are hidden.
                if (slot == null || pxPerBeat < 3f)
                {
                    marker.Set<SizeTrait>(new TVVector(0f, 0f));
                    label.Visible = false;
                    continue;
                }
                // Each marker is a 3 px strip 4 px above the block's bottom, with 1 px clear on
                // each side.
                float left = (bar * beatsPerBar + beat) * pxPerBeat;
                marker.Set<PositionTrait>(new TVVector(left + 1f, height - 4f));
                marker.Set<SizeTrait>(new TVVector(Math.Max(1f, pxPerBeat - 2f), 3f));
                // A run starts where the slot one beat earlier is a different one (or none); its
                // label, the preset's first letter in capitals or "•" for an empty name, shows
                // only at 10 px a beat or more.
                bool runStart = SlotAt(channel!, at - 1) != slot;
                label.Visible = runStart && pxPerBeat >= 10f;
                if (label.Visible)
                {
                    label.Text = slot.PresetName.Length > 0 ? slot.PresetName[..1].ToUpperInvariant() : "•";
                    label.Set<PositionTrait>(new TVVector(left + 1f, height - 16f));
                }
            }
        }
    }

    // ---- dimming ----

    /// <summary>How dim a block is drawn now: less than 1 while its channel is not heard (muted, or another is soloed).</summary>
    public float DimShownOf(SequencerBlockVm block)
        => block != null && dimShown.TryGetValue(block.OwnerRow, out float shown) ? shown : DimTarget(block);

    /// <summary>Once a frame: eases each row's blocks toward their dimmed or full look and applies it to the attached views.</summary>
    public void UpdateClipDimming(double dt)
    {
        // Opacity change per frame, so a full swing between 1 and DimmedOpacity takes DimSeconds.
        // At dt 0.05: 0.05 / 0.15 × 0.6 = 0.2, so fading from 1 to 0.4 takes three frames.
        float step = (float)(dt / DimSeconds) * (1f - DimmedOpacity);
        var pool = host.blockPool;
        // Walks the first blockPoolAttached views of the pool, as many as the pool holds.
        for (int i = 0; i < host.blockPoolAttached && i < pool.Count; i++)
        {
            var view = pool[i];
            if (view.BoundBlock is not { } block) continue;
            int row = block.OwnerRow;
            float target = DimTarget(block);
            // A row seen for the first time starts at its target, with no fade.
            float shown = dimShown.TryGetValue(row, out float was) ? was : target;
            shown = shown < target ? Math.Min(target, shown + step) : Math.Max(target, shown - step);
            dimShown[row] = shown;
            view.Rect.Opacity = shown;
            view.TailGhost.Opacity = shown;
        }
    }

    /// <summary>
    /// Full opacity without a song or channel. A muted channel is always dim; with no solo
    /// anywhere, or the channel itself soloed, it is full; otherwise it is full only when one of
    /// its ancestors is soloed.
    /// </summary>
    private float DimTarget(SequencerBlockVm? block)
    {
        var song = host.model.Song;
        var channel = block == null ? null : host.ChannelAt(block.OwnerRow);
        if (song == null || channel == null) return 1f;
        if (channel.IsMuted) return DimmedOpacity;
        bool anySolo = song.Channels.Exists(c => c.IsSolo);
        if (!anySolo || channel.IsSolo) return 1f;
        bool underSolo = ChannelTreeMath.AncestorsOf(song.Channels, channel).Any(a => a.IsSolo);
        return underSolo ? 1f : DimmedOpacity;
    }

    // ---- helpers ----

    private int ColourIndex(int row) => host.fillNormal.Length == 0 ? 0 : Math.Clamp(row, 0, host.fillNormal.Length - 1);

    /// <summary>The face's fill and outline: ghost, selected, pending, effects only, or plain.</summary>
    private void BindFace(SequencerView.BlockView view, SequencerBlockVm block, int ci, bool pending)
    {
        var rect = view.Rect;
        // An effects-only block is a real clip with no wave source, pattern or sample, whose name
        // is exactly "fx".
        bool fxOnly = block.Clip != null && block.WaveSource == null && block.Clip.PatternId == null && block.Clip.Sample == null
            && string.Equals(block.Name, "fx", StringComparison.Ordinal);
        // The first case that holds wins: ghost, then selected, then effects only, then the plain
        // fill.
        TVFill fill = block.IsGhost ? host.ghostBlockFill[ci]
            : block.Selected ? host.fillSelected[ci]
            : fxOnly ? host.fxOnlyBlockFill
            : host.fillNormal[ci];
        rect.Set<BackgroundFillTrait>(fill);
        // The border follows the same kind of precedence: a selected non-ghost block gets the
        // thick selected border, then a pending one the pending border, else a 1 px outline in the
        // row colour from the outlines cache.
        if (block.Selected && !block.IsGhost)
        {
            rect.Set<BorderFillTrait>(host.normalBorderFill);
            rect.Set<BorderSizeTrait>(host.borderSelected);
        }
        else if (pending)
        {
            rect.Set<BorderFillTrait>(host.pendingBorderFill);
            rect.Set<BorderSizeTrait>(host.borderPending);
        }
        else
        {
            var colour = (block.IsGhost ? host.ghostOutlineColor : host.blockOutlineColor)[ci];
            if (!outlines.TryGetValue(colour, out var outline)) outlines[colour] = outline = new TVBorderColorFill(colour);
            rect.Set<BorderFillTrait>(outline);
            rect.Set<BorderSizeTrait>(new TVInt(1));
        }
    }

    /// <summary>Whether the block's sound is not ready yet: its pattern still rendering, or its audio not yet decoded.</summary>
    private static bool IsPending(SequencerBlockVm block, LoopClip? clip)
    {
        // A pattern clip is pending while its render progress is non-null; an audio block is
        // pending while the peaks cache lacks its source. Ghosts and blocks without a clip never
        // are.
        if (block.IsGhost || clip == null) return false;
        if (clip.PatternId is { } patternId) return SongRepository.PatternRenderProgress(patternId) != null;
        if (block.WaveSource is { } source) return !SongRepository.PeaksCache.Has(source);
        return false;
    }

    /// <summary>
    /// The mini roll, speed label and trigger-effect markers are only switched off here; when
    /// detail is on, their own bind methods decide whether they show.
    /// </summary>
    private static void SetDetailVisible(SequencerView.BlockView view, bool visible)
    {
        view.Wave.Visible = visible;
        view.IntroWave.Visible = visible;
        view.IntroVeil.Visible = visible;
        view.LoopOutline.Visible = visible;
        view.LeftHandle.Visible = visible;
        view.RightHandle.Visible = visible;
        view.FadeInCurve.Visible = visible;
        view.FadeOutCurve.Visible = visible;
        view.FadeInHandle.Visible = visible;
        view.FadeOutHandle.Visible = visible;
        view.PendingBadge.Visible = visible;
        view.RenderProgress.Visible = visible;
        view.EditMark.Visible = visible;
        view.EditMarkBar.Visible = visible;
        if (!visible)
        {
            view.MiniRoll.Visible = false;
            view.ResizeModeLabel.Visible = false;
            HideFx(view);
        }
    }

    private static void HideIntroParts(SequencerView.BlockView view)
    {
        view.IntroWave.Data = null;
        view.IntroWave.Set<SizeTrait>(new TVVector(0f, 0f));
        view.IntroVeil.Set<SizeTrait>(new TVVector(0f, 0f));
    }

    /// <summary>A pattern block's notes in miniature, repeated once a pass, when the view shows mini rolls.</summary>
    private void BindMiniRoll(SequencerView.BlockView view, SequencerBlockVm block, LoopClip? clip, float width, int height, float lengthBars)
    {
        var roll = view.MiniRoll;
        var song = host.model.Song;
        // The block's pattern is looked up by id in the song's patterns; the roll is hidden and
        // emptied when mini rolls are off or the pattern has no notes.
        var pattern = clip?.PatternId is { } id ? song?.Patterns.Find(p => p.Id == id) : null;
        if (!host.GlobalMiniRoll || pattern == null || song == null || pattern.Notes.Count == 0)
        {
            roll.Visible = false;
            roll.Notes.Clear();
            return;
        }
        // The pitch range is worked out once per pattern id, padded a semitone above and below,
        // and reused from the host's cache after that.
        if (!host.miniRollPitchRangeCache.TryGetValue(pattern.Id, out var range))
        {
            float low = pattern.Notes.Min(n => n.Pitch), high = pattern.Notes.Max(n => n.Pitch);
            host.miniRollPitchRangeCache[pattern.Id] = range = (low - 1f, high + 1f);
        }
        int beatsPerBar = Math.Max(1, song.BeatsPerBar);
        // The pattern length is floored at a quarter beat so the pass loop below always moves
        // forward.
        double patternBeats = Math.Max(0.25, pattern.LengthBars * beatsPerBar);
        // Beats shown: the block's beats times the clip's tempo ratio. The offset is the clip's
        // content offset in beats.
        double visible = lengthBars * beatsPerBar * ClipPlacementMath.TempoRatio(clip!);
        double offset = clip!.ContentOffsetTicks / (double)LoopClip.TicksPerBar * beatsPerBar;
        roll.Visible = true;
        roll.MinPitch = (int)Math.Floor(range.Item1);
        roll.MaxPitch = (int)Math.Ceiling(range.Item2);
        roll.BeatsVisible = Math.Max(0.25, visible);
        roll.NoteColor = Color.White * (block.IsGhost ? 0.4f : 0.75f);
        roll.Notes.Clear();
        // Example: 8 beats shown, a 4-beat pattern and an offset of 2 give passes 0, 1 and 2 (pass
        // 3 starts at 12, past 10); a note at beat 1 lasting 1 beat in pass 0 lands at -1 to 0 and
        // is skipped. The 4096 cap is checked once per pass, so the last pass can add more.
        int firstPass = (int)Math.Floor(offset / patternBeats);
        for (int pass = firstPass; pass * patternBeats < offset + visible && roll.Notes.Count < 4096; pass++)
            foreach (var note in pattern.Notes)
            {
                double start = pass * patternBeats + note.StartBeats - offset;
                if (start + note.LengthBeats <= 0 || start >= visible) continue;
                roll.Notes.Add(new MiniRollNote
                {
                    Pitch = (int)Math.Round(note.Pitch),
                    StartBeats = start,
                    LengthBeats = note.LengthBeats,
                    Velocity = note.Velocity,
                });
            }
        roll.Set<PositionTrait>(new TVVector(0f, 2f));
        roll.Set<SizeTrait>(new TVVector(width, Math.Max(1f, height - 4f)));
    }

    /// <summary>The tail a pattern leaves past the block's end, drawn faintly after it at its length in bars.</summary>
    private void PlaceTail(SequencerView.BlockView view, SequencerBlockVm block, float x, float top, float width, float lengthBars, int height)
    {
        var tail = view.TailGhost;
        var renderer = SongRepository.Renderer;
        // The tail needs waves on, a non-ghost block with a tail source, a renderer with a
        // positive bar length in frames and a block of more than 0 bars.
        if (!host.wavesEnabled || block.IsGhost || block.TailWaveSource is not { } source || renderer == null || renderer.BarFrames <= 0
            || lengthBars <= 0)
        {
            tail.Visible = false;
            return;
        }
        var wave = host.GetWaveData(source);
        long frames = SongRepository.PeaksCache.FramesOf(source);
        // The tail's length in bars times px per bar: 48000 tail frames at 96000 frames a bar on a
        // 200 px, 4-bar block is 0.5 × 50 = 25 px; under 1 px it is hidden.
        float tailPx = frames / (float)renderer.BarFrames * (width / lengthBars);
        if (wave.Data == null || tailPx < 1f)
        {
            tail.Visible = false;
            return;
        }
        tail.Visible = true;
        tail.Data = wave.Data;
        tail.RenderMode = host.waveRenderMode;
        tail.TileCount = 1;
        tail.FirstTileStartFraction = 0f;
        tail.LastTileFraction = 1f;
        tail.Tint = host.waveTint[ColourIndex(block.Channel)] * host.GhostWaveAlpha;
        // Placed in body-panel coordinates right after the block's right edge, at the block's top
        // and height.
        tail.Set<PositionTrait>(new TVVector(x + width, top));
        tail.Set<SizeTrait>(new TVVector(tailPx, height));
    }

    /// <summary>The trigger-effect slot playing at <paramref name="beat"/> on the channel; the first lane's wins.</summary>
    private static TfxSlot? SlotAt(Channel channel, double beat)
    {
        // Lanes are searched in order and regions are half-open (start included, end not). The
        // first match decides, even when its slot id finds no slot, which gives null.
        foreach (var lane in channel.TfxLanes)
            foreach (var region in lane.Regions)
                if (beat >= region.StartBeats && beat < region.EndBeats)
                    return lane.Slots.Find(s => s.Id == region.SlotId);
        return null;
    }

    /// <summary>Makes the marker elements for <paramref name="bars"/> bars of <paramref name="beatsPerBar"/> beats, keeping those already made.</summary>
    private void EnsureFx(SequencerView.BlockView view, int bars, int beatsPerBar)
    {
        // Nothing is made when the grid already has enough bars and beats. Otherwise every old
        // marker and label is removed from the rect and a fresh grid is built, as large as the old
        // one and the new need in each direction, so it never shrinks.
        if (view.FxQuarters != null && view.FxQuarters.Length >= bars && view.FxQuarters[0].Length >= beatsPerBar) return;
        int rows = Math.Max(bars, view.FxQuarters?.Length ?? 0);
        int cols = Math.Max(beatsPerBar, view.FxQuarters is { Length: > 0 } held ? held[0].Length : 0);
        HideFx(view);
        if (view.FxQuarters != null)
            foreach (var row in view.FxQuarters)
                foreach (var marker in row) view.Rect.RemoveChild(marker);
        if (view.FxLabels != null)
            foreach (var row in view.FxLabels)
                foreach (var label in row) view.Rect.RemoveChild(label);
        view.FxQuarters = new FilledRectangleElement[rows][];
        view.FxLabels = new TextElement[rows][];
        for (int bar = 0; bar < rows; bar++)
        {
            view.FxQuarters[bar] = new FilledRectangleElement[cols];
            view.FxLabels[bar] = new TextElement[cols];
            for (int beat = 0; beat < cols; beat++)
            {
                // The colour is read from the theme through a lambda, so markers and labels follow
                // theme changes without being rebuilt.
                var marker = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentLiveAutomation));
                var label = new TextElement { Visible = false };
                label.Set<FontTrait>(host.fontSmall);
                label.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.AccentLiveAutomation));
                view.Rect.AddChild(marker, $"fx-{bar}-{beat}");
                view.Rect.AddChild(label, $"fxLabel-{bar}-{beat}");
                view.FxQuarters[bar][beat] = marker;
                view.FxLabels[bar][beat] = label;
            }
        }
    }

    /// <summary>
    /// Hides by zero size and Visible = false rather than removing elements, and flags the view's
    /// indicators as detached.
    /// </summary>
    private static void HideFx(SequencerView.BlockView view)
    {
        view.FxIndicatorsDetached = true;
        if (view.FxQuarters == null) return;
        foreach (var row in view.FxQuarters)
            foreach (var marker in row) marker.Set<SizeTrait>(new TVVector(0f, 0f));
        if (view.FxLabels == null) return;
        foreach (var row in view.FxLabels)
            foreach (var label in row) label.Visible = false;
    }
}
