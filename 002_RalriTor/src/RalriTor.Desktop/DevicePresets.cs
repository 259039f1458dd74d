/*
 * Lets a user apply a saved preset to a chain device or save the device's current state as a new
 * preset. Opening the browser or the save dialog first closes whatever is already open, so at most
 * one is shown at a time. Applying goes through DeviceRestructure, which records the change in the
 * edit history and then reports any missing modules. Saving captures the device into a Preset,
 * optionally marks it as a trigger FX, and writes it to PresetLibrary. `saveOwner` records who
 * opened the save dialog so that only that caller can close it.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Selbevex.Core;
using Selbevex.Audio;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.TraitValues;

namespace RalriTor
{
    public static class DevicePresets
    {
        // The open menu, if any. At most one is shown at a time.
        private static FruitPopupMenu popup;

        /// <summary>
        /// Holds the single name dialog used for saving; it is reused on every open.
        /// </summary>
        private static readonly OwnedDialog saveDialog = new();

        public static void OpenMenu(WindowElement window, Song song, Channel channel, ChainDevice device, EditHistory history, Vector2 at, System.Action afterApply = null)
        {
            // Closes any open menu and save dialog before the browser takes over.
            Close();
            PresetBrowserModal.Open(window, song, channel, device, history, afterApply);
        }

        internal static void ApplyPreset(Channel channel, ChainDevice device, Preset preset,
            EditHistory history, System.Action afterApply)
        {
            Apply(channel, device, preset, history, afterApply);
        }

        private static void Apply(Channel channel, ChainDevice device, Preset preset,
            EditHistory history, System.Action afterApply)
        {
            // Filled by PresetRestructure with the names of modules the preset needs that the song
            // does not define.
            var missing = new List<string>();
            DeviceRestructure.Apply(channel, device, history, "apply preset \"" + preset.Name + "\"",
                draft => PresetRestructure.Apply(draft, preset,
                    SongRepository.Song?.ModuleDefinitions, missing),
                new ApplyPresetEdit(channel.Id, device.Id, preset,
                    ModuleLibrary.SourceDefinitionOf(device, SongRepository.Song)));
            // A missing module does not stop the apply; the user is told in a toast and the rest
            // of the preset is still applied.
            if (missing.Count > 0)
                Toasts.Show("Preset \"" + preset.Name + "\" needs modules that are not installed: " + string.Join(", ", missing), ToastKind.Problem);
            // `history` may be null, so the coalescing break is skipped in that case.
            history?.BreakCoalescing();
            StatusBar.ShowTransient("Applied preset \"" + preset.Name + "\" (Ctrl+Z undoes)");
            afterApply?.Invoke();
        }

        // --- Save ---

        // Saving opens a name dialog - a modal with a text field and
        // Save/Cancel. Enter saves.
        // The dialog remembers who opened it, so CloseSaveDialogFor only
        // closes it for that owner.
        public static void OpenSaveDialog(WindowElement window, Song song, ChainDevice device,
            System.Action onSaved = null, object owner = null, string category = "")
        {
            // Closes any open menu or earlier save dialog so only this one is shown.
            Close();

            const float width = 400;
            // Lays out a 400-wide body: the name label at y 0, the name field at 22, the code
            // label at 58 and a narrow 90-wide code field at 80.
            var body = new FilledRectangleElement(0, 0, width, 110,
                new TVFillSolidColor(Color.Transparent));
            body.AddChild(OwnedDialog.Label("Name", 0, 0, width), "name-label");
            var field = OwnedDialog.Field(
                ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions) + " preset",
                0, 22, width);
            body.AddChild(field, "name");
            TooltipElement.Attach(field, "Preset name");
            const int codeMax = 4;
            body.AddChild(OwnedDialog.Label(
                "Short code to make it a trigger FX (optional, " + codeMax + " characters)",
                0, 58, width), "code-label");
            var codeField = OwnedDialog.Field("", 0, 80, 90);
            body.AddChild(codeField, "tfx-code");
            TooltipElement.Attach(codeField,
                "Leave empty for an ordinary preset. Anything here makes it available in a channel's trigger-FX lane, drawn as this code.");
            void CommitSave(string name)
            {
                // A blank submitted name falls back to the field's own text, and a non-blank one
                // is trimmed, so "  Pad  " is saved as "Pad". If the result is still blank,
                // nothing is saved and the dialog stays open.
                name = string.IsNullOrWhiteSpace(name) ? field.Text : name.Trim();
                if (string.IsNullOrWhiteSpace(name)) return;
                var saved = SavePreset(song, device, name, codeField.Text, category);
                StatusBar.ShowTransient(saved.IsTfx
                    ? "Saved trigger FX \"" + name + "\" as " + saved.Code
                    : "Saved preset \"" + name + "\"");
                CloseSaveDialog();
                onSaved?.Invoke();
            }
            field.OnSubmit = CommitSave;
            // Pressing Enter in the code field saves under the name field's text, not the code.
            codeField.OnSubmit = _ => CommitSave(field.Text);
            // Set before Show so it is in place while the dialog is open; the callback passed to
            // Show resets it to null.
            saveOwner = owner;
            saveDialog.Show(window, "device-preset-save-dialog", "Save preset as", body,
                () => saveOwner = null,
                OwnedDialog.FooterButton("Save", isDefault: true, () => CommitSave(field.Text)),
                OwnedDialog.FooterButton("Cancel", isDefault: false, CloseSaveDialog));
            OwnedDialog.Focus(field);
        }

        private static object saveOwner;

        /// <summary>Closes only a save dialog opened by this owner.</summary>
        public static void CloseSaveDialogFor(object owner)
        {
            // A null owner never matches, so a dialog opened without an owner cannot be closed
            // through this method.
            if (owner != null && owner == saveOwner) CloseSaveDialog();
        }

        private static void CloseSaveDialog() => saveDialog.Close();

        internal static Preset SavePreset(Song song, ChainDevice device, string name, string code, string category)
        {
            // Takes the device's target type and current values as they are at save time; the
            // category is normalised before it is stored.
            var preset = new Preset
            {
                Name = name,
                TargetTypeId = PresetMath.ResolveTargetTypeId(device),
                Values = PresetMath.CaptureValues(device),
                Category = PresetFolders.Normalise(category),
            };
            // A code is what turns a normal preset into a trigger FX.
            if (!string.IsNullOrWhiteSpace(code))
                TfxSlotFactory.MarkAsTfx(preset, code);
            // Runs after any trigger FX marking, and before the save so the library gets the full
            // preset.
            ModMatrixMath.Capture(device, preset);
            PresetLibrary.Save(preset);
            // Returned so the caller can read IsTfx and Code for its status message.
            return preset;
        }

        public static void Close()
        {
            popup?.Kill();
            popup = null;
            CloseSaveDialog();
        }
    }
}
