using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GustUI;
using GustUI.Animation;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Resources.Controllers;
using GustUI.TraitValues;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor;

/// <summary>
/// Designer-blueprint panels drawn from a real ModuleUiLayout rather than a
/// hand-built LuaPanelUi. Every coordinate is scaled uniformly (fit, not
/// cover) so the whole panel is always visible.
/// </summary>
public sealed partial class ModuleUiSurface
{
    private readonly GustUI.Elements.Element host;
    private readonly TVFont baseFontSmall;
    private readonly TVFont baseFontBody;
    private readonly TVFont baseFontTitle;
    private TVFont fontSmall;
    private TVFont fontBody;
    private TVFont fontTitle;
    private GustUI.Elements.FilledRectangleElement? root;
    private readonly List<Built> built = new();
    private readonly MeterStack meters = new() { RequestsLive = true };
    private readonly Dictionary<Guid, GustUI.Elements.VerticalScrollElement> viewports = new();
    private readonly List<LiveSpectrum> spectra = new();
    private readonly List<Built> componentEditors = new();
    private bool syncing;
    private ChainDevice? currentItem;
    private Guid liveChannelId;
    private GustUI.Elements.Element? currentHost;
    private int hostOriginX;
    private int hostOriginY;

    public float Scale { get; private set; } = 1f;
    private readonly float[] phaseTap = new float[4];
    private readonly float[] stepTap = new float[4];
    private const int SpectrumWindow = 2048;
    private const int SpectrumPoints = 96;
    private const int SpectrumRate = 44_100;
    private const float SpectrumFall = 0.18f;

    private const int DeviceCardHeight = 96;
    private const int DeviceCardGap = 6;
    /// <summary>Empty space below the devices for the add row.</summary>
    private const int AddDeviceHeight = 22;
    private const int CardTitleHeight = 22;
    private const int CardInset = 10;
    private const int CardKnobSize = 34;
    private const int CardKnobPitchX = 50;
    private const int CardKnobPitchY = 54;
    /// <summary>
    /// The sync glyph carries its rectangle in the font itself (0x40 through
    /// 0x7F are boxes outlined at different widths), so drawn as a fill it
    /// reads as a gray block. The IcoMoon private-use codepoint is the actual
    /// sync arrows; free time is the hz suffix spelled in text.
    /// </summary>
    private const string SyncGlyph = "\uE161";
    private const string FreeGlyph = "Hz";
    private const float MinFontSize = 7f;
    private const int TransferPoints = 96;
    private const float KneeHandleOffsetDb = 4f;
    private const float TapLevelFloorDb = -48f;
    private const float GainTraceRangeDb = 12f;
    private const float GainTraceSeconds = 3f;
    private const float NotchTopDb = 18f;
    private const float NotchFloorDb = -30f;
    private const float NotchLowHz = 20f;
    private const float NotchHighHz = 20000f;
    private const float LevelBarsFloorDb = -60f;
    private const float LevelBarsTopDb = 6f;
    private const float LoudnessFloorLufs = -40f;
    private const float LoudnessTopLufs = 0f;
    private const float LoudnessOnTargetLu = 1f;
    private const float LoudnessTruePeakCeiling = -1f;
    private const float SpectrumLowHz = 40f;
    private const float SpectrumHighHz = 16000f;
    private const float SpectrumFloorDb = -66f;
    private const int ScopeWindow = 4096;

    private Color DefaultPanelFill => Themed(PanelTheme.PanelFill, GustUI.Resources.StaticResources.Theme.SurfaceRaised);

    private Color DefaultAccent => Themed(PanelTheme.Accent, GustUI.Resources.StaticResources.Theme.AccentSelection);

    private Color DefaultKnobFace => Themed(PanelTheme.ControlFace, GustUI.Resources.StaticResources.Theme.SurfaceRaised);

    private Color DefaultTrack => Themed(PanelTheme.ControlTrack, new Color(52, 52, 66));

