/*
 * Keeps three module displays in step with their settings and with live audio: a motion curve with
 * a moving dot, an editable step grid with a playhead, and an oscilloscope trace. Each view is
 * refreshed through a Sync call that passes the current channel and playback state. The curve and
 * the grid each build a string key from everything they draw from and skip the redraw when it is
 * unchanged. In the step grid, a pointer press creates an edit, holding moves it and shows its
 * result in place of the stored pattern, and release writes the pattern and commits the parameter
 * change.
 */
using System;
using System.Collections.Generic;
using RalriTor.Audio;
using Selbevex.Core;
using Selbevex.Audio;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

public sealed partial class ModuleUiSurface
{
    /// <summary>
    /// Cached layout and elements of a curve display; the curve is redrawn only when the settings
    /// key changes, and the dot only when its position or liveness changes.
    /// </summary>
    private sealed class MotionCurveView
    {
        public Guid channel;
        public bool playing;
        public GustUI.Theme theme;
        public ModulationDisplays.CurveLayout? layout;
        public ModuleInstance core;
        public Func<string, float> port;
        public string? drawnSettings;
        public CurveDisplay? shown;
        public int plotW;
        public int plotH;
        public GlowCurveElement? curve;
        public TextElement? caption;
        public TextElement? leftLabel;
        public TextElement? rightLabel;
        public TextElement? yLabel;
        public string? drawnKey;
        public ModuleUiSurface owner;
        public int left;
        public int top;
        public FilledRectangleElement? dot;
        public int dotSize;

