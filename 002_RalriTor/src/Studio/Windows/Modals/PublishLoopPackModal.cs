/*
 * Builds and runs the modal form in which a song's pack source is described, tuned and then
 * exported or published. Show lays out one body element: a fixed left column (name, author,
 * description, price, buyer permissions, demo) and, beside it, a scrolling loop list, a one-line
 * summary and a scrolling checks pane. Permission toggles and loop toggles write straight into the
 * PackSource, while the name, description and price fields reach it only through Apply on Export,
 * Publish, Close or the window's own close request. A shared refresh closure re-runs
 * LoopPackBuild.Plan and rebuilds the summary and checks after each change. The static live fields
 * keep the open form reachable so a demo picked through FilePicker can be attached:
 * BeginAttachDemo marks a pick pending, WantsPickedFile reports it, and AttachDemo consumes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Selbevex.Core;
using RalriTor.Data;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor
{
    /// <summary>
    /// Export ▸ Publish loop pack… — the seller's form.
    ///
    /// <para>It holds the pack's name, author, description and price, what buyers may do
    /// with the pack, an optional demo song, and every candidate loop listed by its own
    /// name with a toggle to include it. A loop without a name is flagged in red. The
    /// checks pane lists what the build plan found, worst first.</para>
    /// </summary>
    internal static class PublishLoopPackModal
    {
        /// <summary>
        /// BodyWidth is 400 + 400 + 24 = 824. The right column therefore starts at x = LeftWidth +
        /// ColumnGap = 424 inside the same body element.
        /// </summary>
        private const float LeftWidth = 400f, RightWidth = 400f, ColumnGap = 24f, BodyWidth = LeftWidth + RightWidth + ColumnGap;
        /// <summary>
        /// Minimum body height. The checks pane ends exactly here, and the body grows taller only
        /// when the wrapped toggle hints and the demo line push the left column past it.
        /// </summary>
        private const float RightColumnBottom = 498f;
        private const float FieldHeight = 28f, ToggleWidth = 44f, ToggleHeight = 22f, LoopRowHeight = 26f, LoopToggleWidth = 32f;

        private static Color BodyText => StaticResources.Theme.BodyText;
        private static Color DimText => StaticResources.Theme.SecondaryText;
        private static Color WarnText => StaticResources.Theme.AccentWarning;
        private static Color GoodText => StaticResources.Theme.AccentModPositive;
        /// <summary>
        /// A fixed red rather than a theme colour. It marks unnamed loops and problems that would
        /// fail admission.
        /// </summary>
        private static Color BadText => new Color(225, 110, 110);
        private static TVFont Small => StaticResources.Theme.UiFontSmall;

        /// <summary>
        /// The open loop-pack modal (null when none is shown) and the lines it kept, so a
        /// picked demo file can be attached directly to the form.
        /// </summary>
        private static ModalWindowElement live;
        private static TextElement liveDemoLine;
        private static BasicButtonElement liveClear;
        private static PackSource liveSource;
        /// <summary>
        /// The current form's refresh closure. AttachDemo calls it after a demo is stored so the
        /// checks pick the demo up.
        /// </summary>
        private static Action liveRecheck;
        /// <summary>
        /// Set by BeginAttachDemo and cleared at the start of AttachDemo, whether or not the attach
        /// then succeeds.
        /// </summary>
        private static bool demoPickPending;

        internal static void Show(WindowElement window, Song song,
                                  Action onExport, Action onPublish)
        {
            // Nothing is shown without a host window or a song that has a PackSource; a null song
            // ends here too through song?.PackSource.
            if (window == null) return;
            var source = song?.PackSource;
            if (source == null) return;

            // ---- the column that cannot scroll: name, licence, permissions, demo -----
            var left = new FilledRectangleElement(0, 0, (int)BodyWidth, (int)RightColumnBottom, new TVFillSolidColor(Color.Transparent));
            // Declared before the closures that capture them and assigned further down, so the
            // Remove handler sees the real button and refresh at click time.
            Action recheck = null;
            BasicButtonElement clearButton = null;

            left.AddChild(Header("The pack", 0, 0, LeftWidth), "packHeader");
            left.AddChild(Label("Name", 0, 30, LeftWidth), "nameLabel");
            // An empty pack name falls back to the song's name in the field only; source.Name
            // changes when Apply runs.
            var name = Field(source.Name.Length > 0 ? source.Name : song.Name, 80, 0, 48, LeftWidth);
            left.AddChild(name, "name");

            left.AddChild(Label("Author", 0, 84, LeftWidth), "authorLabel");
            // The author cannot be typed: it is the signed-in central account, read once here. The
            // caption colour lambda uses this captured value, so signing in while the form is open
            // does not turn it from the warning colour.
            var signedInAs = CentralAccountName();
            var author = Caption(signedInAs.Length > 0 ? signedInAs : "Sign in to selbevex central to publish", () => signedInAs.Length > 0 ? BodyText : WarnText, 0, 104, LeftWidth);
            author.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");
            left.AddChild(author, "author");
            // When nobody is signed in, source.Author keeps whatever it held before.
            if (signedInAs.Length > 0) source.Author = signedInAs;

            left.AddChild(Label("Description", 0, 138, LeftWidth), "descriptionLabel");
            var description = Field(source.Description, 2000, 0, 156, LeftWidth);
            left.AddChild(description, "description");

            left.AddChild(Label("Price in sigma (0 = free)", 0, 196, LeftWidth), "priceLabel");
            // Written with the invariant culture so that Apply's invariant parse reads the same
            // text back, for example 2.5 rather than "2,5".
            var price = Field(source.Price.ToString(CultureInfo.InvariantCulture), 12, 0, 214, 120);
            left.AddChild(price, "price");

            left.AddChild(Header("What buyers get", 0, 254, LeftWidth), "licenceHeader");
            // A running vertical cursor. Each ToggleRow moves it down by that row's measured
            // height.
            float y = 284;
            left.AddChild(ToggleRow("Build an selbevex 3 pack too",
                "Practically one-way: a pack published without one cannot gain one later without minting ordinals its users' songs never referenced.",
                source.BuildsTwin, v => source.BuildsTwin = v, 0, ref y), "twin");
            left.AddChild(ToggleRow("Buyers can take the samples",
                "Whether dropping a loop also lands its samples in the buyer's wave bank.",
                source.AllowSampleExtraction, v => source.AllowSampleExtraction = v, 0, ref y), "extract");
            left.AddChild(ToggleRow("Licence required to hear it",
                "Off: anyone can hear your loops in a song somebody shares.",
                source.Permissions.LicenceToHear, v => source.Permissions = source.Permissions with { LicenceToHear = v }, 0, ref y), "hear");
            left.AddChild(ToggleRow("Instruments open to buyers",
                "Whether a buyer can open the module editor on an instrument your loops brought with them.",
                source.Permissions.GraphOpen,
                v => source.Permissions = source.Permissions with { GraphOpen = v, RemixAllowed = v && source.Permissions.RemixAllowed }, 0, ref y), "graph");
            left.AddChild(ToggleRow("Panels editable by buyers",
                "Whether a buyer can redesign an instrument's front panel for their own use.",
                source.Permissions.PanelEditable, v => source.Permissions = source.Permissions with { PanelEditable = v }, 0, ref y), "panel");

            y += 8f;
            left.AddChild(Header("The demo", 0, y, LeftWidth), "demoHeader"); y += 30;
            var demoLine = Paragraph("", () => DimText, 0, y, 210);
            left.AddChild(demoLine, "demoLine");
            var attachButton = new BasicButtonElement("Attach demo…", () => BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(214, y - 4), new TVVector(118, LoopRowHeight), new TVEvent<ClickEventArgs>((_) => BeginAttachDemo()));
            attachButton.Set<FontTrait>(Small, "Show");
            left.AddChild(attachButton, "attachDemo");
            var clear = new BasicButtonElement("Remove", () => BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(338, y - 4), new TVVector(62, LoopRowHeight), new TVEvent<ClickEventArgs>((_) => { source.DemoSongJson = ""; ShowDemo(demoLine, clearButton, source); recheck?.Invoke(); }));
            clear.Set<FontTrait>(Small, "Show");
            left.AddChild(clear, "clearDemo"); clearButton = clear;
            liveDemoLine = demoLine; liveSource = source;
            ShowDemo(demoLine, clear, source);
            // The demo text wraps at 210, so the cursor moves by whichever is taller, the text or
            // a button row.
            y += Math.Max(LoopRowHeight, demoLine.CalculatedSize().Y) + 6;
            // For example, a cursor ending at 470 gives a body 498 high, and one ending at 520
            // gives 524.
            float leftColumnBottom = Math.Max(y + 4, RightColumnBottom);
            left.Set<SizeTrait>(new TVVector(BodyWidth, leftColumnBottom), "Show");

            // ---- the loop list (scrolls) + the report (scrolls) ----------------------
            float right = LeftWidth + ColumnGap;
            // Right column layout: the loops pane runs from 30 to 330, the summary sits at 336,
            // the Checks header at 360, and the checks pane runs from 390 down to 498, which is
            // 108 high.
            const float RightColumnTop = 30f;
            const float summaryY = 336f;
            const float checksHeaderY = 360f;
            // The right-column elements are children of the same body element, offset by x = 424.
            left.AddChild(Header("Loops", right, 0, RightWidth), "loopsHeader");
            var loops = new VerticalScrollElement();
            loops.Set<PositionTrait>(new TVVector(right, RightColumnTop), "Show");
            loops.Set<SizeTrait>(new TVVector(RightWidth, 300f), "Show");
            loops.Set<BackgroundFillTrait>(new TVFillSolidColor(() => Raised()), "Show");
            left.AddChild(loops, "loops");

            var summary = Label("", right, summaryY, RightWidth);
            left.AddChild(summary, "summary");
            left.AddChild(Header("Checks", right, checksHeaderY, RightWidth), "checksHeader");
            var checks = new VerticalScrollElement();
            checks.Set<PositionTrait>(new TVVector(right, checksHeaderY + 30f), "Show");
            checks.Set<SizeTrait>(new TVVector(RightWidth, RightColumnBottom - (checksHeaderY + 30f)), "Show");
            checks.Set<BackgroundFillTrait>(new TVFillSolidColor(() => Raised()), "Show");
            left.AddChild(checks, "checks");

            BasicButtonElement export = null;
            Action refresh = () => {
                var plan = LoopPackBuild.Plan(song);
                // Tombstoned loops are left out of the count, and a plan with no pack counts as 0
                // loops and 0 groups.
                var loopCount = plan.Pack?.Manifest.Loops.FindAll(l => !l.Tombstone).Count ?? 0;
                var groupCount = plan.Pack?.Manifest.Groups.Count ?? 0;
                // Pluralised per count, for example "1 loop in 3 groups, with an selbevex 3 pack".
                SetText(summary, plan.Ok
                    ? $"{loopCount} loop{(loopCount == 1 ? "" : "s")} in {groupCount} group{(groupCount == 1 ? "" : "s")}" +
                      (source.BuildsTwin ? ", with an selbevex 3 pack" : "")
                    : "Nothing to export yet.");
                // A fresh colour trait is set on each refresh, because the lambda captures this
                // refresh's plan.
                summary.Set<ForegroundColorTrait>(new TVColor(() => plan.Ok ? DimText : WarnText), "Show");
                FillChecks(checks, plan);
                // Export is only dimmed, never disabled; its handler re-plans and refuses on its
                // own. The null check covers the closure existing before export is built.
                if (export != null) export.Opacity = plan.Ok ? 1f : 0.45f;
            };
            recheck = refresh;
            liveRecheck = refresh;

            // Row toggles call refresh only when the user flips them, so the first plan runs at
            // the refresh() call below.
            FillLoops(loops, song, source, refresh);

            export = new BasicButtonElement("Export…", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                new TVVector(0, 0), ModalButtons.Footer,
                                            events: new TVEvent<ClickEventArgs>((_) => { Apply(source, name, description, price); if (LoopPackBuild.Plan(song).Ok) { Close(); onExport(); } else refresh(); }));
            export.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

            var publish = new BasicButtonElement("Publish to central", Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                new TVVector(0, 0), ModalButtons.Footer,
                                            events: new TVEvent<ClickEventArgs>((_) => {
                                                                                    Apply(source, name, description, price);
                                                                                    var plan = LoopPackBuild.Plan(song);
                                                                                    if (!plan.Ok) { refresh(); return; }
                                                                                    // Sign-in is checked again at click time rather than
                                                                                    // trusting the value read when the form opened.
                                                                                    if (CentralAccountName().Length == 0) { StatusBar.ShowTransient("Sign in to selbevex central first (Preferences ▸ Services)"); return; }
                                                                                    Close();
                                                                                    onPublish();
                                                                                }));
            publish.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

            var close = new BasicButtonElement("Close", () => StaticResources.Theme.BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0, 0), ModalButtons.Footer,
                                            events: new TVEvent<ClickEventArgs>((_) => { Apply(source, name, description, price); Close(); }));
            close.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

            refresh();
            // Removes any loop-pack modal already open and clears the live fields. It leaves
            // liveRecheck, which already holds this form's refresh.
            Close();
            // Re-set after Close wiped them, so AttachDemo reaches this form's demo line, source
            // and Remove button.
            liveDemoLine = demoLine; liveSource = source; liveClear = clear;
            // The window is the body plus 40 wide and 96 tall, which leaves room for the title and
            // the footer of three buttons.
            live = new ModalWindowElement("Loop pack", left, new List<BasicButtonElement> { publish, export, close }, null, new TVVector(BodyWidth + 40f, leftColumnBottom + 96f), true, false, true, null, false, true) {
                // Closing from the window frame keeps typed text, the same as the Close button.
                OnCloseRequested = () => { Apply(source, name, description, price); Close(); }
            };
            window.AddChild(live, "publish-looppack");
            GustUI.Resources.StaticResources.InputManager?.SetFocus(name);
        }

        internal static void Close()
        {
            // Does not reset demoPickPending, but WantsPickedFile still turns false because
            // liveSource becomes null.
            live?.Kill();
            live = null; liveDemoLine = null; liveSource = null; liveClear = null;
        }

        /// <summary>
        /// "Attach demo…" — opens the file picker for a song; the picked file is
        /// validated in <see cref="AttachDemo"/> before it touches the source.
        /// </summary>
        private static void BeginAttachDemo()
        {
            demoPickPending = true;
            // The picked file comes back later; until then only the pending flag records that this
            // form asked for it.
            FilePicker.Open(".ezproj");
            StatusBar.ShowTransient("Pick the demo song (.ezproj)");
        }

        /// <summary>True while an open loop-pack form is waiting for a picked demo file.</summary>
        internal static bool WantsPickedFile => demoPickPending && liveSource != null;

        internal static void AttachDemo(string fileName, byte[] bytes)
        {
            // Cleared first, so a rejected or unreadable file does not leave the form waiting for
            // another pick.
            demoPickPending = false;
            if (liveSource == null || bytes == null) return;
            Song song;
            // The bytes are read as UTF-8 text and parsed as a song. A parse failure is reported
            // with its message and changes nothing.
            try { song = SongSerializer.Deserialize(System.Text.Encoding.UTF8.GetString(bytes)); }
            catch (Exception ex) { StatusBar.ShowTransient($"\"{fileName}\" would not open: {ex.Message}"); return; }
            // The demo must belong to this pack's id. When it does not, the reason is shown and
            // the source is left untouched.
            if (!LoopPackBuild.DemoBelongsToPack(song, liveSource.PackId, out var reason))
            { StatusBar.ShowTransient(reason); return; }
            // Stores the file's own text, not a re-serialised copy of the parsed song.
            liveSource.DemoSongJson = System.Text.Encoding.UTF8.GetString(bytes);
            if (liveDemoLine != null) ShowDemo(liveDemoLine, liveClear, liveSource);
            liveRecheck?.Invoke();
            StatusBar.ShowTransient($"Attached \"{song.Name}\" as this pack's demo");
        }

        /// <summary>
        /// The demo's own line. A demo is optional, so its absence is shown plainly. With
        /// a demo attached the line shows its name and the clear button is armed.
        /// </summary>
        private static void ShowDemo(TextElement line, BasicButtonElement clear, PackSource source)
        {
            // Records the button so that a later AttachDemo dims or arms the same one.
            liveClear = clear;
            if (source.DemoSongJson.Length == 0)
            {
                SetText(line, "None. A demo is a song you wrote with this pack's own template — it proves the template works, and it is what the store plays.");
                line.Set<ForegroundColorTrait>(new TVColor(() => DimText), "ShowDemo");
                if (clear != null) clear.Opacity = 0.35f;
                return;
            }
            string who = "a song";
            // The stored JSON is parsed only to get the song's name. If it cannot be read, the
            // line falls back to "a song".
            try { who = SongSerializer.Deserialize(source.DemoSongJson).Name; }
            catch (Exception) { /* shown below as plain "a song" */ }
            SetText(line, $"\"{who}\" ships with the pack.");
            line.Set<ForegroundColorTrait>(new TVColor(() => GoodText), "ShowDemo");
            if (clear != null) clear.Opacity = 1f;
        }

        private static void Apply(PackSource source, TextFieldElement name, TextFieldElement description, TextFieldElement price)
        {
            // Name and description are stored trimmed, and a null text field counts as empty.
            source.Name = (name.Text ?? "").Trim();
            source.Description = (description.Text ?? "").Trim();
            // A price is taken only if it parses with the invariant culture and is not negative:
            // "12.50" becomes 12.50, and "1,000" becomes 1000 under NumberStyles.Number. Text such
            // as "-3" or "abc" leaves the earlier price silently in place.
            if (decimal.TryParse((price.Text ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p >= 0)
                source.Price = p;
        }

        private static string CentralAccountName()
        {
            // The Central service's account name, or empty when nobody is signed in.
            return ((Selbevex.Services.ServiceBase)RalriTor.Data.PackLicensing.Central)?.Account?.DisplayName ?? "";
        }

        private static void FillLoops(VerticalScrollElement host, Song song, PackSource source, Action recheck)
        {
            // 388 wide, which leaves room inside the 400-wide pane.
            const float width = RightWidth - 12;
            var candidates = LoopPackBuild.Candidates(song);
            if (candidates.Count == 0)
            {
                host.AddChild(Paragraph("No loops yet. Add a pack group with + Add channel ▸ Pack group, then drag your own channels into it — the patterns they play become the loops.",
                                        () => DimText, 4, 6, width - 8), "empty");
                return;
            }
            // group holds the previous candidate's group key. A heading is added whenever the key
            // changes, compared case-insensitively, so a group that reappears after another gets a
            // second heading. A first candidate whose group key is empty gets none.
            float y = 4; string group = "";
            int i = 0;
            foreach (var candidate in candidates)
            {
                if (!string.Equals(group, candidate.Group, StringComparison.OrdinalIgnoreCase))
                {
                    group = candidate.Group;
                    var heading = Label(candidate.GroupName, 6, y + 4, width - 12);
                    heading.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "FillLoops");
                    heading.Set<ForegroundColorTrait>(new TVColor(() => BodyText), "FillLoops");
                    // Keyed by the index of the loop that follows, so each heading key is unique.
                    host.AddChild(heading, $"group{i}");
                    // A heading takes 24 of height. For example, a heading at 4 puts its first row
                    // at 28, the next at 54, and so on.
                    y += ColumnGap;
                }
                host.AddChild(LoopRow(candidate, source, width, y, recheck), $"loop{i}");
                y += LoopRowHeight;
                i++;
            }
        }

        /// <summary>
        /// One loop: its enabled-toggle, its own name (or a red prompt when it has none),
        /// and where it came from. Toggling it adds or removes the pattern from the
        /// source's excluded list and re-runs the checks.
        /// </summary>
        private static Element LoopRow(PackCandidate candidate, PackSource source, float width, float y, Action recheck)
        {
            var row = new FilledRectangleElement(0, 0, (int)width, (int)LoopRowHeight, new TVFillSolidColor(Color.Transparent));
            row.Set<PositionTrait>(new TVVector(0, y), "LoopRow");
            // On means included: the switch starts as the opposite of Excluded.
            var toggle = new ToggleSwitchElement { Value = !candidate.Excluded };
            toggle.Set<PositionTrait>(new TVVector(6, 4), "LoopRow");
            toggle.Set<SizeTrait>(new TVVector(LoopToggleWidth, 18), "LoopRow");
            row.AddChild(toggle, "toggle");

            // Where the loop came from: its ordinal and channel, or its channel and bar.
            string detail = candidate.Ordinal > 0
                ? $"#{candidate.Ordinal} · {candidate.ChannelName}"
                : $"{candidate.ChannelName} · bar {candidate.Bar}";
            const float detailWidth = 150f;
            // With the 388 width from FillLoops this is 388 − 32 − 20 − 150 = 186. The name spans
            // x 46 to 232, and the right-aligned detail takes the last 150.
            float nameWidth = width - LoopToggleWidth - 20f - detailWidth;
            bool unnamed = candidate.Name.Trim().Length == 0;
            var loopName = Caption(unnamed ? "(unnamed — give it a name or tick it out)" : candidate.Name, () => unnamed ? BadText : BodyText, 46, 4, nameWidth);
            row.AddChild(loopName, "name");

            var where = Caption(detail, () => DimText, 46 + nameWidth, 4, detailWidth);
            where.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Right }, "LoopRow");
            row.AddChild(where, "detail");

            // An included unnamed loop shows red, an excluded one shows dim whether named or not,
            // and an excluded row drops to 60% opacity.
            void Mark(bool on)
            {
                loopName.Set<ForegroundColorTrait>(new TVColor(() => unnamed && on ? BadText : (on ? BodyText : DimText)), "LoopRow");
                row.Opacity = on ? 1f : 0.6f;
            }
            Mark(!candidate.Excluded);
            // Including removes the pattern from ExcludedPatterns. Excluding adds it only when
            // absent, so the list never holds a pattern twice. Either way the plan is re-run.
            toggle.OnValueChanged = (on) => {
                if (on) source.ExcludedPatterns.Remove(candidate.PatternId);
                else if (!source.ExcludedPatterns.Contains(candidate.PatternId)) source.ExcludedPatterns.Add(candidate.PatternId);
                Mark(on);
                recheck();
            };
            return row;
        }

        /// <summary>
        /// What the build plan found: first what would fail admission (in red), then
        /// what blocks the export (as a warning). Each message already names the loop and
        /// the reason, so no label is prefixed.
        /// </summary>
        private static void FillChecks(VerticalScrollElement host, PackBuildResult plan)
        {
            // Called on every refresh, so the previous lines are dropped first.
            host.ClearChildren();
            const float w = RightWidth - 20;
            float y = 4; int i = 0;
            // An empty problem list shows a single "Nothing to fix." line instead.
            if (plan.Problems.Count == 0)
            {
                host.AddChild(Paragraph("Nothing to fix.", () => GoodText, 6, y, w), "ok");
                return;
            }
            // Two passes, one per kind, put every WouldNotAdmit line above every CannotExport line
            // while keeping the plan's order within each kind. Problems of any other kind are not
            // listed.
            foreach (var kind in new[] { PackProblemKind.WouldNotAdmit, PackProblemKind.CannotExport })
                foreach (var problem in plan.Problems)
                {
                    if (problem.Kind != kind) continue;
                    var line = Paragraph(problem.Message, () => kind == PackProblemKind.WouldNotAdmit ? BadText : WarnText, 6, y, w);
                    host.AddChild(line, $"problem{i}");
                    // The next line starts below this one's wrapped height plus 4.
                    y += line.CalculatedSize().Y + 4;
                    i++;
                }
        }

        // =================================================================
        // Rows and controls
        // =================================================================

        private static Element ToggleRow(string label, string hint, bool value, Action<bool> onChanged, float x, ref float y)
        {
            // The hint under the label is a paragraph, so the row is sized as the
            // paragraph dictates and the caller's cursor is moved by the row's own
            // height.
            var row = new FilledRectangleElement(0, 0, (int)RightWidth, 0, new TVFillSolidColor(Color.Transparent));
            // The row starts 0 high and gets its real height once the hint has been measured.
            row.Set<PositionTrait>(new TVVector(x, y), "ToggleRow");
            // The 44-wide switch at x 356 ends at 400, the column's edge. The label and hint wrap
            // within 344.
            const float switchX = 356;
            var text = Caption(label, () => BodyText, 0, 0, switchX - 12);
            text.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "ToggleRow");
            row.AddChild(text, "label");
            var help = Paragraph(hint, () => DimText, 0, 19, switchX - 12);
            row.AddChild(help, "hint");
            var toggle = new ToggleSwitchElement { Value = value };
            toggle.Set<PositionTrait>(new TVVector(switchX, 0), "ToggleRow");
            toggle.Set<SizeTrait>(new TVVector(ToggleWidth, ToggleHeight), "ToggleRow");
            toggle.OnValueChanged = on => onChanged(on);
            row.AddChild(toggle, "toggle");
            // For example, a one-line hint 16 high gives a row of 19 + 16 + 8 = 43.
            float height = 19 + help.CalculatedSize().Y + 8;
            row.Set<SizeTrait>(new TVVector((int)RightWidth, height), "ToggleRow");
            y += height;
            return row;
        }

        /// <summary>A tone a few steps above the panel surface, so a scrolling pane reads
        /// as a pane rather than as a hole cut through the window.</summary>
        private static Color Raised() => Color.Lerp(StaticResources.Theme.SurfacePanel, StaticResources.Theme.BodyText, 0.05f);

        private static TextFieldElement Field(string initial, int maxLength, float x, float y, float width)
        {
            var f = new TextFieldElement { MaxLength = maxLength };
            // A null initial value becomes an empty field.
            f.Text = initial ?? "";
            f.Set<PositionTrait>(new TVVector(x, y), "Field");
            f.Set<SizeTrait>(new TVVector(width, FieldHeight), "Field");
            f.FitText();
            return f;
        }

        private static TextElement Header(string text, float x, float y, float width)
        {
            // A single unwrapped line, one loop row (26) high.
            var t = new TextElement { WordWrap = false };
            t.Set<PositionTrait>(new TVVector(x, y), "Header");
            t.Set<SizeTrait>(new TVVector(width, LoopRowHeight), "Header");
            t.Set<FontTrait>(StaticResources.Theme.UiFontSubtitle, "Header");
            t.Set<ForegroundColorTrait>(new TVColor(() => BodyText), "Header");
            t.Set<TextTrait>(new TVText(text ?? ""), "Header");
            return t;
        }

        private static TextElement Label(string text, float x, float y, float width)
            => Caption(text, () => DimText, x, y, width);

        private static TextElement Caption(string text, Func<Color> colour, float x, float y, float width)
        {
            var t = new TextElement { WordWrap = false };
            t.Set<PositionTrait>(new TVVector(x, y), "Caption");
            // Fixed at 20 high. Captions do not wrap, so longer text does not grow the element.
            t.Set<SizeTrait>(new TVVector(width, 20), "Caption");
            t.Set<FontTrait>(Small, "Caption");
            t.Set<ForegroundColorTrait>(new TVColor(colour), "Caption");
            t.Set<TextTrait>(new TVText(text ?? ""), "Caption");
            return t;
        }

        private static TextElement Paragraph(string text, Func<Color> colour, float x, float y, float width)
        {
            // Sized at the wrap width first, so the measured height follows the
            // wrapped text.
            var t = new TextElement { WordWrap = true };
            t.Set<PositionTrait>(new TVVector(x, y), "Paragraph");
            t.Set<SizeTrait>(new TVVector(width, 16), "Paragraph");
            t.Set<FontTrait>(Small, "Paragraph");
            t.Set<ForegroundColorTrait>(new TVColor(colour), "Paragraph");
            t.Set<TextTrait>(new TVText(text ?? ""), "Paragraph");
            // Re-sized to the measured wrapped height, never below 16, so callers can stack
            // paragraphs by CalculatedSize.
            t.Set<SizeTrait>(new TVVector(width, Math.Max(16f, t.CalculatedSize().Y)), "Paragraph");
            return t;
        }

        /// <summary>
        /// Null text is shown as empty.
        /// </summary>
        private static void SetText(TextElement element, string text) => element.Set<TextTrait>(new TVText(text ?? ""), "SetText");
    }
}