    private Color BodyText => Themed(PanelTheme.Text, GustUI.Resources.StaticResources.Theme.BodyText);

    private Color DimText => Themed(PanelTheme.DimText, new Color(150, 150, 168));

    /// <summary>
    /// Looked up on each read rather than stored, so every themed colour follows the current
    /// layout.
    /// </summary>
    private ModuleUiTheme PanelTheme => ModuleUiThemes.For(Layout);

    /// <summary>Decodes a theme's base64 image once and caches it, failures included.</summary>
    private static Texture2D? ThemeImage(string? base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return null;
        }
        if (ThemeTextures.TryGetValue(base64, out var cached))
        {
            return cached;
        }
        Texture2D? texture = null;
        try
        {
            if (GustUI.Resources.StaticResources.GraphicsDevice is not null)
            {
                using var stream = new MemoryStream(Convert.FromBase64String(base64));
                texture = Texture2D.FromStream(GustUI.Resources.StaticResources.GraphicsDevice, stream);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[themes] image decode failed: " + ex.Message);
        }
        // A failed or skipped decode is cached as null too, so a bad string is decoded once rather
        // than on every build; later calls return that null without trying again.
        ThemeTextures[base64] = texture!;
        return texture;
    }

    /// <summary>The theme's colour when it sets one, else the app's own.</summary>
    private static Color Themed(string? hex, Color appDefault)
    {
        return string.IsNullOrEmpty(hex) ? appDefault : Colour(hex, appDefault);
    }

    /// <summary>The preferred ink when it stands apart from the face, else a readable one.</summary>
    internal static Color InkOn(Color preferred, Color face)
    {
        // Brightness runs from 0 to 255. The preferred ink is kept only when it differs from the
        // face by at least 90. White (255) on mid gray (128) differs by 127 and stays; gray text
        // on gray falls back to the readable colour.
        return Math.Abs(Brightness(preferred) - Brightness(face)) >= 90f
            ? preferred
            : GustUI.Theme.ReadableOn(face);
    }

    private static float Brightness(Color c)
    {
        // The weights sum to 1, so the result stays within 0 to 255. Pure red gives about 76.
        return (c.R * 0.299f) + (c.G * 0.587f) + (c.B * 0.114f);
    }

    private ControlSkin Skin => PanelTheme.Skin switch
    {
        UiControlSkin.Flat => ControlSkin.Flat,
        UiControlSkin.Vintage => ControlSkin.Vintage,
        UiControlSkin.Metal => ControlSkin.Metal,
        UiControlSkin.Glass => ControlSkin.Glass,
        UiControlSkin.Neon => ControlSkin.Neon,
        UiControlSkin.Minimal => ControlSkin.Minimal,
        _ => ControlSkin.Default,
    };

    /// <summary>Short labels in capitals when the theme asks for them.</summary>
    private string Lettered(string text)
    {
        // Empty text and labels over 28 characters are returned exactly as typed, even when the
        // theme asks for capitals.
        if (!PanelTheme.UppercaseLabels || string.IsNullOrEmpty(text) || text.Length > 28)
        {
            return text;
        }
        return text.ToUpperInvariant();
    }

    private static Color LiveAccent => GustUI.Resources.StaticResources.Theme.AccentLiveAutomation;

    public ModuleUiSurface(
        GustUI.Elements.Element host, ModuleUiLayout layout, bool interactive)
    {
        this.host = host;
        Layout = layout;
        Interactive = interactive;
        // The theme's family is applied once here. The base fonts stay fixed while the unprefixed
        // ones are replaced, so each rescale starts from the base and never from an already scaled
        // font.
        var family = ModuleUiThemes.For(layout).FontFamily;
        baseFontSmall = Faced(GustUI.Resources.StaticResources.Theme.UiFontSmall, family);
        baseFontBody = Faced(GustUI.Resources.StaticResources.Theme.UiFontSecondary, family);
        baseFontTitle = Faced(GustUI.Resources.StaticResources.Theme.UiFontSubtitle, family);
        fontSmall = baseFontSmall;
        fontBody = baseFontBody;
        fontTitle = baseFontTitle;
        // Seeded so the first Build fits the window with the same panel set the
        // host draws; Usage sits in Step on the sawstep and the rubberband.
        Hidden = ModuleUiMath.InitialHiddenGroups(layout);
    }

