/*
 * Builds and shows a modal editor for a Lua script component, with a multiline source field, a
 * status line, a file label and buttons to apply, cancel, check, pick or clear a file, or load one
 * of three template scripts. A file can arrive from the picker, polled each frame by a hidden
 * element, or from a drop onto the modal, and both paths go through AcceptFile. Check runs the
 * script on one silent 64-frame block, and Apply saves only when that passes. The last modal shown
 * is kept in a static field so CloseIfOpen can dismiss it.
 */
namespace RalriTor;

using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;

internal static class LuaComponentModal {
    /// <summary>
    /// Zero-size transparent rectangle that calls FilePicker.TakePicked on each Update and passes
    /// any picked name and bytes to Accept; it polls only while its Update is being called, which
    /// is why it is added to the modal's stack.
    /// </summary>
    private sealed class FilePoller : FilledRectangleElement {
        public Func<string, byte[], bool>? Accept;
        public FilePoller() : base(0, 0, 0, 0, new TVFillSolidColor(Microsoft.Xna.Framework.Color.Transparent)) { }
        public override void Update(Element? parent = null) {
            base.Update(parent);
            (string Name, byte[] Bytes)? picked = FilePicker.TakePicked();
            if (picked != null) Accept?.Invoke(picked.Value.Name, picked.Value.Bytes);
        }
    }
    /// <summary>
    /// MaxFileBytes is 8 * 1024 * 1024 = 8,388,608 bytes, the limit named in the "8 MB" status
    /// message.
    /// </summary>
    private const int Width = 680, MaxFileBytes = 8 * 1024 * 1024;
    private static ModalWindowElement? open;
    /// <summary>
    /// Does nothing when no modal is tracked.
    /// </summary>
    internal static void CloseIfOpen() { open?.Kill(); open = null; }
    internal static void Show(WindowElement window, ModuleInstance component, Action<string, LuaComponentFile?> save) {
        Theme theme = StaticResources.Theme;
        VerticalStackElement stack = new() { Spacing = 8 }; stack.Set<SizeTrait>(new TVVector(Width, 0), "Show");
        TextFieldElement editor = new() { Multiline = true, MaxLength = 32 * 1024, Text = LuaComponent.Source(component), Placeholder = "return { process = function(ctx) ... end }" };
        editor.Font = theme.UiFontSmall; editor.Set<SizeTrait>(new TVVector(Width, 270), "Show"); editor.ElementName = "lua-source"; editor.FitText();
        stack.AddChild(editor, "source");
        TextElement status = new() { WordWrap = true }; status.Set<FontTrait>(theme.UiFontSmall, "Show"); status.Set<ForegroundColorTrait>(new TVColor(() => theme.BodyText), "Show"); status.Set<SizeTrait>(new TVVector(Width, 42), "Show");
        status.Set<TextTrait>(new TVText("4 audio inputs/outputs, 8 parameters, 4 control outputs. Helpers process up to 64 frames."), "Show");
        status.ElementName = "lua-validation"; stack.AddChild(status, "status");
        // Local working copy of the component's file; the closures below replace or clear it, and
        // it reaches the component only through save on Apply.
        LuaComponentFile? file = component.LuaFile;
        TextElement fileLabel = new() { WordWrap = false };
        fileLabel.Set<SizeTrait>(new TVVector(Width, 22), "Show");
        fileLabel.Set<FontTrait>(theme.UiFontSmall, "Show");
        fileLabel.Set<ForegroundColorTrait>(new TVColor(() => theme.BodyText), "Show");
        stack.AddChild(fileLabel, "file");
        void UpdateFileLabel() {
            fileLabel.Set<TextTrait>(new TVText(file == null ? "Drop a file here, or choose File. Only this file is exposed to Lua." :
                                     $"{file.Name} ({file.Data.Length} bytes)"), "Show");
        }
        UpdateFileLabel();
        // Returns true on every path; a rejection only writes a reason to status. Accepted formats
        // come from a descriptor built from the current, unsaved editor text, so they follow
        // edits, and an empty list accepts any extension, e.g. "loop.wav" gives "wav" after the
        // dot is trimmed and the value is normalised.
        bool AcceptFile(string name, byte[] bytes) {
            if (bytes.Length > MaxFileBytes) { status.Set<TextTrait>(new TVText("Files are limited to 8 MB."), "Show"); return true; }
            string extension = ContentFormats.Normalise(System.IO.Path.GetExtension(name).TrimStart('.'));
            string[] accepts = LuaComponent.For(Probe()).FindPort("content")?.Formats ?? Array.Empty<string>();
            if (accepts.Length > 0 && Array.IndexOf(accepts, extension) < 0) {
                status.Set<TextTrait>(new TVText($"This script accepts: {string.Join(", ", accepts)}"), "Show");
                return true;
            }
            file = new LuaComponentFile { Name = System.IO.Path.GetFileName(name), Format = extension, Data = bytes };
            UpdateFileLabel(); return true;
        }
        stack.AddChild(new FilePoller { Accept = AcceptFile }, "file-poller");
        ModalWindowElement? modal = null;
        // Clears open before killing the modal so a later CloseIfOpen does not act on it again,
        // then drops keyboard focus from the editor.
        void Close() { open = null; modal?.Kill(); StaticResources.InputManager.ClearFocus(); }
        void SetEditorText(string source) { editor.Text = source; editor.FitText(); }
        // Throwaway instance used only to derive a descriptor from the editor text.
        ModuleInstance Probe() => new() { ModuleTypeId = "script.lua", LuaSource = editor.Text };
        // Constructs a runtime at 44100 Hz; if that reports no error, runs one 64-frame block with
        // four zeroed inputs, four outputs, parameters p1 to p8 at their declared defaults (0 when
        // a port is missing) and the file filtered by ForScript against the script's content
        // formats. Error is read again after Process, so a failure during the block also fails the
        // check.
        bool Check() {
            using LuaBlockRuntime runtime = new(editor.Text ?? "", 44100);
            if (runtime.Error == null) {
                float[][] inputs = new[] { new float[64], new float[64], new float[64], new float[64] }, output = new[] { new float[64], new float[64], new float[64], new float[64] };
                ModuleDescriptor descriptor = LuaComponent.For(Probe()); float[] parameters = new float[8];
                for (int index = 0; index < parameters.Length; ++index) parameters[index] = descriptor.FindPort($"p{index + 1}")?.Default ?? 0;
                LuaComponentFile? test = LuaComponentFiles.ForScript(file, descriptor.FindPort("content")?.Formats);
                runtime.Process(inputs, output, parameters, 64, 60, 1, 1, 120, test?.Data, test?.Format);
            }
            status.Set<TextTrait>(new TVText(runtime.Error ?? "Valid: initialisation and a 64-frame test block passed."), "Show");
            return runtime.Error == null;
        }
        // Every button is 62x28; primary uses the positive button states, others the neutral ones,
        // and the element name gets a "lua-" prefix.
        BasicButtonElement Button(string label, string name, Action action, bool primary = false) {
            BasicButtonElement button = new(label, () => theme.BodyText, new TVSmartFill { States = primary ? theme.PositiveButtonStates : theme.NeutralButtonStates }, new TVVector(0, 0), new TVVector(62, 28), new TVEvent<ClickEventArgs>(_ => action()));
            button.Set<FontTrait>(theme.UiFontSmall, "Show"); button.ElementName = "lua-" + name; return button;
        }
        // Apply saves the editor text (empty string when null) and the file only if Check
        // succeeds; Cancel and a close request discard edits. The template buttons overwrite the
        // editor text without checking it.
        modal = new ModalWindowElement("Lua component", stack, new List<BasicButtonElement> {
            Button("Apply", "apply", () => { if (Check()) { save(editor.Text ?? "", file); Close(); } }, true),
            Button("Cancel", "cancel", Close),
            Button("Check", "check", () => Check()),
            Button("File", "file", () => FilePicker.Open("*")),
            Button("Clear file", "clear-file", () => { file = null; UpdateFileLabel(); }),
            Button("Controller", "controller", () => SetEditorText("local phase = 0\nreturn {\n  controls = { p1 = { name = \"Rate\", default = 1, min = 0.01, max = 20, unit = \"Hz\" } },\n  process = function(ctx)\n    phase = (phase + ctx.frames * ctx.params.p1 / ctx.sampleRate) % 1\n    ctx.controlOutputs[1] = 0.5 + 0.5 * math.sin(phase * 2 * math.pi)\n  end\n}")),
            Button("Effect", "effect", () => SetEditorText("-- Buffers are handles. Helpers process the current block in C#.\nreturn {\n  controls = { p1 = { name = \"Gain\", default = 1, min = 0, max = 2 } },\n  process = function(ctx)\n    dsp.copy(ctx.inputs[1], ctx.outputs[1])\n    dsp.copy(ctx.inputs[2], ctx.outputs[2])\n    dsp.gain(ctx.outputs[1], ctx.params.p1)\n    dsp.gain(ctx.outputs[2], ctx.params.p1)\n  end\n}")),
            Button("Generator", "generator", () => SetEditorText("local osc = dsp.oscillator(\"sine\")\nlocal env = dsp.envelope()\nlocal filter = dsp.filter()\nlocal envelope = dsp.buffer()\nreturn {\n  controls = { p1 = { name = \"Level\", default = 0.2 },\n               p2 = { name = \"Cutoff\", default = 2000, min = 20, max = 20000, unit = \"Hz\" } },\n  process = function(ctx)\n    osc:render(dsp.noteHz(ctx.pitch), ctx.outputs[1])\n    env:render(ctx.gate, 0.01, 0.15, envelope)\n    dsp.multiply(ctx.outputs[1], envelope)\n    dsp.gain(ctx.outputs[1], ctx.params.p1 * ctx.velocity)\n    filter:process(ctx.outputs[1], ctx.params.p2, 0.707)\n    dsp.copy(ctx.outputs[1], ctx.outputs[2])\n  end\n}"))
        }, null, new TVVector(Width + 40, 500), true, false, true, null, false, true) { OnCloseRequested = Close };
        window.AddChild(modal, "luaComponent"); open = modal;
        // Drops of any name are passed on; a drop whose bytes FileDrops cannot read is ignored,
        // and format checking is left to AcceptFile.
        modal.AddTrait<FileDropTrait>().Set(TVFileDrop.For(new[] { "*" }, e => {
            if (FileDrops.ReadBytes(e) is byte[] bytes) AcceptFile(e.Name, bytes);
        }));
        // Focuses the editor so typing starts in the source field.
        StaticResources.InputManager.SetFocus(editor);
    }
}