        internal (Guid, bool) Live() => (channel, playing);
        internal Color CaptionColour() => theme.BodyText;
        internal void Sync()
        {
            if (layout is null)
            {
                return;
            }

            string settings = ModuleUiSurface.SettingsKey(core, port);

            // The curve is rebuilt when the module's settings key differs from the one drawn, or
            // when nothing has been drawn yet.
            if (settings != drawnSettings || shown is null)
            {
                drawnSettings = settings;
                shown = layout.Invoke(port);

                // Uses at least 64 segments, or one per 3 pixels: a 300-wide plot gives 100
                // segments and 101 points, with y flipped so that 1 sits at the top.
                int segments = Math.Max(64, plotW / 3);
                var points = new List<Vector2>(segments + 1);
                for (int i = 0; i <= segments; i++)
                {
                    double x = i / (double)segments;
                    points.Add(new Vector2(plotW * (float)x, plotH * (1 - Math.Clamp(shown.Y(x), 0, 1))));
                }
                curve!.Points = points;

                caption!.Set<TextTrait>(new TVText(shown.Caption));
                leftLabel!.Set<TextTrait>(new TVText(shown.Left));
                rightLabel!.Set<TextTrait>(new TVText(shown.Right));
                yLabel!.Set<TextTrait>(new TVText(shown.YLabel));
                // A new curve clears the dot key, so the dot is placed again on it.
                drawnKey = null;
            }

            (double, double)? phase = owner.LivePhase(channel, core);
            // With no live phase, the dot rests at the curve's end.
            double position = phase is { } p ? p.Item1 : 1;

            string key = position + "|" + phase.HasValue;
            if (key == drawnKey)
            {
                return;
            }

            drawnKey = key;
            // The curve points are relative to the plot, but the dot is offset by left and top and
            // centred by half its size.
            float cx = left + plotW * (float)Math.Clamp(position, 0, 1);
            float cy = top + plotH * (1 - Math.Clamp(shown.Y(position), 0, 1));
            dot!.Set<PositionTrait>(new TVVector(cx - dotSize / 2f, cy - dotSize / 2f));
            // The dot is dimmed to 0.45 while no live phase is reported.
            dot.Opacity = phase.HasValue ? 1 : 0.45f;
        }
        internal void SyncLive(Guid channelId, bool isPlaying) { channel = channelId; playing = isPlaying; Sync(); }
    }
    private sealed partial class StepGridView
    {
        internal void SyncStepGrid()
        {
            // Outside a drag the stored pattern is drawn; during a drag, shown keeps the edit's
            // result set by BeginDrag and DragTo.
            if (drag is null)
            {
                shown = StoredPattern();
            }

            double swing = Swing();
            // Covers everything the drawing depends on; if none of it changed, the grid is left as
            // it is.
            string key = shown.ToString(32) + "|" + shown.Length + "|" + ModuleUiSurface.SettingsKey(core, port) + "|" + swing;
            if (key == drawnKey)
            {
                return;
            }

            drawnKey = key;

            int totalGates = shown.Length;
            // Steps per beat, rounded: a division of 0.25 beats gives 4, so every 4th divider is
            // drawn at full strength and the rest at 0.35. The 1e-6 floor avoids dividing by zero.
            int strong = Math.Max(1, (int)Math.Round(1 / Math.Max(1e-6, Division().Beats)));
            for (int i = 1; i < 32; i++)
            {
                dividers[i].Opacity = i % strong == 0 ? 1f : 0.35f;
            }

            // At most 32 gates. Bars and end handles past the last gate are hidden, and end
            // handles need an interactive owner. Each bar is inset by two gaps per side and is at
            // least 2 wide.
            List<StepGate> gates = shown.Gates(32);
            for (int i = 0; i < 32; i++)
            {
                bool used = i < gates.Count;
                bars[i].Visible = used;
                ends[i].Visible = used && owner.Interactive;
                if (used)
                {
                    int left = (int)Boundary(gates[i].Start) + 2 * gap;
                    int right = (int)Boundary(gates[i].End) - 2 * gap;
                    bars[i].Set<PositionTrait>(new TVVector(left, bottom - footH));
                    bars[i].Set<SizeTrait>(new TVVector(Math.Max(2, right - left), footH));
                    ends[i].Set<PositionTrait>(new TVVector((int)Boundary(gates[i].End) - edgeW, top));
                }
            }

            var points = new List<Vector2>();
            int segments = Math.Max(96, plotW / 2);
            for (int i = 0; i <= segments; i++)
            {
                // t runs over all 32 steps, and past the pattern length the level is 0. LevelAt,
                // when given, shapes the line with t held just below the length; otherwise the
                // level is 1 on a step that holds a gate.
                double t = 32 * (double)i / segments;
                float level = 0;
                if (t < totalGates)
                {
                    level = layout.LevelAt is { } levelAt
                        ? levelAt(port, shown, Math.Min(t, totalGates - 1e-9), swing)
                        : shown.GateAt((int)t, totalGates) is null ? 0 : 1;
                }

                points.Add(new Vector2(plotW * i / (float)segments, levelH * (1 - Math.Clamp(level, 0, 1))));
            }

            // This is the plotted line field, not the loop's local of the same name.
            level.Points = points;

            int patternX = (int)Boundary(totalGates);
            // The veil shades the steps beyond the pattern's end, and only when the pattern is
            // shorter than 32.
            veil.Visible = totalGates < 32;
            veil.Set<PositionTrait>(new TVVector(patternX, top));
            veil.Set<SizeTrait>(new TVVector(Math.Max(1, right - patternX), plotH));

            // Marker, tab and handle follow the pattern end, clamped to stay within the grid.
            marker.Set<PositionTrait>(new TVVector(Math.Min(patternX, right - markerW), top - owner.S(6)));
            tab.Set<PositionTrait>(new TVVector(Math.Clamp(patternX - tabW / 2, left - tabW / 2, right - tabW), top - tabH - owner.S(2)));
            tabHandle.Set<PositionTrait>(new TVVector(Math.Clamp(patternX - tabW / 2 - owner.S(4), 0, w - tabW - owner.S(8)), 0));

            int hits = shown.Gates().Count;
            readout.Set<TextTrait>(new TVText("Pattern " + (PatternIndex() + 1) + "  ·  " + hits + (hits == 1 ? " gate" : " gates")));
            stepsText.Set<TextTrait>(new TVText(totalGates + " × " + Division().Label));
        }
        internal float PlotPosition(float screenX)
        {
            Vector2 left = surface.GetActualXnaPosition();
            // Maps a screen x to a fraction of the plot width, kept below 1 so a press at the far
            // edge lands inside the grid.
            return Math.Clamp((screenX - left.X) / Math.Max(1, plotW), 0, 0.99999f);
        }
        internal void BeginDrag(StepGridEdit edit) { drag = edit; shown = drag.Result; drawnKey = null; SyncStepGrid(); }
        internal void DragTo(float screenX)
        {
            if (drag is null)
            {
                return;
            }

            Vector2 left = surface.GetActualXnaPosition();
            // A length drag may reach exactly 1, the full 32 steps.
            float stepPosition = drag.Gesture == StepGridGesture.Length
                ? Math.Clamp((screenX - left.X) / Math.Max(1, plotW), 0, 1)
                : PlotPosition(screenX);
            drag.MoveTo(stepPosition);
            shown = drag.Result;
            SyncStepGrid();
        }
        internal void EndDrag()
        {
            if (drag is null)
            {
                return;
            }

            StepGridEdit edit = drag;
            // drag is cleared first, so the redraws below show the stored pattern.
            drag = null;
            // An edit that leaves a stored pattern unchanged is only redrawn, with nothing written
            // or committed.
            if (edit.Result.Equals(StoredPattern()) && StepPattern.IsStored(core, PatternIndex()))
            {
                drawnKey = null;
                SyncStepGrid();
                return;
            }

            // Parameter copies from before and after the write give the commit callback both
            // states, labelled by gesture.
            var before = new Dictionary<string, float>(core.Params);
            edit.Result.Write(core, PatternIndex());
            owner.CommitComponentParams?.Invoke(core, before, new Dictionary<string, float>(core.Params),
                edit.Gesture == StepGridGesture.Hold ? "hold gate"
                : edit.Gesture == StepGridGesture.Length ? "pattern length"
                : "edit steps");
            drawnKey = null;
            SyncStepGrid();
        }
        internal void AddDirectedDrag(Element element, Func<float, StepGridEdit> press, string cursor)
        {
            element.ElementTrait<OnMousePress>().Set(new(args =>
            {
                // Capture keeps hold and release events coming after the pointer leaves the
                // element.
                element.CapturePointer();
                BeginDrag(press(args.MouseState.X));
            }));
            element.ElementTrait<OnMouseButtonHeldDown>().Set(new(args => DragTo(args.MouseState.X)));
            element.ElementTrait<OnMouseRelease>().Set(new(args => EndDrag()));
            element.AddTrait<CursorTrait>().Set(new(cursor));
        }
        internal StepGridEdit PaintEdit(float sx) => StepGridEdit.Press(StoredPattern(), PlotPosition(sx));
        internal StepGridEdit GateEndEdit(float sx) => StepGridEdit.Press(StoredPattern(), PlotPosition(sx));
        /// <summary>
        /// Ignores the pointer and starts from the current length as a fraction of 32: 16 steps
        /// gives 0.5.
        /// </summary>
        internal StepGridEdit LengthEdit(float a) => StepGridEdit.PressLength(StoredPattern(), StoredPattern().Length / 32f);
        internal void SyncPlayhead()
        {
            if (layout.PositionPort.Length == 0 || channel == Guid.Empty)
            {
                playhead.Visible = false;
                return;
            }

            // The playhead is hidden when taps are not live, the copy fails, or playback is
            // stopped.
            if (!SongAudioBridge.TapsLive
                || !SongAudioBridge.CopyTapSamples(channel, core.Id, layout.PositionPort, owner.stepTap)
                || !playing)
            {
                playhead.Visible = false;
                return;
            }

            float[] tap = owner.stepTap;
            // The newest tapped value picks the step: 0.51 × 32 gives step 16, and the highlight
            // spans that step, at least 1 wide.
            int step = Math.Clamp((int)(tap[tap.Length - 1] * 32), 0, 31);
            int from = (int)Boundary(step);
            int to = (int)Boundary(step + 1);
            playhead.Visible = true;
            playhead.Set<PositionTrait>(new TVVector(from, top));
            playhead.Set<SizeTrait>(new TVVector(Math.Max(1, to - from), plotH));
        }
        internal void SyncSamples(Guid channelId, bool isPlaying)
        {
            channel = channelId;
            playing = isPlaying;
            // During a drag the handlers redraw the grid, but the playhead keeps moving.
            if (drag is null)
            {
                SyncStepGrid();
            }

            SyncPlayhead();
        }
    }
    private sealed class ScopeView
    {
        public bool master;
        public Element notLive;
        public GlowCurveElement trace;
        public float[] samples;
        public TapAddress? tapOut;
        public int sampleRate;
        public List<Vector2> points;
        public int plotW;
        public int plotH;
        public TextElement timeText;
        internal void Sync(Guid channel)
        {
            // The master scope is always live; other scopes show the not-live overlay and an empty
            // trace until taps run.
            bool live = master || SongAudioBridge.TapsLive;
            notLive.Visible = !live;
            if (!live)
            {
                trace.Points = new List<Vector2>();
                return;
            }

            // A master read counts only if it fills the whole buffer, and a tap read needs an
            // address and a channel. A failed read zeroes the buffer, giving a flat line.
            bool read = master
                ? SongAudioBridge.CopySpectrumSamples(samples) == samples.Length
                : tapOut is { } t && channel != Guid.Empty && SongAudioBridge.CopyTapSamples(channel, t.Module, t.Ports, samples);

            if (!read)
            {
                Array.Clear(samples);
            }

            var view = ScopeTrigger.Find(samples, sampleRate);
            points.Clear();
            int segments = Math.Max(2, plotW / 2);
            for (int i = 0; i <= segments; i++)
            {
                // The trigger window's samples are spread over the segments, with indexes clamped
                // into the buffer.
                int at = view.Start + (int)Math.Round((view.Length - 1) * (double)i / segments);
                float sample = Math.Clamp(samples[Math.Clamp(at, 0, samples.Length - 1)], -1, 1);
                // Samples are clamped to -1..1 and drawn about the middle: 1 at the top, -1 at
                // plotH.
                points.Add(new Vector2(plotW * i / (float)segments, plotH / 2f * (1 - sample)));
            }

            // The trace gets its own copy because points is reused on the next call.
            trace.Points = new List<Vector2>(points);
            string time = ValueUnits.Format(ValueUnit.Seconds, view.Length / (float)sampleRate);
            // When a trigger is found, the duration is prefixed by sampleRate / PeriodSamples:
            // 48000 over 100 samples reads 480 Hz.
            timeText.Set<TextTrait>(new TVText(view.Triggered ? ValueUnits.Format(ValueUnit.Hertz, sampleRate / view.PeriodSamples) + "  ·  " + time : time));
        }
        internal void SyncLive(Guid channelId, bool a) { Sync(channelId); }
    }
    private struct acp
    {
        public float span;
    }
    private struct abt
    {
        public float window;
    }
}