    public ModuleUiLayout Layout { get; }

    public bool Interactive { get; }

    /// <summary>
    /// Wires one control's state to the parameter it expresses. Without a
    /// binder the control is inert: still present, still showing Default,
    /// but holding still instead of teaching the wrong value.
    /// When Set returns true the surface draws the held value at once rather
    /// than waiting for the engine to reflect it back.
    /// </summary>
    public Func<UiElementSpec, ControlBinding?>? Binder { get; set; }

    /// <summary>
    /// The device currently hosted, or null when there isn't one (the designer's
    /// static panel, a moved-out preview). A canvas with a provider expands
    /// Repeat around that device's real components and fills Filename boxes live;
    /// one without reads the operator's tap point from the elements instead.
    /// </summary>
    public Func<ChainDevice?>? DeviceProvider { get; set; }

    /// <summary>Binder for device and component parameters.</summary>
    public Func<ChainDevice, UiElementSpec, ControlBinding?>? ItemBinder { get; set; }

    /// <summary>Every module the add menu can offer.</summary>
    public Func<IReadOnlyList<ModuleDefinition>>? Definitions { get; set; }

    /// <summary>Asks the device to add a component; the host opens the menu.</summary>
    public Action<int>? AddDevice { get; set; }

    /// <summary>Asks the device to remove a component.</summary>
    public Action<ChainDevice>? RemoveDevice { get; set; }

    /// <summary>
    /// Builds one Mod Sources row: a Depth slider when the preset has sources
    /// bound, otherwise just the explainer line. The host owns the colour and
    /// click reach, so the surface asks it to build and return the row to wire.
    /// </summary>
    public Action<GustUI.Elements.Element, int, int, int, int>? BuildModSources { get; set; }

    /// <summary>
    /// The bound component's params applied together: one struct copy and one
    /// ParamsChanged for a whole curve, not one per control.
    /// </summary>
    public Action<ModuleInstance, IReadOnlyDictionary<string, float>, IReadOnlyDictionary<string, float>, string>? CommitComponentParams { get; set; }

    public Action<Selbevex.Core.ModuleInstance>? OpenLfoShapes { get; set; }

    public Action<Selbevex.Core.ModuleInstance, Color>? OpenTableDesigner { get; set; }
    /// <summary>True for the element kinds <see cref="BuildComponentEditor"/> can draw inline.</summary>
    public static bool CanBuildComponentEditor(UiElementKind kind) => kind == UiElementKind.LfoEditor;

    public void BuildComponentEditor(
        GustUI.Elements.Element host,
        ChainDevice owner,
        ModuleInstance component,
        UiElementKind kind,
        int x, int y, int w, int h,
        string accent)
    {
        // Before the first Build there is no root, so nothing is drawn and nothing is recorded.
        if (host is null || owner is null || component is null || root is null)
        {
            return;
        }
        // A component that is not among the owner's slots gets no editor.
        if (!PresetMath.ComponentSlots(owner.Components).TryGetValue(component.Id, out var slot))
        {
            return;
        }

        // A null accent becomes an empty string.
        var spec = new UiElementSpec { Kind = kind, ComponentSlot = slot, AccentColor = accent ?? "" };
        var previousHost = currentHost;
        // Swapping currentHost makes the editor build into the given host instead of the canvas.
        // Restoring it afterwards sends later builds back to whatever host was active before.
        currentHost = host;
        // Everything appended to built after this mark belongs to this editor.
        // ClearComponentEditors relies on that to drop exactly these entries and no others.
        var mark = built.Count;
        if (kind == UiElementKind.LfoEditor)
        {
            BuildLfoEditor(spec, x, y, w, h);
        }
        currentHost = previousHost;
        for (int i = mark; i < built.Count; i++)
        {
            componentEditors.Add(built[i]);
        }
    }

