/*
 * Builds and runs a modal dialog that publishes either a saved module or a pack of presets to the
 * store, keeping every choice made in one open dialog in a State object. Show and ShowPresetPack
 * fill a State and call Build. Build first closes any open dialog, then lays out a listing column
 * and a checks column, and points the static fields at the new dialog. Field edits write straight
 * into the State and call refreshChecks, which rebuilds every check row from that State. Rebuild
 * packages the State before the first check pass, after art changes, and before export or publish;
 * for modules, Remember then records the product so the next publish goes to the same listing as a
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor;

internal static class PublishModuleModal
{
    internal enum Mode { Module, PresetPack }

    private sealed class State
    {
        /// <summary>
        /// Decides which half of State is in use: the module fields for Mode.Module, the
        /// preset-pack fields for Mode.PresetPack. Build, CheckRows, Rebuild, the preview code and
        /// PublishAsync all branch on it.
        /// </summary>
        public Mode Mode;

        public ModuleDefinition Definition;                        // Module mode
        public Song Song;                                          // Module mode (broken-channel lint)
        /// <summary>
        /// Show clamps MaxVoices to at least 1. VoicesWereGuessed is true only when the caller
        /// passed 1 or less, MaxVoicesFor also found 1 or less, and that count came from the
        /// default. CheckRows and PublishAsync then block a publish whose store diff mentions
        /// voices.
        /// </summary>
        public int MaxVoices;
        public bool VoicesWereGuessed;

        public string Name = "";
        public string Description = "";
        public string Category = "";
        public decimal Price;
        /// <summary>
        /// Every control in AddPermissionRows replaces this whole record with a `with` copy, so
        /// each change is one assignment.
        /// </summary>
        public ModulePermissions Permissions = ModulePermissions.Open;
        public string Changelog = "";

        // Box art.
        public Guid? ArtAssetId;
        /// <summary>
        /// Decoded bytes of ArtAssetId's library image, set through ArtBytes whenever the id
        /// changes. Null means no art, and each upload also checks Length &gt; 0.
        /// </summary>
        public byte[] Art;

        // Preset-pack mode.
        public List<Preset> Presets = new();
        public string TargetTypeId = "";
        public string TargetName = "";
        public string TargetInterfaceHash = "";
        public ChainDevice TargetDevice;                           // plays the pack's preview
        public string PackFlc = "";                                // non-empty: a new version
        /// <summary>
        /// Stays 0 until PublishPresetPackVersionAsync reads the store's current version.
        /// ChangelogTitle reads that 0 as "version not known yet".
        /// </summary>
        public int PackVersion;

        /// <summary>
        /// The registry entry for Definition.Id, set by Prefill and again by Remember. When its
        /// ProductCode is non-empty the dialog is a republish.
        /// </summary>
        public PublishedModule Published;
        public ModuleRef OwnParent;                                // non-null: made from a module you own
        /// <summary>
        /// The definition the dialog opened with; Prefill derives Definition from it. After the
        /// one-time repair in PublishAsync it is replaced by Definition, and Repaired then freezes
        /// the version/remix choice.
        /// </summary>
        public ModuleDefinition Original;
        public bool AsVersion;                                     // publish onto your own module
        public bool Repaired;                                      // already repaired once

        public WindowElement Window;
        /// <summary>
        /// Build is the package from the last Rebuild. Verdict is the store's check-only answer for
        /// NextVersion. Prefill and Remember clear it, so it never describes any version other than
        /// the one about to be sent.
        /// </summary>
        public ModulePublishBuild Build;
        public VersionOutcome Verdict;
        public BasicButtonElement PublishButton;
        public ModulePreview Preview;
        /// <summary>
        /// Set by the setBusy closure in Build while a render or a publish is awaiting.
        /// RenderPreviewAsync and PublishAsync return at once while it is set, so a second click
        /// starts no second request.
        /// </summary>
        public bool Busy;

        public SelectionPreviewSource Selection;                   // null: no selection that can preview this
        public bool FromSelection;                                 // preview the selection rather than the default

        public bool IsPackVersion => Mode == Mode.PresetPack && PackFlc.Length > 0;
        /// <summary>
        /// All three conditions must hold, so a pack, or a module with no matching selection,
        /// always previews the store default even if FromSelection was left true.
        /// </summary>
        public bool UsesSelection => FromSelection && Selection != null && Mode == Mode.Module;
        /// <summary>
        /// Example: a module published at CurrentVersion 3 gives 4, and an unpublished module gives
        /// 1. A pack version gives 3 once the store has reported 2.
        /// </summary>
        public int NextVersion => IsPackVersion ? PackVersion + 1 : (Published?.CurrentVersion ?? 0) + 1;
        public bool IsRepublish => Published != null && !string.IsNullOrEmpty(Published.ProductCode);

        /// <summary>
        /// Built fresh on every read, so checks, refusals and payloads always see the current field
        /// values rather than an older copy.
        /// </summary>
        public ModulePublishListing Listing => new()
        {
            Name = Name, Description = Description, Category = Category,
            Price = Price, Permissions = Permissions, Changelog = Changelog, IsPresetPack = Mode == Mode.PresetPack,
        };
    }

    // ------------------------------------------------------------ layout ---

    private const float LeftWidth = 430f;
    private const float RightWidth = 390f;
    /// <summary>
    /// ColumnGap also serves as the vertical step below a row's label. ToggleRow, UsageTierRow,
    /// PreviewSourceRow, RemixSourceRow, ChoiceButton and Caption all place or size by it.
    /// </summary>
    private const float ColumnGap = 20f;
    /// <summary>
    /// 430 + 390 + 20 = 840. The modal window adds 48 to this for its own width.
    /// </summary>
    private const float BodyWidth = LeftWidth + RightWidth + ColumnGap;
    private const float RowGap = 10f;
    private const float ToggleWidth = 48f;
    private const float ToggleHeight = 24f;
    private const float FieldHeight = 28f;
    private const float ArtBox = 84f;

    /// <summary>
    /// One dialog at a time. Build sets live, current and currentRefresh at its end, and Close
    /// clears all of them. The test-surface methods read current and answer false or null when no
    /// dialog is open.
    /// </summary>
    private static ModalWindowElement live;
    private static State current;
    private static CategoryField.Handle liveCategory;
    private static Action currentRefresh;                          // the open dialog's in-place preview-source refresh
    /// <summary>
    /// The open dialog's poller. The window's file-drop handler sends dropped image bytes through
    /// its OnPicked, so drops and the file picker share one import path.
    /// </summary>
    private static ArtImportPoller artDrop;

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    private static Color GoodText => StaticResources.Theme.AccentModPositive;
    private static Color WarnText => StaticResources.Theme.AccentWarning;
    private static Color BadText => new(225, 110, 110);
    private static TVFont Body => StaticResources.Theme.UiFontSecondary;
    private static TVFont Small => StaticResources.Theme.UiFontSmall;

    // --------------------------------------------------------------- API ---

    /// <summary>Publishes a saved module to the store.</summary>
    internal static void Show(WindowElement window, ModuleDefinition definition, Song song, int maxVoices)
    {
        // A null window or definition opens nothing.
        if (window == null || definition == null) return;

        // A module made from one of your own listings opens asking whether this
        // is a new version or a separate remix listing.
        var state = new State
        {
            Mode = Mode.Module,
            Song = song,
            Window = window,
            MaxVoices = Math.Max(1, maxVoices),
            VoicesWereGuessed = maxVoices <= 1
                                && ModuleBundleExport.MaxVoicesFor(definition, song, out ModulePublish.VoiceCountSource source) <= 1
                                && source == ModulePublish.VoiceCountSource.Default,
            OwnParent = OwnRemixRepair.OwnParentOf(definition),
            Original = definition,
        };
        // A module made from one of your own starts as "new version", so the first Prefill already
        // aims at the parent's listing.
        state.AsVersion = state.OwnParent != null;
        Prefill(state);
        // FromSelection starts true whenever a matching selection exists, so the preview first
        // defaults to the user's own passage.
        state.Selection = SelectionSourceFor(definition, song);
        state.FromSelection = state.Selection != null;
        Build(window, state);
    }

    /// <summary>
    /// Recomputes the listing fields from Original, OwnParent and AsVersion. ChoosePublishAs calls
    /// it again when the choice flips, so text typed earlier is replaced by the new target's
    /// values.
    /// </summary>
    private static void Prefill(State state)
    {
        // A remix of your own module, published as a version, is the same listing.
        var definition = state.OwnParent != null && state.AsVersion
            ? ModuleRemix.AsVersionOf(state.Original, state.OwnParent)
            : state.Original;

        // A module that has already been published publishes again to the same
        // listing rather than starting a duplicate.
        var published = PublishedModuleRegistry.Find(definition.Id);
        state.Definition = definition;
        state.Published = published;
        state.Verdict = null;
        // A non-empty stored name wins: an entry named "Pad" beats a definition named "Pad 2". An
        // empty stored name falls back to the definition's name, and then to "".
        state.Name = published?.Name is { Length: > 0 } existing ? existing : definition.Name ?? "";
        state.Description = published?.Description is { Length: > 0 } existingDescription
            ? existingDescription : definition.Description ?? "";
        // Category always comes from the definition, normalised, never from the published entry.
        state.Category = ModuleCategories.Normalise(definition.Category);
        // An unpublished module starts free, with Open permissions and no art.
        state.Price = published?.Price ?? 0m;
        state.Permissions = published?.Permissions ?? ModulePermissions.Open;
        state.ArtAssetId = published?.ArtAssetId;
        state.Art = ArtBytes(state.ArtAssetId);
    }

    /// <summary>Test surface: choose "new version" / "separate remix" on the
    /// open dialog without locating its radio buttons.</summary>
    internal static bool SetPublishAsForControl(bool asVersion)
    {
        // Refuses when no dialog is open, when the module is not made from one of yours, or when
        // the repair has run, since the choice is fixed after that.
        if (current == null || current.OwnParent == null || current.Repaired) return false;
        ChoosePublishAs(current, asVersion);
        return true;
    }

    /// <summary>Test surface: the open dialog's remix mode, or null when the
    /// module being published is not one of your own.</summary>
    internal static string PublishAsForControl()
    {
        // Answers null, "version" or "remix".
        return current?.OwnParent == null ? null : current.AsVersion ? "version" : "remix";
    }

    /// <summary>Test surface: the id of the module the open dialog publishes.</summary>
    internal static Guid? PublishingModuleIdForControl()
    {
        return current?.Definition?.Id;
    }

    private static void ChoosePublishAs(State state, bool asVersion)
    {
        // Does nothing after the repair, when the choice is unchanged, or without a window.
        // Otherwise it refills the state and Build redraws the whole dialog from it.
        if (state.Repaired || state.AsVersion == asVersion || state.Window == null) return;
        state.AsVersion = asVersion;
        Prefill(state);
        Build(state.Window, state);
    }

    private static SelectionPreviewSource SelectionSourceFor(ModuleDefinition definition, Song song)
    {
        // A selection recorded against a different song is replaced by TimeSelection.None, so
        // Match only sees a selection from this song.
        var selection = SequencerView.LastSelectionSong == song ? SequencerView.LastSelection : TimeSelection.None;
        return SelectionPreview.Match(song, SequencerView.SelectedChannelId, selection, definition.Id, 44100);
    }

    /// <summary>Test surface: "your selection" / "store default" for the preview.</summary>
    internal static bool SetPreviewSourceForControl(bool fromSelection)
    {
        // && binds before ||. The method answers false when no dialog is open, or when the
        // selection is asked for but none exists.
        if (current == null || fromSelection && current.Selection == null) return false;
        current.FromSelection = fromSelection;
        // Dropping the render and calling currentRefresh does the same as choosing from the picker
        // menu.
        current.Preview = null;
        currentRefresh?.Invoke();
        return true;
    }

    /// <summary>Test surface: the open dialog's render and the source it used.</summary>
    internal static (ModulePreview Preview, bool FromSelection, SelectionPreviewSource Selection)? PreviewForControl()
    {
        return current == null ? null : (current.Preview, current.UsesSelection, current.Selection);
    }

    /// <summary>Publishes a pack of browsable presets for one module.</summary>
    internal static void ShowPresetPack(WindowElement window,
        string targetTypeId, string targetName, List<Preset> presets, string interfaceHash,
        ChainDevice targetDevice = null, string versionOf = null)
    {
        // A null window, a null list or an empty list opens nothing.
        if (window is null || presets is null || presets.Count == 0) return;

        var state = new State
        {
            Mode = Mode.PresetPack,
            Presets = presets,
            TargetTypeId = targetTypeId ?? "",
            TargetName = string.IsNullOrWhiteSpace(targetName) ? "this module" : targetName,
            TargetInterfaceHash = interfaceHash ?? "",
            TargetDevice = targetDevice,
            Name = (string.IsNullOrWhiteSpace(targetName) ? "" : targetName + " ") + "presets",
            Permissions = ModulePermissions.Open,                  // a pack has no graph,
                                                                   // so it can have none of these
            PackFlc = (versionOf ?? "").Trim(),
        };
        // Name defaults to the target's name plus "presets" (e.g. "Pad presets"), or just
        // "presets" without a name. PackFlc is trimmed, so a blank versionOf means a first
        // publish.
        Build(window, state);
    }

    internal static void Close()
    {
        // The category suggestions are closed, playback stopped and the window killed before the
        // statics are cleared. Build calls this first, so a rebuild never leaves an old window or
        // its suggestion list behind.
        liveCategory?.Close();
        liveCategory = null;
        PreviewPlayback.Stop();
        live?.Kill();
        live = null;
        current = null;
        currentRefresh = null;
    }

    // -------------------------------------------------------- the window ---

    private static void Build(WindowElement window, State state)
    {
        // Close runs before anything is built, so a redraw from ChoosePublishAs drops the old
        // window and its playback before the new controls attach.
        Close();
        // Made first because closures defined below write their messages into it.
        var status = Paragraph("", () => DimText, RightWidth);

        // ---- two columns ----
        var columns = new FilledRectangleElement(0, 0, (int)BodyWidth, 0, new TVFillSolidColor(Color.Transparent), 0);

        var left = new VerticalStackElement { Spacing = RowGap };
        left.Set<PositionTrait>(new TVVector(0, 0));
        left.Set<SizeTrait>(new TVVector(LeftWidth, 0));

        var right = new VerticalStackElement { Spacing = RowGap };
        right.Set<PositionTrait>(new TVVector(LeftWidth + ColumnGap, 0));
        right.Set<SizeTrait>(new TVVector(RightWidth, 0));

        // These three start null and are assigned further down. Closures made in between capture
        // the variables, so they call whatever has been assigned by the time they run.
        ModulePermissionsMatrix.Handle matrix = null;
        PreviewSourceHandle previewSource = null;
        Action onPreviewSourceChanged = null;
        if (state.Mode == Mode.Module)
        {
            right.AddChild(SectionHeader("What buyers will see", RightWidth), "matrix-header");
            matrix = ModulePermissionsMatrix.Build(RightWidth, state.Permissions);
            right.AddChild(matrix.Root, "matrix");
            right.AddChild(Paragraph(FactoryPresetNote(state), () => DimText, RightWidth), "factory-presets");
            // The lambda defers to onPreviewSourceChanged, which is only assigned after the
            // preview button exists.
            previewSource = PreviewSourceRow(state, () => onPreviewSourceChanged?.Invoke());
            right.AddChild(previewSource.Row, "preview-source");
        }
        else
        {
            right.AddChild(SectionHeader("The pack", RightWidth), "pack-header");
            right.AddChild(Paragraph($"{state.Presets.Count} preset{(state.Presets.Count == 1 ? "" : "s")} for {state.TargetName}. " +
                                     $"Buyers do not need to own {state.TargetName} to buy the pack, but they do need it to use the presets.",
                () => DimText, RightWidth), "pack-note");
        }

        // Kept so refreshChecks can retitle it once a verdict or a version number is known.
        var checksHeader = SectionHeader(ChecksTitle(state), RightWidth);
        right.AddChild(checksHeader, "checks-header");
        var checksHost = new VerticalStackElement { Spacing = 4 };
        checksHost.Set<SizeTrait>(new TVVector(RightWidth, 0));
        right.AddChild(checksHost, "checks");

        // Only a new version has a changelog.
        TextElement changelogLabel = null;
        // Only a republish or a pack version gets a changelog. Otherwise changelogLabel stays
        // null, which refreshChecks tolerates with ?.
        if (state.IsRepublish || state.IsPackVersion)
        {
            changelogLabel = FieldLabel(ChangelogTitle(state), RightWidth);
            right.AddChild(changelogLabel, "changelog-label");
            var changelog = Field(state.Changelog, 300, RightWidth, "One line — a buyer reads this before updating");
            changelog.OnTextChanged = text => state.Changelog = text ?? "";
            right.AddChild(changelog, "changelog");
        }

        right.AddChild(status, "status");

        // ---- left column: the listing ----
        left.AddChild(SectionHeader("Listing", LeftWidth), "listing-header");
        left.AddChild(FieldLabel("Name", LeftWidth), "name-label");
        var nameField = Field(state.Name, 60, LeftWidth, "What it is called in the store");
        left.AddChild(nameField, "name");

        left.AddChild(FieldLabel("Description", LeftWidth), "description-label");
        var descriptionField = Field(state.Description, 4000, LeftWidth, "What it sounds like and what it is for");
        descriptionField.OnTextChanged = text => state.Description = text ?? "";
        left.AddChild(descriptionField, "description");

        // Only modules have a category; a pack's listing has none to fill.
        if (state.Mode == Mode.Module)
        {
            left.AddChild(FieldLabel("Category", LeftWidth), "category-label");
            // The category field sits in a well of its own, which its suggestion list attaches to.
            var categoryWell = new FilledRectangleElement(0, 0, (int)LeftWidth, (int)FieldHeight,
                new TVFillSolidColor(Color.Transparent), 0);
            var categoryField = Field(state.Category, 40, LeftWidth - 26, "Synth, Rompler, Reverb…");
            categoryWell.AddChild(categoryField, "category-field");
            left.AddChild(categoryWell, "category");
            categoryField.OnTextChanged = text => state.Category = text ?? "";
            // Stored in liveCategory so Close can dismiss its suggestion list. The offer is built
            // from the song's categories in use and from whether the definition uses the audio
            // input bank.
            liveCategory = CategoryField.Attach(window, categoryField,
                ModuleCategories.Offer(ModuleLibrary.CategoriesInUse(state.Song), ModuleRegistry.UsesAudioInputBank(state.Definition)),
                categoryWell, LeftWidth - 22, 3f);
        }

        // Kind / price share a row.
        var kindPrice = new FilledRectangleElement(0, 0, (int)LeftWidth, 50, new TVFillSolidColor(Color.Transparent), 0);
        kindPrice.AddChild(FieldLabel("Kind", 207f), "kind-label");
        // The kind is read from the built package, so refreshChecks rewrites this caption after
        // each Rebuild.
        var kindValue = Caption(KindLabel(state), () => DimText, 0, 22, 207);
        kindPrice.AddChild(kindValue, "kind");

        var priceLabel = FieldLabel("Price in sigma (0 = free)", 207f);
        // The price column starts at 430 - 207 = 223, leaving the kind column its own 207 on the
        // left.
        priceLabel.Set<PositionTrait>(new TVVector(LeftWidth - 207, 0));
        kindPrice.AddChild(priceLabel, "price-label");
        var price = Field(FormatPrice(state.Price), 8, 207f, "0");
        price.Set<PositionTrait>(new TVVector(LeftWidth - 207, 22));
        kindPrice.AddChild(price, "price");
        left.AddChild(kindPrice, "kind-price");

        // Box art: a preview with a choose affordance.
        left.AddChild(FieldLabel("Box art", LeftWidth), "art-label");
        var artRow = new FilledRectangleElement(0, 0, (int)LeftWidth, (int)ArtBox, new TVFillSolidColor(Color.Transparent), 0);
        var artFrame = new FilledRectangleElement(0, 0, (int)ArtBox, (int)ArtBox,
            new TVFillSolidColor(() => StaticResources.Theme.SurfaceRaised), 1, () => StaticResources.Theme.SurfaceBorder);
        artRow.AddChild(artFrame, "art-frame");
        var artHint = Caption("No image — the store shows a generated tile", () => DimText,
            ArtBox + 12, 58, LeftWidth - ArtBox - 12);
        artRow.AddChild(artHint, "art-hint");
        left.AddChild(artRow, "art");

        // ---- left column: permissions ----
        left.AddChild(SectionHeader(state.Mode == Mode.Module ? "Permissions" : "Preset pack", LeftWidth), "permissions-header");

        Action refreshChecks = null;
        Action refreshMatrix = null;
        // The matrix is refreshed before the checks. Both actions are still null when
        // AddPermissionRows runs its first Sync, so that call updates nothing; the explicit
        // refreshChecks after Rebuild fills the card.
        Action recheck = () => { refreshMatrix?.Invoke(); refreshChecks?.Invoke(); };
        if (state.Mode == Mode.Module)
        {
            AddPermissionRows(left, state, recheck);
        }
        else
        {
            left.AddChild(Paragraph("A preset pack carries no graph, so it has no permissions of " +
                                    $"its own: what a buyer may do with the sound is decided by {state.TargetName}'s own settings.",
                () => DimText, LeftWidth), "pack-permissions-note");
        }

        // A module made from your own gets the version/remix choice. A remix of someone else's
        // module shows the source's terms instead.
        if (state.OwnParent != null)
        {
            // Your own module: new version, or a listing of its own?
            left.AddChild(PublishAsRow(state), "publish-as");
        }
        else if (state.Definition?.Origin?.RemixOf is { } remixOf)
        {
            left.AddChild(RemixSourceRow(remixOf), "remix-source");
        }

        columns.AddChild(left, "left");
        columns.AddChild(right, "right");

        // The body is as tall as the taller stack. It is set now and again whenever either stack's
        // size changes.
        UpdateBodyHeight();
        left.ElementTrait<SizeTrait>().ValueChangedEventHandler += (_, _) => UpdateBodyHeight();
        right.ElementTrait<SizeTrait>().ValueChangedEventHandler += (_, _) => UpdateBodyHeight();
        void UpdateBodyHeight()
        {
            var height = Math.Max(left.GetSize().Y, right.GetSize().Y);
            columns.Set<SizeTrait>(new TVVector(BodyWidth, height));
        }

        // matrix is null in pack mode, so this does nothing there.
        refreshMatrix = () => matrix?.Update(state.Permissions);
        refreshChecks = () =>
        {
            // Kills through a copied list, then re-adds rows from a fresh pass over CheckRows,
            // which is an iterator and reads the state anew each time.
            foreach (var row in checksHost.Children.Items.ToList()) row.Kill();
            var index = 0;
            foreach (var check in CheckRows(state))
                checksHost.AddChild(check, $"check{index++}");
            checksHeader.Set<TextTrait>(new TVText(ChecksTitle(state)));
            kindValue.Set<TextTrait>(new TVText(KindLabel(state)));
            changelogLabel?.Set<TextTrait>(new TVText(ChangelogTitle(state)));
        };

        BasicButtonElement publishButton = null;
        BasicButtonElement previewButton = null;
        // Dims the publish and preview buttons while busy. Their clicks still arrive, but the
        // async methods return early while Busy is set.
        Action<bool> setBusy = busy =>
        {
            state.Busy = busy;
            if (publishButton != null) publishButton.Opacity = busy ? 0.5f : 1f;
            if (previewButton != null) previewButton.Opacity = busy ? 0.5f : 1f;
        };

        // A name edit also retitles the open window. It skips the matrix because permissions are
        // unchanged.
        nameField.OnTextChanged = text =>
        {
            state.Name = text ?? "";
            refreshChecks?.Invoke();
            if (live != null) live.Title = TitleFor(state);
        };
        // ParsePrice never fails: text it cannot read, or a negative price, becomes 0.
        price.OnTextChanged = text =>
        {
            state.Price = ParsePrice(text);
            recheck();
        };

        var artButton = new BasicButtonElement("Choose image...", () => BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(ArtBox + 12, 4), new TVVector(150, 26),
            new TVEvent<ClickEventArgs>(a => ChooseArt(window, state, artFrame, artHint, () =>
            {
                // Rebuild before refreshChecks, so the package and its checks include the newly
                // chosen art.
                Rebuild(state);
                refreshChecks?.Invoke();
            })));
        artButton.Set<FontTrait>(Small);
        artButton.ElementName = "publish-art";
        TooltipElement.Attach(artButton, "Pick box art from your image library, or import a file");
        artRow.AddChild(artButton, "art-button");

        // Drag and drop arrives between frames; the poller delivers it to the
        // same handler as the file picker.
        var imagePoller = new ArtImportPoller { OnPicked = (name, bytes) =>
        {
            // Import returns null for an image it cannot take, and the state is left as it was.
            var imported = ImageAssetLibrary.Import(name, bytes);
            if (imported is null)
            {
                SetStatus(status, "Could not use that image (too large, or unreadable).", BadText);
                return;
            }
            state.ArtAssetId = imported;
            state.Art = ArtBytes(imported);
            ShowArt(state, artFrame, artHint);
            Rebuild(state);
            refreshChecks?.Invoke();
        }};
        // As a child of the frame, the poller is updated every frame, and Poller(frame) can find
        // it when the file picker is opened.
        artDrop = imagePoller;
        artFrame.AddChild(imagePoller, "art-poller");

        ShowArt(state, artFrame, artHint);

        // Started and not awaited. RenderPreviewAsync catches its own exceptions and reports them
        // in the status line.
        previewButton = FooterButton("Render preview", StaticResources.Theme.NeutralButtonStates, () => BodyText, () =>
            _ = RenderPreviewAsync(state, status, setBusy, refreshChecks));
        TooltipElement.Attach(previewButton, () => PreviewTooltip(state));

        // A change of preview source (your selection, or the store default)
        // discards the last render: it answers a question that has just changed.
        onPreviewSourceChanged = () =>
        {
            PreviewPlayback.Stop();
            state.Preview = null;
            SetStatus(status, "", () => DimText);
            previewSource?.Refresh();
            refreshChecks?.Invoke();
        };

        // Play the last render in the card.
        var previewKey = PreviewKey(state);
        // The play button pulls samples when pressed. It gets null, and plays nothing, when there
        // is no render, the render is silent, or it has no left samples.
        var previewPlay = PreviewPlayButton.ForSamples(previewKey,
            () => state.Preview is { Silent: false, Left.Length: > 0 }
                ? (state.Preview.Left, state.Preview.Right, state.Preview.SampleRate)
                : null,
            ModalButtons.Footer);

        var export = FooterButton("Export .ezmodsrc", StaticResources.Theme.NeutralButtonStates, () => BodyText, () => ExportBundle(state, status));

        var cancel = FooterButton("Cancel", StaticResources.Theme.NeutralButtonStates, () => BodyText, Close);

        // The label is fixed here from PublishLabel. PublishAsync updates it through
        // state.PublishButton once a verdict arrives.
        publishButton = FooterButton(PublishLabel(state), StaticResources.Theme.PositiveButtonStates,
            () => Color.White, () => _ = PublishAsync(state, status, setBusy, refreshChecks));
        state.PublishButton = publishButton;

        // A preset pack can only be previewed through the module it targets.
        var footer = new List<BasicButtonElement> { publishButton, cancel, export };
        // A pack without a target device has nothing to render through, so it gets no preview or
        // play button.
        if (state.Mode == Mode.Module || state.TargetDevice != null)
        {
            footer.Add(previewButton);
            footer.Add(previewPlay);
        }

        // One package build before the window appears, so the first check card and the Kind
        // caption show real results.
        Rebuild(state);
        refreshChecks();

        // The window height is the columns' height at this moment plus 120, and the width is
        // BodyWidth plus 48.
        live = new ModalWindowElement(TitleFor(state), columns, footer, null,
            new TVVector(BodyWidth + 48, columns.GetSize().Y + 120), true, false, true, null, false, true)
        {
            OnCloseRequested = Close,
            ElementName = "publish-module-modal",
        };
        // Only image extensions are accepted. A drop whose bytes cannot be read is ignored and
        // sets no status.
        live.AddTrait<FileDropTrait>().Set(TVFileDrop.For(
            FileDrops.ImageExtensions,
            drop =>
            {
                var bytes = FileDrops.ReadBytes(drop);
                if (bytes != null) artDrop?.OnPicked?.Invoke(drop.Name, bytes);
            }));
        window.AddChild(live, "publishModule");
        // Set last, once the window is attached, so the test surfaces only see a fully built
        // dialog.
        current = state;
        currentRefresh = onPreviewSourceChanged;
    }

    // ------------------------------------------------------ sections ---

    /// <summary>Toggles with their wrapping descriptions, sliders for the royalty
    /// percentages and the usage tier picker.</summary>
    private static void AddPermissionRows(VerticalStackElement left, State state, Action recheck)
    {
        // Each control replaces Permissions with a `with` copy, applies its interlocks, then calls
        // Sync, which redraws the dependent controls and calls recheck. The interlocks: remixing
        // needs the graph open, selling remixes needs remixing, and a royalty is reset to 0 when
        // its permission is switched off.
        ToggleSwitchElement remixSale = null, graphOpen = null;
        SliderElement remixRoyalty = null, embedRoyalty = null, presetPackRoyalty = null;
        TextElement remixRoyaltyLabel = null, embedRoyaltyLabel = null, presetPackRoyaltyLabel = null;

        left.AddChild(ToggleRow("Licence required to hear it",
            "Off: anyone can hear it in a song somebody shares.",
            state.Permissions.LicenceToHear,
            on => { state.Permissions = state.Permissions with { LicenceToHear = on }; Sync(); },
            out _), "perm-hear");

        // Letting someone remix it means letting them open the module and change it.
        left.AddChild(ToggleRow("Graph editor open to licensees", "Whether a buyer can open the module editor on it. Remixing needs this on.",
            state.Permissions.GraphOpen,
            on => { state.Permissions = state.Permissions with { GraphOpen = on };
                    // Closing the graph while remixes are allowed also clears remixing, remix
                    // sales and the remix royalty. With remixes already off, only GraphOpen
                    // changes.
                    if (!on && state.Permissions.RemixAllowed)
                        state.Permissions = state.Permissions with { RemixAllowed = false, RemixSaleAllowed = false, RemixRoyaltyPercent = 0 };
                    Sync(); },
            out graphOpen), "perm-graph");
        left.AddChild(ToggleRow("Panel editable by licensees", "Whether a buyer can redesign its front panel for their own use.",
            state.Permissions.PanelEditable,
            on => { state.Permissions = state.Permissions with { PanelEditable = on }; Sync(); },
            out _), "perm-panel");

        left.AddChild(ToggleRow("Remixes allowed", "A buyer may publish a modified copy that credits yours.",
            state.Permissions.RemixAllowed,
            on => { state.Permissions = state.Permissions with { RemixAllowed = on };
                    // Allowing remixes forces the graph open. Forbidding them clears the sale flag
                    // and the remix royalty.
                    if (on) state.Permissions = state.Permissions with { GraphOpen = true };
                    else state.Permissions = state.Permissions with { RemixSaleAllowed = false, RemixRoyaltyPercent = 0 };
                    Sync(); },
            out _), "perm-remix");

        // Off, a remix of this must be free.
        left.AddChild(ToggleRow("Remixes may be sold", "Off, a remix of yours must be free.",
            state.Permissions.RemixSaleAllowed,
            on => { state.Permissions = state.Permissions with { RemixSaleAllowed = on && state.Permissions.RemixAllowed };
                    // Sales only stick while remixes are allowed. With remixes off, switching
                    // sales on stores false, and the royalty is reset to 0.
                    if (!state.Permissions.RemixSaleAllowed)
                        state.Permissions = state.Permissions with { RemixRoyaltyPercent = 0 };
                    Sync(); },
            out remixSale), "perm-remix-sale");

        // A royalty above 0 sets sales to match RemixAllowed. Example: remixes on, sales off,
        // slider to 10 gives sales on at 10%. Dragging back to 0 leaves the sale flag as it was.
        left.AddChild(RoyaltyRow("Remix royalty", state.Permissions.RemixRoyaltyPercent,
            percent => { state.Permissions = state.Permissions with
                {
                    RemixRoyaltyPercent = percent,
                    RemixSaleAllowed = percent > 0 ? state.Permissions.RemixAllowed : state.Permissions.RemixSaleAllowed,
                }; Sync(); }, out remixRoyalty, out remixRoyaltyLabel), "perm-remix-royalty");

        left.AddChild(ToggleRow("Can be embedded in other modules", "A buyer may nest it inside a module they build.",
            state.Permissions.EmbedAllowed,
            on => { state.Permissions = state.Permissions with { EmbedAllowed = on };
                    if (!on) state.Permissions = state.Permissions with { EmbedRoyaltyPercent = 0 };
                    Sync(); },
            out _), "perm-embed");
        // A royalty above 0 also turns embedding on. At 0 the embed flag is left as it was.
        left.AddChild(RoyaltyRow("Embed royalty", state.Permissions.EmbedRoyaltyPercent,
            percent => { state.Permissions = state.Permissions with
                {
                    EmbedRoyaltyPercent = percent,
                    EmbedAllowed = percent > 0 || state.Permissions.EmbedAllowed,
                }; Sync(); }, out embedRoyalty, out embedRoyaltyLabel), "perm-embed-royalty");

        // Independent of remixing and embedding: a buyer may publish their own preset
        // pack even for a module nobody may remix or embed.
        left.AddChild(ToggleRow("Preset packs by other people",
            "Whether somebody else may publish a pack of presets for it.",
            state.Permissions.PresetPacksAllowed,
            on => { state.Permissions = state.Permissions with { PresetPacksAllowed = on };
                    if (!on) state.Permissions = state.Permissions with { PresetPackRoyaltyPercent = 0 };
                    Sync(); },
            out _), "perm-preset-packs");
        // A royalty above 0 also allows preset packs. At 0 the flag is left as it was.
        left.AddChild(RoyaltyRow("Preset pack royalty", state.Permissions.PresetPackRoyaltyPercent,
            percent => { state.Permissions = state.Permissions with
                {
                    PresetPackRoyaltyPercent = percent,
                    PresetPacksAllowed = percent > 0 || state.Permissions.PresetPacksAllowed,
                }; Sync(); }, out presetPackRoyalty, out presetPackRoyaltyLabel), "perm-preset-pack-royalty");

        left.AddChild(ToggleRow("Attribution required in songs", "Songs that use it must credit it in their licence list.",
            state.Permissions.AttributionRequired,
            on => { state.Permissions = state.Permissions with { AttributionRequired = on }; Sync(); },
            out _), "perm-attribution");

        // Passing Sync means a tier pick also triggers recheck, like every other permission
        // control.
        left.AddChild(UsageTierRow(state, Sync), "perm-usage-tier");

        // Brings every dependent control in line with the permissions loaded by Prefill.
        Sync();

        void Sync()
        {
            if (graphOpen != null)
            {
                // Remixing forces this on, so show it as such rather than letting
                // the two read as unrelated.
                graphOpen.Value = state.Permissions.GraphOpen;
                // While remixing forces the graph open, the switch is drawn at 0.55 opacity as a
                // dependent value rather than a free choice.
                graphOpen.Opacity = state.Permissions.RemixAllowed ? 0.55f : 1f;
            }

            // Nothing to royalty while remixes may not be sold at all.
            if (remixSale != null)
            {
                remixSale.Value = state.Permissions.RemixSaleAllowed;
                // Dimmed to 0.45 while remixes are not allowed, because the stored value is then
                // always false.
                remixSale.Opacity = state.Permissions.RemixAllowed ? 1f : 0.45f;
            }
            // Each royalty row is enabled by its own flag: remix sales, embedding, or preset packs
            // by others.
            SyncRoyalty(remixRoyalty, remixRoyaltyLabel, "Remix royalty", state.Permissions.RemixRoyaltyPercent, state.Permissions.RemixSaleAllowed);
            SyncRoyalty(embedRoyalty, embedRoyaltyLabel, "Embed royalty", state.Permissions.EmbedRoyaltyPercent, state.Permissions.EmbedAllowed);
            SyncRoyalty(presetPackRoyalty, presetPackRoyaltyLabel, "Preset pack royalty",
                state.Permissions.PresetPackRoyaltyPercent, state.Permissions.PresetPacksAllowed);
            recheck();
        }
    }

    private static void SyncRoyalty(SliderElement slider, TextElement label, string title, int percent, bool enabled)
    {
        // Does nothing unless both the slider and its label exist.
        if (slider == null || label == null) return;
        slider.Opacity = enabled ? 1f : 0.4f;
        label.Set<TextTrait>(new TVText($"{title} {percent}%"));
        // An enabled row's label uses the theme's dim text; a disabled row's uses a fixed grey.
        label.Set<ForegroundColorTrait>(new TVColor(() => enabled ? DimText : new Color(110, 110, 122)));
    }

    private static Element ToggleRow(string label, string hint, bool value, Action<bool> onChanged, out ToggleSwitchElement toggle)
    {
        // The hint sits below the label and the toggle beside them.
        var row = new FilledRectangleElement(0, 0, (int)LeftWidth, 0, new TVFillSolidColor(Color.Transparent), 0);
        // 430 - 48 - 12 = 370 for the label and hint, leaving the toggle its 48 at the right edge.
        var textWidth = LeftWidth - ToggleWidth - 12;

        var text = Caption(label, () => BodyText, 0, 0, textWidth);
        text.Set<FontTrait>(Body);
        row.AddChild(text, "label");

        var note = Paragraph(hint, () => DimText, textWidth);
        note.Set<PositionTrait>(new TVVector(0, ColumnGap));
        row.AddChild(note, "hint");

        toggle = new ToggleSwitchElement { Value = value };
        toggle.Set<PositionTrait>(new TVVector(LeftWidth - ToggleWidth, 0));
        toggle.Set<SizeTrait>(new TVVector(ToggleWidth, ToggleHeight));
        toggle.OnValueChanged = on => onChanged(on);
        row.AddChild(toggle, "toggle");

        // The height is the 20 step plus the wrapped hint: a hint measuring 36 gives a row 56
        // high.
        row.Set<SizeTrait>(new TVVector(LeftWidth, ColumnGap + note.CalculatedSize().Y));
        return row;
    }

    /// <summary>A percentage with a slider.</summary>
    private static Element RoyaltyRow(string title, int percent,
        Action<int> onChanged, out SliderElement slider, out TextElement label)
    {
        // The slider covers 0 to 50 percent. The row starts 40 high and is set to 22 once built.
        var row = new FilledRectangleElement(0, 0, (int)LeftWidth, (int)(ColumnGap * 2), new TVFillSolidColor(Color.Transparent), 0);

        slider = new SliderElement();
        slider.Set<PositionTrait>(new TVVector(0, 0));
        slider.Set<SizeTrait>(new TVVector(270, 18));
        // Percent over 50, clamped: 20% sits at 0.4, and 80% is clamped to 1.0 while the label
        // still shows 80%.
        slider.Value = Math.Clamp(percent / 50f, 0f, 1f);
        row.AddChild(slider, "slider");

        label = Caption($"{title} {percent}%", () => DimText, 280, 0, 150);
        row.AddChild(label, "label");

        var capturedLabel = label;
        slider.OnValueChanged = normalized =>
        {
            // Scales back to whole percents: 0.3 gives 15. The label is rewritten before onChanged
            // runs the interlocks.
            var value = (int)Math.Round(normalized * 50f);
            capturedLabel.Set<TextTrait>(new TVText($"{title} {value}%"));
            onChanged(value);
        };
        row.Set<SizeTrait>(new TVVector(LeftWidth, 22));
        return row;
    }

    /// <summary>A button that opens the usage tiers as a popup menu below it.</summary>
    private static Element UsageTierRow(State state, Action onChanged)
    {
        var row = new FilledRectangleElement(0, 0, (int)LeftWidth, 48, new TVFillSolidColor(Color.Transparent), 0);
        row.AddChild(FieldLabel(
            "Usage tier (what buyers may do with the sound)", LeftWidth), "label");

        // Shows the current tier's name. The menu's action rewrites it after a pick.
        var button = new BasicButtonElement(TierName(state.Permissions.UsageTier), () => BodyText,
            new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, ColumnGap), new TVVector(LeftWidth, 26));
        button.Set<FontTrait>(Small);
        button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            var items = new List<MenuItemModel>();
            // Menu entries run from tier 6 down to 0. Each closure captures its own copy of the
            // tier.
            foreach (var tier in KnownTiers)
            {
                var captured = tier;
                items.Add(new MenuItemModel
                {
                    Text = TierName(captured),
                    Action = _ =>
                    {
                        state.Permissions = state.Permissions with { UsageTier = captured };
                        button.Set<TextTrait>(new TVText(TierName(captured)));
                        onChanged();
                    },
                });
            }

            // The menu is added to the root window at the button's screen position, just below the
            // button, with a high depth so it draws over the dialog.
            var menu = new FruitPopupMenu(items, (int)LeftWidth, button);
            var at = button.GetActualXnaPosition();
            menu.Set<PositionTrait>(new TVVector(at.X, at.Y + button.GetSize().Y));
            menu.Depth = 500000;
            StaticResources.RootWindow.AddChild(menu, "publish-usage-tier");
        }));

        row.AddChild(button, "tier");
        return row;
    }

    // ------------------------------------------------- preview source ---

    private static readonly int[] KnownTiers = { 6, 5, 4, 3, 2, 1, 0 };

    private sealed class PreviewSourceHandle
    {
        public Element Row;
        /// <summary>
        /// Lets Build's onPreviewSourceChanged redraw the row without rebuilding the dialog.
        /// </summary>
        public Action Refresh;                 // repaints the row against the current state
    }

    /// <summary>Which recording the preview auditions: your own selection,
    /// or (the default) the store card excerpt. The picker is shown only when
    /// there is a selection that can preview this module.</summary>
    private static PreviewSourceHandle PreviewSourceRow(State state, Action onChanged)
    {
        // The row's height depends on whether the picker is shown and on how far the note wraps,
        // so Refresh recomputes it.
        var row = new FilledRectangleElement(0, 0, (int)RightWidth, 0, new TVFillSolidColor(Color.Transparent), 0);
        row.AddChild(FieldLabel("Preview from", RightWidth), "label");

        BasicButtonElement picker = null;
        var noteTop = ColumnGap;
        // With no usable selection there is nothing to pick, and only the note is shown.
        if (state.Selection != null)
        {
            picker = new BasicButtonElement(SourceName(state.UsesSelection), () => BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TVVector(0, ColumnGap), new TVVector(RightWidth, 26));
            picker.Set<FontTrait>(Small);
            picker.ElementName = "publish-preview-source";
            picker.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                var items = new List<MenuItemModel>();
                // Two entries, selection first, then store default.
                foreach (var fromSelection in new[] { true, false })
                {
                    var captured = fromSelection;
                    items.Add(new MenuItemModel
                    {
                        Text = SourceName(captured),
                        Action = _ =>
                        {
                            // Choosing the source already in use does nothing, so the last render
                            // is kept.
                            if (state.FromSelection == captured) return;
                            state.FromSelection = captured;
                            onChanged();
                        },
                    });
                }

                var menu = new FruitPopupMenu(items, (int)RightWidth, picker);
                var at = picker.GetActualXnaPosition();
                menu.Set<PositionTrait>(new TVVector(at.X, at.Y + picker.GetSize().Y));
                menu.Depth = 500000;
                StaticResources.RootWindow.AddChild(menu, "publish-preview-source-menu");
            }));
            row.AddChild(picker, "picker");
            // The note drops from 20 to 52 to clear the picker button.
            noteTop = 52f;
        }

        var note = Paragraph("", () => DimText, RightWidth);
        note.Set<PositionTrait>(new TVVector(0, noteTop));
        row.AddChild(note, "note");

        // Re-reads UsesSelection and the note text, then resizes the note (at least 18) and the
        // row to fit.
        void Refresh()
        {
            picker?.Set<TextTrait>(new TVText(SourceName(state.UsesSelection)));
            note.Set<TextTrait>(new TVText(PreviewSourceNote(state)));
            note.Set<SizeTrait>(new TVVector(RightWidth, Math.Max(18, note.CalculatedSize().Y)));
            row.Set<SizeTrait>(new TVVector(RightWidth, noteTop + note.GetSize().Y));
        }

        Refresh();
        return new PreviewSourceHandle { Row = row, Refresh = Refresh };
    }

    private static string SourceName(bool fromSelection) => fromSelection ? "Your selection" : "Store default";

    private static string PreviewSourceNote(State state)
    {
        if (state.UsesSelection)
        {
            var selection = state.Selection;
            // Seconds are rounded and printed with the invariant culture: 12.6 gives "13 s".
            var seconds = Math.Round(selection.Seconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
            // Capitalises the first letter of Describe's text. A selection cut short adds the 60 s
            // remark.
            return $"{char.ToUpperInvariant(SelectionPreview.Describe(selection)[0])}{SelectionPreview.Describe(selection).Substring(1)} " +
                   $"({seconds}" +
                   (selection.Truncated ? ": the selection is longer, so only its first 60 s are used" : "") +
                   $", plus its tail).";
        }

        var sample = $"{PreviewSeconds(state)} s: up to five of its presets {(IsEffect(state) ? "over a voice, a piano and a breakbeat" : "playing a fixed phrase")}.";
        // The hint about making a selection is only added when no selection can preview this
        // module.
        return state.Selection != null
            ? sample
            : sample + " To preview a passage of your song instead, select this module's channel in the sequencer and drag a time selection.";
    }

    // -------------------------------------------------------- publish as ---

    /// <summary>Offered when the module was made from one you own: publish it as
    /// that module's next version, or as a separate remix listing.</summary>
    private static Element PublishAsRow(State state)
    {
        var origin = state.OwnParent;
        var row = new FilledRectangleElement(0, 0, (int)LeftWidth, 0, new TVFillSolidColor(Color.Transparent), 0);
        row.AddChild(FieldLabel("Publish as", LeftWidth), "label");

        // (430 - 8) / 2 = 211 each. The remix button starts at 219, leaving an 8 gap.
        const float half = (LeftWidth - 8) / 2;
        var asVersion = ChoiceButton($"New version of {origin.Name}", state.AsVersion, 0, half, () =>
            ChoosePublishAs(state, asVersion: true));
        asVersion.ElementName = "publish-as-version";
        TooltipElement.Attach(asVersion,
            $"Publish this as the next version of {origin.Name}, your module it was made from");
        row.AddChild(asVersion, "as-version");

        var asRemix = ChoiceButton("A separate remix listing", !state.AsVersion, half + 8, half, () =>
            ChoosePublishAs(state, asVersion: false));
        asRemix.ElementName = "publish-as-remix";
        TooltipElement.Attach(asRemix,
            $"A new product of its own that credits {origin.Name} as the module it remixes");
        row.AddChild(asRemix, "as-remix");

        // Three notes: after the repair the module is its parent again. As a version it will
        // become the parent on this machine when published. As a remix it is a new listing
        // crediting the parent's version.
        var note = Paragraph(
            state.Repaired
                ? $"This is {origin.Name} again: your songs, library, presets and panel use its id."
                : state.AsVersion
                    ? $"This was saved as a remix of your own {origin.Name}. Publishing makes it " +
                      $"{origin.Name} again on this machine (songs, library, presets and panel), so it keeps publishing as versions."
                    : $"A new listing that credits {origin.Name} v{origin.Version}. Only choose this if you meant to start a separate module.",
            () => DimText, LeftWidth);
        note.Set<PositionTrait>(new TVVector(0, 56));
        row.AddChild(note, "note");

        row.Set<SizeTrait>(new TVVector(LeftWidth, 56 + note.CalculatedSize().Y));
        return row;
    }

    private static BasicButtonElement ChoiceButton(string label, bool chosen, float x, float width, Action onClick)
    {
        // The chosen button uses positive colours and white text. The other stays neutral, so the
        // pair reads as a radio choice.
        var button = new BasicButtonElement(label, () => chosen ? Color.White : BodyText,
            new TVSmartFill { States = chosen ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
            new TVVector(x, ColumnGap + 2), new TVVector(width, FieldHeight - 2),
            new TVEvent<ClickEventArgs>(_ => onClick()));
        button.Set<FontTrait>(Small);
        return button;
    }

    /// <summary>The module this one remixes, its author and its terms.</summary>
    private static Element RemixSourceRow(ModuleRef remixOf)
    {
        var row = new FilledRectangleElement(0, 0, (int)LeftWidth, 0, new TVFillSolidColor(Color.Transparent), 0);
        row.AddChild(FieldLabel("Remix of", LeftWidth), "label");

        // Example: "Pad v2 by another author · 20% of each sale goes to them", with "· their terms
        // say a remix must be free" appended when the source forbids remix sales.
        var author = string.IsNullOrWhiteSpace(remixOf.AuthorName) ? "another author" : remixOf.AuthorName;
        var royalty = remixOf.Permissions.RemixRoyaltyPercent > 0
            ? $" · {remixOf.Permissions.RemixRoyaltyPercent}% of each sale goes to them" : "";
        var value = Paragraph(
            $"{remixOf.Name} v{remixOf.Version} by {author}{royalty}" +
            (remixOf.Permissions.RemixSaleAllowed ? "" : " · their terms say a remix must be free"),
            () => DimText, LeftWidth);
        value.Set<PositionTrait>(new TVVector(0, ColumnGap));
        row.AddChild(value, "value");

        row.Set<SizeTrait>(new TVVector(LeftWidth, ColumnGap + value.CalculatedSize().Y));
        return row;
    }

    /// <summary>How many presets ship inside the module as the buyer's factory bank,
    /// said before publishing so that shipping none is no surprise.</summary>
    private static string FactoryPresetNote(State state)
    {
        // Gathers the bundle's presets once, when the dialog is built. A change made while the
        // dialog is open shows only after a rebuild.
        var kept = ModuleBundleExport.Gather(state.Definition, state.Song, state.MaxVoices).Presets.Count;
        if (kept == 0)
            return "This module ships with NO presets. Buyers get it at its default settings " +
                   "and nothing to start from — save a few for it and publish again if you " +
                   "would rather they did not.";
        return $"{kept} preset{(kept == 1 ? " ships" : "s ship")} inside the module, as the " +
               $"buyer's Factory bank. They can edit them and save their own; they cannot delete yours.";
    }

    private static string ChangelogTitle(State state)
    {
        // A pack version before the store has been asked has PackVersion 0, so the title names no
        // version number.
        return state.IsPackVersion && state.PackVersion == 0
            ? "What changed in this version"
            : $"What changed in v{state.NextVersion}";
    }

    private static string ChecksTitle(State state)
    {
        // A pack version names its pack code; a module republish names the version about to be
        // sent.
        if (state.Mode == Mode.PresetPack)
            return state.IsPackVersion ? $"New version of {state.PackFlc} — checks" : "Checks";
        return state.IsRepublish ? $"Version {state.NextVersion} — checks" : "Checks";
    }

    /// <summary>
    /// Order of the card: a pack's own rows, or else a package error alone. Then the verdict, diff
    /// and warnings, removals, the factory bank, the build's checks, the remix terms, listing
    /// refusals, and the preview row last.
    /// </summary>
    private static IEnumerable<Element> CheckRows(State state)
    {
        // A preset pack has no package to build, verdict or remove warnings:
        // its checks are about the target it was made for and its listing.
        if (state.Mode == Mode.PresetPack)
        {
            foreach (var row in PresetPackCheckRows(state))
                yield return row;
            yield break;
        }

        // A package that failed to build stops here, because the later rows all depend on its
        // content.
        if (state.Build?.Error != null)
        {
            yield return CheckRow("Package", state.Build.Error.Reason, ModuleCheckState.Blocks);
            yield break;
        }

        if (state.Verdict != null)
        {
            yield return CheckRow(state.Verdict.CompatibleWithPrevious ? "Compatible" : "Breaking",
                ModulePublish.VersionVerdict(state.Verdict.Version, state.Verdict.CompatibleWithPrevious),
                state.Verdict.CompatibleWithPrevious ? ModuleCheckState.Ok : ModuleCheckState.Warns);
            // Blocks only when the voice count was guessed and the store's diff mentions voices,
            // the same test PublishAsync uses.
            if (state.VoicesWereGuessed && VoiceChanged(state.Verdict.Diff))
                yield return CheckRow("Voices",
                    $"Nothing here says how many voices this module has, so it was taken as {state.MaxVoices} " +
                    $"— and the store says that CHANGES it. Set it in \"Save module as\", or on the Stack card, " +
                    $"before publishing.", ModuleCheckState.Blocks);
            foreach (var line in state.Verdict.Diff)
                yield return CheckRow("", line, ModuleCheckState.Warns);
            foreach (var line in state.Verdict.Warnings)
                yield return CheckRow("", line, ModuleCheckState.Warns);
        }
        else if (state.IsRepublish)
        {
            // A republish without a verdict shows this prompt in place of the verdict rows.
            yield return CheckRow("Verdict",
                $"Press \"Check version\" to ask the store whether v{state.NextVersion} is compatible with " +
                $"v{state.Published.CurrentVersion}. Nothing is uploaded.", ModuleCheckState.Warns);
        }

        // A republish that drops a parameter, a voice or a preset breaks every
        // graph and bank that leaned on it.
        foreach (var line in RemovalWarnings(state))
            yield return CheckRow("Removes", line, ModuleCheckState.Warns);

        // Null means the factory bank needs no row.
        var factoryDrop = FactoryBankCheck(state);
        if (factoryDrop != null)
            yield return CheckRow(factoryDrop.Label, factoryDrop.Detail, factoryDrop.State);

        // A remix's terms are reported once, after the package's own checks.
        var remix = ModulePublish.RemixCheck(state.Definition?.Origin?.RemixOf, state.Price);
        // The build's own remix check is skipped, so the single row from RemixCheck, worked out at
        // the current price, is the only remix row shown.
        foreach (var check in state.Build?.Checks ?? Array.Empty<ModuleCheck>())
        {
            if (string.Equals(check.Key, "remix", StringComparison.Ordinal)) continue;
            yield return CheckRow(check.Label, check.Detail, check.State);
        }
        if (remix != null) yield return CheckRow(remix.Label, remix.Detail, remix.State);

        // Mirrors the form's own validation.
        foreach (var line in ModulePublish.ListingRefusals(state.Listing))
            yield return CheckRow("Listing", line, ModuleCheckState.Blocks);

        // A preview that came out silent is reported here, on its row.
        yield return PreviewCheckRow(state);
    }

    private static Element PreviewCheckRow(State state)
    {
        // The four preview cases, in order: not rendered, silent, failed (no encoded audio),
        // ready.
        if (state.Preview == null)
        {
            // A selection names its bar range with the first letter capitalised; the default names
            // its length in seconds.
            var kind = state.UsesSelection
                ? $"{char.ToUpperInvariant(SelectionPreview.BarRange(state.Selection)[0])}{SelectionPreview.BarRange(state.Selection).Substring(1)} of your song:"
                : $"{PreviewSeconds(state)} s preview";
            return CheckRow("Preview", $"{kind} not rendered yet (optional — press \"Render preview\")", ModuleCheckState.Warns);
        }

        if (state.Preview.Silent)
        {
            // The hint depends on the source: a selection, a module's default render, or a pack's
            // preset render.
            var why = state.UsesSelection
                ? "Nothing on that channel plays in the selection: select a range where it does, or use the store default."
                : state.Mode == Mode.Module
                    ? "A module that needs a song's samples, or an input this cannot give it, will do that."
                    : "Check that the preset applies to the module it was made for.";
            return CheckRow("Preview", "That render came out silent, so there is nothing to upload. " + why, ModuleCheckState.Warns);
        }
        if (state.Preview.Ogg == null)
        {
            // Appends the render's error after a colon when there is one, otherwise ends with a
            // full stop.
            var reason = string.IsNullOrEmpty(state.Preview.Error) ? "." : ": " + state.Preview.Error;
            return CheckRow("Preview", "The preview could not be rendered" + reason, ModuleCheckState.Warns);
        }
        var seconds = Math.Round(state.Preview.Seconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return CheckRow("Preview",
            $"{seconds} s ready — {state.Preview.Shape} " +
            $"({ModulePublish.Bytes(state.Preview.Ogg.Length)}, Ogg Vorbis)", ModuleCheckState.Ok);
    }

    private static bool VoiceChanged(IReadOnlyList<string> diff)
    {
        // A case-insensitive substring test: a diff line such as "Voices: 8 → 4" counts, and a
        // null list or null lines do not.
        if (diff == null) return false;
        foreach (var line in diff)
            if (line != null && line.IndexOf("voice", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    /// <summary>The check card's account of the factory bank; null when there is nothing to say.
    /// A failure while comparing with the previous version says nothing rather than alarming.</summary>
    private static ModuleCheck FactoryBankCheck(State state)
    {
        // Only a module whose package has content gets this row.
        if (state.Mode != Mode.Module || state.Build?.Content == null || state.Definition == null) return null;
        var discarded = ModuleBundleExport.ImportFolderPresetCount(state.Definition);
        var ships = state.Build.Content.Presets;

        try
        {
            // A comparison with the installed previous version wins. Either listed exception type
            // drops to the plain count below.
            var compared = CompareWithPrevious(state, ships, discarded);
            if (compared != null) return compared;
        }
        catch (Exception ex) when (ex is SealedPackageException or InvalidOperationException)
        {
            // Fall back to the plain count below.
        }

        // Example: 3 shipping presets and 2 in import folders give "3 presets ship. 2 in import
        // folders, not shipped." With nothing left in import folders there is no row.
        if (discarded != 0)
            return new ModuleCheck("factory", "Factory bank",
                $"{ships.Count} preset{(ships.Count == 1 ? "" : "s")} ship. " +
                $"{discarded} in import folders, not shipped.", ModuleCheckState.Ok);
        return null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ModuleCheck CompareWithPrevious(State state, List<Preset> ships, int kept)
    {
        // Only a republish with an installed copy of its product is compared. Its bundle is opened
        // at the version the registry says is current.
        var entry = state.IsRepublish ? InstalledModules.Current.Find(state.Published.ProductCode) : null;
        var bundle = entry is null ? null
            : InstalledModules.Current.Open(entry.Flc).Bundle.FindVersion(state.Published.CurrentVersion);
        if (bundle == null) return null;
        return ModulePublish.FactoryBankCheck(ships, bundle.Presets, bundle.N, kept);
    }

    /// <summary>What this republish would remove compared with the installed copy of the
    /// current version, or empty when there is nothing to say.</summary>
    private static List<string> RemovalWarnings(State state)
    {
        // Only a module republish can remove anything, so anything else gets an empty list.
        if (state.Mode != Mode.Module || !state.IsRepublish || state.Definition == null)
            return new List<string>();

        var entry = InstalledModules.Current.Find(state.Published.ProductCode);
        if (entry is null) return new List<string>();

        // Either listed exception type from opening the installed package gives an empty list, so
        // the card shows nothing rather than an error.
        try
        {
            return RemovalWarningsFrom(state, entry);
        }
        catch (Exception ex) when (ex is SealedPackageException or InvalidOperationException)
        {
            return new List<string>();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<string> RemovalWarningsFrom(State state, Selbevex.Core.InstalledModuleEntry entry)
    {
        var opened = InstalledModules.Current.Open(entry.Flc);
        // A product with no installed definition at the published version has nothing to compare
        // against.
        var current = opened.Definition(state.Published.CurrentVersion);
        if (current == null) return new List<string>();

        // Whether the open song uses the installed copy of this module.
        int? referencedCount = null;
        // referencedCount stays null when there is no song or nothing in it uses this product. It
        // becomes 1 at the first device whose product code matches, ignoring case.
        if (state.Song != null)
        {
            foreach (var device in SongModules.ReferencedDevices(state.Song))
                if (string.Equals(device.Ref?.ProductCode, entry.Flc, StringComparison.OrdinalIgnoreCase))
                { referencedCount = 1; break; }
        }

        return ModuleUpgrade.RemovalWarnings(current, state.Definition,
            opened.Closure(state.Published.CurrentVersion), referencedCount);
    }

    private static IEnumerable<Element> PresetPackCheckRows(State state)
    {
        // A pack with no target type id blocks; with one, the id is shown after the name.
        yield return CheckRow("Target", state.TargetName + (string.IsNullOrEmpty(state.TargetTypeId) ? "" : $" ({state.TargetTypeId})"),
            string.IsNullOrEmpty(state.TargetTypeId) ? ModuleCheckState.Blocks : ModuleCheckState.Ok);

        // No host to measure here: say so, rather than publishing a hash nobody can verify.
        yield return CheckRow("Interface",
            string.IsNullOrEmpty(state.TargetInterfaceHash)
                ? "The target's interface hash is unknown here, so the store cannot record what these presets were made against."
                : $"Made against interface {Short(state.TargetInterfaceHash)} — the store warns buyers if the module later changes shape.",
            string.IsNullOrEmpty(state.TargetInterfaceHash) ? ModuleCheckState.Warns : ModuleCheckState.Ok);

        // Exact, case-sensitive type id comparison. Any preset made for another module blocks the
        // publish.
        var wrongTarget = state.Presets.Count(p => !string.Equals(p.TargetTypeId, state.TargetTypeId, StringComparison.Ordinal));
        yield return CheckRow("Presets",
            wrongTarget == 0
                ? $"{state.Presets.Count} presets, all for this module"
                : $"{wrongTarget} of these presets were made for a different module and would be refused.",
            wrongTarget == 0 ? ModuleCheckState.Ok : ModuleCheckState.Blocks);

        foreach (var line in ModulePublish.ListingRefusals(state.Listing))
            yield return CheckRow("Listing", line, ModuleCheckState.Blocks);
    }

    /// <summary>One check as an icon glyph plus a wrapping line, so a long message
    /// is never clipped at the card's edge.</summary>
    private static Element CheckRow(string label, string detail, ModuleCheckState checkState)
    {
        var row = new FilledRectangleElement(0, 0, (int)RightWidth, 0, new TVFillSolidColor(Color.Transparent), 0);

        // Blocks is red, Warns the theme's warning colour, and anything else good, each with its
        // matching icon.
        var colour = checkState == ModuleCheckState.Blocks ? BadText : checkState == ModuleCheckState.Warns ? WarnText : GoodText;
        var glyph = checkState switch
        {
            ModuleCheckState.Warns => UIFont.Icon(UIFont.Symbol.CircleExclamation),
            ModuleCheckState.Blocks => UIFont.Icon(UIFont.Symbol.CircleXmark),
            _ => UIFont.Icon(UIFont.Symbol.CircleCheck),
        };

        var mark = new TextElement { WordWrap = false };
        mark.Set<PositionTrait>(new TVVector(2, 2));
        mark.Set<SizeTrait>(new TVVector(18, 18));
        mark.Set<FontTrait>(new TVFont
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = 13f,
            Border = 0,
        });
        mark.Set<ForegroundColorTrait>(new TVColor(colour));
        mark.Set<TextTrait>(new TVText(glyph));
        row.AddChild(mark, "mark");

        // An empty label shows the detail alone. Ok rows use body text, and the others take their
        // state's colour.
        var text = Paragraph(string.IsNullOrEmpty(label) ? detail : $"{label}: {detail}",
            () => checkState == ModuleCheckState.Ok ? BodyText : colour, RightWidth - 26);
        text.Set<PositionTrait>(new TVVector(24, 0));
        row.AddChild(text, "text");

        // The row is at least 18 high and grows to fit the wrapped text.
        row.Set<SizeTrait>(new TVVector(RightWidth, Math.Max(18, text.CalculatedSize().Y)));
        return row;
    }

    // --------------------------------------------------------- actions ---

    private static void Rebuild(State state)
    {
        // Packages from the current Listing and Art, so a later upload carries the latest edits.
        // In module mode with no definition the old Build is kept.
        if (state.Mode == Mode.PresetPack)
            state.Build = ModulePublishJob.BuildPresetPack(state.Presets, state.TargetTypeId,
                state.TargetName, state.TargetInterfaceHash, state.Listing, state.Art);
        else if (state.Definition != null)
            state.Build = ModulePublishJob.Build(state.Definition, state.Song, state.MaxVoices, state.Listing, state.Art);
    }

    private static void ExportBundle(State state, TextElement status)
    {
        // Rebuilds first, so the file matches the form as it stands now.
        Rebuild(state);
        if (state.Build?.Bundle == null)
        {
            SetStatus(status, state.Build?.Error?.Reason
                ?? (state.Mode == Mode.PresetPack ? "Could not package this pack." : "Could not package this module."), BadText);
            return;
        }
        var label = state.Mode == Mode.PresetPack ? "selbevex preset pack" : "selbevex module";
        var outcome = SaveFilePicker.Save(ModuleBundle.FileNameFor(state.Name), state.Build.Bundle, label);
        if (outcome.Failed)
        {
            SetStatus(status, "Could not export: " + outcome.Error, BadText);
            return;
        }
        // A saved path is reported. With no path, only the browser gets a message, since its save
        // is a download.
        if (outcome.Path != null)
            SetStatus(status, "Exported to " + outcome.Path, () => GoodText);
        else if (OperatingSystem.IsBrowser())
            SetStatus(status, "Exporting " + ModuleBundle.FileNameFor(state.Name), () => GoodText);
    }

    /// <summary>Renders the preview the store plays on the module's card, and
    /// publishes nothing: it is what the author checks before deciding either.</summary>
    private static async Task RenderPreviewAsync(State state, TextElement status, Action<bool> setBusy, Action refreshChecks)
    {
        // Does nothing while busy, or when there is nothing to render through: no definition for a
        // module, no target device for a pack.
        if (state.Busy || (state.Mode == Mode.Module ? state.Definition == null : state.TargetDevice == null)) return;
        setBusy(true);
        PreviewPlayback.Stop();
        SetStatus(status, state.UsesSelection
            ? $"Rendering {SelectionPreview.BarRange(state.Selection)} of your song, {state.Selection.ChannelName} soloed…"
            : $"Rendering a {PreviewSeconds(state)} s preview…", () => DimText);
        try
        {
            // A selection render is awaited directly. The module and pack renders run on Task.Run;
            // a pack auditions only its first preset.
            var preview = state.UsesSelection
                ? await ModulePublishJob.RenderSelectionPreviewAsync(state.Song, state.Selection, state.Name)
                : state.Mode == Mode.Module
                    ? await Task.Run(() => ModulePublishJob.RenderPreview(state.Definition, state.Song, state.MaxVoices, state.Name))
                    : await Task.Run(() => ModulePublishJob.RenderPresetPreview(
                        state.TargetDevice, state.Presets.FirstOrDefault(), state.Song, state.Name));
            // Stored before the status is set, so the check row and the play button agree with the
            // message.
            state.Preview = preview;
            refreshChecks?.Invoke();

            if (preview.Silent)
                SetStatus(status, "That rendered silent — nothing will be uploaded. See the Preview line.", () => WarnText);
            else if (preview.Ogg == null)
                SetStatus(status, "Could not render a preview" + (string.IsNullOrEmpty(preview.Error) ? " for this module." : ": " + preview.Error), BadText);
            else
                SetStatus(status,
                    $"Preview ready — {preview.Shape}, {ModulePublish.Bytes(preview.Ogg.Length)}." +
                    " Press Play preview to hear it; it uploads with the module.",
                    () => GoodText);
        }
        catch (Exception ex)
        {
            SetStatus(status, "Could not render a preview: " + ServiceBase.Describe(ex), BadText);
        }
        finally
        {
            setBusy(false);
        }
    }

    private static async Task PublishAsync(State state, TextElement status, Action<bool> setBusy, Action refreshChecks)
    {
        if (state.Busy) return;
        // Listing refusals are checked before packaging; only the first one appears in the status
        // line.
        var refusals = ModulePublish.ListingRefusals(state.Listing);
        if (refusals.Count > 0) { SetStatus(status, refusals[0], BadText); return; }

        if (state.Mode == Mode.PresetPack)
        {
            await PublishPresetPackAsync(state, status, setBusy);
            return;
        }

        // Rebuilt so the upload carries every current field. Unpublishable checks stop the publish
        // here.
        Rebuild(state);
        if (state.Build?.Bundle == null)
        {
            SetStatus(status, state.Build?.Error?.Reason ?? "Could not package this module.", BadText);
            return;
        }
        if (!ModulePublish.CanPublish(state.Build.Checks))
        {
            SetStatus(status, "Fix the checks on the right first.", BadText);
            return;
        }

        // A module that saved without saying how many voices it has must not
        // publish on that guess once the store says the count changes.
        if (state.VoicesWereGuessed && state.Verdict != null && VoiceChanged(state.Verdict.Diff))
        {
            SetStatus(status,
                $"Nothing here says how many voices this module has. Set it in \"Save module as\" " +
                $"before publishing — sending it as {state.MaxVoices} would break every song using it.", BadText);
            return;
        }

        // Every upload path needs a connected store session.
        var central = PackLicensing.Central;
        if (central == null || central.State != ServiceConnectionState.Connected)
        {
            SetStatus(status, "Sign in to selbevex central (File › Preferences › Services) to publish.", BadText);
            return;
        }

        // A remix of your own module, published as a version, is made that module
        // again on this machine, once.
        if (state.OwnParent != null && state.AsVersion && !state.Repaired)
        {
            // Runs once. Original becomes the repaired definition and Repaired locks the choice,
            // so the package is rebuilt and checked again before anything is sent.
            var repaired = OwnRemixRepair.Apply(state.Original, state.Definition, state.Song);
            state.Repaired = true;
            state.Original = state.Definition;
            StatusBar.ShowTransient(repaired);
            Rebuild(state);
            refreshChecks();
            if (state.Build?.Bundle == null || !ModulePublish.CanPublish(state.Build.Checks))
            {
                SetStatus(status, state.Build?.Error?.Reason ?? "Fix the checks on the right first.", BadText);
                return;
            }
        }

        setBusy(true);
        var fileName = ModuleBundle.FileNameFor(state.Name);
        try
        {
            // A first publish first looks for a store product with this module's id. If Remember
            // adopts one, IsRepublish turns true and the verdict flow below runs on this same
            // press.
            if (!state.IsRepublish)
            {
                // A module that is already on the store could otherwise be published a second
                // time as a brand new listing.
                await AdoptExistingProductAsync(central, state, status);
                if (state.IsRepublish) refreshChecks();
            }

            if (state.IsRepublish)
            {
                // The first press asks the store what it thinks, and only a second
                // press uploads.
                if (state.Verdict == null)
                {
                    // The first press of a republish only asks the store (checkOnly), stores the
                    // verdict and relabels the button. The next press finds the verdict and
                    // uploads.
                    SetStatus(status, $"Asking the store about v{state.NextVersion}…", () => DimText);
                    state.Verdict = await central.UploadVersionAsync(state.Published.ProductCode, state.Build.Bundle, fileName, state.Changelog, checkOnly: true);
                    refreshChecks();
                    if (state.PublishButton != null) state.PublishButton.Text = PublishLabel(state);

                    SetStatus(status, state.Verdict.CompatibleWithPrevious
                            ? $"Compatible with v{state.Published.CurrentVersion}. Press \"Publish v{state.NextVersion}\" to send it."
                            : $"This version BREAKS the interface. Read the diff, then press \"Publish v{state.NextVersion}\" to send it.",
                        () => state.Verdict.CompatibleWithPrevious ? GoodText : WarnText);
                    return;
                }

                SetStatus(status, $"Uploading v{state.NextVersion}…", () => DimText);
                // Uploads the version, then the listing payload, then art and preview. Remember
                // records the version the store returned and clears the verdict.
                var outcome = await central.UploadVersionAsync(state.Published.ProductCode, state.Build.Bundle, fileName, state.Changelog, checkOnly: false);
                await central.UpdateModuleAsync(state.Published.ProductCode, ModulePublish.PayloadJson(state.Listing));
                await UploadExtrasAsync(central, state, state.Published.ProductCode, status);
                Remember(state, state.Published.ProductCode, outcome.Version);
                SetStatus(status, $"Published v{outcome.Version} of \"{state.Name}\".", () => GoodText);
                StatusBar.ShowTransient($"Published v{outcome.Version} of \"{state.Name}\"");
            }
            else
            {
                SetStatus(status, $"Publishing \"{state.Name}\"…", () => DimText);
                // A new product is created with its art and payload, gets its extras, and is then
                // listed. A returned version below 1 is recorded as 1.
                var module = await central.CreateModuleAsync(state.Build.Bundle, fileName, state.Art, ModulePublish.PayloadJson(state.Listing));
                await UploadExtrasAsync(central, state, module.Flc, status);
                await central.SetModuleListedAsync(module.Flc, true);
                Remember(state, module.Flc, Math.Max(1, module.CurrentVersion));
                SetStatus(status, "Published as " + module.Flc + ".", () => GoodText);
                StatusBar.ShowTransient($"Published \"{state.Name}\" to the store ({module.Flc})");
            }

            // Redraws the card, which now reflects the new registry entry and the cleared verdict.
            refreshChecks();
        }
        catch (ModuleStoreRefusedException refused)
        {
            // Print the reason exactly as the store wrote it.
            SetStatus(status, refused.Message, BadText);
        }
        catch (Exception ex)
        {
            SetStatus(status, "Could not publish: " + ServiceBase.Describe(ex), BadText);
        }
        finally
        {
            setBusy(false);
        }
    }

    /// <summary>Looks on the store for a product already carrying this module's own
    /// id and adopts it, so the next publish goes to that product as a new version.</summary>
    private static async Task AdoptExistingProductAsync(SelbevexCentralService central, State state, TextElement status)
    {
        try
        {
            var mine = await central.GetMyModulesAsync();
            // "N" formats the id as 32 hex digits without hyphens.
            var moduleId = state.Definition.Id.ToString("N");
            foreach (var existing in mine)
            {
                // Hyphens are removed from the store's id and case is ignored, so "AB12-…" matches
                // "ab12…".
                if (!string.Equals((existing.ModuleId ?? "").Replace("-", ""), moduleId, StringComparison.OrdinalIgnoreCase)) continue;
                Remember(state, existing.Flc, Math.Max(1, existing.CurrentVersion));
                SetStatus(status,
                    $"This module is already on the store as {existing.Flc} (v{existing.CurrentVersion}). " +
                    $"Publishing v{state.NextVersion}.", () => DimText);
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup is only logged, and the publish goes on as a new listing.
            Console.WriteLine("[publish] could not check for an existing product: " + ex.Message);
        }
    }

    private static async Task PublishPresetPackAsync(State state, TextElement status, Action<bool> setBusy)
    {
        // A pack with a code goes to the version path, which handles its own packaging and sign-in
        // check.
        if (state.IsPackVersion) { await PublishPresetPackVersionAsync(state, status, setBusy); return; }

        Rebuild(state);
        if (state.Build?.Bundle == null)
        {
            SetStatus(status, state.Build?.Error?.Reason ?? "Could not package this pack.", BadText);
            return;
        }

        var central = PackLicensing.Central;
        if (central == null || central.State != ServiceConnectionState.Connected)
        {
            SetStatus(status, "Sign in to selbevex central (File › Preferences › Services) to publish.", BadText);
            return;
        }

        setBusy(true);
        try
        {
            SetStatus(status, $"Uploading \"{state.Name}\"…", () => DimText);
            // A first pack upload sends the price and changelog. The returned code is needed for
            // the art and publish calls.
            var created = await central.UploadPresetPackAsync(
                state.Build.Bundle, ModuleBundle.FileNameFor(state.Name), state.Price, state.Changelog);
            if (!created.Ok || created.Flc == null)
            {
                SetStatus(status, created.Error ?? "selbevex central refused the pack.", BadText);
                return;
            }

            // The pack's art is best-effort, as a module's is.
            if (state.Art is { Length: > 0 })
            {
                try { await central.SetPresetPackArtAsync(created.Flc, state.Art, "art.png"); }
                catch (Exception ex) { Console.WriteLine("[publish] pack art upload failed: " + ex.Message); }
            }

            // A pack that uploaded but was not published is reported as a draft, with its code.
            var published = await central.PublishPresetPackAsync(created.Flc);
            if (!published.Ok)
            {
                // The upload succeeded but the store left it a draft: say exactly that.
                SetStatus(status, $"Uploaded as {created.Flc}, but it is still a draft: {published.Error ?? "the store would not list it."}", () => WarnText);
                return;
            }

            SetStatus(status, $"Published as {created.Flc}.", () => GoodText);
            StatusBar.ShowTransient($"Published \"{state.Name}\" to the store ({created.Flc})");
        }
        catch (Exception ex)
        {
            SetStatus(status, "Could not reach selbevex central: " + ServiceBase.Describe(ex), BadText);
        }
        finally
        {
            setBusy(false);
        }
    }

    /// <summary>A new version of a pack you already listed. A pack for a different
    /// target module is refused before anything is uploaded.</summary>
    private static async Task PublishPresetPackVersionAsync(State state, TextElement status, Action<bool> setBusy)
    {
        // The sign-in is checked before the store is asked about the pack.
        var central = PackLicensing.Central;
        if (central == null || central.State != ServiceConnectionState.Connected)
        {
            SetStatus(status, "Sign in to selbevex central (File › Preferences › Services) to publish.", BadText);
            return;
        }

        setBusy(true);
        try
        {
            SetStatus(status, $"Asking the store about {state.PackFlc}…", () => DimText);
            var product = await central.GetPresetPackAsync(state.PackFlc);
            if (product == null)
            {
                SetStatus(status, $"The store has no preset pack {state.PackFlc} to add a version to.", BadText);
                return;
            }
            // Exact type id match. A pack for another module stops before any upload.
            if (!string.Equals(product.TargetTypeId, state.TargetTypeId, StringComparison.Ordinal))
            {
                SetStatus(status, $"{product.Name} is for {product.TargetName}; these presets are for {state.TargetName}. That is a different pack.", BadText);
                return;
            }

            // Adopt the store's name and version AFTER the identity check, so the "version N" in
            // the page and on the button is the number the upload will actually create.
            state.PackVersion = product.CurrentVersion;
            state.Name = product.Name;
            if (string.IsNullOrWhiteSpace(state.Description)) state.Description = product.Description;
            // Redraws the preview-source row. The check card and button label are not redrawn
            // here.
            currentRefresh?.Invoke();

            Rebuild(state);
            if (state.Build?.Bundle == null)
            {
                SetStatus(status, state.Build?.Error?.Reason ?? "Could not package this pack.", BadText);
                return;
            }

            SetStatus(status, $"Uploading v{state.NextVersion} of {state.PackFlc}…", () => DimText);
            // A version sends price 0, leaving the listing's price as the store has it.
            var result = await central.UploadPresetPackAsync(
                state.Build.Bundle, ModuleBundle.FileNameFor(state.Name), 0m, state.Changelog, state.PackFlc);
            if (!result.Ok)
            {
                SetStatus(status, result.Error ?? "selbevex central refused the version.", BadText);
                return;
            }

            // Art rides its own call once the version is accepted, best-effort as on the
            // first publish: a failed upload must not undo a version the store has taken.
            if (state.Art is { Length: > 0 })
            {
                try { await central.SetPresetPackArtAsync(state.PackFlc, state.Art, "art.png"); }
                catch (Exception ex) { Console.WriteLine("[publish] pack art upload failed: " + ex.Message); }
            }

            // Read before PackVersion changes, because NextVersion derives from it.
            var published = state.NextVersion;
            state.PackVersion = published;
            currentRefresh?.Invoke();
            SetStatus(status, $"Published v{published} of {state.PackFlc}.", () => GoodText);
            StatusBar.ShowTransient($"Published v{published} of \"{state.Name}\" ({state.PackFlc})");
        }
        catch (Exception ex)
        {
            SetStatus(status, "Could not reach selbevex central: " + ServiceBase.Describe(ex), BadText);
        }
        finally
        {
            setBusy(false);
        }
    }

    private static async Task UploadExtrasAsync(SelbevexCentralService central, State state, string flc, TextElement status)
    {
        // Art and the preview are extras: the product exists without them, so a failed
        // upload must not undo a publish that has already happened.
        if (state.Art is { Length: > 0 })
        {
            try { await central.UploadArtAsync(flc, state.Art, "art.png"); }
            catch (Exception ex) { Console.WriteLine("[publish] art upload failed: " + ex.Message); }
        }

        // Only a render that produced encoded audio is uploaded. A silent or failed render sends
        // nothing.
        var preview = state.Preview?.Ogg;
        if (preview is { Length: > 0 })
        {
            try { await central.UploadPreviewAsync(flc, preview, state.Preview.FileName, state.Preview.Mime); }
            catch (Exception ex)
            {
                Console.WriteLine("[publish] preview upload failed: " + ex.Message);
                // A failed preview upload is logged and also shown as a warning in the status
                // line.
                SetStatus(status, "Published, but the preview did not upload: " + ServiceBase.Describe(ex), () => WarnText);
            }
        }
    }

    private static void Remember(State state, string productCode, int version)
    {
        // Saves under Definition.Id, which is why Prefill's registry lookup finds this entry the
        // next time the dialog opens.
        PublishedModuleRegistry.Save(new PublishedModule
        {
            ModuleId = state.Definition.Id,
            ProductCode = productCode,
            Name = state.Name,
            Description = state.Description,
            Price = state.Price,
            CurrentVersion = version,
            MaxVoices = Math.Max(1, state.MaxVoices),
            Permissions = state.Permissions,
            ArtAssetId = state.ArtAssetId,
            LastPublishedAt = DateTimeOffset.UtcNow,
        });
        // The compatibility check was against the version this module WAS on. A
        // second publish in the same session must ask the question again.
        state.Published = PublishedModuleRegistry.Find(state.Definition.Id);
        state.Verdict = null;
    }

    // ------------------------------------------------------------- art ---

    private static void ChooseArt(WindowElement window, State state, FilledRectangleElement frame, TextElement hint, Action changed)
    {
        // The menu lists importing a file, then every library image, then "No box art" only while
        // art is chosen.
        var items = new List<MenuItemModel>
        {
            new()
            {
                Text = "Import an image…",
                Icon = UIFont.Icon(UIFont.Symbol.DownFromLine),
                Action = _ =>
                {
                    // Opens the file picker and marks the frame's poller pending. The picked file
                    // arrives later, through the poller's Update.
                    FilePicker.Open("image/*");
                    var poller = Poller(frame);
                    if (poller != null) poller.Pending = true;
                    StatusBar.ShowTransient("Pick a PNG or JPG for the box art");
                },
            },
        };

        foreach (var asset in ImageAssetLibrary.All())
        {
            var captured = asset;
            items.Add(new MenuItemModel
            {
                Text = string.IsNullOrWhiteSpace(captured.Name) ? "(unnamed image)" : captured.Name,
                Action = _ =>
                {
                    // Choosing a library image sets the id and bytes, redraws the frame, and calls
                    // changed, which rebuilds and rechecks.
                    state.ArtAssetId = captured.Id;
                    state.Art = ArtBytes(captured.Id);
                    ShowArt(state, frame, hint);
                    changed();
                },
            });
        }

        if (state.ArtAssetId != null)
        {
            items.Add(new MenuItemModel
            {
                Text = "No box art",
                Icon = UIFont.Icon(UIFont.Symbol.Xmark),
                Action = _ => { state.ArtAssetId = null; state.Art = null; ShowArt(state, frame, hint); changed(); },
            });
        }

        // Added to the dialog's window just to the right of the art frame.
        var menu = new FruitPopupMenu(items, 260, null);
        var at = frame.GetActualXnaPosition();
        menu.Set<PositionTrait>(new TVVector(at.X + ArtBox, at.Y));
        menu.Depth = 500000;
        window.AddChild(menu, "publish-art-menu");
    }

    private static ArtImportPoller Poller(Element frame)
    {
        // Returns the first poller among the frame's children, or null when there is none.
        foreach (var child in frame.Children.Items)
            if (child is ArtImportPoller poller) return poller;
        return null;
    }

    /// <summary>Reads the selected library image's bytes from its base64 data. Null when it has none.</summary>
    private static byte[] ArtBytes(Guid? assetId)
    {
        // Null for no id, a missing asset, empty data, or data that is not valid base64.
        if (assetId == null) return null;
        var asset = ImageAssetLibrary.Find(assetId.Value);
        if (asset == null || string.IsNullOrEmpty(asset.Data)) return null;
        try { return Convert.FromBase64String(asset.Data); }
        catch (FormatException) { return null; }
    }

    /// <summary>Shows the chosen box art in its frame, or a neutral placeholder
    /// when there is none.</summary>
    private static void ShowArt(State state, FilledRectangleElement frame, TextElement hint)
    {
        // Removing the old image first keeps repeated calls from stacking images in the frame.
        frame.Children.Remove("image");

        if (state.ArtAssetId is { } assetId)
        {
            var texture = ImageAssetLibrary.Texture(assetId);
            if (texture != null)
            {
                var image = new ImageElement(texture);
                image.Set<PositionTrait>(new TVVector(1, 1));
                image.Set<SizeTrait>(new TVVector(ArtBox - 2, ArtBox - 2));
                frame.AddChild(image, "image");
                // Shows the art's size next to the cap: 2 × 1024 × 1024 = 2,097,152 bytes.
                hint.Set<TextTrait>(new TVText($"{ModulePublish.Bytes(state.Art?.Length ?? 0)} · cap {ModulePublish.Bytes(2L * 1024 * 1024)}"));
                return;
            }
        }

        // An asset with no texture falls through to the placeholder text even though ArtAssetId is
        // set.
        hint.Set<TextTrait>(new TVText("No image — the store shows a generated tile"));
    }

    /// <summary>
    /// Tier 6, and any value not listed, shows as "Unlimited".
    /// </summary>
    private static string TierName(int tier) => tier switch
    {
        0 => "Remix compos only",
        1 => "Personal use only",
        2 => "Personal or charity",
        3 => "Small channels",
        4 => "Streaming monetisation",
        5 => "Small business",
        _ => "Unlimited",
    };

    private static string KindLabel(State state)
    {
        if (state.Mode == Mode.PresetPack)
            return "Preset pack (detected)";
        var kind = state.Build?.Content?.Manifest.Kind;
        // Capitalises the package's kind: "effect" gives "Effect (detected)". Before any package
        // is built the caption reads "detected on package".
        return string.IsNullOrEmpty(kind) ? "detected on package" : char.ToUpperInvariant(kind[0]) + kind.Substring(1) + " (detected)";
    }

    private static string TitleFor(State state)
        => (state.Mode == Mode.PresetPack ? "Publish preset pack" : "Publish module") + " — " + (string.IsNullOrWhiteSpace(state.Name) ? "(unnamed)" : state.Name);

    /// <summary>
    /// Pack versions always read "Publish version". A republish reads "Check version" until a
    /// verdict exists, then names the version.
    /// </summary>
    private static string PublishLabel(State state)
    {
        if (state.IsPackVersion) return "Publish version";
        if (!state.IsRepublish) return "Publish";
        return state.Verdict == null ? "Check version" : $"Publish v{state.NextVersion}";
    }

    /// <summary>
    /// At most the first 12 characters; an empty or null hash gives "".
    /// </summary>
    private static string Short(string hash) => string.IsNullOrEmpty(hash) ? "" : hash.Substring(0, Math.Min(12, hash.Length));

    /// <summary>
    /// Keyed by the definition's id when there is one, otherwise by the target type id.
    /// </summary>
    private static string PreviewKey(State state)
        => "publish/" + (state.Definition?.Id.ToString("N") ?? state.TargetTypeId ?? "pack");

    private static string PreviewTooltip(State state)
    {
        var span = PreviewSeconds(state) + " s";
        if (state.UsesSelection) return $"Render {SelectionPreview.Describe(state.Selection)}";
        if (state.Mode == Mode.PresetPack)
            return $"Render {span} of the first preset through {state.TargetName}, as the store will play it";
        return IsEffect(state)
            ? $"Render {span}: up to five of its presets over a voice, a piano and a breakbeat"
            : $"Render {span}: up to five of its presets playing, as the store will play it";
    }

    /// <summary>The preview's length, which differs between instruments and effects.</summary>
    private static int PreviewSeconds(State state)
        => ModulePreviewRender.SecondsFor(IsEffect(state));

    private static bool IsEffect(State state)
    {
        // A pack counts as an effect when its target device is an audio effect; a pack without a
        // device does not.
        if (state.Mode == Mode.PresetPack)
            return state.TargetDevice?.Kind == ChainDeviceKind.EffectsAudio;

        return state.Definition != null
               && ModuleRegistry.DeviceFromDefinition(state.Definition).Kind == ChainDeviceKind.EffectsAudio;
    }

    private static decimal ParsePrice(string text)
    {
        // Empty or blank text means free.
        if (string.IsNullOrWhiteSpace(text)) return 0m;

        // The unit (Σ) and sigil, whitespace and a copied symbol are not part of a number.
        var cleaned = text.Trim().TrimStart('Σ', '$', '£').Trim();
        // Tries the current culture, then the invariant one. "Σ 4.50" gives 4.50, text neither can
        // read gives 0, and "-3" is raised to 0.
        if (!decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var value)
            && !decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return 0m;
        }
        return Math.Max(0m, value);
    }

    /// <summary>
    /// Zero and below show as "0". Otherwise at most two decimals: 4.5 shows "4.5", and 4.567 shows
    /// "4.57".
    /// </summary>
    private static string FormatPrice(decimal price)
        => price <= 0 ? "0" : price.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    // ------------------------------------------------------------- UI ---

    /// <summary>A footer button: the modal card's foot row is these, in one style.</summary>
    private static BasicButtonElement FooterButton(string label, ButtonStates states, Func<Color> colour, Action onClick)
    {
        var button = new BasicButtonElement(label, colour, new TVSmartFill { States = states },
            new TVVector(0, 0), ModalButtons.Footer, new TVEvent<ClickEventArgs>(_ => { onClick(); }));
        button.Set<FontTrait>(Small);
        // Names the element from its label: "Export .ezmodsrc" becomes "publish-export-ezmodsrc"
        // and "Render preview" becomes "publish-render-preview".
        button.ElementName = "publish-" + label.ToLowerInvariant().Replace(' ', '-').Replace(".", "");
        return button;
    }

    private static TextFieldElement Field(string value, int maxLength, float width, string placeholder)
    {
        // A null value becomes "". FitText runs after the size and placeholder are set.
        var field = new TextFieldElement { MaxLength = maxLength, Text = value ?? "" };
        field.Set<PositionTrait>(new TVVector(0, 0));
        field.Set<SizeTrait>(new TVVector(width, FieldHeight));
        field.Placeholder = placeholder ?? "";
        field.FitText();
        return field;
    }

    private static TextElement SectionHeader(string text, float width)
    {
        var header = new TextElement { WordWrap = false };
        header.Set<PositionTrait>(new TVVector(0, 0));
        header.Set<SizeTrait>(new TVVector(width, 26));
        header.Set<FontTrait>(StaticResources.Theme.UiFontSubtitle);
        header.Set<ForegroundColorTrait>(new TVColor(() => BodyText));
        header.Set<TextTrait>(new TVText(text ?? ""));
        return header;
    }

    private static TextElement FieldLabel(string text, float width)
    {
        var label = new TextElement { WordWrap = false };
        label.Set<PositionTrait>(new TVVector(0, 0));
        label.Set<SizeTrait>(new TVVector(width, 18));
        label.Set<FontTrait>(Small);
        label.Set<ForegroundColorTrait>(new TVColor(() => DimText));
        label.Set<TextTrait>(new TVText(text ?? ""));
        return label;
    }

    private static TextElement Caption(string text, Func<Color> colour, float x, float y, float width)
    {
        var caption = new TextElement { WordWrap = false };
        caption.Set<PositionTrait>(new TVVector(x, y));
        caption.Set<SizeTrait>(new TVVector(width, ColumnGap));
        caption.Set<FontTrait>(Small);
        caption.Set<ForegroundColorTrait>(new TVColor(colour));
        caption.Set<TextTrait>(new TVText(text ?? ""));
        return caption;
    }

    private static TextElement Paragraph(string text, Func<Color> colour, float width)
    {
        var paragraph = new TextElement { WordWrap = true };
        paragraph.Set<PositionTrait>(new TVVector(0, 0));
        paragraph.Set<SizeTrait>(new TVVector(width, 18));
        paragraph.Set<FontTrait>(Small);
        paragraph.Set<ForegroundColorTrait>(new TVColor(colour));
        paragraph.Set<TextTrait>(new TVText(text ?? ""));
        // Sized twice: first to the width at height 18, so the wrapped text can be measured, then
        // to that height with 18 as the minimum.
        paragraph.Set<SizeTrait>(new TVVector(width, Math.Max(18, paragraph.CalculatedSize().Y)));
        return paragraph;
    }

    private static void SetStatus(TextElement status, string message, Func<Color> colour)
    {
        status.Set<TextTrait>(new TVText(message ?? ""));
        status.Set<ForegroundColorTrait>(new TVColor(colour));
        // The status box is resized to fit the message, with 18 as the minimum.
        status.Set<SizeTrait>(new TVVector(RightWidth, Math.Max(18, status.CalculatedSize().Y)));
    }

    private static void SetStatus(TextElement status, string message, Color colour) => SetStatus(status, message, () => colour);

    /// <summary>Delivers the file picker's result between frames rather than
    /// reading it inline.</summary>
    private sealed class ArtImportPoller : FilledRectangleElement
    {
        /// <summary>
        /// A zero-sized transparent element, present only for its per-frame Update.
        /// </summary>
        public ArtImportPoller() : base(0, 0, 0, 0, new TVFillSolidColor(Color.Transparent), 0) { }

        public bool Pending { get; set; }

        public Action<string, byte[]> OnPicked { get; set; }

        /// <summary>
        /// Checks nothing until Pending is set. When a file is picked it clears Pending before
        /// calling OnPicked, so each pick is delivered once.
        /// </summary>
        public override void Update(Element parent = null)
        {
            base.Update(parent);
            if (!Pending) return;
            if (FilePicker.TakePicked() is not (var name, var bytes)) return;
            Pending = false;
            OnPicked?.Invoke(name, bytes);
        }
    }
}
