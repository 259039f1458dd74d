using System;
using System.Collections.Generic;
using System.Linq;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using Microsoft.Xna.Framework;
using Selbevex.Core;

namespace RalriTor;

public partial class ModuleEditorView
{
    /// <summary>
    /// The Save-as dialog's Save: the module goes into the library under the typed name, with the typed
    /// category and, for an instrument, the typed voice count. A blank name keeps the dialog open.
    /// </summary>
    private void TrySaveAs(TextFieldElement nameField, TextFieldElement? voicesField, TextFieldElement categoryField)
    {
        string name = nameField.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            StatusBar.ShowTransient("Give the module a name first");
            return;
        }
        if (!ModuleLocks.MayUse(device)) return;
        int? voices = voicesField is null ? null : ParseVoices(voicesField.Text);
        CloseEditorDialog();
        CommitSave(name, categoryField.Text ?? "", voices);
    }

    /// <summary>The Save-preset dialog's Save: this device's settings become a preset under the typed name.</summary>
    private void TrySavePreset(TextFieldElement nameField)
    {
        string name = nameField.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            StatusBar.ShowTransient("Give the preset a name first");
            return;
        }
        DevicePresets.SavePreset(song, device, name, "", "");
        CloseEditorDialog();
        StatusBar.ShowTransient($"Saved preset \"{name}\"");
    }

    /// <summary>A typed value for one of this device's component ports: one edit of its own, not folded into a drag.</summary>
    private void SendLocalParam(Guid moduleId, string paramId, float value)
    {
        var module = device.Components.Find(m => m.Id == moduleId);
        if (module is null) return;
        GraphEdit(new ParamEditEdit(channel.Id, moduleId, paramId, module.GetCurrent(paramId), value, ParamEditKind.EndDrag, device.Id));
    }

    /// <summary>The option after <paramref name="current"/> of a choice with <paramref name="count"/> options, wrapping to the first.</summary>
    private static float NextChoice(float current, int count)
    {
        if (count <= 0) return current;
        int index = (int)MathF.Round(current);
        return ((index + 1) % count + count) % count;
    }

    /// <summary>The toolbar's Add: the add menu at the middle of the canvas, adding there.</summary>
    private void AddComponentAtCanvasCenter()
    {
        Vector2 size = canvas.GetSize().AsXna;
        addAtCanvas = ToModel(size / 2f);
        OpenAddPopup(CanvasOrigin() + size / 2f);
    }

    /// <summary>The toolbar's Presets: the preset browser for this device.</summary>
    private void ShowPresetMenu() => OpenPresetPopup(CanvasOrigin());

    /// <summary>The toolbar's panel designer: the game opens the UI editor on this device.</summary>
    private void EditPanel() => game.OpenModuleUiEditor(channel.Id, device.Id);

    /// <summary>The toolbar's Clean up: lays the graph out the way it was last cleaned up.</summary>
    private void CleanUpLayout() => CleanUpLayout(LastCleanUpMethod);

    /// <summary>Sets how one component's value reads (the readout dialog's Apply and Clear), as one undoable graph edit.</summary>
    private void SetReadout(ModuleInstance module, Readout readout)
    {
        if (Readout.Of(module) == readout) return;
        GraphEdit(new SetReadoutEdit(channel.Id, device.Id, module.Id, Readout.Of(module), readout));
    }

    /// <summary>How a component's value reads: its display range, decimals, unit, format, sign and named values.</summary>
    private sealed record Readout(float Min, float Max, int Decimals, string Unit, string Format, bool Signed, IReadOnlyList<string> Choices)
    {
        /// <summary>No override: the port's own reading.</summary>
        public static Readout None { get; } = new(0f, 0f, 2, "", "", false, []);

        public static Readout Of(ModuleInstance module) => new(module.DisplayMin, module.DisplayMax, module.DisplayDecimals,
            module.DisplayUnit, module.DisplayFormat, module.DisplaySigned, module.DisplayChoices.ToList());

        /// <summary>Named values from the dialog's comma-separated text.</summary>
        public static IReadOnlyList<string> ParseChoices(string? text) =>
            (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public void WriteTo(ModuleInstance module)
        {
            module.DisplayMin = Min;
            module.DisplayMax = Max;
            module.DisplayDecimals = Decimals;
            module.DisplayUnit = Unit;
            module.DisplayFormat = Format;
            module.DisplaySigned = Signed;
            module.DisplayChoices = Choices.ToList();
        }

        public bool Equals(Readout? other) => other is not null && Min == other.Min && Max == other.Max
            && Decimals == other.Decimals && Unit == other.Unit && Format == other.Format && Signed == other.Signed
            && Choices.SequenceEqual(other.Choices);

        public override int GetHashCode() => HashCode.Combine(Min, Max, Decimals, Unit, Format, Signed, Choices.Count);
    }

    /// <summary>Changes a component's readout; Undo puts the one before back.</summary>
    private sealed class SetReadoutEdit(Guid channelId, Guid deviceId, Guid moduleId, Readout before, Readout after) : IEdit
    {
        public string Description => "change readout";

        public void Do(Song song) => after.WriteTo(Component(song));

        public void Undo(Song song) => before.WriteTo(Component(song));

        private ModuleInstance Component(Song song) =>
            ChainMath.DeviceById(song.Channels.Find(c => c.Id == channelId)?.Chain, deviceId)?.Components.Find(m => m.Id == moduleId)
            ?? throw new InvalidOperationException($"no component {moduleId} in the song");
    }
}