    /// <summary>Drops every built inline editor so the caller can rebuild it.</summary>
    public void ClearComponentEditors()
    {
        // This only removes entries from built. The elements themselves stay in their host.
        foreach (var b in componentEditors)
        {
            built.Remove(b);
        }
        componentEditors.Clear();
    }

    public int BuiltCount => built.Count;

    public Action<ChainDevice>? OpenDevicePresets { get; set; }

    public Action<ChainDevice>? OpenDeviceEditor { get; set; }
    public Action<ChainDevice>? OpenDeviceUi { get; set; }

    public Func<Selbevex.Audio.IWaveBankSampleSource?>? WaveBankProvider { get; set; }
    public Func<int, string>? SampleSlotName { get; set; }
    public Func<UiElementSpec, (float Start, float End)?>? SampleSlotSpan { get; set; }
    public Action<UiElementSpec>? OnPickSample { get; set; }
    public Func<UiElementSpec, string>? AttachedSampleName { get; set; }
    private static string AttachedText(string? name)
    {
        // A null or empty name reads as "No sample".
        return string.IsNullOrEmpty(name) ? "No sample" : name;
    }

    public Action<UiElementSpec>? OnPickPack { get; set; }

    public Func<UiElementSpec, string>? PackItemName { get; set; }

    /// <summary>Writes one bound parameter through the host's module chain.</summary>
    public Action<string, string, float>? WriteParam { get; set; }

    /// <summary>Writes several bound parameters as ONE preset-store edit.</summary>
    public Action<IReadOnlyList<(string PresetId, string ModuleId, float Value)>>? WriteParams { get; set; }

    /// <summary>Commits one bound parameter to the disk at once, bypassing the debounce.</summary>
    public Action? CommitParam { get; set; }

    /// <summary>
    /// The panels the operator has folded away, keyed by group. Options ⇒ Usage
    /// on the rubberband, Options ⇒ Step on the sawstep. This surface only reads
    /// it; the host writes back what OnGroupsChanged reports.
    /// </summary>
    public HashSet<string> Hidden { get; }

    /// <summary>Puts back the folds the operator left, before the first Build.</summary>
    public void RestoreGroups(IEnumerable<string>? hidden)
    {
        if (hidden is null)
        {
            return;
        }
        // An empty sequence clears every fold. Null leaves the seeded folds untouched.
        Hidden.Clear();
        foreach (var group in hidden)
        {
            Hidden.Add(group);
        }
    }

    /// <summary>Top-left of the panel once <see cref="Build"/> has placed it.</summary>
    public Vector2 Origin { get; private set; }

    /// <summary>Fires when a fold actually changes, with Hidden already updated.</summary>
    public Action? OnGroupsChanged { get; set; }

    /// <summary>
    /// A sidechain route's depth (-1..1) for one control, or null to keep the
    /// spec's own <see cref="UiElementSpec.ModDefault"/>. The host answers from
    /// the bound port's ModDepth table; null keeps this surface DSP-free.
    /// </summary>
    public Func<UiElementSpec, ChainDevice, float?>? ModDepthProvider { get; set; }

    /// <summary>
    /// The operator turned the mod slider: live, for the held value it previews
    /// and the engine chases. Persist nothing in this delegate.
    /// </summary>
    public Action<UiElementSpec, ChainDevice, float>? OnModDepthChanged { get; set; }

    /// <summary>
    /// The operator let go of the mod slider: write the depth to disk. Kept apart
    /// from <see cref="OnModDepthChanged"/> so a drag does not write every tick.
    /// </summary>
    public Action<UiElementSpec, ChainDevice, float>? OnModDepthCommitted { get; set; }

