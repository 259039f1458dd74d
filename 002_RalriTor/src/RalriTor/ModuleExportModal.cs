/*
 * Builds a modal that lists the user's own, non-factory module definitions, each with an export
 * button and a one-line summary of what its bundle will contain. Show gathers the rows through
 * OwnModules and Contents, closes any open export modal, and stores the new one in the single
 * static field. A click runs Export, which writes the bundle and passes its bytes to the save
 * picker. Export puts failures into a shared status line and reports success through the status
 * bar before closing the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Selbevex.Core;
using Selbevex.Audio;

namespace RalriTor
{
    /// <summary>The export window — a list of the user's own modules, each to be saved as a
    /// `.ezmodsrc` bundle so a collaborator can import it.
    /// Factory modules are absent (nobody imports the factory).</summary>
    internal static class ModuleExportModal
    {
        /// <summary>
        /// Refers to at most one open export modal, because Show always calls Close before it
        /// assigns a new one.
        /// </summary>
        private static ModalWindowElement live;
        const float Width = 520, Pad = 4;

        static Color BodyText => StaticResources.Theme.BodyText;
        static Color DimText => StaticResources.Theme.SecondaryText;
        static readonly Color BadText = new Color(235, 120, 120);

        internal static void Show(WindowElement window)
        {
            if (window == null) return;
            Song song = Data.SongRepository.Song;
            List<ModuleDefinition> modules = OwnModules(song);

            VerticalStackElement stack = new VerticalStackElement { Spacing = 10f };
            stack.Set<SizeTrait>(new TVVector(Width, 0), "Show");
            if (modules.Count == 0)
            {
                stack.AddChild(Text("You have no modules of your own yet. Build one in the module editor and save it to your library (Ctrl+S), then export it from here.", () => DimText, true), "none");
            }
            else
            {
                stack.AddChild(Text("Save one of your modules as a .ezmodsrc bundle — its graph, panel, presets and samples in one file:", () => BodyText, true), "prompt");
            }

            // Created before the loop so every button's click handler writes into this one
            // element, and added after the rows so it sits below them.
            TextElement status = Text("", () => DimText, true);
            foreach (ModuleDefinition definition in modules)
            {
                ModuleDefinition captured = definition;
                BasicButtonElement button = new BasicButtonElement(
                    string.IsNullOrWhiteSpace(definition.Name) ? "(unnamed)" : definition.Name,
                    () => Color.White, new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                    new TVVector(4, 0.0f), new TVVector(300, 34),
                    new TVEvent<ClickEventArgs>(a => Export(captured, song, status)))
                { ElementName = "export-module-" + definition.Id.ToString("N") };
                button.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

                stack.AddChild(button, "module-" + definition.Id.ToString("N"));
                stack.AddChild(Text(Contents(definition, song), () => DimText), "detail-" + definition.Id.ToString("N"));
            }
            stack.AddChild(status, "status");

            BasicButtonElement close = new BasicButtonElement("Close", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0),
                ModalButtons.Footer, new TVEvent<ClickEventArgs>(a => Close()));
            close.Set<FontTrait>(StaticResources.Theme.UiFontSecondary, "Show");

            // Kills any export modal that is still open before the field is overwritten, so
            // calling Show again replaces the modal instead of stacking a second one.
            Close();
            // The height comes from the stack's measured size, so every row must be added before
            // this point.
            live = new ModalWindowElement("Export module", stack, new List<BasicButtonElement> { close },
                null, new TVVector(560, stack.GetSize().Y + 120),
                true, false, true, null, false, true)
            {
                OnCloseRequested = Close
            };
            window.AddChild(live, "moduleExport");
        }

        /// <summary>
        /// Does nothing when no modal is open, which lets Show and OnCloseRequested call it without
        /// checking first.
        /// </summary>
        internal static void Close() { live?.Kill(); live = null; }

        /// <summary>The user's own modules to offer, once: inside a song serialisation they may
        /// appear twice, which must not mean two export rows.</summary>
        private static List<ModuleDefinition> OwnModules(Song song)
        {
            Data.ModuleLibrary.Sources sources = Data.ModuleLibrary.SplitDefinitions(song);
            // The first copy of each id wins. seen.Add returns false on a repeat, and Mine is
            // walked before InSong. For example, Mine {A} with InSong {A, B} yields A from Mine,
            // then B.
            HashSet<Guid> seen = new HashSet<Guid>();
            List<ModuleDefinition> result = new List<ModuleDefinition>();
            foreach (ModuleDefinition definition in sources.Mine.Concat(sources.InSong))
                if (!Data.ModuleLibrary.IsFactory(definition.Id) && seen.Add(definition.Id)) result.Add(definition);
            // Names are compared case-insensitively, and a null definition or name sorts as an
            // empty string.
            result.Sort((a, b) => string.Compare(a?.Name ?? "", b?.Name ?? "", StringComparison.CurrentCultureIgnoreCase));
            return result;
        }

        private static string Contents(ModuleDefinition definition, Song song)
        {
            string targetTypeId = Data.ModuleBundleExport.TargetTypeIdFor(definition);
            List<string> parts = new List<string>();

            // The closure counts the definition itself, so one is subtracted. A closure of 3 reads
            // "2 nested modules", and a closure of 1 adds nothing.
            int nested = ModuleRegistry.CollectClosure(definition, Data.ModuleLibrary.AllDefinitions(song)).Count - 1;
            if (nested > 0) parts.Add(nested + (nested == 1 ? " nested module" : " nested modules"));

            if (Data.ModuleUiLibrary.LayoutFor(targetTypeId) != null) parts.Add("custom panel");
            int presets = Data.PresetLibrary.PresetsFor(targetTypeId).Count;
            if (presets > 0) parts.Add(presets + (presets == 1 ? " preset" : " presets"));
            // Only SoundFonts whose data has at least one byte are counted.
            int fonts = definition.SoundFonts.Count(f => f.Data is { Length: > 0 });
            if (fonts > 0) parts.Add(fonts + (fonts == 1 ? " SoundFont" : " SoundFonts"));

            // Joins the found parts, for example "custom panel · 2 presets". When nothing beyond
            // the graph is found, it reads "graph only".
            return parts.Count == 0 ? "graph only" : string.Join(" · ", parts);
        }

        private static void Export(ModuleDefinition definition, Song song, TextElement status)
        {
            // A write error stops here, before any save dialog opens, and its reason is shown in
            // the red status line.
            Data.ModuleBundleExport.Result result = Data.ModuleBundleExport.Write(definition, song, Data.ModuleBundleExport.MaxVoicesFor(definition, song));
            if (result.Error is { } error) { SetStatus(status, error.Reason, BadText); return; }

            Data.SaveOutcome outcome = Data.SaveFilePicker.Save(result.FileName, result.Bytes, "selbevex module");
            string name = string.IsNullOrWhiteSpace(definition.Name) ? "(unnamed)" : definition.Name;
            if (outcome.Failed) { SetStatus(status, "Could not export \"" + name + "\": " + outcome.Error, BadText); return; }

            // With a path, or in a browser where the save hands back no path, the user gets a
            // transient message and the modal closes. Any other non-failed outcome leaves the
            // modal open with no message.
            if (outcome.Path != null) { StatusBar.ShowTransient("Exported \"" + name + "\" to " + outcome.Path); Close(); }
            else if (OperatingSystem.IsBrowser()) { StatusBar.ShowTransient("Exporting \"" + name + "\" (" + result.FileName + ")"); Close(); }
        }

        private static void SetStatus(TextElement status, string message, Color colour)
        {
            // A null message is shown as empty text.
            status.Set<TextTrait>(new TVText(message ?? ""), "SetStatus");
            status.Set<ForegroundColorTrait>(new TVColor(colour), "SetStatus");
        }

        private static TextElement Text(string content, Func<Color> colour, bool wrap = false)
        {
            TextElement text = new TextElement { WordWrap = wrap };
            text.Set<PositionTrait>(new TVVector(Pad, 0), "Text");
            // The box leaves Pad on each side, giving 520 - 4 * 2 = 512 wide. Wrapped text gets
            // the taller fixed height.
            text.Set<SizeTrait>(new TVVector(Width - Pad * 2, wrap ? 44 : 20), "Text");
            text.Set<FontTrait>(StaticResources.Theme.UiFontSmall, "Text");
            text.Set<ForegroundColorTrait>(new TVColor(colour), "Text");
            text.Set<TextTrait>(new TVText(content ?? ""), "Text");
            return text;
        }
    }
}
