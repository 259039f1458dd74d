/*
 * Shows a modal table designer for an oscillator module: the user picks a wavetable generator
 * family or the built-in table, names the table, turns the family's parameter knobs and sees a
 * waveform preview. Open builds a FrameHost whose per-frame update calls Designer.Frame. Frame
 * rebuilds the whole layout when the viewport size changes, refreshes the status note and calls
 * Pump. Pump moves preview generation onto a background task and collects the result under a lock.
 * Edits only replace the pending recipe, while commits write it into the module and report
 * before/after parameter snapshots to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor
{
    internal static class TableDesignerModal
    {
        /// <summary>
        /// The modal opened most recently; Open closes any earlier one first, so Close only has to
        /// track this one.
        /// </summary>
        private static ModalWindowElement? live;

        private static TVFont Small => StaticResources.Theme.UiFontSmall;

        private static TVFont Body => StaticResources.Theme.UiFontSecondary;

        /// <summary>
        /// Does nothing when no modal is open, so it can be called both from the footer button and
        /// from the window's close request.
        /// </summary>
        internal static void Close()
        {
            live?.Kill();
            live = null;
        }

        /// <summary>
        /// Returns without opening anything when the window or the module is null. The designer's
        /// Frame is wired to the host before the modal exists. Owner is assigned afterwards, and
        /// until then Frame measures the host itself.
        /// </summary>
        internal static void Open(WindowElement window, ModuleInstance osc, Color accent,
            Action<ModuleInstance, IReadOnlyDictionary<string, float>, IReadOnlyDictionary<string, float>, string> commit)
        {
            if (window == null || osc == null)
            {
                return;
            }
            Close();
            // This starting size is only a placeholder: Frame lays everything out again from the
            // modal's content viewport.
            FrameHost host = new FrameHost(0, 0, 940, 560, new TVFillSolidColor(Color.Transparent));
            Designer designer = new Designer(osc, accent, commit);
            host.OnFrame = designer.Frame;
            designer.Attach(host);
            BasicButtonElement close = new BasicButtonElement("Close", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0f, 0f), ModalButtons.Footer,
                new TVEvent<ClickEventArgs>(_ => Close()), null, null);
            close.Set<FontTrait>(Body);
            ModalWindowElement modal = new ModalWindowElement("Table designer", host, new List<BasicButtonElement> { close },
                null, new TVVector(940f, 640f), false, true, true, new Vector2(700f, 460f), false, true);
            designer.Owner = modal;
            // Closing from the window chrome also goes through Close, so the static reference is
            // cleared either way.
            modal.OnCloseRequested = Close;
            live = modal;
            window.AddChild(modal, "tableDesigner");
        }

        /// <summary>
        /// Transparent container that calls OnFrame with its own size on every update, giving the
        /// designer a per-frame hook.
        /// </summary>
        private sealed class FrameHost : FilledRectangleElement
        {
            public Action<Vector2>? OnFrame;

            public FrameHost(int left, int top, int width, int height, TVFill fill)
                : base(left, top, width, height, fill, 0, null)
            {
            }

            public override void Update(Element? parent = null)
            {
                // Runs ahead of base.Update, so children rebuilt inside Frame already belong to
                // the host when the base update runs.
                OnFrame?.Invoke(this.GetSize().AsXna);
                base.Update(parent);
            }
        }

        /// <summary>
        /// Holds the edit state for one open modal, builds its elements, and passes preview jobs
        /// between the UI thread and a worker task.
        /// </summary>
        private sealed class Designer
        {
            private static readonly Color Ink = new Color(220, 225, 236);
            private static readonly Color Legend = new Color(146, 156, 180);
            private static readonly Color Line = new Color(52, 56, 70);
            private static readonly Color Recess = new Color(12, 13, 18);
            /// <summary>
            /// Shared by every designer and keyed by font family and size, so each font is measured
            /// once per process.
            /// </summary>
            private static readonly Dictionary<string, int> RowHeights = new Dictionary<string, int>();

            private readonly ModuleInstance osc;
            private readonly Color accent;
            private readonly Action<ModuleInstance, IReadOnlyDictionary<string, float>, IReadOnlyDictionary<string, float>, string> commit;
            private string familyId;
            private string tableName;
            /// <summary>
            /// Raw knob values in family parameter order; may be shorter than the family's
            /// parameter list, and Current fits them before use.
            /// </summary>
            private readonly List<float> values;
            private FrameHost? host;
            private VerticalScrollElement? list;
            private TextFieldElement? nameField;
            private GlowCurveElement? curve;
            private TextElement? previewNote;
            private FilledRectangleElement? knobHost;
            /// <summary>
            /// Scroll offset computed by FillList and applied at the start of the next Frame, then
            /// cleared.
            /// </summary>
            private float? wantScroll;
            /// <summary>
            /// Recipe that reflects the latest edits; Pump compares its key with drawn to decide
            /// whether a new preview is needed.
            /// </summary>
            private WavetableRecipe pending;
            /// <summary>
            /// running, arrived and arrivedFor are only touched under jobGate, because the worker
            /// task writes arrived and arrivedFor.
            /// </summary>
            private WavetableRecipe? running;
            private float[][]? arrived;
            private string? arrivedFor;
            /// <summary>
            /// Viewport size at the last Rebuild; resetting it to zero forces a rebuild on the next
            /// frame.
            /// </summary>
            private Vector2 builtAt = Vector2.Zero;
            private int previewHeight = 1;
            private int previewWidth = 1;
            private readonly object jobGate = new object();
            /// <summary>
            /// Key of the recipe whose frames are plotted now; an empty string means nothing is
            /// plotted yet.
            /// </summary>
            private string drawn = "";

            public ModalWindowElement? Owner { get; set; }

            /// <summary>
            /// With no stored recipe the designer starts on the built-in table, with an empty name
            /// and no values.
            /// </summary>
            public Designer(ModuleInstance osc, Color accent,
                Action<ModuleInstance, IReadOnlyDictionary<string, float>, IReadOnlyDictionary<string, float>, string> commit)
            {
                this.osc = osc;
                this.accent = accent;
                this.commit = commit;
                WavetableRecipe? recipe = WavetableDesign.Read(osc);
                familyId = recipe?.FamilyId ?? "";
                tableName = recipe?.Name ?? "";
                values = new List<float>(recipe?.Parameters ?? Array.Empty<float>());
                pending = Current();
            }

            public void Attach(FrameHost host)
            {
                this.host = host;
            }

            /// <summary>
            /// Null both for the built-in choice (empty id) and for an id the generator does not
            /// know.
            /// </summary>
            private WavetableFamily? Family()
            {
                return string.IsNullOrEmpty(familyId) ? null : WavetableGenerator.Find(familyId);
            }

            /// <summary>
            /// Tells a stored but unknown family apart from the built-in choice, which also has no
            /// family.
            /// </summary>
            private bool Missing()
            {
                return !string.IsNullOrEmpty(familyId) && Family() == null;
            }

            /// <summary>
            /// With a known family the values are fitted by the generator; with a missing one the
            /// raw values pass through unchanged. An empty name becomes "Designed".
            /// </summary>
            private WavetableRecipe Current()
            {
                WavetableFamily? family = Family();
                float[] parameters = family == null ? values.ToArray() : WavetableGenerator.Fit(family, values.ToArray());
                return new WavetableRecipe(string.IsNullOrEmpty(tableName) ? "Designed" : tableName, familyId, parameters);
            }

            /// <summary>
            /// The before snapshot must be copied before Write changes osc.Params. Choosing
            /// built-in writes null instead of a recipe, and the callback receives both copies plus
            /// the action label.
            /// </summary>
            private void Commit(string what)
            {
                Dictionary<string, float> before = new Dictionary<string, float>(osc.Params);
                WavetableDesign.Write(osc, !string.IsNullOrEmpty(familyId) ? Current() : (WavetableRecipe?)null);
                commit?.Invoke(osc, before, new Dictionary<string, float>(osc.Params), what);
            }

            public void Frame(Vector2 size)
            {
                // Falls back to the host size until Owner is set. Under 40 pixels in either
                // direction it skips everything, including preview jobs.
                Vector2 viewport = Owner?.ContentViewportSize ?? size;
                if (host == null || viewport.X < 40f || viewport.Y < 40f)
                {
                    return;
                }
                size = viewport;
                if (wantScroll.HasValue && list != null)
                {
                    list.ScrollPosition = wantScroll.Value;
                    wantScroll = null;
                }
                // Only a change of more than half a pixel rebuilds, so sub-pixel jitter in the
                // viewport does not recreate every element.
                if (Math.Abs(size.X - builtAt.X) > 0.5f || Math.Abs(size.Y - builtAt.Y) > 0.5f)
                {
                    builtAt = size;
                    Rebuild((int)size.X, (int)size.Y);
                }
                // Checked in this order: missing family, built in, blank once the plotted key
                // matches pending, otherwise still generating.
                previewNote?.Set<TextTrait>(new TVText(Missing() ? "Missing family — nothing to draw"
                    : string.IsNullOrEmpty(familyId) ? "Built in"
                    : drawn == KeyOf(pending) ? "" : "Generating…"));
                Pump();
            }

            private void Rebuild(int width, int height)
            {
                if (host == null)
                {
                    return;
                }
                host.ClearChildren();
                // Example: width 940 gives (940 - 38) * 0.4 = 360.8, so the list is 360 wide, the
                // right column starts at 386 and is 940 - 386 - 12 = 542 wide.
                int listWidth = Math.Clamp((int)((width - 24 - 14) * 0.4f), 260, 420);
                int rightX = 12 + listWidth + 14;
                int rightWidth = Math.Max(240, width - rightX - 12);
                int innerHeight = Math.Max(200, height - 24);
                BuildList(12, 12, listWidth, innerHeight);
                BuildRight(rightX, 12, rightWidth, innerHeight);
            }

            /// <summary>
            /// Two lines of small text plus padding; RowPitch adds a 4 pixel gap between rows.
            /// </summary>
            private int RowHeight => TextRow(Small) * 2 + 6;

            private int RowPitch => RowHeight + 4;

            private void BuildList(int x, int y, int w, int h)
            {
                if (host == null)
                {
                    return;
                }
                TextElement heading = Label("Family", Small, Legend, w);
                heading.Set<PositionTrait>(new TVVector(x, y));
                host.AddChild(heading, "familyHeading");
                int top = y + TextRow(Small) + 4;
                list = new VerticalScrollElement();
                list.Set<PositionTrait>(new TVVector(x, top));
                // The list is never shorter than one row pitch, even in a very short viewport.
                list.Set<SizeTrait>(new TVVector(w, Math.Max(RowPitch, h - (top - y))));
                list.Set<BackgroundFillTrait>(new TVFillSolidColor(Recess));
                host.AddChild(list, "families");
                FillList(w, Math.Max(RowPitch, h - (top - y)));
            }

            private void FillList(int w, int viewport)
            {
                if (list == null)
                {
                    return;
                }
                list.ClearChildren();
                int rowWidth = w - 12;
                int at = 0;
                int selectedAt = -1;

                // Local function that places a row at the running offset `at` and then advances
                // it. It records selectedAt for the row whose id matches familyId ordinally.
                void Row(string id, string title, string description, bool enabled)
                {
                    bool selected = string.Equals(id, familyId, StringComparison.Ordinal);
                    if (selected)
                    {
                        selectedAt = at;
                    }
                    FilledRectangleElement row = new FilledRectangleElement(0, at, rowWidth, RowHeight,
                        new TVFillSolidColor(selected ? Color.Lerp(accent, new Color(18, 20, 27), 0.76f) : new Color(18, 20, 27)),
                        1, selected ? accent : new Color(34, 37, 48));
                    list!.AddChild(row, "family-" + at);
                    TextElement name = Label(title, Small, selected ? Color.White : Ink, rowWidth - 12);
                    name.Set<PositionTrait>(new TVVector(6f, 2f));
                    row.AddChild(name, "name");
                    TextElement note = Label(TextElement.Ellipsise(description, rowWidth - 12, Small), Small, Legend, rowWidth - 12);
                    note.Set<PositionTrait>(new TVVector(6f, 2 + TextRow(Small)));
                    row.AddChild(note, "note");
                    if (enabled)
                    {
                        // Copies the id for the closure, so the click selects this row's family.
                        string captured = id;
                        Press(row, () => Select(captured));
                        TooltipElement.Attach(row, title + " — " + description);
                    }
                    at += RowPitch;
                }

                // The built-in row always comes first. A missing family gets a disabled row with
                // no press handler or tooltip, so it cannot be selected again.
                Row("", "Built in", "Play the table the Table knob names", true);
                if (Missing())
                {
                    Row(familyId, "Missing: " + familyId,
                        "This build cannot generate that family — the oscillator is silent until it opens on one that can", false);
                }
                foreach (WavetableFamily family in WavetableGenerator.Families)
                {
                    Row(family.Id, family.Name, family.Description, true);
                }
                // Centres the selected row. Example: selectedAt 210, viewport 300 and RowHeight 34
                // give 210 - 133 = 77, clamped between 0 and the list height minus the viewport.
                float maxScroll = Math.Max(0f, at - viewport);
                wantScroll = selectedAt < 0 ? 0f : Math.Clamp(selectedAt - (viewport - RowHeight) / 2f, 0f, maxScroll);
            }

            /// <summary>
            /// Replaces the values with the new family's defaults, or none for built-in. The family
            /// name is used only when the table has no name yet. The choice is committed at once,
            /// and builtAt is reset so the list highlight and the knobs are rebuilt on the next
            /// frame.
            /// </summary>
            private void Select(string id)
            {
                familyId = id;
                WavetableFamily? family = Family();
                values.Clear();
                if (family != null)
                {
                    values.AddRange(family.Defaults());
                    if (string.IsNullOrEmpty(tableName))
                    {
                        tableName = family.Name;
                        if (nameField != null)
                        {
                            nameField.Text = tableName;
                        }
                    }
                }
                pending = Current();
                Commit(string.IsNullOrEmpty(id) ? "use the built-in table" : "design a table");
                builtAt = Vector2.Zero;
            }

            /// <summary>
            /// The knobs get a fixed 132 pixel band at the bottom; the preview takes what is left,
            /// but never less than 120 pixels.
            /// </summary>
            private void BuildRight(int x, int y, int w, int h)
            {
                if (host == null)
                {
                    return;
                }
                int knobsHeight = 132;
                TextElement heading = Label("Name", Small, Legend, w);
                heading.Set<PositionTrait>(new TVVector(x, y));
                host.AddChild(heading, "nameHeading");
                int fieldTop = y + TextRow(Small) + 4;
                nameField = new TextFieldElement
                {
                    MaxLength = 48,
                    Font = Body,
                    Ink = Ink,
                    Surface = new Color(26, 28, 36),
                    SurfaceFocused = new Color(32, 35, 45),
                    BorderColour = Color.Lerp(accent, Line, 0.55f),
                    BorderFocusedColour = accent,
                    Placeholder = "Name this table",
                    Text = tableName
                };
                nameField.Set<PositionTrait>(new TVVector(x, fieldTop));
                nameField.Set<SizeTrait>(new TVVector(w, 28f));
                host.AddChild(nameField, "name");
                // Typing only refreshes pending. The name reaches the module on submit, or with
                // the next commit made by Select or a knob, because Current reads tableName.
                nameField.OnTextChanged = text =>
                {
                    tableName = text ?? "";
                    pending = Current();
                };
                nameField.OnSubmit = _ =>
                {
                    // With the built-in table there is no recipe to rename, so submit commits
                    // nothing.
                    if (!string.IsNullOrEmpty(familyId))
                    {
                        Commit("rename the table");
                    }
                };
                int previewTop = fieldTop + 28 + 14;
                int plotHeight = Math.Max(120, h - (previewTop - y) - knobsHeight - 14);
                // Stored for Plot, which maps samples into this area.
                previewWidth = w;
                previewHeight = plotHeight;
                FilledRectangleElement preview = new FilledRectangleElement(x, previewTop, w, plotHeight,
                    new TVFillSolidColor(new Color(9, 10, 14)), 1, Line);
                host.AddChild(preview, "preview");
                preview.AddChild(new FilledRectangleElement(0, plotHeight / 2, w, 1,
                    new TVFillSolidColor(new Color(40, 44, 56)), 0, null), "midline");
                curve = new GlowCurveElement { LineColor = accent, FillColor = accent, Thickness = 2 };
                curve.Set<PositionTrait>(new TVVector(0f, 0f));
                curve.Set<SizeTrait>(new TVVector(w, plotHeight));
                preview.AddChild(curve, "curve");
                previewNote = Label("", Small, Legend, w - 12);
                previewNote.Set<PositionTrait>(new TVVector(6f, 4f));
                preview.AddChild(previewNote, "note");
                knobHost = new FilledRectangleElement(x, previewTop + plotHeight + 12, w, knobsHeight - 12,
                    new TVFillSolidColor(Color.Transparent), 0, null);
                host.AddChild(knobHost, "knobs");
                BuildKnobs(w, knobsHeight - 12);
                // The curve just created is empty, so drawn is cleared and Pump regenerates the
                // preview.
                drawn = "";
            }

            private void BuildKnobs(int w, int h)
            {
                if (knobHost == null)
                {
                    return;
                }
                knobHost.ClearChildren();
                WavetableFamily? family = Family();
                if (family == null || family.Parameters.Count == 0)
                {
                    TextElement none = Label(Missing() ? "No settings — this build does not have that family"
                        : family == null ? "Built in — pick a family on the left to design a table"
                        : family.Name + " has no settings yet", Body, Legend, w);
                    none.Set<PositionTrait>(new TVVector(0f, h / 2 - 10));
                    knobHost.AddChild(none, "none");
                    return;
                }
                int count = family.Parameters.Count;
                // Each knob column is at least 90 wide. The knob leaves room for the readout and
                // caption below it. Example: w 542, three parameters, h 120 gives columns of 180
                // and knobs of min(156, 74) = 74.
                int column = Math.Max(90, w / count);
                int knobSize = Math.Min(column - 24, h - 46);
                for (int i = 0; i < count; i++)
                {
                    int index = i;
                    WavetableParameter parameter = family.Parameters[index];
                    // Floored so a parameter with Min equal to Max does not divide by zero when
                    // the knob value is normalised.
                    float span = Math.Max(1e-06f, parameter.Max - parameter.Min);
                    // Stored values are clamped into range; parameters that have no stored value
                    // start at their default.
                    float start = index < values.Count ? Math.Clamp(values[index], parameter.Min, parameter.Max) : parameter.Default;
                    KnobElement knob = new KnobElement
                    {
                        DragRangePixels = 200f,
                        FaceColor = new Color(34, 36, 46),
                        PointerColor = accent,
                        RingColor = Color.Lerp(accent, new Color(150, 150, 168), 0.45f),
                        LiveColor = StaticResources.Theme.AccentLiveAutomation,
                        Value = (start - parameter.Min) / span
                    };
                    knob.Set<PositionTrait>(new TVVector(index * column + (column - knobSize) / 2f, 0f));
                    knob.Set<SizeTrait>(new TVVector(knobSize, knobSize));
                    knobHost.AddChild(knob, "knob-" + index);
                    TextElement readout = Label(Readout(parameter, start), Body, Ink, column);
                    readout.Set<PositionTrait>(new TVVector(index * column, knobSize + 2));
                    readout.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
                    knobHost.AddChild(readout, "value-" + index);
                    TextElement caption = Label(parameter.Name, Small, Legend, column - 6);
                    caption.WordWrap = true;
                    caption.Set<SizeTrait>(new TVVector(column - 6, TextRow(Small) * 2));
                    caption.Set<PositionTrait>(new TVVector(index * column + 3, knobSize + 4 + TextRow(Body)));
                    caption.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
                    knobHost.AddChild(caption, "caption-" + index);
                    knob.OnValueChanged = t =>
                    {
                        // Pads the list with defaults so that values[index] exists before it is
                        // written.
                        while (values.Count <= index)
                        {
                            values.Add(family.Parameters[values.Count].Default);
                        }
                        // Maps the 0..1 knob position back to the parameter range. Example: Min
                        // -12, Max 12, t 0.25 gives -6.
                        float value = parameter.Min + t * span;
                        values[index] = value;
                        readout.Set<TextTrait>(new TVText(Readout(parameter, value)));
                        pending = Current();
                    };
                    // Commits once per finished drag instead of on every value change.
                    knob.OnDragCompleted = _ => Commit("design " + parameter.Name.ToLowerInvariant());
                    TooltipElement.Attach(knob, parameter.Name + " (drag up/down)");
                }
            }

            /// <summary>
            /// Key built from the family id and each parameter in round-trip format with invariant
            /// culture, so equal recipes give equal keys. The name is not part of it, so renaming
            /// does not request a new preview.
            /// </summary>
            private static string KeyOf(WavetableRecipe recipe)
            {
                StringBuilder key = new StringBuilder(recipe.FamilyId);
                foreach (float value in recipe.Parameters ?? Array.Empty<float>())
                {
                    key.Append('|').Append(value.ToString("R", CultureInfo.InvariantCulture));
                }
                return key.ToString();
            }

            /// <summary>
            /// Draws every step-th frame, with step = frames.Length / 8, as a single polyline.
            /// Later frames are drawn smaller (down to 65% height) and shifted lower, giving a
            /// stacked view.
            /// </summary>
            private void Plot(float[][] frames)
            {
                if (curve == null)
                {
                    return;
                }
                List<Vector2> points = new List<Vector2>();
                if (frames.Length == 0)
                {
                    curve.Points = points;
                    return;
                }
                int step = Math.Max(1, frames.Length / 8);
                // Example: previewHeight 200 gives (100 - 4) * 0.78 = 74.88 pixels for a
                // full-scale sample.
                float amplitude = (previewHeight / 2f - 4f) * 0.78f;
                bool reverse = false;
                for (int frame = 0; frame < frames.Length; frame += step)
                {
                    float[] samples = frames[frame];
                    // Skips frames with fewer than two samples, which would make count - 1 zero
                    // below.
                    if (samples.Length < 2)
                    {
                        continue;
                    }
                    float depth = (float)frame / Math.Max(1, frames.Length - 1);
                    float scale = 1f - depth * 0.35f;
                    float offset = (depth - 0.5f) * previewHeight * 0.2f;
                    // At least 32 points per frame, or one per preview pixel, but never more
                    // points than the frame has samples.
                    int count = Math.Min(samples.Length, Math.Max(32, previewWidth));
                    for (int k = 0; k < count; k++)
                    {
                        // Every other frame is traced right to left, so the single point list
                        // joins consecutive frames at the same edge instead of drawing a line back
                        // across the plot.
                        float along = (float)(reverse ? count - 1 - k : k) / (count - 1);
                        float sample = samples[(int)(along * (samples.Length - 1))];
                        points.Add(new Vector2(along * previewWidth,
                            previewHeight / 2f + offset - Math.Clamp(sample, -1f, 1f) * amplitude * scale));
                    }
                    reverse = !reverse;
                }
                curve.Points = points;
            }

            /// <summary>
            /// First collects a finished worker result and plots it. Then, if the plot does not
            /// match pending, it starts a new worker job unless one is already running.
            /// </summary>
            private void Pump()
            {
                float[][]? frames = null;
                string? key = null;
                lock (jobGate)
                {
                    if (arrived != null)
                    {
                        frames = arrived;
                        key = arrivedFor;
                        arrived = null;
                        arrivedFor = null;
                        // Clearing running lets the next Pump start a job for edits made while
                        // this one ran.
                        running = null;
                    }
                }
                if (frames != null && key != null)
                {
                    drawn = key;
                    Plot(frames);
                }
                string wanted = KeyOf(pending);
                if (drawn == wanted)
                {
                    return;
                }
                WavetableRecipe recipe = pending;
                lock (jobGate)
                {
                    // Only one job runs at a time. Newer edits wait for the current result, which
                    // is plotted first and then replaced on a later frame.
                    if (running.HasValue)
                    {
                        return;
                    }
                    running = recipe;
                }
                // The frames are generated off the UI thread. The worker only stores the result
                // under the lock, and plotting waits for the next Pump on the UI thread.
                Task.Run(() =>
                {
                    float[][] result = WavetableDesign.PreviewFrames(recipe);
                    lock (jobGate)
                    {
                        arrived = result;
                        arrivedFor = KeyOf(recipe);
                    }
                });
            }

            /// <summary>
            /// Captures the pointer on press and runs the action on release.
            /// </summary>
            private static void Press(FilledRectangleElement element, Action onClick)
            {
                element.Set<OnMousePress>(new TVEvent<ClickEventArgs>(_ => element.CapturePointer()));
                element.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(_ => onClick()));
            }

            /// <summary>
            /// Single-line label of fixed 20 pixel height; the width is raised to at least 1.
            /// </summary>
            private static TextElement Label(string text, TVFont font, Color colour, float width)
            {
                TextElement label = new TextElement { WordWrap = false };
                label.Set<TextTrait>(new TVText(text ?? ""));
                label.Set<FontTrait>(font);
                label.Set<ForegroundColorTrait>(new TVColor(colour));
                label.Set<SizeTrait>(new TVVector(Math.Max(1f, width), 20f));
                return label;
            }

            /// <summary>
            /// Measures the height of "Xg" in the given font, adds one pixel and uses at least 10.
            /// If measuring throws, 14 is used. Either way the result is cached.
            /// </summary>
            private static int TextRow(TVFont font)
            {
                string key = font.Family + "/" + font.Size;
                if (RowHeights.TryGetValue(key, out int cached))
                {
                    return cached;
                }
                int height = 14;
                try
                {
                    TextElement probe = new TextElement { WordWrap = false };
                    probe.Set<FontTrait>(font);
                    probe.Set<TextTrait>(new TVText("Xg"));
                    probe.Set<SizeTrait>(new TVVector(1000f, 40f));
                    height = Math.Max(10, (int)Math.Ceiling((double)probe.CalculatedSize().Y) + 1);
                }
                catch (Exception)
                {
                }
                RowHeights[key] = height;
                return height;
            }

            /// <summary>
            /// Ranges of 8 or more show whole values without decimals and other values with at most
            /// one decimal; narrower ranges show two decimals. Examples: 0..100 at 42 gives "42",
            /// at 42.25 gives "42.3"; 0..1 at 0.5 gives "0.50". The unit follows after a space.
            /// </summary>
            private static string Readout(WavetableParameter parameter, float value)
            {
                float range = parameter.Max - parameter.Min;
                string text = range >= 8f && Math.Abs(value - MathF.Round(value)) < 0.001f
                    ? MathF.Round(value).ToString("0", CultureInfo.CurrentCulture)
                    : range >= 8f
                        ? value.ToString("0.#", CultureInfo.CurrentCulture)
                        : value.ToString("0.00", CultureInfo.CurrentCulture);
                return string.IsNullOrEmpty(parameter.Unit) ? text : text + " " + parameter.Unit;
            }
        }
    }
}