    public FilledRectangleElement? Root => root;

    /// <summary>Size of the scaled panel on canvas.</summary>
    public Vector2 PanelSize => new(Layout.Width * Scale, Layout.Height * Scale);

    /// <summary>Places the panel in the uniform fit and draws it.</summary>
    public void Build(Vector2 offset, Vector2 viewport)
    {
        // Origin centres the scaled panel in the viewport. For example, a 400x200 layout at scale
        // 2 in an 800x600 viewport lands at offset + (0, 100). Math.Max stops an oversized panel
        // from starting left of or above the offset.
        Scale = ModuleUiMath.FitScale(Layout, viewport.X, viewport.Y);
        Origin = new Vector2(
            offset.X + Math.Max(0f, (viewport.X - (Layout.Width * Scale)) / 2f),
            offset.Y + Math.Max(0f, (viewport.Y - (Layout.Height * Scale)) / 2f));
        Rebuild();
    }

    public void Rebuild()
    {
        // The old root is killed and every per-build list emptied before anything new is made.
        // Otherwise meters, spectra and viewports would keep feeding elements that are no longer
        // drawn.
        root?.Kill();
        built.Clear();
        // Fonts are rescaled before any element is built, so every label picks up the current
        // Scale.
        ScaleFonts();
        // At least 1 pixel each way, so a zero or tiny scale still yields a valid root.
        var w = Math.Max(1, (int)(Layout.Width * Scale));
        var h = Math.Max(1, (int)(Layout.Height * Scale));
        meters.Clear();
        spectra.Clear();
        viewports.Clear();
        EnterHost(null);

        root = new GustUI.Elements.FilledRectangleElement(
            (int)Origin.X, (int)Origin.Y, w, h,
            BackgroundFill(),
            1, new Color(6, 6, 9));
        // The hosted window is the finished product: nothing draws past its frame.
        root.ClipChildren = true;
        host.AddChild(root, "module-ui-surface");

        // The backdrop draws first; the layout's own image asset wins, else the theme's.
        var backdrop = ImageAssetLibrary.Texture(Layout.BackgroundImageAssetId)
            ?? ThemeImage(PanelTheme.BackgroundImage);
        if (backdrop is not null)
        {
            var art = new ImageElement(backdrop, 0, 0, w, h, ImageScaleMode.Stretch);
            root.AddChild(art, "backdrop");
        }

        // Repeat rows are cards now, not per-element: expansion turns the blueprint's
        // one Sampler into one per device component with indexed addresses.
        foreach (var element in ModuleUiExpand.Expand(Layout, DeviceProvider?.Invoke()))
        {
            if (ModuleUiMath.IsVisible(element.Spec, Hidden))
            {
                BuildElement(element.Spec);
            }
        }
        // Cleared after expansion so lookups made later, such as TapsFor, fall back to
        // DeviceProvider instead of the last card's device.
        currentItem = null;
        EnterHost(null);
        // Runs last, once every control exists, so controls show current values rather than their
        // defaults.
        SyncValues();
    }

    private void BuildSpectrumAnalyser(UiElementSpec spec, int x, int y, int w, int h)
    {
        // This overload passes no host colour, so the curve takes its band palette and gray
        // border.
        BuildSpectrumAnalyser(spec, x, y, w, h, null);
    }

