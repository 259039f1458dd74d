using System;
using System.Collections.Generic;
using System.Diagnostics;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;

namespace RalriTor
{
    /// <summary>
    /// The left gutter of the canvas: one row per channel (M/S, volume, VU, meters) plus the editor's
    /// automation-mode badge, lock glyph, offscreen-content dot, solo/mute transitions and reorder drag.
    /// Lifted out of SequencerView; talks back to the host for the genuinely cross-cutting hooks.
    /// </summary>
    internal sealed class SequencerGutterRows
    {
        public SequencerGutterRows(ISequencerGutterHost host) => this.host = host;

        public List<GutterRowControls> Rows => rowControls;

        private readonly ISequencerGutterHost host;

        /// <summary>
        /// Shows the dot on rows whose channel has clips but none inside bars firstBar..lastBar.
        /// </summary>
        public void UpdateOffscreenDots(int firstBar, int lastBar)
        {
            // Without a song, every dot keeps whatever size it last had.
            if (host.model.Song == null) return;
            for (int r = 0; r < rowControls.Count; r++)
            {
                FilledRectangleElement dot = rowControls[r].OffscreenDot;
                if (dot == null) continue;
                bool show = false;
                // Rows past the song's channel count keep show false, so their dot is hidden.
                if (r < host.model.Song.Channels.Count)
                {
                    Channel ch = host.ChannelAt(r);
                    if (ch != null)
                    {
                        bool any = false, visible = false;
                        foreach (LoopClip c in ch.Clips)
                        {
                            any = true;
                            // A clip covers bars Bar through Bar + LengthBars - 1 inclusive.
                            // Example: Bar 4 with length 2 covers 4..5, which counts as visible
                            // for any page whose first bar is at most 5 and last bar at least 4.
                            if (c.Bar + c.LengthBars - 1 >= firstBar && c.Bar <= lastBar) visible = true;
                        }
                        // A channel with no clips never shows the dot. The dot appears only when
                        // content exists but none of it overlaps the page.
                        show = any && !visible;
                    }
                }
                // A zero size hides the dot, so the row keeps its slot without drawing anything.
                dot.Set<SizeTrait>(new TVVector(show ? OffscreenDotSize : 0,
                    show ? OffscreenDotSize : 0), nameof(UpdateOffscreenDots));
            }
        }

        private const int OffscreenDotBand = 10;
        private const int RowToggleWidth = 20;  // Solo/Mute button width
        private const int PanSliderWidth = 92;  // design width of the per-row pan slider
        /// <summary>
        /// This is only the build-time seed (124). PositionGutterRow moves the dot every layout.
        /// </summary>
        private const int OffscreenDotX = 8 + 8 + 92 + 8 + 8;
        private const int OffscreenDotY = 23;
        private const int OffscreenDotSize = 8;

        // Reentrancy guard: the per-frame SyncRowControls writes back to the same two controls
        // that user drags write to; without this the writeback fires OnValueChanged and feeds
        // an undo edit per frame the knob is displayed.
        private bool syncingRowControls;

        private readonly System.Diagnostics.Stopwatch muteSoloAnimClock = System.Diagnostics.Stopwatch.StartNew();
        private readonly List<GutterRowControls> rowControls = new List<GutterRowControls>();
        private float[] rowPeakBuffer = Array.Empty<float>();        // per-channel-peak drain, sized lazily
        private const int VuWidth = 12;       // design width of the stereo VU pair at the row's right end
        private const int LanesButtonSize = 16;  // the channel's "show automation lanes" toggle, left of the VU
        private const int CostStripTextWidth = 56;
        private const int MinVoiceMeterWidth = 54;  // narrowest span that draws the Voices readout
        private const float ChannelArtOpacity = 0.35f;  // the channel's artwork (first device's) ghosted behind its strip
        private const int ModeBadgeWidth = 12;  // reserved for the editor's automation-mode letter (T/L/W)
        private readonly TVColor muteOffText = new TVColor(new Color(214, 150, 150));
        private readonly TVColor soloOffText = new TVColor(new Color(214, 200, 148));

        private static int VuLeftIn(int rootWidth) => rootWidth - VuWidth - 4;

