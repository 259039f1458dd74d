/*
 * Lays out the sequencer timeline (ruler, body, gutter, scrollbars, playhead, lane strips and the
 * mixer strip), keeps the visualiser backdrop in step with its setting, caches label texts, and
 * runs the glue and convert-to-sample clip operations. Layout derives every size from the modal
 * width and records which scrollbars it was built for, so RelayoutIfScrollbarNeedChanged can tell
 * when to run it again. Glue and convert requests come from menu items, GlueClips,
 * ConvertClipsToSample or the control-surface entry point, and all of them end in
 * RunRenderingEditAsync. That method holds the shared glueBusy flag while an edit is built, and
 * commits the edit to the history only if the song and undo stack are unchanged. Most steps end by
 * setting viewDirty so the view repaints.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Selbevex.Core;
using Selbevex.Services;
using RalriTor.Data;
using S = GustUI.UIFont.Symbol;

namespace RalriTor {
    public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
    {

        /// <summary>
        /// Creates or removes the backdrop so that its presence matches VizBackdropWanted. It does
        /// nothing when the two already agree, or before bodyPanel exists.
        /// </summary>
        private void SyncVizBackdrop()
        {
            bool wanted = VizBackdropWanted;
            if (wanted == (vizBackdrop != null) || bodyPanel == null) return;
            if (!wanted)
            {
                // Killing the backdrop and then clearing the field lets the next call see it as
                // absent and rebuild it when it is wanted again.
                vizBackdrop.Kill();
                vizBackdrop = null;
                viewDirty = true;
                return;
            }
            // The pixel surface is at least MarkerLaneHeight in each dimension, so a body of width
            // 0 still gets a usable surface. The element's own size, set below, follows the real
            // body size.
            vizBackdrop = new VisPanelElement(Math.Max(MarkerLaneHeight, (int)bodyWidth),
                                              Math.Max(MarkerLaneHeight, (int)viewportHeight))
            {
                Opacity = 0.55f
            };
            vizBackdrop.Depth = 0;
            // Placed at the origin of bodyPanel and sized to the whole body, so it spans the
            // visible timeline area.
            vizBackdrop.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
            vizBackdrop.ElementTrait<SizeTrait>().Set(new TVVector(bodyWidth, viewportHeight));
            bodyPanel.AddChild(vizBackdrop, "viz-backdrop");
            viewDirty = true;
        }

        private static Color TimelineBackground()
        {
            // When no backdrop is wanted, the background is the chroma key colour if TryChromaKey
            // gives one, otherwise the theme's panel surface. When the backdrop is wanted, the
            // background is transparent so the backdrop shows through.
            if (!VizBackdropWanted)
                return TryChromaKey(out var c) ? c : StaticResources.Theme.SurfacePanel;
            return Color.Transparent;
        }

        static string TruncateToWidth(string text, TVFont font, float maxWidth) =>
            TextElement.Ellipsise(text, maxWidth, font);

        TextElement MakeText(string text, TVFont font, TVColor color, float width)
        {
            // Every text made here is 20 pixels high; only its width varies.
            var t = new TextElement();
            t.ElementTrait<TextTrait>().Set(new TVText(text));
            t.ElementTrait<FontTrait>().Set(font);
            t.ElementTrait<ForegroundColorTrait>().Set(color);
            t.ElementTrait<SizeTrait>().Set(new TVVector(width, 20));
            return t;
        }

        /// <summary>
        /// The timeline and list have separate viewport heights, so adding or removing a
        /// horizontal scrollbar also shortens the list below.
        /// </summary>
        void RelayoutIfScrollbarNeedChanged()
        {
            // Compares the current needs with the ones Layout last recorded. A change in the
            // horizontal need goes through ApplyRowLayoutLive, a vertical-only change goes through
            // Layout, and RebindTimeline follows either.
            bool horizontal = HorizontalScrollbarNeeded;
            bool vertical = VerticalScrollbarNeeded;
            if (horizontal == layoutHorizontalScrollbarNeeded &&
                vertical == layoutVerticalScrollbarNeeded) return;

            if (horizontal != layoutHorizontalScrollbarNeeded) ApplyRowLayoutLive();
            else Layout();
            RebindTimeline();
        }

        void Layout()
        {
            // These recorded needs are what RelayoutIfScrollbarNeedChanged compares against, so
            // they must be stored on every layout.
            layoutHorizontalScrollbarNeeded = HorizontalScrollbarNeeded;
            layoutVerticalScrollbarNeeded = VerticalScrollbarNeeded;
            // The width never drops below the gutter plus 200. For example, a modal 150 wide with
            // GutterWidth 120 lays out at 320.
            float w = Math.Max(modal.GetSize().AsXna.X, GutterWidth + 200);
            panelWidth = w;
            // A hidden gutter gives its width back to the view. Cheap to restore: Layout is
            // always run as a whole, so nothing can be left out of step.
            int gutter = playing && UserPreferences.HideChannelHeadersWhilePlaying ? 0 : GutterWidth;
            // The body gets whatever is left after the gutter and the vertical scrollbar, and is
            // at least 1. For example, w 800, gutter 120 and VScrollbarWidth 12 give 668.
            bodyWidth = Math.Max(1, w - gutter - (VerticalScrollbarNeeded ? VScrollbarWidth : 0));
            var timelinePosition = timelinePanel.ElementTrait<PositionTrait>();
            // Only the Y offset is reset; the existing X offset is kept.
            timelinePosition.Set(new TVVector(timelinePosition.Value().X, 0));
            timelinePanel.ElementTrait<SizeTrait>()
                .Set(new TVVector(w, 34 + viewportHeight + (HorizontalScrollbarNeeded ? VScrollbarWidth : 0)));
            rulerPanel.ElementTrait<PositionTrait>().Set(new TVVector(gutter, 0));
            rulerPanel.ElementTrait<SizeTrait>().Set(new TVVector(bodyWidth, 34));
            LayoutMarkerLane();
            rulerLine.ElementTrait<SizeTrait>().Set(new TVVector(w, 1));
            // The body sits right of the gutter and below the 34-pixel ruler; the scrollbars are
            // positioned against the same origin further down.
            bodyPanel.ElementTrait<PositionTrait>().Set(new TVVector(gutter, 34));
            bodyPanel.ElementTrait<SizeTrait>().Set(new TVVector(bodyWidth, viewportHeight));
            vizBackdrop?.ElementTrait<SizeTrait>().Set(new TVVector(bodyWidth, viewportHeight));
            // The backdrop's element size and its pixel surface are updated separately, so both
            // are set.
            vizBackdrop?.Resize((int)bodyWidth, (int)viewportHeight);
            scrollbar.ElementTrait<SizeTrait>().Set(new TVVector(bodyWidth, VScrollbarWidth));
            gutterPanel.ElementTrait<SizeTrait>().Set(new TVVector(gutter, viewportHeight));
            if (gutterSplitter != null)
            {
                // The 5-pixel splitter sits just left of the gutter's edge and collapses to zero
                // width when the gutter is hidden.
                gutterSplitter.ElementTrait<PositionTrait>().Set(new TVVector(gutter - 5, 34));
                gutterSplitter.ElementTrait<SizeTrait>().Set(new TVVector(gutter == 0 ? 0 : 5, viewportHeight));
            }
            var ph = playhead.ElementTrait<SizeTrait>();
            // The playhead spans the full content height, or the viewport if that is taller, so it
            // still reaches the bottom after vertical scrolling.
            ph.Set(new TVVector(ph.Value().X, Math.Max(timelineHeight, viewportHeight)));
            gutterPanel.ElementTrait<SizeTrait>().Set(new TVVector(gutter, viewportHeight));
            // The horizontal scrollbar sits under the body, and the vertical one sits right of it
            // at gutter plus bodyWidth.
            scrollbar.ElementTrait<PositionTrait>().Set(new TVVector(gutter, 34 + viewportHeight));
            vScrollbar.ElementTrait<PositionTrait>().Set(new TVVector(gutter + bodyWidth, 34));
            vScrollbar.ElementTrait<SizeTrait>().Set(new TVVector(VScrollbarWidth, viewportHeight));

            // Stripes, lane bands, effect bands and overlay curves keep their own heights; only
            // their widths follow the new body width.
            for (int i = 0; i < rowStripes.Count; i++)
            {
                var size = rowStripes[i].ElementTrait<SizeTrait>();
                size.Set(new TVVector(bodyWidth, size.Value().Y));
            }
            foreach (var band in laneBands)
            {
                var size = band.Strip.ElementTrait<SizeTrait>();
                size.Set(new TVVector(bodyWidth, size.Value().Y));
            }
            foreach (var band in tfxBands)
            {
                var size = band.Strip.ElementTrait<SizeTrait>();
                size.Set(new TVVector(bodyWidth, size.Value().Y));
            }
            foreach (var curve in overlayCurves)
            {
                var size = curve.Curve.ElementTrait<SizeTrait>();
                size.Set(new TVVector(bodyWidth, size.Value().Y));
            }

            if (mixerStrip != null)
            {
                // Below the canvas: the edit timeline and its scrollbar.
                Vector2 stripSize = mixerStrip.Layout(w);
                var pos = stripPanel.ElementTrait<PositionTrait>();
                // The mixer strip goes below the ruler, the body and any horizontal scrollbar,
                // with a 6-pixel gap.
                pos.Set(new TVVector(pos.Value().X, 34 + viewportHeight +
                    (HorizontalScrollbarNeeded ? VScrollbarWidth : 0) + 6));
                stripPanel.ElementTrait<SizeTrait>().Set(new TVVector(stripSize.X, stripSize.Y));
            }

            // New sizes can shrink the scroll range, so both pans are clamped back into it. For
            // example, a wider body lowers MaxPan.
            panPx = Clamp(panPx, 0, MaxPan());
            panY = Clamp(panY, 0, MaxPanY());
            viewDirty = true;
            curvesDirty = true;
        }

        void UpdatePlayhead()
        {
            // X is the playhead position in bars times barWidth, minus the horizontal pan. For
            // example, 2.5 bars at 40 pixels with panPx 30 gives 70. Y follows panY so the
            // playhead moves with the scrolled content.
            playhead.ElementTrait<PositionTrait>().Set(new TVVector(
                (float)(CurrentPlayheadBars * barWidth) - panPx, -panY));
        }

        /// <summary>Longest span the view can scroll through.</summary>
        int EditBars => SequencerViewMath.EditableBars(model.Bars, bodyWidth, barWidth);

        /// <summary>
        /// Zero when the content fits. For example, 32 bars at 40 pixels in a 668-wide body allow
        /// 1280 - 668 = 612 pixels of pan.
        /// </summary>
        float MaxPan() => Math.Max(0, EditBars * barWidth - bodyWidth);
        int AddChannelRowHeight => SequencerListMath.AddChannelRowHeight(rowHeight);
        float ListContentHeight => SequencerListMath.ContentHeight(timelineHeight, AddChannelRowHeight);
        float MaxPanY() => SequencerListMath.MaxScroll(timelineHeight, AddChannelRowHeight, viewportHeight);


        TVText GetBlockNameText(string name)
        {
            // One TVText is kept per block name, so repeated draws reuse it instead of allocating
            // a new one each time.
            if (!blockNameTexts.TryGetValue(name, out TVText text))
            {
                text = new TVText(name);
                blockNameTexts[name] = text;
            }
            return text;
        }


        /// <summary>Number labels keyed by tick offset, so the full-width repaint writes no Strings at all.</summary>
        TVText GetRulerLabelText(int ticks, int ticksPerBar)
        {
            // ticksPerBar fills the high 32 bits and ticks the low 32, so the same tick count
            // under two bar lengths gets separate entries. The uint cast stops a negative tick
            // count from sign-extending into the high half.
            long key = ((long)ticksPerBar << 32) | (uint)ticks;
            if (!barNumberTexts.TryGetValue(key, out TVText text))
            {
                int bar = ticks / ticksPerBar;
                int remainder = ticks - bar * ticksPerBar;
                // A whole bar shows only its number; otherwise the text is bar:remainder with the
                // remainder divided by 4. For example, ticksPerBar 16 and ticks 38 give bar 2,
                // remainder 6, and the label "2:1.5".
                text = remainder == 0
                    ? new TVText(bar.ToString(CultureInfo.CurrentCulture))
                    : new TVText(bar + ":" + (remainder / 4d).ToString("0.###", CultureInfo.CurrentCulture));
                barNumberTexts[key] = text;
            }
            return text;
        }

        /// <summary>
        /// Keys stay distinct only while bar is in 0..4095. For example, channel 3 at bar 10 gives
        /// 12298.
        /// </summary>
        static int BlockKey(int channel, int bar) => channel * 4096 + bar;
        static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);

        List<(Channel channel, LoopClip clip)> SelectedClipsWithChannels()
        {
            var result = new List<(Channel, LoopClip)>();
            var seen = new HashSet<Guid>();
            foreach (SequencerBlockVm block in model.Blocks)
            {
                // Skips blocks that are unselected, ghosts or clipless. seen.Add returns false for
                // a clip id already taken from an earlier block, so each clip appears once.
                if (!block.Selected || block.IsGhost || block.Clip == null || !seen.Add(block.Clip.Id)) continue;
                Channel channel = ChannelOwning(block);
                // Blocks whose owning channel is not found are left out.
                if (channel != null) result.Add((channel, block.Clip));
            }
            return result;
        }

        List<(Channel channel, LoopClip clip)> ClipsForMenu(SequencerBlockVm block)
        {
            // A right-click on a selected block acts on the whole selection. Otherwise only that
            // block's own clip is used, and a null or ghost block yields an empty list.
            if (block != null && block.Selected) return SelectedClipsWithChannels();
            var result = new List<(Channel, LoopClip)>();
            Channel channel = block != null && !block.IsGhost ? ChannelOwning(block) : null;
            if (channel != null && block.Clip != null) result.Add((channel, block.Clip));
            return result;
        }

        IEnumerable<MenuItemModel> GlueMenuItems(Func<List<(Channel channel, LoopClip clip)>> clips)
        {
            // clips is a factory that is called again for each label, enabled check and action, so
            // the items reflect the selection at the moment they are shown or used. Both items are
            // disabled while glueBusy is set.
            yield return new MenuItemModel
            {
                Icon = UIFont.Icon(S.ICON_COMBINE),
                TextWhen = () => ClipGlueService.GlueLabel(ClipGlueService.CanGlue(clips())),
                EnabledWhen = () => !glueBusy && ClipGlueService.CanGlue(clips()),
                Shortcut = new InputManager.KeyboardShortcut(Keys.G,
                    InputManager.KeyboardModifiers.Control),
                Action = _ => GlueClips(clips())
            };
            yield return new MenuItemModel
            {
                Icon = UIFont.Icon(S.ICON_AUDIO),
                TextWhen = () => ClipGlueService.ConvertLabel(ClipGlueService.Convertible(clips()).Count),
                EnabledWhen = () => !glueBusy && ClipGlueService.Convertible(clips()).Count > 0,
                Action = _ => ConvertClipsToSample(clips())
            };
        }

        void GlueSelectedClips() => GlueClips(SelectedClipsWithChannels());

        /// <summary>Validates, confirms and glues the given clips along the edit history.</summary>
        void GlueClips(List<(Channel channel, LoopClip clip)> clips, bool mixedAsSample = false)
        {
            // Returns without a message when there is no song or history, or while another glue or
            // convert is running.
            if (model.Song == null || editHistory == null || glueBusy) return;
            var groups = ClipGlueService.GroupByChannel(clips);
            // If every group is Invalid, the request is refused with a hint in the status bar.
            if (!groups.Any(g => g.Kind != ClipGlueKind.Invalid))
            {
                StatusBar.ShowTransient("Select two or more clips on one channel to glue them");
                return;
            }
            if (!mixedAsSample && groups.Any(g => g.Kind == ClipGlueKind.Mixed))
            {
                // Mixed pattern and sample groups need consent: on confirm, GlueClips runs again
                // with mixedAsSample true, which skips this prompt.
                PromptModal.AskConfirm(window, "Glue clips",
                    "Can't glue pattern and sample clips together. Glue all as a sample clip? The pattern clips are rendered to audio through their instrument first; you can undo it in one step.",
                    "Glue as sample clip",
                    () => GlueClips(clips, mixedAsSample: true));
                return;
            }
            // The task is discarded. RunRenderingEditAsync catches exceptions from the build
            // itself and reports them through the toast.
            _ = RunGlueAsync(groups, mixedAsSample);
        }

        async System.Threading.Tasks.Task RunGlueAsync(
            List<ClipGlueService.Group> groups, bool mixedAsSample)
        {
            // Only pattern or mixed groups need rendering. A null progress text means no toast is
            // shown and the build is not moved to the thread pool.
            bool needsRender = groups.Any(g => g.Kind == ClipGlueKind.Pattern
                || g.Kind == ClipGlueKind.Mixed);
            await RunRenderingEditAsync(
                needsRender ? "Gluing clips" : null,
                (source, progress) => ClipGlueService.GlueAsync(model.Song, groups,
                    mixedAsSample, source, progress),
                count => "Glued into " + (count == 1 ? "one clip" : count + " clips")
                    + " — Ctrl+Z undoes");
        }

        void ConvertClipsToSample(List<(Channel channel, LoopClip clip)> clips)
        {
            if (model.Song == null || editHistory == null || glueBusy) return;
            var convertible = ClipGlueService.Convertible(clips);
            // An empty convertible list means no pattern clip was given, so the request stops with
            // a status message.
            if (convertible.Count == 0)
            {
                StatusBar.ShowTransient("Only a pattern clip can be converted to a sample clip");
                return;
            }
            _ = RunRenderingEditAsync(
                convertible.Count == 1 ? "Rendering the clip to audio"
                    : "Rendering " + convertible.Count + " clips to audio",
                (source, progress) => ClipGlueService.ConvertAsync(model.Song, convertible,
                    source, progress),
                count => (count == 1 ? "Converted to a sample clip"
                    : "Converted " + count + " clips to sample clips") + " — Ctrl+Z undoes");
        }

        /// <summary>
        /// Builds a rendering edit off the UI thread with a progress toast, then records it.
        /// </summary>
        async System.Threading.Tasks.Task<string> RunRenderingEditAsync(
            string progressText,
            Func<ClipGlueService.RenderSource, IProgress<float>, System.Threading.Tasks.Task<(IEdit edit, string error, int count)>> build,
            Func<int, string> doneText)
        {
            var renderer = SongRepository.Renderer;
            Song song = model.Song;
            // Returns null on success, otherwise an error text that the control-surface entry
            // point passes on to its caller.
            if (renderer == null || song == null || editHistory == null) return "no song";
            var source = new ClipGlueService.RenderSource { Renderer = renderer };
            // A snapshot of the undo head and count, used after the await to detect any edit made
            // while the clips were rendering.
            IEdit before = editHistory.NextUndo;
            int beforeCount = editHistory.UndoCount;
            Toasts.ProgressToast toast = progressText != null
                ? Toasts.Progress(progressText + "…") : null;
            var progress = new Progress<float>(p => toast?.Report(p, null));
            // Set before the build and cleared in finally on every path, so the menu items stay
            // disabled and other requests are refused until the build settles.
            glueBusy = true;
            (IEdit edit, string error, int count) result;
            try
            {
                // With progress text, the build runs on the thread pool through Task.Run; without
                // it, the build is awaited directly.
                result = progressText == null
                    ? await build(source, progress)
                    : await System.Threading.Tasks.Task.Run(() => build(source, progress));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[glue] failed: " + ex);
                toast?.Fail("That didn't work: " + ex.Message);
                return ex.Message;
            }
            finally
            {
                glueBusy = false;
            }
            // A null edit means the build declined; its error is shown in the toast if there is
            // one, otherwise in the status bar.
            if (result.edit == null)
            {
                if (toast != null) toast.Fail(result.error);
                else StatusBar.ShowTransient(result.error);
                return result.error;
            }
            // The result is dropped if the song was replaced, the history went away, or the undo
            // stack moved. For example, a user edit made during the render changes NextUndo.
            if (model.Song != song || editHistory == null
                || editHistory.NextUndo != before || editHistory.UndoCount != beforeCount)
            {
                const string changed = "The song changed while that was rendering — nothing was changed; try again";
                if (toast != null) toast.Fail(changed); else StatusBar.ShowTransient(changed);
                return changed;
            }
            // Recording the edit comes before selecting its clips, so the blocks for those clips
            // already exist when selection is applied.
            editHistory.Do(result.edit);
            SelectAddedClips(result.edit);
            viewDirty = true;
            string done = doneText(result.count);
            if (toast != null) toast.Done(done);
            else StatusBar.ShowTransient(done);
            return null;
        }

        void SelectAddedClips(IEdit edit)
        {
            var ids = new HashSet<Guid>();
            // Only AddClipEdit entries directly inside a CompositeEdit are collected. Any other
            // edit yields no ids, so every block ends up deselected.
            if (edit is CompositeEdit composite)
                foreach (IEdit e in composite.Edits)
                    if (e is AddClipEdit add) ids.Add(add.Clip.Id);
            foreach (SequencerBlockVm block in model.Blocks)
                block.Selected = block.Clip != null && ids.Contains(block.Clip.Id);
        }

        // --- control-surface entry points ---

        async System.Threading.Tasks.Task<string> GlueForControlCore(
            string op, string clipIds, bool asSample)
        {
            // Returns null on success or a text explaining the refusal. The current selection is
            // replaced by the clips named in clipIds before anything runs.
            if (model.Song == null || editHistory == null) return "no song is open";
            if (glueBusy) return "a glue or convert is already running";
            string error = SelectClipsForControl(clipIds);
            if (error != null) return error;
            var clips = SelectedClipsWithChannels();
            // The op "convert" converts to sample clips; any other op value glues.
            if (op == "convert")
            {
                var convertible = ClipGlueService.Convertible(clips);
                if (convertible.Count == 0) return "no pattern clip is selected";
                return await RunRenderingEditAsync("Rendering to audio",
                    (source, progress) => ClipGlueService.ConvertAsync(model.Song, convertible,
                        source, progress),
                    count => "Converted " + count + " clip(s) to sample clips");
            }
            var groups = ClipGlueService.GroupByChannel(clips);
            // Instead of prompting, a mixed glue without asSample returns a message that names the
            // flag to set.
            if (!asSample && groups.Any(g => g.Kind == ClipGlueKind.Mixed))
                return "Can't glue pattern and sample clips together. Glue all as a sample clip? (asSample: true)";
            bool needsRender = groups.Any(g => g.Kind == ClipGlueKind.Pattern
                || g.Kind == ClipGlueKind.Mixed);
            return await RunRenderingEditAsync(needsRender ? "Gluing clips" : null,
                (source, progress) => ClipGlueService.GlueAsync(model.Song, groups,
                    asSample, source, progress),
                count => "Glued into " + count + " clip(s)");
        }
    }
}