    /// <summary>
    /// Draws one analyser, everything inside its own local space. Returning the
    /// frame lets a host that wants it in another place, with another colour,
    /// move the whole thing with one position; SpectrumStack does exactly that.
    /// </summary>
    private GustUI.Elements.FilledRectangleElement? BuildSpectrumAnalyser(UiElementSpec spec, int x, int y, int w, int h, Color? behind)
    {
        if (root is null)
        {
            return null;
        }
        var well = Colour(spec.FillColor, new Color(14, 14, 20));
        var frame = new GustUI.Elements.FilledRectangleElement(x, y, w, h,
            new TVFillSolidColor(well), 1,
            () => behind.HasValue ? Blend(Colour(spec.AccentColor, DefaultAccent), well, 0.62f) : new Color(48, 52, 64));
        Canvas.AddChild(frame, "spectrum-" + spec.Id);
        // Drawn without glow: the curve's own bloom filled the well and showed
        // nothing but its grid. The trace is drawn in solid tones instead.
        var input = new GustUI.Elements.GlowCurveElement
        {
            LineColor = new Color(120, 126, 142),
            FillColor = new Color(96, 102, 118),
            Thickness = 1,
            Glow = false,
            FadeFillAcrossElement = false,
            FillTopAlpha = 0.22f,   // fill is ~16% of the line's luminance,
            FillBottomAlpha = 0.05f, // so the output curve stays dominant
        };
        if (behind.HasValue)
        {
            // XNA's Color * float scales alpha along with RGB, so this line is both darker and
            // more transparent than the fill colour.
            input.LineColor = behind.Value * 0.35f;
            input.FillColor = behind.Value;
            input.FillTopAlpha = 0.10f;
            input.FillBottomAlpha = 0.03f;
        }
        // Children sit at (0, 0) in the frame's local space, so moving the frame moves the whole
        // analyser.
        input.Set<GustUI.Traits.PositionTrait>(new TVVector(0, 0));
        input.Set<GustUI.Traits.SizeTrait>(new TVVector(w, h));
        frame.AddChild(input, "input");

        // The slices are read once, here: a live FindAll inside a lambda walks the
        // whole radial ring every sample, a hundred metres thirty times a second.
        var splits = SplitsFor(spec);
        // A radial ring draws each point in the colour of the band it is in, so
        // bass, mids and air read apart around the circle; a plain analyser ignores the palette.
        var output = new GustUI.Elements.GlowCurveElement
        {
            LineColor = new Color(122, 158, 214),
            FillColor = new Color(78, 122, 196),
            Thickness = 1,
            Glow = false,
            FadeFillAcrossElement = false,
            FillTopAlpha = 0.62f,   // lifts the output curve clear of the input fill
            FillBottomAlpha = 0.10f,
            FillColorAt = px => BandColour(spec, splits, px / Math.Max(1f, w)),
            LineColorAt = px => BandColour(spec, splits, px / Math.Max(1f, w)),
        };
        if (behind.HasValue)
        {
            // The device's own colour, line above fill.
            output.FillColorAt = null;
            output.LineColorAt = null;
            output.LineColor = behind.Value * 0.85f;
            output.FillColor = behind.Value;
            output.FillTopAlpha = 0.34f;
            output.FillBottomAlpha = 0.08f;
        }
        output.Set<GustUI.Traits.PositionTrait>(new TVVector(0, 0));
        output.Set<GustUI.Traits.SizeTrait>(new TVVector(w, h));
        frame.AddChild(output, "output");

        var (tapIn, tapOut) = TapsFor(spec);
        Element? notLive = null;
        // The pill is added only when there is a tap to read. An analyser with no TapSource shows
        // no live hint.
        if (tapIn.HasValue || tapOut.HasValue)
        {
            // The readback has nothing to read while transport is stopped. Saying so
            // reads as the analyser being idle, the rest of its life left unexplained.
            notLive = NotLivePill(frame, "Not live: press play again to see this device", w, true);
        }
        // Registered so live updates can find both curves and the pill. Rebuild empties this list.
        spectra.Add(new LiveSpectrum
        {
            Input = input,
            Output = output,
            Width = w,
            Height = h,
            TapIn = tapIn,
            TapOut = tapOut,
            NotLive = notLive,
        });
        return frame;
    }