        /// <summary>Builds one row's strip controls; the right-click opens the channel menu, the
        /// double-click the channel's instrument.
        /// </summary>
        public GutterRowControls BuildGutterRow(int r)
        {
            var controls = new GutterRowControls();
            bool masterRow = (host.ChannelAt(r)?.IsMaster ?? false);
            // The handlers capture the row index, not the channel. Each press looks up
            // ChannelAt(row) at that moment and acts on whatever channel occupies the row then.
            int captureRow = r;

            controls.Root = new FilledRectangleElement(0, host.RowTop(r), host.GutterWidth, host.RowHeightOf(r),
                (TVFill)(host.gutterRowFill != null && r < host.gutterRowFill.Length ? host.gutterRowFill[r] : ((r & 1) == 0 ? host.gutterRowTintA[r] : host.gutterRowTintB[r])));
            host.gutterPanel.AddChild(controls.Root, "row-root-" + r);

            // The channel's artwork (its first device's), ghosted behind the strip. Assets without art draw nothing.
            controls.Art = new ImageElement { ScaleMode = ImageScaleMode.Cover, Opacity = ChannelArtOpacity };
            controls.Root.AddChild(controls.Art, "row-art-" + r);

            int menuRow = r;
            controls.Root.AddTrait<OnRightClickTrait>().Set(new TVEvent<ClickEventArgs>(args =>
                host.OpenChannelMenu(menuRow, args)));
            controls.Root.AddTrait<OnDoubleClickTrait>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                host.CancelPendingPanelOpen();            // the first click of the pair mustn't open a panel
                host.headerDoubleClickRow = menuRow;
                host.headerDoubleClickClock.Restart();
                host.OpenChannelInstrument(menuRow);
            }));

            // Fold toggle: only shown on a channel that has children; a click collapses or expands it.
            controls.FoldButton = new FilledRectangleElement(0, 0, 0, 0, (TVFill)host.toggleOffFill);
            controls.FoldText = host.MakeText("", host.fontSmall, host.toggleOffText, (float)host.FoldColumnWidth);
            controls.FoldText.ElementTrait<FontTrait>().Set(new TVFont { Family = StaticResources.Theme.SymbolFont.Family,
                Size = host.FoldColumnWidth * 0.55f, Border = 0 });
            controls.FoldText.ElementTrait<PositionTrait>().Set(new TVVector(0, 1));
            controls.FoldText.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
            controls.FoldButton.AddChild(controls.FoldText, "label");
            controls.FoldButton.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => controls.FoldButton.CapturePointer()));
            int captureFoldRow = captureRow;
            controls.FoldButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => host.ToggleRowCollapsed(captureFoldRow)));
            controls.Root.AddChild(controls.FoldButton, "row-fold");
            TooltipElement.Attach(controls.FoldButton, "Fold this group");

            // The master row gets no reorder drag. Without a song, neither reorder nor
            // click-to-pick is wired.
            if (!masterRow && host.model.Song != null)
                host.WireRowReorder(controls.Root, captureRow);
            else if (host.model.Song != null)
            {
                // Master: no drag/reorder, but a plain release on its strip still picks/toggles it.
                controls.Root.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => host.HandleChannelClick(captureRow)));
            }

            controls.Accent = new FilledRectangleElement(0, 0, 3, host.RowHeightOf(r), (TVFill)host.gutterAccentFill[r]);
            controls.Root.AddChild(controls.Accent, "accent");

            // This first truncation uses the design width. PositionGutterRow re-truncates to the
            // real label width.
            controls.Label = host.MakeText(
                host.TruncateToWidth(host.model.ChannelNames[r], host.fontSmall, PanSliderWidth),
                host.fontSmall,
                new TVColor(() => StaticResources.Theme.BodyText),
                PanSliderWidth + 2);
            controls.Label.WordWrap = false;
            controls.Label.ElementTrait<PositionTrait>().Set(new TVVector(8, 1));
            controls.Root.AddChild(controls.Label, "chlabel");
            // This indexes ChannelNames[r] with no bounds check, so r must be inside it.
            if (host.model.ChannelNames[r].Length > 0)
                TooltipElement.Attach(controls.Label, host.model.ChannelNames[r]);

            // The pack lock glyph: a lock before the name, for a channel tied to its pack — only the
            // pack's loops can be dropped on it. Width collapses for the rest.
            controls.LockGlyph = host.MakeText("", host.fontIcon,
                new TVColor(() => StaticResources.Theme.BodyText), host.LockGlyphWidth);
            controls.LockGlyph.WordWrap = false;
            controls.Root.AddChild(controls.LockGlyph, "chlock");

            // The editor's current automation mode for this channel (T touch / L latch / W write);
            // its width collapses on the rows without a programmed letter.
            controls.ModeBadge = host.MakeText("", host.fontSmall,
                new TVColor(() => StaticResources.Theme.AccentLiveAutomation), ModeBadgeWidth);
            controls.ModeBadge.WordWrap = false;
            controls.Root.AddChild(controls.ModeBadge, "chautomode");
            string packTip = host.model.Song != null &&
                host.ChannelAt(r)?.Pack is { Locked: true } bind
                    ? host.PackNameOf(bind.PackId)
                    : "";
            TooltipElement.Attach(controls.LockGlyph, packTip.Length > 0
                ? "Locked to " + packTip + " — only its loops can be dropped here"
                : "Locked to its pack — only its loops can be dropped here");

            // The small dot: content further along in the song than the visible page shows.
            controls.OffscreenDot = new FilledRectangleElement(OffscreenDotX, OffscreenDotY, 0, 0,
                (TVFill)new TVFillSolidColor(() => StaticResources.Theme.BodyText));
            controls.Root.AddChild(controls.OffscreenDot, "chOffscreen");
            TooltipElement.Attach(controls.OffscreenDot, "This channel has content further along the song");

            // Mute/Solo buttons (not on master)
            if (!masterRow && host.model.Song != null)
            {
                (controls.MuteButton, controls.MuteText) = BuildRowToggle(controls.Root, 2,   98, GustUI.UIFont.Icon(GustUI.UIFont.Symbol.VolumeMute),    "mute", "Mute channel");
                (controls.SoloButton, controls.SoloText) = BuildRowToggle(controls.Root, 2, 120, GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Magic),         "solo", "Solo channel");
                // The fill is a lambda evaluated on each draw. MuteAnim eases from the channel's
                // current mute state against the shared stopwatch, so the colour fades rather than
                // jumps.
                controls.MuteButton.ElementTrait<BackgroundFillTrait>().Set(
                    new TVFillRoundedColor(() => Color.Lerp(
                        StaticResources.Theme.AccentMuteOff,
                        StaticResources.Theme.AccentMuteOn,
                        controls.MuteAnim.Update(host.ChannelAt(captureRow)?.IsMuted ?? false, muteSoloAnimClock.Elapsed.TotalSeconds)), 0, () => StaticResources.Theme.SurfaceBorder, 1));
                controls.SoloButton.ElementTrait<BackgroundFillTrait>().Set(
                    new TVFillRoundedColor(() => Color.Lerp(
                        new Color(88, 76, 28), new Color(212, 178, 54),
                        controls.SoloAnim.Update(host.ChannelAt(captureRow)?.IsSolo ?? false, muteSoloAnimClock.Elapsed.TotalSeconds)), 0, () => StaticResources.Theme.SurfaceBorder, 1));
                controls.MuteButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ToggleRowMute(captureRow)));
                (controls.ArmButton, _) = BuildRowToggle(controls.Root, 2, 76, "", "arm",
                    "Arm for recording: Record puts the input onto this channel");
                controls.ArmButton.ElementTrait<BackgroundFillTrait>().Set(
                    new TVFillRoundedColor(() => IsRowArmed(captureRow) ? new Color(96, 30, 30) : StaticResources.Theme.AccentMuteOff,
                        0, () => StaticResources.Theme.SurfaceBorder, 1));
                // A centered record dot.
                var armRing = new FilledRectangleElement(6, 3, 9, 9, (TVFill)new TVFillRoundedColor(
                    () => IsRowArmed(captureRow) ? new Color(236, 64, 64) : new Color(120, 60, 60), 4,
                    () => Color.Transparent, 0));
                controls.ArmButton.AddChild(armRing, "dot");
                controls.ArmButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ToggleRowArm(captureRow)));
                controls.SoloButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => ToggleRowSolo(captureRow)));
            }

            // Volume knob (a 150 px drag sweeps the full range)
            controls.Volume = new KnobElement
            {
                DragRangePixels = 150f,
                FaceColor = new Color(54, 54, 66),
                PointerColor = Color.White
            };
            controls.Volume.OnValueChanged = v => HandleRowVolume(captureRow, v);
            // Closing the coalesced edit here keeps the next drag from merging into this one's
            // undo step.
            controls.Volume.OnDragCompleted = _ => host.editHistory?.BreakCoalescing();
            controls.Volume.ElementTrait<CursorTrait>().Set(new TVText("VolumeFader"));
            controls.Root.AddChild(controls.Volume, "row-vol");
            TooltipElement.Attach(controls.Volume, "Channel volume (drag up/down)");

            // Pan slider (not on master)
            if (!masterRow)
            {
                controls.Pan = new SliderElement
                {
                    Bipolar = true,
                    TrackColor = new Color(48, 48, 60),
                    FillColor = StaticResources.Theme.AccentSelection,
                    ThumbColor = new Color(220, 226, 236),
                    CenterMarkColor = StaticResources.Theme.AccentSelection,
                    ThumbDiameter = 12
                };
                controls.Pan.OnValueChanged = v => HandleRowPan(captureRow, v);
                controls.Pan.OnDragCompleted = _ => host.editHistory?.BreakCoalescing();
                controls.Pan.ElementTrait<CursorTrait>().Set(new TVText("PanKnob"));
                controls.Root.AddChild(controls.Pan, "row-pan");
                TooltipElement.Attach(controls.Pan, "Pan (drag left/right; center mark = center)");
            }

            // VU meter (right edge)
            controls.Vu = new VuMeterElement();
            controls.Root.AddChild(controls.Vu, "row-vu");

            // The channel's live voice readout — "Voices used/available": red while the used count is
            // over the available voices, so notes are being cut off. Made before the toggles, which sit over its right end.
            controls.VoicesText = host.MakeText("", host.fontSmall, host.toggleOffText,
                Math.Max(24, host.GutterWidth - host.RowContentLeft(r) - 8));
            controls.VoicesText.WordWrap = false;
            controls.Root.AddChild(controls.VoicesText, "row-voices");
            TooltipElement.Attach(controls.VoicesText, "Notes trying to play on this channel, against the voices it has. Red means notes are being cut off — raise Voices on the Stack card.");

            // The "show automation lanes" toggle: expands this channel's overlay curve set into
            // editable rows below it
            if (host.model.Song != null)
            {
                // Under a song, ChannelAt(r) is dereferenced directly here, so a channel must
                // exist at this row.
                bool expanded = host.ExpandedLaneChannelIds.Contains(host.ChannelAt(r).Id);
                controls.LanesButton = new FilledRectangleElement(0, 0, LanesButtonSize, LanesButtonSize,
                    (TVFill)(expanded ? host.soloOnFill : host.toggleOffFill));
                var lanesIcon = host.MakeText(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.TextAlign),
                    host.fontSmall, expanded ? host.onIconText : host.toggleOffText, LanesButtonSize);
                lanesIcon.ElementTrait<FontTrait>().Set(new TVFont { Family = StaticResources.Theme.SymbolFont.Family,
                    Size = 8f, Border = 0 });
                lanesIcon.ElementTrait<PositionTrait>().Set(new TVVector(0, 2));
                lanesIcon.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
                controls.LanesButton.AddChild(lanesIcon, "label");
                controls.LanesButton.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => controls.LanesButton.CapturePointer()));
                controls.LanesButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => host.ToggleLaneMode(captureRow)));
                controls.Root.AddChild(controls.LanesButton, "row-lanes");
                TooltipElement.Attach(controls.LanesButton,
                    expanded ? "Automation lanes: collapse back to the overlay curve"
                        : "Automation lanes: expand into editable rows below this channel");

                // The Trigger FX-tray toggle: shows / hides this channel's custom Trigger FX lanes.
                // Lit like the lanes button while its tray is showing.
                bool tfxShowing = host.ExpandedTfxChannelIds.Contains(host.ChannelAt(r).Id)
                    && host.ChannelAt(r).TfxLanes.Count > 0;
                controls.TfxButton = new FilledRectangleElement(0, 0, LanesButtonSize, LanesButtonSize,
                    (TVFill)(tfxShowing ? host.soloOnFill : host.toggleOffFill));
                var tfxIcon = host.MakeText(GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Filter),
                    host.fontSmall, tfxShowing ? host.onIconText : host.toggleOffText, LanesButtonSize);
                tfxIcon.ElementTrait<FontTrait>().Set(new TVFont { Family = StaticResources.Theme.SymbolFont.Family,
                    Size = 8f, Border = 0 });
                tfxIcon.ElementTrait<PositionTrait>().Set(new TVVector(0, 2));
                tfxIcon.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
                controls.TfxButton.AddChild(tfxIcon, "label");
                controls.TfxButton.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => controls.TfxButton.CapturePointer()));
                controls.TfxButton.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
                    host.ToggleTfxLaneMode(captureRow, new Vector2(args.MouseState.X, args.MouseState.Y))));
                controls.Root.AddChild(controls.TfxButton, "row-tfx");
                TooltipElement.Attach(controls.TfxButton,
                    host.ChannelAt(r).TfxLanes.Count == 0
                        ? "Trigger FX: add a lane to this channel"
                        : (tfxShowing ? "Trigger FX lanes: hide them" : "Trigger FX lanes: show them below this channel") + ".");
            }

            // Actual-use cost readout at the base of the strip (only its band claims space when on).
            controls.CostText = host.MakeText("", host.fontSmall, host.toggleOffText,
                Math.Max(24, host.GutterWidth - host.RowContentLeft(r) - 8));
            controls.CostText.WordWrap = false;
            controls.Root.AddChild(controls.CostText, "row-cost");

            // Row resize bar at the bottom edge of the strip
            controls.ResizeBar = new FilledRectangleElement(0, 0,
                host.GutterWidth - host.RowContentLeft(r), host.RowResizeBarHeight, (TVFill)host.resizeBarFill);
            controls.Root.AddChild(controls.ResizeBar, "row-resize");
            host.WireRowResize(controls.ResizeBar, captureRow);
            controls.ResizeBar.AddTrait<CursorTrait>().Set(new TVText("ResizeVertical"));
            TooltipElement.Attach(controls.ResizeBar, "Drag to resize this channel's row height");

            // Position the row elements based on initial size
            PositionGutterRow(r, controls);

            return controls;
        }

        /// <summary>The channel's artwork — the art-carrying device's own image when it has one, else
        /// the bundled per-instrument art — or null for the slate fallback.</summary>
        private Texture2D ChannelArtFor(int r)
        {
            Channel ch = host.ChannelAt(r);
            if (ch == null) return null;
            // Chain order decides: the first device with either its own art asset or catalog art
            // wins. A device's own asset beats its catalog art. A device with neither is skipped,
            // and an empty chain gives null.
            foreach (var device in ch.Chain)
            {
                if (device.ChannelArtAssetId is Guid assetId)
                    return ImageAssetLibrary.Texture(assetId);
                string fileName = Selbevex.Audio.InstrumentCatalog.ChannelArtFor(device.SourceDefinitionId);
                if (fileName != null)
                    return ChannelArtLibrary.Texture(fileName);
            }
            return null;
        }

        /// <summary>Position all elements within a gutter row.</summary>
        public void PositionGutterRow(int r, GutterRowControls controls)
        {
            int rowH = host.RowHeightOf(r);
            controls.Root.ClipChildren = host.RowIsHidden(r); // a shortened row never shows its overflow

            // Levels sit under the channel's depth indent (the row's tint still spans the full gutter).
            int left = host.RowContentLeft(r);
            // Width never drops below 40 px, however deep the indent.
            int width = Math.Max(40, host.GutterWidth - left);
            // Screen position is data y - scroll; existing live rows scroll via RestackScrolledRows,
            // so this stays the build/create/rebuild-time seed.
            controls.Root.ElementTrait<PositionTrait>().Set(new TVVector(left, host.RowScreenTop(r)));
            controls.Root.ElementTrait<SizeTrait>().Set(new TVVector(width, rowH));

            // Channel artwork fills the strip
            if (controls.Art != null)
            {
                Texture2D artChannelTexture = ChannelArtFor(r);
                controls.Art.Texture = artChannelTexture;
                controls.Art.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
                // Without a texture the art collapses to zero size rather than drawing an empty
                // image.
                controls.Art.ElementTrait<SizeTrait>().Set(artChannelTexture == null
                    ? new TVVector(0, 0) : new TVVector(width, rowH));
            }

            // The fold button: a square at the strip's top-left, only on a channel with children; the
            // name then starts past it.
            bool hasChildren = false;
            if (controls.FoldButton != null)
            {
                bool show = host.model.Song != null && host.ChannelAt(r) is { } fc
                    && ChannelTreeMath.ChildrenOf(host.model.Song.Channels, fc.Id).Count > 0;
                hasChildren = show;
                controls.FoldButton.ElementTrait<PositionTrait>().Set(new TVVector(3, 1));
                controls.FoldButton.ElementTrait<SizeTrait>().Set(show
                    ? new TVVector(host.FoldColumnWidth, 16) : new TVVector(0, 0));
                bool collapsed = host.ChannelAt(r)?.IsCollapsed ?? false;
                controls.FoldText?.ElementTrait<TextTrait>().Set(new TVText(show
                    ? GustUI.UIFont.Icon(collapsed ? GustUI.UIFont.Symbol.ChevronRight : GustUI.UIFont.Symbol.ChevronDown) : ""));
            }

            // Vertical slots: content above the resize bar, the cost strip's band (when on) at its bottom.
            int contentBottom = rowH - host.RowResizeBarHeight;
            int costStripHeight = host.CostStripExtraHeight;
            int volumeRowBottom = contentBottom - costStripHeight;
            // The knob and pan slider share one row below the name line.
            const int sliderRowY = 19;
            int volRowY = sliderRowY;
            // The knob is square, between OffscreenDotBand (10) and 28 px, and keeps one dot band
            // free below it. Example: rowH 64 with a 4 px resize bar and no cost strip gives
            // contentBottom 60 and 60 - 19 - 2 - 10 = 29, clamped to 28.
            int knobDim = Math.Clamp(volumeRowBottom - volRowY - 2 - OffscreenDotBand, OffscreenDotBand, 28);
            controls.Accent.ElementTrait<SizeTrait>().Set(new TVVector(3, rowH));
            controls.Volume.ElementTrait<PositionTrait>().Set(new TVVector(6, volRowY));
            controls.Volume.ElementTrait<SizeTrait>().Set(new TVVector(knobDim, knobDim));
            // Offscreen dot sits under the knob when there's room below it, else right of the knob.
            int dotBand = Math.Max(0, contentBottom - costStripHeight - 8 - 2);
            // The dot stacks under the knob only when its top clears the knob's bottom by 3 px.
            // Example: dotBand 50 against 19 + 28 + 3 = 50 stacks it. With a 24 px knob the band
            // would be 46, short of 50, so the dot moves to x = 6 + 24 + 6.
            bool stackInKnobBand = dotBand >= volRowY + knobDim + 3;
            int dotX = stackInKnobBand ? 6 : 6 + knobDim + 6;
            controls.OffscreenDot.ElementTrait<PositionTrait>().Set(new TVVector(dotX, dotBand));
            if (controls.Pan != null)
            {
                // The pan slider starts right of the knob (or of the dot when it shares the knob's band)
                // and stops short of the lanes buttons.
                float panX = stackInKnobBand ? 6 + knobDim + 8 : (dotX + 8 + 6);
                // The room left for the pan slider ends 8 px before the toggle column. With the
                // Trigger FX button the column is 34 px (two 16 px buttons and a gap), otherwise
                // 16 px.
                int panRightEdge = VuLeftIn(width) - (controls.TfxButton != null ? 34 : LanesButtonSize) - 8;
                // The slider width is the design width when it fits, otherwise the room left, but
                // never below 20. Example: width 200 gives a VU left of 184 and an edge of 184 -
                // 34 - 8 = 142. A stacked panX of 42 then leaves 100, so panW is 92.
                float panW = Math.Clamp((float)PanSliderWidth, 20, Math.Max(20, panRightEdge - panX));
                controls.Pan.ElementTrait<PositionTrait>().Set(new TVVector(panX, volRowY));
                controls.Pan.ElementTrait<SizeTrait>().Set(new TVVector(panW, knobDim));
            }

            // Solo/Mute row (not on master)
            int textRight = width - 6;
            if (controls.SoloButton != null && controls.MuteButton != null)
            {
                // The toggles are laid out right to left from the VU, 20 px each with 2 px gaps.
                // Example: width 200 gives solo 160, mute 138, arm 116, and the name text then
                // ends at 110.
                int soloX = VuLeftIn(width) - RowToggleWidth - 4;
                int muteX = soloX - RowToggleWidth - 2;
                controls.MuteButton.ElementTrait<PositionTrait>().Set(new TVVector(muteX, 2));
                controls.SoloButton.ElementTrait<PositionTrait>().Set(new TVVector(soloX, 2));
                textRight = muteX - 6;
                // The rec-arm sits just left of the Mute/Solo pair.
                if (controls.ArmButton != null)
                {
                    int armX = muteX - RowToggleWidth - 2;
                    controls.ArmButton.ElementTrait<PositionTrait>().Set(new TVVector(armX, 2));
                    textRight = armX - 6;
                }
            }

            // Automation-mode badge, left of the toggles: the channel's current letter
            // (touch > latch > write); a row without a programmed letter collapses the badge.
            if (controls.ModeBadge != null)
            {
                string mode = ModeLetter(host.ChannelAt(r));
                controls.ModeLetter = mode;
                controls.ModeBadge.ElementTrait<TextTrait>().Set(new TVText(mode));
                const int modeBadgeWidth = 12;
                controls.ModeBadge.ElementTrait<SizeTrait>().Set(mode.Length > 0 ? new TVVector(modeBadgeWidth, 16) : new TVVector(0, 0));
                if (mode.Length > 0)
                {
                    // The badge's left edge is 10 px left of textRight, and the name text then
                    // ends 14 px further left. Example: textRight 110 places the badge at 98 and
                    // cuts the text to 96.
                    controls.ModeBadge.ElementTrait<PositionTrait>().Set(new TVVector((float)(textRight - modeBadgeWidth + 2), 1));
                    textRight -= (modeBadgeWidth + 2);
                }
            }

            // Pack lock glyph right after the fold button or, without one, after the left edge;
            // the channel name follows it.
            int x = hasChildren ? (3 + host.FoldColumnWidth + 2) : 8;
            bool isLocked = host.model.Song != null && host.ChannelAt(r)?.Pack is { Locked: true };
            if (controls.LockGlyph != null)
            {
                controls.LockGlyph.ElementTrait<TextTrait>().Set(new TVText(isLocked ? GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Lock) : ""));
                controls.LockGlyph.ElementTrait<SizeTrait>().Set(isLocked ? new TVVector(host.LockGlyphWidth, 16) : new TVVector(0, 0));
                if (isLocked)
                {
                    controls.LockGlyph.ElementTrait<PositionTrait>().Set(new TVVector(x, 1));
                    x += host.LockGlyphWidth + 2;
                }
            }

            controls.Label.ElementTrait<PositionTrait>().Set(new TVVector(x, 1));
            // The label keeps at least 24 px even when the toggles and badge leave less.
            int labelWidth = Math.Max(24, textRight - x);
            controls.Label.ElementTrait<SizeTrait>().Set(new TVVector(labelWidth, 16));
            // Rebuilds can run while ChannelNames is missing or shorter than the rows; in that
            // case the label keeps its old text.
            if (host.model.ChannelNames != null && r >= 0 && r < host.model.ChannelNames.Length)
            {
                controls.Label.ElementTrait<TextTrait>().Set(new TVText(
                    host.TruncateToWidth(host.model.ChannelNames[r], host.fontSmall, labelWidth - 2)));
            }

            // VU glues to the strip's right edge, full stack height
            controls.Vu.ElementTrait<PositionTrait>().Set(new TVVector(VuLeftIn(width), 2));
            // The VU's height is never less than OffscreenDotBand.
            controls.Vu.ElementTrait<SizeTrait>().Set(new TVVector(VuWidth, Math.Max(OffscreenDotBand, volumeRowBottom - 4)));
            // The lanes toggles anchor at the bottom, just left of the VU
            if (controls.LanesButton != null)
            {
                // The lanes button sits 3 px left of the VU. The Trigger FX button sits 37 px left
                // of it, which leaves a 2 px gap between the two 16 px squares. Both sit 1 px
                // above contentBottom.
                controls.LanesButton.ElementTrait<PositionTrait>().Set(new TVVector(VuLeftIn(width) - LanesButtonSize - 3, contentBottom - LanesButtonSize - 1));
                controls.TfxButton?.ElementTrait<PositionTrait>().Set(new TVVector(VuLeftIn(width) - 32 - 5, contentBottom - LanesButtonSize - 1));
            }

            // The live voices readout sits at the bottom, right of the knob/dot band (or past the
            // cost strip's label when that is on), and stops just left of the lanes toggle
            if (controls.VoicesText != null)
            {
                // With the cost strip on, the readout starts at 64. Otherwise it starts where the
                // pan slider's left-side band ends.
                int textLeft = costStripHeight > 0 ? 64
                    : (stackInKnobBand ? 6 : (dotX + 8 + 6));
                int voicesRight = VuLeftIn(width) - LanesButtonSize - 6;
                int voicesW = voicesRight - textLeft;
                controls.VoicesText.ElementTrait<PositionTrait>().Set(new TVVector(textLeft, contentBottom - LanesButtonSize + 1));
                // Below MinVoiceMeterWidth the readout collapses to zero size instead of clipping.
                controls.VoicesText.ElementTrait<SizeTrait>().Set(voicesW >= MinVoiceMeterWidth ? new TVVector(voicesW, 14) : new TVVector(0, 0));
            }

            // The strip bottom-anchors its band: CPU readout sits flush above the resize bar.
            controls.CostText.ElementTrait<PositionTrait>().Set(new TVVector(4, contentBottom - costStripHeight));
            // The cost text takes width only while the cost band has height.
            controls.CostText.ElementTrait<SizeTrait>().Set(new TVVector(costStripHeight > 0 ? (VuLeftIn(width) - LanesButtonSize - 8) : 0, costStripHeight));

            // Resize bar at the bottom edge
            controls.ResizeBar.ElementTrait<PositionTrait>().Set(new TVVector(0, rowH - host.RowResizeBarHeight));
            controls.ResizeBar.ElementTrait<SizeTrait>().Set(new TVVector(width, host.RowResizeBarHeight));
        }

        /// <summary>Builds one small row toggle (mute, solo or arm) with its centered glyph label.</summary>
        private (FilledRectangleElement Button, TextElement Text) BuildRowToggle(FilledRectangleElement parent, int y, int x, string glyph, string name, string tooltip)
        {
            // Toggles are 20x15 at the given position, matching RowToggleWidth, which the layout
            // uses to space them.
            var button = new FilledRectangleElement(x, y, RowToggleWidth, 15, (TVFill)host.toggleOffFill);
            parent.AddChild(button, name);
            var text = host.MakeText(glyph, host.fontIcon, host.toggleOffText, 20);
            text.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
            text.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
            button.AddChild(text, "label");
            // Capturing the pointer on press sends the matching release back to this button.
            button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => button.CapturePointer()));
            TooltipElement.Attach(button, tooltip);
            return (button, text);
        }

        private void HandleRowVolume(int row, float value)
        {
            if (syncingRowControls) return;
            Channel ch = host.ChannelAt(row);
            // Nothing happens without an edit history; the knob then shows the model value again
            // on the next sync.
            if (ch != null && host.editHistory != null)
                host.editHistory.Do(new SetChannelVolumeEdit(ch.Id, ch.MixerVolume, value));
        }

        /// <summary>The pan slider is unipolar 0..1; the model pan is bipolar -1..1.</summary>
        private void HandleRowPan(int row, float value)
        {
            if (syncingRowControls) return;
            Channel ch = host.ChannelAt(row);
            if (ch != null && host.editHistory != null)
                host.editHistory.Do(new SetChannelPanEdit(ch.Id, ch.Pan, value * 2f - 1f));
        }

        private void ToggleRowMute(int row)
        {
            Channel ch = host.ChannelAt(row);
            if (ch != null && host.editHistory != null)
                host.editHistory.Do(new SetChannelMuteEdit(ch.Id, ch.IsMuted, !ch.IsMuted));
        }

        // --- Rec-arm ---

        private bool IsRowArmed(int row) => host.ChannelAt(row) is { } c && TransportRecorder.IsArmed(c.Id);

        private void ToggleRowArm(int row)
        {
            Channel ch = host.ChannelAt(row);
            // The master channel is never armed. Arming goes straight to TransportRecorder, not
            // through editHistory, so it is not an undoable edit.
            if (ch == null || ch.IsMaster) return;
            bool arm = !TransportRecorder.IsArmed(ch.Id);
            TransportRecorder.SetArmed(ch.Id, arm);
            StatusBar.ShowTransient(arm ? ch.Name + " is armed: Record (Ctrl+R) puts the input onto it"
                                        : ch.Name + " is no longer armed");
        }

        private void ToggleRowSolo(int row)
        {
            Channel ch = host.ChannelAt(row);
            if (ch != null && host.editHistory != null)
                host.editHistory.Do(new SetChannelSoloEdit(ch.Id, ch.IsSolo, !ch.IsSolo));
        }

        /// <summary>The channel's current live automation state letter for its gutter: "T" (touch),
        /// "L" (latch), "W" (write), or "".</summary>
        internal static string ModeLetter(Channel? channel) => channel?.AutomationMode switch
        {
            AutomationMode.Touch => "T",
            AutomationMode.Latch => "L",
            AutomationMode.Write => "W",
            _ => ""
        };

        /// <summary>Keeps each row's volume/pan controls, toggle colors and automation-mode letter in
        /// step with the model (also how undo/redo moves them).</summary>
        public void SyncRowControls()
        {
            for (int r = 0; r < rowControls.Count; r++)
            {
                Channel? ch = host.ChannelAt(r);
                if (ch == null) continue;
                var c = rowControls[r];
                // The letter's write must run the row layout (it narrows the name label), and it can
                // flip on any edit — a curve's points, a live touch write — so compare before writing.
                if (c.ModeBadge != null && c.ModeLetter != ModeLetter(ch)) PositionGutterRow(r, c);
                syncingRowControls = true;
                c.Volume.Value = ch.MixerVolume;
                // This inverts HandleRowPan's mapping: pan -1 gives 0, pan 0 gives 0.5, pan 1
                // gives 1.
                if (c.Pan != null) c.Pan.Value = (ch.Pan + 1f) / 2f;
                syncingRowControls = false;
                if (c.MuteButton != null)
                    c.MuteText.ElementTrait<ForegroundColorTrait>().Set(ch.IsMuted ? host.toggleOnText : muteOffText);
                if (c.SoloButton != null)
                    c.SoloText.ElementTrait<ForegroundColorTrait>().Set(ch.IsSolo ? host.onIconText : soloOffText);
            }
        }

        /// <summary>Drains the channel peaks into each row's stereo VU element.</summary>
        public void UpdateRowMeters()
        {
            if (!host.model.HasAudio || rowControls.Count == 0 || SongRepository.Renderer == null) return;

            int channelCount = SongRepository.Renderer.PeakChannelCount;
            // The buffer holds interleaved L,R pairs. It only ever grows, so a smaller renderer
            // channel count leaves unused tail entries.
            int needed = channelCount * 2; // (L, R) pairs
            if (rowPeakBuffer.Length < needed)
                rowPeakBuffer = new float[needed];

            // Order matters: test IsPlaying before the peaks read, so a finished song's leftover
            // peaks aren't fed back into the meters. When not playing the meters show zero.
            if (SongAudioBridge.IsPlaying)
                SongAudioBridge.CopyChannelPeaks(rowPeakBuffer);
            else
                Array.Clear(rowPeakBuffer, 0, rowPeakBuffer.Length);

            for (int r = 0; r < rowControls.Count; r++)
            {
                // PeakPair selects the pair. A row whose pair lies beyond the buffer keeps its
                // previous levels.
                int l = rowControls[r].PeakPair * 2;
                if (l + 1 < rowPeakBuffer.Length)
                    rowControls[r].Vu.SetLevels(rowPeakBuffer[l], rowPeakBuffer[l + 1]);
            }
        }

        /// <summary>On-demand channel runtime cost readout, shown only while the pipeline cost
        /// preference is on and the song plays live.</summary>
        public void UpdateRowCpuBadges()
        {
            if (rowControls.Count == 0) return;
            // Render-ahead fills the mixer over the whole timeline, so the per-track badges stay off
            // while it runs — only the live sum is measured.
            bool show = UserPreferences.ShowPipelineCost
                        && SongAudioBridge.IsPlaying
                        && !SongAudioBridge.IsRenderAheadActive;
            for (int r = 0; r < rowControls.Count; r++)
            {
                GutterRowControls c = rowControls[r];
                Channel? ch = host.ChannelAt(r);
                float t = 0f;
                // When the cost is unavailable or the badge is off, t stays 0 and on is false.
                bool on = show && ch != null && SongAudioBridge.TryGetChannelCostPercent(ch.Id, out t);
                CpuCostBadge.Update(c.CostText, ref c.CostBadge, on, t, 0f, false);
            }
        }

        /// <summary>The gutter's per-channel voice readout: notes wanted on the channel at the playhead
        /// against the voices it has available. Only rewritten when a value changes; turns red while the
        /// wanted count is over the available one.</summary>
        public void UpdateRowVoiceBadges()
        {
            if (rowControls.Count == 0) return;
            bool playing = SongAudioBridge.IsPlaying;
            double barF = host.CurrentPlayheadBars;
            // Example: playhead 3.75 bars in 4/4 gives bar 3 and beatInBar 3.0.
            int bar = (int)Math.Floor(barF);
            // Without a song, 4 beats per bar is assumed, and the value is never below 1, so the
            // beat maths can't collapse.
            int beatsPerBar = Math.Max(1, host.model.Song?.BeatsPerBar ?? 4);
            double beatInBar = (barF - bar) * beatsPerBar;
            for (int r = 0; r < rowControls.Count; r++)
            {
                GutterRowControls c = rowControls[r];
                if (c.VoicesText == null) continue;
                Channel? ch = host.ChannelAt(r);
                int available = ch == null ? 0 : VoiceDemandMath.Available(ch);
                int wanted = playing && ch != null && host.model.Song != null
                    ? VoiceDemandMath.Wanted(ch, host.model.Song.Patterns, bar, beatInBar, beatsPerBar)
                    : -1;
                bool over = wanted > available;
                // Text and colour are rewritten only when one of the three values changes.
                if (wanted == c.LastVoicesWanted && available == c.LastVoicesAvailable && over == c.LastVoicesOver)
                    continue;
                c.LastVoicesWanted = wanted;
                c.LastVoicesAvailable = available;
                c.LastVoicesOver = over;
                if (wanted < 0)
                {
                    c.VoicesText.ElementTrait<TextTrait>().Set(new TVText(""));
                    continue;
                }
                c.VoicesText.ElementTrait<TextTrait>().Set(new TVText($"Voices {wanted}/{available}"));
                c.VoicesText.ElementTrait<ForegroundColorTrait>().Set(
                    new TVColor(() => over ? StaticResources.Theme.AccentPlayhead : StaticResources.Theme.SecondaryText));
            }
        }
    }
}