    /// <summary>The analyser's input and output taps on the current device.</summary>
    // TapSource: "device" is the whole thing, "device-input" its input alone,
    // anything else a named interior slot.
    private (TapAddress? In, TapAddress? Out) TapsFor(UiElementSpec spec)
    {
        // Inside an expanded card, currentItem names the device, so its taps come first.
        // SplitsFor, by contrast, only ever asks DeviceProvider.
        var device = currentItem ?? DeviceProvider?.Invoke();
        if (device is null || string.IsNullOrEmpty(spec.TapSource))
        {
            return (null, null);
        }
        if (string.Equals(spec.TapSource, "device", StringComparison.Ordinal))
        {
            return (Selbevex.Audio.TapAddresses.DeviceInput(device),
                Selbevex.Audio.TapAddresses.DeviceOutput(device));
        }
        if (string.Equals(spec.TapSource, "device-input", StringComparison.Ordinal))
        {
            // "device-input" puts the device's input on the Out side with In left null, so the
            // bright output curve traces the input.
            return (null, Selbevex.Audio.TapAddresses.DeviceInput(device));
        }
        // When the slot resolves to no component, both taps are null and no Not-live pill is
        // shown.
        var component = ModuleUiMath.ResolveComponent(device, ModuleUiExpand.ResolveSlot(spec.TapSource, currentItem));
        return component is null
            ? (null, null)
            : (Selbevex.Audio.TapAddresses.ComponentInput(component),
                Selbevex.Audio.TapAddresses.ComponentOutput(component));
    }

    /// <summary>The slices of one analyser's data source, read once like TapsFor.</summary>
    private List<ModuleInstance> SplitsFor(UiElementSpec spec)
    {
        var device = DeviceProvider?.Invoke();
        // No device or no RepeatFilter gives no slices. The list is a snapshot taken at build
        // time.
        return device is null || string.IsNullOrEmpty(spec.RepeatFilter)
            ? []
            : device.Components.Where(c => string.Equals(c.ModuleTypeId, spec.RepeatFilter, StringComparison.Ordinal)).ToList();
    }

    /// <summary>A ring point's colour: the band its frequency falls in.</summary>
    private Color BandColour(UiElementSpec spec, List<ModuleInstance> splits, float position)
    {
        // An empty palette gives every point the accent colour, and the split scan is skipped.
        if (spec.Palette.Count == 0)
        {
            return Colour(spec.AccentColor, DefaultAccent);
        }
        // The clamped position maps onto the range from 20 Hz to 20 kHz.
        var frequency = Selbevex.Audio.SpectrumMath.FrequencyAt(Math.Clamp(position, 0f, 1f), 20f, 20_000f);
        int index = 0;
        foreach (var split in splits)
        {
            // Splits are read in component order, and the band index counts splits whose "freq" is
            // at or below this frequency. With splits at 200 and 2000 Hz, 500 Hz gives index 1. A
            // split with no "freq" counts as float.MaxValue and ends the scan.
            if (frequency < split.Params.GetValueOrDefault("freq", float.MaxValue))
            {
                break;
            }
            index++;
        }
        // The index wraps over the palette. With two colours and three bands, the third band
        // reuses the first colour. The fixed RGBA value is used when an entry does not parse.
        return FromRgba(ModuleUiMath.ParseColor(spec.Palette[index % spec.Palette.Count], 0x7A9ED6FFu));
    }

    /// <summary>
    /// Lays a transparent layer over the analyser and places one divider per
    /// band split of the device.
    /// </summary>
    private void BuildBandSplits(UiElementSpec spec, int x, int y, int w, int h)
    {
        if (root is null)
        {
            return;
        }

        var layer = new GustUI.Elements.FilledRectangleElement(x, y, w, h,
            new TVFillSolidColor(Color.Transparent), 0);
        Canvas.AddChild(layer, "splits-" + spec.Id);

        var slices = SplitsFor(spec);
        // With no slices the transparent layer is still added but holds no dividers.
        for (int i = 0; i < slices.Count; i++)
        {
            BuildSplitDivider(spec, layer, slices, i, w, h);
        }
    }
}
