#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Services;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using TraitValues = GustUI.TraitValues;

namespace RalriTor;

/// <summary>
/// The store: everything on selbevex central that can be added, as pictures.
///
/// Four tabs. <b>Loop packs</b> are pattern packs that play in Studio. <b>Preset packs</b> are
/// presets for another module, so a pack only works when its module is installed, and the page
/// says so. <b>Modules</b> is the module shelf, filtered by the chips above it. <b>Content
/// packs</b> are libraries of files that a module can load.
/// </summary>
internal static class PackStoreView
{
    private const float Width = 900f;
    /// <summary>
    /// This is the body width minus padding on both sides: 900 − 2 × 16 = 868.
    /// </summary>
    private const float ContentWidth = 868f;
    private const float CaptionBand = 26f;
    private const float RailWidth = 24f;
    private const float BodyHeight = 560f;
    private const float Pad = 16f;

    private static Color BodyText => StaticResources.Theme.BodyText;
    private static Color DimText => StaticResources.Theme.SecondaryText;
    private static Color BadText => new(225, 110, 110);

    private static ModalWindowElement? live;
    private static IReadOnlyList<PackProduct>? catalogue;
    private static IReadOnlyList<Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct>? presetPacks;
    private static string? presetPackError;
    private static IReadOnlyDictionary<string, Selbevex.Services.Providers.SelbevexCentral.ModuleRatingRow>? ratings;
    // Whether a shelf (rather than a product page) is what is on screen.
    private static bool onShelf;
    private const string TabPacks = "Loop packs";
    private const string TabPresets = "Preset packs";
    private const string TabModules = "Modules";
    private const string TabContent = "Content packs";
    private static string tab = TabPacks;
    // Fetched once when the page opens; the chips filter this local copy.
    private static IReadOnlyList<Selbevex.Core.ModuleStoreListing>? modules;
    // The reason the shelf came back empty.
    private static string? moduleFailure;
    private static Selbevex.Core.ModuleStoreChips chips;
    // Why the last install failed, kept so it is still on screen when the shelf is rebuilt.
    private static string? getFailure;
    // Whether that failure is a sign-in problem.
    private static bool getFailureSignIn;
    // The notice that says the failure, so it can be dismissed with it.
    private static GustUI.Elements.Toast? getFailureToast;
    // Whether selbevex central refused the entitlements call.
    private static bool entitlementsRejected;
    // The package a Get button is downloading, and its fraction of the bytes.
    private static string? busyFlc;
    private static float busyProgress;
    // The Get buttons on screen, so progress can be painted without rebuilding the grid.
    private static readonly Dictionary<string, BasicButtonElement> busyButtons = new();
    // The catalogue rows by code, so a tile click can open the About modal with the full row.
    private static readonly Dictionary<string, Selbevex.Services.Providers.SelbevexCentral.ModuleProductInfo>
        moduleRows = new(StringComparer.OrdinalIgnoreCase);
    // The shelf's category chips, in the order they appear.
    private static readonly (string Label, Selbevex.Core.ModuleStoreChips Flag)[] ChipRow =
    {
        ("Synths", Selbevex.Core.ModuleStoreChips.Synths),
        ("Effects", Selbevex.Core.ModuleStoreChips.Effects),
        ("Free", Selbevex.Core.ModuleStoreChips.Free),
        ("Remixes", Selbevex.Core.ModuleStoreChips.Remixes),
    };
    private const float ChipHeight = 22f;
    private const float ChipGap = 6f;

    private const float ChipRailHeight = 26f;

    private const float TileGap = 12f;
    private const float TilePad = 12f;
    private const float TileCaption = 76f;

    // Studio loop packs by the store product they belong to. Null until the list has been read.
    private static IReadOnlyDictionary<Guid, Selbevex.Services.Providers.SelbevexCentral.LoopPackProduct>?
        studioPacks;
    // Which studio pack is downloading, so its button is taken and the others are not.
    private static string? installing;

    internal static void Show(WindowElement window) => Show(window, TabPacks);

    /// <summary>Opens the store on the Modules tab.</summary>
    internal static void ShowModules(WindowElement window) => Show(window, TabModules);
    /// <summary>Opens the store on the Content packs tab.</summary>
    internal static void ShowContentPacks(WindowElement window) => Show(window, TabContent);

    private static void Show(WindowElement window, string openOn)
    {
        // Without a window there is nothing to attach the modal to, so the store does not open and
        // nothing is recorded.
        if (window is null) return;
        Data.UsageTelemetry.Feature("store.open", ("tab", openOn));
        if (live is not null)
        {
            // Already open: bring it forward rather than opening a second one.
            GustUI.Elements.ModalWindowElement.Reveal(live);
            return;
        }
        // A fresh open is a fresh fetch of every list.
        catalogue = null;
        presetPacks = null;
        presetPackError = null;
        modules = null;
        moduleFailure = null;
        // A failed install from before leaves with the page.
        ResetGetNotice(true);
        ratings = null;
        tab = openOn;
        // Build runs before any fetch starts. Each loader checks live when it resumes and drops
        // its result if it is null, so live must already hold the new modal when the loaders
        // begin.
        Build(window, ShowLoading);
        // All five lists are fetched at once, without waiting. Each one repaints only when its own
        // tab is the one showing.
        _ = LoadAsync(window, forceRefresh: true);
        _ = LoadStudioLoopPacksAsync(window);
        _ = LoadPresetPacksAsync(window);
        _ = LoadModulesAsync(window, forceRefresh: true);
        _ = LoadRatingsAsync(window, forceRefresh: true);
    }

    private static void Close()
    {
        // Leaving the page stops whatever it was playing.
        Data.PreviewPlayback.Stop();
        live?.Kill();
        // Clearing live is what tells every pending loader and install to drop its result instead
        // of drawing it.
        live = null;
        catalogue = null;
        presetPacks = null;
        presetPackError = null;
        modules = null;
        moduleFailure = null;
        // The toast is forgotten but not dismissed, so a failure notice from an install stays on
        // screen after the store closes.
        ResetGetNotice(false);
        ratings = null;
        // Module previews have their own player, stopped separately from pack previews.
        Data.ModulePreviewPlayer.Stop();
    }

    /// <summary>
    /// The modal every screen of the store lives in, with Refresh and Close in its footer.
    /// </summary>
    private static void Build(WindowElement window, Func<VerticalStackElement> body)
    {
        VerticalStackElement content = body();

        var refresh = FooterButton("Refresh", StaticResources.Theme.NeutralButtonStates,
            () =>
            {
                // The window is taken from the live modal rather than captured, and nothing
                // happens if the modal has been detached.
                if (live?.Parent is not WindowElement w) return;
                catalogue = null;
                presetPacks = null;
                presetPackError = null;
                modules = null;
                moduleFailure = null;
                ratings = null;
                Swap(w, ShowLoading);
                _ = LoadAsync(w, forceRefresh: true);
                _ = LoadStudioLoopPacksAsync(w);
                _ = LoadPresetPacksAsync(w);
                _ = LoadModulesAsync(w, forceRefresh: true);
                _ = LoadRatingsAsync(w, forceRefresh: true);
            });
        var close = FooterButton("Close", StaticResources.Theme.NeutralButtonStates, Close);

        // Only one modal exists at a time. Every screen change goes through here, and each one
        // replaces the whole modal rather than its body.
        live?.Kill();
        live = new ModalWindowElement("selbevex central store", content, new List<BasicButtonElement> { close, refresh },
            null, new TraitValues.TVVector(Width + 24f, 0f),
            true, false, true,
            null, false, true)
        {
            BodyBleed = true,
            OnCloseRequested = Close,
        };
        window.AddChild(live, "packStore");
    }

    private static void Swap(WindowElement window, Func<VerticalStackElement> body)
    {
        // When the store has been closed, this does nothing. A fetch that finishes after Close
        // therefore never reopens the modal.
        if (live is null) return;
        Build(window, body);
    }

    private static VerticalStackElement ShowLoading()
    {
        var stack = NewBody();
        stack.AddChild(Text("Asking selbevex central what there is…", ContentWidth,
            () => DimText), "loading");
        return stack;
    }

    private static VerticalStackElement NewBody()
    {
        var stack = new VerticalStackElement { Spacing = 8f, Padding = Pad };
        stack.Set<SizeTrait>(new TraitValues.TVVector(Width, 0f));
        stack.Set(new TraitValues.TVFillSolidColor(() => Opaque(StaticResources.Theme.SurfacePanel)));
        return stack;
    }

    /// <summary>
    /// Every pack store's products, laid out as tiles in the order the stores gave them.
    ///
    /// Errors are said on the page rather than left as an empty shelf.
    /// </summary>
    private static async System.Threading.Tasks.Task LoadAsync(WindowElement window,
        bool forceRefresh = false)
    {
        var found = new List<PackProduct>();
        string? failure = null;

        foreach (var (service, store) in Data.ServiceHost.Registry?.PackStores()
                     ?? Array.Empty<(Selbevex.Services.IMuzeService, IPackStore)>())
        {
            if (store is null) continue;
            try
            {
                // The continuation resumes on the UI context, because everything after the await
                // touches the page's static state.
                found.AddRange(await store.GetProductsAsync(forceRefresh).ConfigureAwait(true));
                // Licensed flags depend on the connection's entitlements, which are fetched separately.
                await store.GetLicensedProductsAsync(forceRefresh).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                // Only the last failing store's message is kept. It is shown only when no store
                // returned any product, so one store's products hide another's failure.
                failure = (service?.Name ?? "The store") + " could not be reached: " + e.Message;
            }
        }

        if (live is null) return;
        // Kept even when another tab is showing, so switching to Loop packs later draws from it
        // without fetching again.
        catalogue = found;
        if (!string.Equals(tab, TabPacks, StringComparison.Ordinal)) return;
        if (found.Count == 0)
        {
            // The empty page still has the tab strip, so the other tabs stay one click away.
            string message = failure
                ?? "Nothing came back. Sign in to selbevex central in Preferences ▸ Services and try again.";
            Swap(window, () =>
            {
                var stack = NewBody();
                stack.AddChild(TabStrip(window), "tabs");
                stack.AddChild(Spacer(6), "tabGap");
                stack.AddChild(Text(message, ContentWidth, () => DimText), "empty");
                return stack;
            });
            return;
        }

        ShowCatalogue(window);
    }

    /// <summary>
    /// The tab bar shown above every shelf. The current tab uses the positive button colours,
    /// the others the neutral ones.
    /// </summary>
    private static Element TabStrip(WindowElement window)
    {
        var row = new HorizontalStackElement { Spacing = 6f };
        foreach (var label in new[] { TabPacks, TabPresets, TabModules, TabContent })
        {
            string which = label;
            bool current = string.Equals(tab, which, StringComparison.Ordinal);
            var b = new BasicButtonElement(which,
                () => current ? Color.White : DimText,
                new TraitValues.TVSmartFill
                {
                    States = current ? StaticResources.Theme.PositiveButtonStates
                                     : StaticResources.Theme.NeutralButtonStates,
                },
                new TraitValues.TVVector(0, 0),
                new TraitValues.TVVector(150, 30),
                new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ =>
                {
                    // Clicking the current tab does nothing, so it does not stop a playing preview
                    // or rebuild the page.
                    if (string.Equals(tab, which, StringComparison.Ordinal)) return;
                    Data.ModulePreviewPlayer.Stop();   // leaving the Modules tab must not keep making sound
                    tab = which;
                    ShowCurrentTab(window);
                }));
            b.Set(StaticResources.Theme.UiFontSecondary);
            // A stable name per tab, so a test can find it.
            b.ElementName = "store-tab-" + which.Replace(' ', '-').ToLowerInvariant();
            row.AddChild(b, "tab-" + which);
        }
        return row;
    }

    private static void ShowCurrentTab(WindowElement window)
    {
        if (string.Equals(tab, TabPresets, StringComparison.Ordinal)) { ShowPresetPacks(window); return; }
        if (string.Equals(tab, TabModules, StringComparison.Ordinal)) { ShowModuleShelf(window); return; }
        if (string.Equals(tab, TabContent, StringComparison.Ordinal)) { ShowContentShelf(window); return; }
        // Loop packs is the fallback for any other tab value. After a refresh it fetches without
        // forceRefresh, so the stores may answer from their own cache.
        if (catalogue is null) { Swap(window, ShowLoading); _ = LoadAsync(window); return; }
        ShowCatalogue(window);
    }

    // ---- preset packs --------------------------------------------------------------------------

    private static void ShowPresetPacks(WindowElement window)
    {
        // Set before the swap, so ratings or loop packs that arrive later know a shelf is showing
        // and may refill it.
        onShelf = true;
        Swap(window, () =>
        {
            var stack = NewBody();
            stack.AddChild(TabStrip(window), "tabs");
            stack.AddChild(Spacer(6), "tabGap");

            // Null means the list has not come back. An empty list means it came back with nothing
            // or failed, and presetPackError tells those apart.
            if (presetPacks is null)
            {
                stack.AddChild(Text("Asking selbevex central what preset packs there are…",
                    ContentWidth, () => DimText), "loading");
                return stack;
            }
            if (presetPacks.Count == 0)
            {
                stack.AddChild(Text(presetPackError
                    ?? "No preset packs yet. Anyone can publish one: tick some presets in a device's " +
                       "preset browser and choose \"Publish as a pack…\".", ContentWidth, () => DimText),
                    "empty");
                return stack;
            }

            // This counts packs that were bought and packs whose module is already installed.
            int owned = presetPacks.Count(OwnsPresetPack);
            stack.AddChild(Text(owned == presetPacks.Count
                    ? "Every preset pack here is already yours."
                    : $"{presetPacks.Count} preset packs, {owned} of them yours.",
                ContentWidth, () => DimText), "summary");

            var layout = CardGridLayout.ForWidth(ContentWidth, 150f, 12f, 12f, 26f);
            stack.AddChild(CardGrid.Build(
                presetPacks.Select(pack => new CardGrid.CardSpec
                {
                    Key = "presetpack/" + pack.Flc,
                    Title = pack.Name,
                    Subtitle = $"for {(pack.TargetName.Length > 0 ? pack.TargetName : pack.TargetTypeId)} · {pack.PresetCount}" +
                               (pack.PresetCount == 1 ? " preset" : " presets"),
                    Kind = CardGrid.CardKind.Template,
                    ArtUrl = pack.Art ?? "",
                    Rating = Rating(pack.Flc)?.Average ?? 0,
                    RatingCount = Rating(pack.Flc)?.Count ?? 0,
                    Badge = OwnsPresetPack(pack) ? "Owned" : pack.PriceLabel,
                    BadgeTint = OwnsPresetPack(pack) ? StaticResources.Theme.AccentModPositive * 0.92f
                                                   : StaticResources.Theme.AccentSelection * 0.9f,
                    OnClick = () => ShowPresetPack(window, pack),
                }).ToList(),
                layout),
                "grid");

            return stack;
        });
    }

    /// <summary>Whether a preset pack is bought, or its module is already installed.</summary>
    private static bool OwnsPresetPack(Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct pack)
        => pack.Owned || Data.InstalledModules.Current.Find(pack.Flc) is not null;

    private static void ShowPresetPack(WindowElement window,
        Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct pack)
    {
        // This marks a product page, so late ratings and loop-pack lists do not replace it with a
        // shelf.
        onShelf = false;
        Swap(window, () =>
        {
            var stack = NewBody();
            stack.AddChild(LinkRow("‹ All preset packs", () => ShowPresetPacks(window)), "back");
            stack.AddChild(Spacer(4), "backGap");
            stack.AddChild(Text(pack.Name, ContentWidth, () => BodyText,
                StaticResources.Theme.UiFontSecondary), "name");
            if (!string.IsNullOrWhiteSpace(pack.AuthorName))
                stack.AddChild(Text("by " + pack.AuthorName, ContentWidth, () => DimText), "creator");
            stack.AddChild(Spacer(6), "gap1");

            stack.AddChild(Text($"{pack.PresetCount}" + (pack.PresetCount == 1 ? " preset" : " presets")
                + " for " + (pack.TargetName.Length > 0 ? pack.TargetName : pack.TargetTypeId) + ".",
                ContentWidth, () => BodyText), "what");

            if (!string.IsNullOrWhiteSpace(pack.Description))
            {
                stack.AddChild(Spacer(4), "gapDesc");
                AddPitch(stack, pack.Description);
            }

            // The pack only does anything once its target module is installed, and owning the
            // pack is not owning the module, so the page says so.
            if (pack.NeedsTarget)
            {
                stack.AddChild(Spacer(6), "gapNeed");
                stack.AddChild(Text($"You need {(pack.TargetName.Length > 0 ? pack.TargetName : "its module")} " +
                    "to use these presets. Buying the pack does not include it.",
                    ContentWidth, () => Warn), "needs");
            }
            if (pack.TargetStale)
            {
                stack.AddChild(Spacer(4), "gapStale");
                stack.AddChild(Text("Made for an earlier version of that module, which has changed since. " +
                    "Some of these presets may not fit.", ContentWidth, () => Warn), "stale");
            }

            stack.AddChild(Spacer(10), "gap3");
            stack.AddChild(Text(pack.Owned
                    ? "This one is yours — its presets are in the preset browser for that module."
                    : (pack.Price <= 0
                        ? "Free on selbevex.example."
                        : "From " + pack.PriceLabel + " on selbevex.example."),
                ContentWidth, () => pack.Owned ? BodyText : DimText), "status");

            AddReviews(stack, pack.Flc, pack.Name);

            if (!pack.Owned)
            {
                stack.AddChild(Spacer(6), "gapBuy");
                // A free pack is offered as "Get", a priced one as "Buy".
                stack.AddChild(LinkRow((pack.Price <= 0 ? "Get" : "Buy") + " this pack on selbevex.example ›",
                    () => ServicesTab.OpenUrl(
                        Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralHosting.ProductPage(pack.Flc))),
                    "buy");
            }
            return stack;
        });
    }

    /// <summary>
    /// Fetch the preset-pack listing from selbevex central and show it if its tab is open.
    /// </summary>
    private static async System.Threading.Tasks.Task LoadPresetPacksAsync(WindowElement window)
    {
        try
        {
            var central = Data.ServiceHost.Registry?.Find("selbevex-central")
                as Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService;
            if (central != null)
            {
                presetPacks = await central.GetPresetPacksAsync().ConfigureAwait(true);
            }
            else
            {
                // Without the service the list is still set, so the tab shows a reason instead of
                // a loading line that never ends.
                presetPacks = Array.Empty<Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct>();
                presetPackError = "selbevex central is not available in this build.";
            }
        }
        catch (Exception e)
        {
            presetPacks = Array.Empty<Selbevex.Services.Providers.SelbevexCentral.PresetPackProduct>();
            presetPackError = "Preset packs could not be reached: " + ServiceBase.Describe(e!);
        }

        // The list is drawn only when its tab is showing. Otherwise it waits until the tab is
        // chosen.
        if (live is null || !string.Equals(tab, TabPresets, StringComparison.Ordinal)) return;
        ShowPresetPacks(window);
    }

    /// <summary>
    /// Ratings for every product, fetched once per open rather than one request per tile.
    /// The open shelf is rebuilt when they arrive.
    /// </summary>
    private static async System.Threading.Tasks.Task LoadRatingsAsync(WindowElement window, bool forceRefresh = false)
    {
        try
        {
            ratings = await Data.ModuleStoreClient.RatingsAsync(forceRefresh).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // A refused ratings call is not a reason to empty a shelf; it is only logged.
            Console.WriteLine("[store] ratings: " + ServiceBase.Describe(e));
            return;
        }
        // Modules and Content packs both draw from the one module list, so both wait on modules.
        bool onAPage = string.Equals(tab, TabPresets, StringComparison.Ordinal)
            ? presetPacks is not null
            : string.Equals(tab, TabModules, StringComparison.Ordinal)
                ? modules is not null
                : string.Equals(tab, TabContent, StringComparison.Ordinal)
                    ? modules is not null
                    : catalogue is not null;
        // A repaint happens only on a shelf whose own list has arrived. Otherwise that list's
        // arrival draws the tiles, and they already have the ratings. A product page is never
        // replaced.
        if (live is null || !onShelf || !onAPage || ratings.Count == 0) return;

        // The tiles were drawn before this came back; refilling the shelf shows the numbers.
        ShowCurrentTab(window);
    }

    /// <summary>The rating row for a product, if anyone has rated it.</summary>
    private static Selbevex.Services.Providers.SelbevexCentral.ModuleRatingRow? Rating(string? flc)
        => string.IsNullOrWhiteSpace(flc) || ratings is null ? null :
            ratings.TryGetValue(flc, out var row) ? row : null;

    // ---- loop packs ----------------------------------------------------------------------------

    private static void ShowCatalogue(WindowElement window)
    {
        onShelf = true;
        Swap(window, () =>
        {
            var stack = NewBody();
            stack.AddChild(TabStrip(window), "tabs");
            stack.AddChild(Spacer(6), "tabGap");

            // This is reached only once the catalogue has arrived: from LoadAsync, from
            // ShowCurrentTab after its null check, from the studio-pack refill, or back from a
            // page that was opened from this shelf.
            var shown = Shown(catalogue!);
            // For example, 10 products with 3 unvalidated studio packs and the filter on gives 7
            // shown and 3 hidden.
            int hidden = catalogue!.Count - shown.Count;
            // The summary counts licensed packs only. Installed free packs are not counted as
            // yours.
            int owned = shown.Count(p => p.Licensed);
            stack.AddChild(Text(owned == shown.Count
                    ? "Every pack here is already yours."
                    : $"{shown.Count} packs, {owned} of them yours.",
                ContentWidth, () => DimText), "summary");
            AddValidationFilter(stack, window, hidden);

            var layout = CardGridLayout.ForWidth(ContentWidth, 150f, 12f, 12f, 26f);
            // The Import tile always comes first, and the summary counts leave it out.
            var cards = new List<CardGrid.CardSpec> { ImportCard(window) };
            cards.AddRange(shown.Select(product => new CardGrid.CardSpec
            {
                Key = "store/" + product.Id,
                Title = product.Name,
                Subtitle = PackSubtitle(product),
                Kind = CardGrid.CardKind.Template,
                ProductId = product.Id,
                Rating = Rating(product.FourLetterCode)?.Average ?? 0,
                RatingCount = Rating(product.FourLetterCode)?.Count ?? 0,
                Badge = PackBadge(product),
                BadgeTint = product.Licensed || Installed(product)
                    ? StaticResources.Theme.AccentModPositive * 0.92f
                    : product.Price is null ? (Color?)null : StaticResources.Theme.AccentSelection * 0.9f,
                PreviewUrl = string.IsNullOrWhiteSpace(product.DemoMp3Url)
                    ? null
                    : new Func<string>(() => product.DemoMp3Url!),
                OnClick = () => ShowProduct(window, product),
            }));
            stack.AddChild(CardGrid.Build(cards, layout), "grid");
            // The poller has zero size. Its Update is what delivers a picked file, so it must be
            // in the tree on every catalogue page, or a pick made from the Import tile is never
            // handed on.
            stack.AddChild(importPicker, "importPicker");
            return stack;
        });
    }

    // ---- modules and content packs -------------------------------------------------------------

    private static bool OnModules => string.Equals(tab, TabModules, StringComparison.Ordinal);
    private static bool OnContent => string.Equals(tab, TabContent, StringComparison.Ordinal);

    private static Element ChipRail(float width)
    {
        var cell = new FilledRectangleElement(0, 0, (int)width, (int)ChipRailHeight,
            new TraitValues.TVFillSolidColor(Color.Transparent));
        float[] pitch = new float[ChipRow.Length];
        float total = 0f;
        for (int i = 0; i < ChipRow.Length; i++)
        {
            pitch[i] = TextElement.Measure(ChipRow[i].Label, StaticResources.Theme.UiFontSmall).X + Pad;
            total += pitch[i] + (i > 0 ? ChipGap : 0f);
        }
        // The chips are right-aligned: the first one starts where the whole row fits. For
        // instance, labels measuring 40, 38, 24 and 50 give pitches of 56, 54, 40 and 66. With
        // three 6-pixel gaps the total is 234, so x starts at 868 − 234 = 634.
        float x = width - total;

        for (int i = 0; i < ChipRow.Length; i++)
        {
            var (label, flag) = ChipRow[i];
            // The state is read when the rail is built. ToggleChip rebuilds the shelf, so the
            // colours follow.
            bool on = chips.HasFlag(flag);
            float p = pitch[i];
            var chip = new BasicButtonElement(label,
                () => on ? Color.White : DimText,
                new TraitValues.TVFillRoundedColor
                {
                    Color = on ? StaticResources.Theme.AccentSelection : Color.Transparent,
                    Radius = 0,
                    BorderColor = on ? StaticResources.Theme.AccentSelection : new Color(70, 70, 84),
                    BorderSize = 1,
                },
                new TraitValues.TVVector(x, 2f),
                new TraitValues.TVVector(p, ChipHeight),
                new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ => ToggleChip(flag)));
            chip.Set(StaticResources.Theme.UiFontSmall);
            chip.ElementName = "store-chip-" + label.ToLowerInvariant();
            cell.AddChild(chip, "chip-" + flag);
            x += p + ChipGap;
        }
        return cell;
    }

    private static void ToggleChip(Selbevex.Core.ModuleStoreChips flag)
    {
        // XOR flips only this chip and leaves the others as they were. chips is never reset on
        // open or close, so filters carry over between visits.
        chips ^= flag;
        if (live?.Parent is WindowElement w) ShowModuleShelf(w);
    }

    private static async System.Threading.Tasks.Task LoadModulesAsync(WindowElement window,
        bool forceRefresh = false)
    {
        var listings = new List<Selbevex.Core.ModuleStoreListing>();
        string? error = null;
        try
        {
            // This local shadows the static loop-pack catalogue, so nothing assigned here touches
            // the Loop packs tab.
            var catalogue = await Data.ModuleStoreClient.CatalogueAsync(forceRefresh).ConfigureAwait(true);
            // An empty catalogue keeps central's last error, so the shelf can say why it is empty.
            error = catalogue.Count != 0 ? null : Data.ModuleStoreClient.Central?.LastError;
            var entitlements = await Data.ModuleStoreClient.EntitlementsAsync(forceRefresh).ConfigureAwait(true);

            // A refused licence call is how a token goes bad while its own timer still says the
            // app is signed in, so it is remembered for the shelf's notice.
            entitlementsRejected = Selbevex.Services.ServiceAuthException.IsRejection(entitlements.Error)
                || Data.ModuleStoreClient.Central?.State ==
                   Selbevex.Services.ServiceConnectionState.NeedsSignIn;
            if (entitlementsRejected)
                System.Console.WriteLine("[store] module licences refused: " + entitlements.Error);

            // The catalogue's own rows, by code, for classifying each listing.
            var byCode = new Dictionary<string, Selbevex.Services.Providers.SelbevexCentral.ModuleProductInfo>(
                StringComparer.OrdinalIgnoreCase);
            // The lookup is filled from the whole catalogue before any listing is made, so each
            // listing can look up any other row.
            foreach (var row in catalogue)
                if (!string.IsNullOrWhiteSpace(row.Flc)) byCode[row.Flc!] = row;

            // The rows are cleared only after both calls have succeeded. A fetch that throws
            // leaves the previous rows for the About modal.
            moduleRows.Clear();
            foreach (var row in catalogue)
            {
                listings.Add(ToListing(row, entitlements, byCode));
                if (!string.IsNullOrWhiteSpace(row.Flc)) moduleRows[row.Flc!] = row;
            }
        }
        catch (Exception e)
        {
            error = "selbevex central could not be reached: " + e.Message;
        }

        // On failure, modules is set to an empty list rather than left null. The shelf then shows
        // moduleFailure instead of waiting for ever.
        modules = listings;
        // A failed fetch is told apart from a store that simply has nothing on its shelf.
        moduleFailure = listings.Count == 0
            ? (error ?? (Data.ModuleStoreClient.Central is null
                ? "selbevex central isn't turned on — see Preferences ▸ Services."
                : "No modules have been published yet. When someone publishes one, it turns up here."))
            : null;

        // Both the Modules and the Content packs tab are repainted from the same list.
        if (live is not null && (OnModules || OnContent)) ShowCurrentTab(window);
    }

    /// <summary>
    /// One catalogue row plus its entitlements, as the shelf's view model.
    /// </summary>
    private static Selbevex.Core.ModuleStoreListing ToListing(
        Selbevex.Services.Providers.SelbevexCentral.ModuleProductInfo row,
        Selbevex.Services.Providers.SelbevexCentral.ModuleEntitlements entitlements,
        IReadOnlyDictionary<string, Selbevex.Services.Providers.SelbevexCentral.ModuleProductInfo> catalogueByFlc)
    {
        var facts = Data.ModuleStoreClient.Facts(row.Flc, entitlements, catalogueByFlc);
        return new Selbevex.Core.ModuleStoreListing
        {
            Flc = row.Flc,
            Name = string.IsNullOrWhiteSpace(row.Name) ? row.Flc : row.Name!,
            AuthorName = row.Author?.Name ?? "",
            Kind = Selbevex.Core.ModuleStoreBrowse.KindOf(row.Product?.Kind, row.Product?.ProductKind),
            // A content pack names how many items it holds and which module they are for.
            KindDetail = row.IsContentPack && row.PresetPack is not null
                ? row.PresetPack.PresetCount + (row.PresetPack.PresetCount == 1 ? " item" : " items")
                    + (string.IsNullOrWhiteSpace(row.PresetPack.TargetTypeId) ? ""
                        : " · " + row.PresetPack.TargetTypeId)
                : null,
            Price = row.Price,
            IsRemix = row.IsRemix,
            RemixOfName = row.Lineage?.RemixOf?.Name,
            RemixOfAuthorName = row.Lineage?.RemixOf?.AuthorName,
            Stars = row.Rating?.Average ?? 0,
            Reviews = row.Rating?.Count ?? 0,
            LicenceFlc = row.LicenceFlc,
            DemoUrl = row.Product?.DemoMp3Url,
            ArtUrl = row.Product?.ArtUrls is { Count: > 0 } art ? art[0] : null,
            Description = row.Product?.Description,
            Action = Selbevex.Core.ModuleStoreBrowse.ActionFor(facts, AppVersion.Display),
        };
    }

    /// <summary>
    /// The Content packs tab: a grid of content packs, drawn with the same tiles as the Modules tab.
    /// </summary>
    private static void ShowContentShelf(WindowElement window)
    {
        onShelf = true;
        Swap(window, () =>
        {
            // The dictionary is emptied inside the body factory, right before the tiles register
            // their buttons again. It then holds only buttons that are on screen, so SetBusyLabel
            // never paints a discarded one.
            busyButtons.Clear();
            var stack = NewBody();
            stack.AddChild(TabStrip(window), "tabs");
            stack.AddChild(Spacer(6), "tabGap");
            AddGetNotice(window, stack);

            if (modules is null)
            {
                stack.AddChild(Text("Asking selbevex central what packs there are…", ContentWidth,
                    () => DimText), "loading");
                return stack;
            }

            // The chips are not applied here, so chips left on in the Modules tab never hide
            // content packs.
            var shown = Selbevex.Core.ModuleStoreBrowse.ContentPacks(modules);
            if (shown.Count == 0)
            {
                stack.AddChild(Text(moduleFailure
                    ?? "No content packs yet. A pack is a library of files — SoundFonts, SFZ or " +
                       "waves — and any module that reads the format can load one: a SoundFont " +
                       "player's Font input, a rompler layer, the wave player's File input.",
                    ContentWidth, () => DimText), "empty");
                return stack;
            }

            int owned = 0;
            foreach (var l in shown) if (l.Owned) owned++;
            stack.AddChild(Text($"{shown.Count}" + (shown.Count == 1 ? " content pack" : " content packs")
                + (owned == 0 ? "" : owned == shown.Count ? ", all yours" : $", {owned} of them yours")
                + " · they turn up in the pack browser, where a module's Font or File input picks one.",
                ContentWidth, () => DimText), "summary");

            stack.AddChild(ModuleGrid(window, shown), "contentGrid");
            return stack;
        });
    }

    private static void ShowModuleShelf(WindowElement window)
    {
        onShelf = true;
        // Hooked once: a preview starting or stopping repaints the shelf so its glyph follows.
        if (!previewHooked)
        {
            previewHooked = true;
            Data.ModulePreviewPlayer.Changed += RefreshShelf;
        }
        Swap(window, () =>
        {
            // Same as the content shelf: only the buttons of this build are kept for progress
            // painting.
            busyButtons.Clear();
            var stack = NewBody();
            stack.AddChild(TabStrip(window), "tabs");
            stack.AddChild(ChipRail(ContentWidth), "chips");
            AddGetNotice(window, stack);

            if (modules is null)
            {
                stack.AddChild(Text("Asking selbevex central what modules there are…", ContentWidth,
                    () => DimText), "loading");
                return stack;
            }

            if (modules.Count == 0)
            {
                stack.AddChild(Text(moduleFailure ?? "Nothing here yet.", ContentWidth,
                    () => DimText), "empty");
                return stack;
            }

            // The chips pick rows out of the local list rather than asking the server again.
            var shownRows = Selbevex.Core.ModuleStoreBrowse.Filter(modules, chips);
            if (shownRows.Count == 0)
            {
                stack.AddChild(Text("No modules match those filters — turn one off to see more.",
                    ContentWidth, () => DimText), "noMatches");
                return stack;
            }

            int owned = shownRows.Count(l => l.Owned);
            // Counted with no chips on, so the summary can say "5 of 12 modules".
            int total = Selbevex.Core.ModuleStoreBrowse.Filter(modules, Selbevex.Core.ModuleStoreChips.None).Count;
            stack.AddChild(Text(Summary(shownRows.Count, owned, total),
                ContentWidth, () => DimText), "summary");

            stack.AddChild(ModuleGrid(window, shownRows), "moduleGrid");
            return stack;
        });
    }

    /// <summary>How many modules, and how many of them are already yours.</summary>
    private static string Summary(int shown, int owned, int all)
    {
        // For example, 5 shown of 12 with 2 owned gives "5 of 12 modules, 2 of them yours." 1 of 1
        // with none owned gives "1 module."
        string count = shown == all ? $"{shown}" + (shown == 1 ? " module" : " modules")
                                    : $"{shown} of {all} modules";
        return owned == 0 ? $"{count}." : $"{count}, {owned} of them yours.";
    }

    private static Element ModuleGrid(
        WindowElement window, IReadOnlyList<Selbevex.Core.ModuleStoreListing> shown)
    {
        // Tiles wrap to as many columns as fit, each placed at the cell it works out for itself.
        int columns = Math.Max(2, (int)Math.Floor((844f + TileGap) / (160f + TileGap)));
        // (844 − 12 × 3) / 4 = 202 px per tile. The last column starts at 12 + 3 × 214 = 654 and
        // ends at 856, inside the 868 content width.
        float cell = (844f - TileGap * (columns - 1)) / columns;

        float artHeight = (float)Math.Round(CardGridLayout.HeightFor(cell));
        float tileHeight = artHeight + TileCaption;
        // Ceiling division, so 9 tiles in 4 columns make 3 rows. No tiles gives 0 rows and a
        // zero-height grid.
        int rows = (shown.Count + columns - 1) / columns;
        float gridHeight = rows == 0 ? 0f : rows * tileHeight + (rows - 1) * TileGap;

        var cells = new FilledRectangleElement(0, 0, (int)ContentWidth, (int)gridHeight,
            new TraitValues.TVFillSolidColor(Color.Transparent));
        for (int i = 0; i < shown.Count; i++)
        {
            var tile = ModuleTile(window, shown[i], cell, artHeight);
            tile.Set<PositionTrait>(new TraitValues.TVVector(
                TilePad + (i % columns) * (cell + TileGap),
                (i / columns) * (tileHeight + TileGap)));
            cells.AddChild(tile, "tile-" + shown[i].Flc);
        }
        return cells;
    }

    /// <summary>
    /// One tile of a module shelf: artwork (a kind glyph until it arrives), then name, who by,
    /// the kind, stars, and a price or an action. Clicking the tile opens its About modal.
    /// </summary>
    private static Element ModuleTile(
        WindowElement window, Selbevex.Core.ModuleStoreListing listing, float width, float artHeight)
    {
        // The caption band has to hold the action row placed at artHeight + 52, which is 20 high
        // and so ends at 72 of the 76.
        float tileHeight = artHeight + TileCaption;
        Element tile = new FilledRectangleElement(0, 0, (int)width, (int)tileHeight,
            new TraitValues.TVFillSolidColor(() => Opaque(StaticResources.Theme.SurfaceRaised)));

        // A kind glyph stands in for the artwork until it has come back.
        var art = new FilledRectangleElement(0, 0, (int)width, (int)artHeight,
            new TraitValues.TVFillSolidColor(Data.PackArt.TileColour(listing.Flc, 0.42f)));
        tile.AddChild(art, "art");
        var glyph = new TextElement { WordWrap = false };
        // This centres a 38-high glyph on the art.
        glyph.Set<PositionTrait>(new TraitValues.TVVector(0f, artHeight / 2f - 19f));
        glyph.Set<SizeTrait>(new TraitValues.TVVector(width, 38f));
        glyph.Set(new TraitValues.TVFont
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = 30f,
            Border = 0,
        });
        glyph.Set(new TraitValues.TVColor(Color.White * 0.55f));
        glyph.Set(new TraitValues.TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Centre });
        glyph.Set(new TraitValues.TVText(GustUI.UIFont.Icon(
            listing.Kind == Selbevex.Core.ModuleStoreKind.Instrument
                ? GustUI.UIFont.Symbol.Pianosynthrompler_1
                : GustUI.UIFont.Symbol.Fxtransform)));
        art.AddChild(glyph, "glyph");

        if (!string.IsNullOrWhiteSpace(listing.ArtUrl))
        {
            // The cover is added over the glyph whenever the texture arrives. Hiding the glyph
            // keeps it from showing through the edges.
            Data.PackArt.RequestUrl(listing.ArtUrl!, texture =>
            {
                var img = new ImageElement(texture, ImageScaleMode.Cover) { Depth = 0 };
                img.Set<PositionTrait>(new TraitValues.TVVector(0f, 0f));
                img.Set<SizeTrait>(new TraitValues.TVVector(width, artHeight));
                art.AddChild(img, "cover");
                glyph.Opacity = 0f;
            });
        }
        if (!string.IsNullOrWhiteSpace(listing.DemoUrl)) AddPlayButton(art, listing, width, artHeight);

        var name = new TextElement { WordWrap = false, Depth = 1 };
        name.Set<PositionTrait>(new TraitValues.TVVector(8f, artHeight + 6f));
        name.Set<SizeTrait>(new TraitValues.TVVector(width - Pad, 18f));
        name.Set(StaticResources.Theme.UiFontSecondary);
        name.Set(new TraitValues.TVColor(() => StaticResources.Theme.BodyText));
        name.Set(new TraitValues.TVText(TextElement.Ellipsise(listing.Name, width - Pad,
            StaticResources.Theme.UiFontSecondary)));
        tile.AddChild(name, "name");

        var by = new TextElement { WordWrap = false, Depth = 1 };
        by.Set<PositionTrait>(new TraitValues.TVVector(8f, artHeight + 24f));
        by.Set<SizeTrait>(new TraitValues.TVVector(width - Pad, Pad));
        by.Set(StaticResources.Theme.UiFontSmall);
        by.Set(new TraitValues.TVColor(() => DimText));
        by.Set(new TraitValues.TVText(TextElement.Ellipsise(
            listing.ByLine + " · " + listing.KindLabel, width - Pad, StaticResources.Theme.UiFontSmall)));
        tile.AddChild(by, "by");

        AddStars(tile, listing, width, artHeight + 40f);
        AddAction(tile, window, listing, width, artHeight + 52f);

        // A release opens About only when the press began on this tile and did not leave it.
        bool pressed = false;
        tile.ElementTrait<OnMousePress>().Set(
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ => { pressed = true; }));
        // Leaving the tile cancels the press, so dragging off and releasing elsewhere opens
        // nothing.
        tile.ElementTrait<OnExitTrait>().Set(
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ => { pressed = false; }));
        tile.ElementTrait<OnMouseRelease>().Set(
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ =>
            {
                if (!pressed) return;
                pressed = false;
                OpenAbout(window, listing);
            }));
        TooltipElement.Attach(tile, string.IsNullOrWhiteSpace(listing.Description)
            ? listing.Name + " — " + listing.ByLine
            : listing.Name + " — " + listing.Description);
        return tile;
    }

    /// <summary>
    /// The play button a tile with a preview gets, bottom-right of the art, showing whether it
    /// is playing. It swallows its click so the tile's About does not open with it.
    /// </summary>
    private static void AddPlayButton(Element art, Selbevex.Core.ModuleStoreListing listing,
        float width, float artHeight)
    {
        var play = new BasicButtonElement(
            GustUI.UIFont.Icon(Data.ModulePreviewPlayer.IsPlaying(listing.Flc)
                ? GustUI.UIFont.Symbol.Buttonpause : GustUI.UIFont.Symbol.Buttonplay),
            Color.White,
            new TraitValues.TVFillRoundedColor
            {
                // Black, because everything it sits on is the art above it.
                Color = Color.Black * 0.66f,
                Radius = 13,
                BorderColor = Color.White * 0.35f,
                BorderSize = 1,
            },
            new TraitValues.TVVector(width - 26f - 8f, artHeight - 26f - 8f),
            new TraitValues.TVVector(26f, 26f),
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ =>
                Data.ModulePreviewPlayer.Toggle(listing.Flc, listing.DemoUrl, listing.Name)))
        {
            // Drawn above the cover image and the glyph, both of which sit in the same art
            // element.
            Depth = 3,
        };
        play.SwallowsPointer = true;
        play.Set(StaticResources.Theme.SymbolFont);
        art.AddChild(play, "play");
    }

    private static void AddStars(Element tile, Selbevex.Core.ModuleStoreListing listing, float width, float y)
    {
        // Unrated products get no stars at all, rather than zero stars.
        if (listing.Reviews <= 0) return;
        var stars = new StarRatingElement { Value = Selbevex.Core.ProductReviews.Stars(listing.Stars), StarPixels = 11, Depth = 1 };
        stars.Set<PositionTrait>(new TraitValues.TVVector(8f, y));
        stars.Set<SizeTrait>(new TraitValues.TVVector(StarRatingElement.WidthFor(11f, 5), 14f));
        tile.AddChild(stars, "stars");

        var count = new TextElement { WordWrap = false, Depth = 1 };
        count.Set<PositionTrait>(new TraitValues.TVVector(74f, y - 1f));
        count.Set<SizeTrait>(new TraitValues.TVVector(width - 82f, 14f));
        count.Set(StaticResources.Theme.UiFontSmall);
        count.Set(new TraitValues.TVColor(() => DimText));
        count.Set(new TraitValues.TVText(Selbevex.Core.ModuleStoreBrowse.RatingLabel(listing.Stars, listing.Reviews)));
        tile.AddChild(count, "reviews");
    }

    private static void AddAction(Element tile, WindowElement window,
        Selbevex.Core.ModuleStoreListing listing, float width, float y)
    {
        bool busy = busyFlc == listing.Flc;
        string label = busy ? Percent(busyProgress) : Selbevex.Core.ModuleStoreBrowse.ActionLabel(listing.Action);
        float llen = GustUI.Elements.TextElement.Measure(label, StaticResources.Theme.UiFontSmall).X;
        // The width follows the label, for example a 40-pixel label gives a 60-pixel button. It is
        // capped at the tile width less padding.
        float bw = Math.Min(width - Pad, llen + 20f);
        // States with nothing to press get a coloured chip instead of a button.
        bool stateOnly = listing.Action == Selbevex.Core.ModuleStoreAction.Installed
            || listing.Action == Selbevex.Core.ModuleStoreAction.NeedsNewerApp
            || listing.Action == Selbevex.Core.ModuleStoreAction.Unavailable;
        // A busy tile always gets a real button, even when its action is a state, so its
        // percentage can be painted through busyButtons.
        if (stateOnly && !busy)
        {
            var colour = listing.Action switch
            {
                Selbevex.Core.ModuleStoreAction.Installed     => StaticResources.Theme.AccentModPositive * 0.92f,
                Selbevex.Core.ModuleStoreAction.NeedsNewerApp => StaticResources.Theme.AccentWarning * 0.85f,
                _                                           => new Color(150, 70, 70),
            };
            tile.AddChild(new FilledRectangleElement(8, (int)y, (int)bw, 20,
                    new TraitValues.TVFillRoundedColor { Color = colour, Radius = 0 })
            { Depth = 1 }, "stateChip");
            var chipText = new TextElement { WordWrap = false, Depth = 2 };
            chipText.Set<PositionTrait>(new TraitValues.TVVector(8f, y + 2f));
            chipText.Set<SizeTrait>(new TraitValues.TVVector(bw, 16f));
            chipText.Set(StaticResources.Theme.UiFontSmall);
            chipText.Set(new TraitValues.TVColor(() => Color.White));
            chipText.Set(new TraitValues.TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Centre });
            chipText.Set(new TraitValues.TVText(label));
            tile.AddChild(chipText, "stateLabel");
        }
        else
        {
            var button = new BasicButtonElement(label, Color.White,
                new TraitValues.TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
                new TraitValues.TVVector(8f, y), new TraitValues.TVVector(bw, 20f),
                new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ => Act(window, listing)));
            button.Depth = 2;
            // A press on the button is the button's, not the tile's.
            button.SwallowsPointer = true;
            button.Set(StaticResources.Theme.UiFontSmall);
            tile.AddChild(button, "action");
            // Registered by code so that progress reports from GetModuleAsync can reach this
            // button.
            busyButtons[listing.Flc] = button;
        }

        // Beside the button or chip: the price, or what the state means.
        var anyStats = new TextElement { WordWrap = false, Depth = 1 };
        anyStats.Set<PositionTrait>(new TraitValues.TVVector(bw + 14f, y + 2f));
        anyStats.Set<SizeTrait>(new TraitValues.TVVector(width - bw - ChipHeight, Pad));
        anyStats.Set(StaticResources.Theme.UiFontSmall);
        // An Update tile is one that is already owned, so its aside is coloured as owned.
        bool ownedAside = !busy && listing.Action == Selbevex.Core.ModuleStoreAction.Update;
        anyStats.Set(new TraitValues.TVColor(() => ownedAside
            ? StaticResources.Theme.AccentModPositive : DimText));
        // Nothing is shown beside a busy button, so the percentage stands alone.
        anyStats.Set(new TraitValues.TVText(busy ? "" : Selbevex.Core.ModuleStoreBrowse.AsideLabel(listing.Action, listing.Price)));
        tile.AddChild(anyStats, "price");
    }

    /// <summary>What a download button shows while it has bytes to count.</summary>
    private static string Percent(float progress)
        => ((int)Math.Round(Math.Clamp(progress, 0f, 1f) * 100f)).ToString(
            System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// What pressing a tile's button does: install and update download the module; buy opens
    /// its page on the site.
    /// </summary>
    private static void Act(WindowElement window, Selbevex.Core.ModuleStoreListing listing)
    {
        // Only Update, Install and Buy act. Other actions reach here only on a busy tile, and then
        // a press does nothing.
        switch (listing.Action)
        {
            case Selbevex.Core.ModuleStoreAction.Update:
            case Selbevex.Core.ModuleStoreAction.Install:
                // A failed Get is said on the notice bar rather than thrown into the window.
                _ = GetModuleAsync(window, listing);
                break;
            case Selbevex.Core.ModuleStoreAction.Buy:
                ServicesTab.OpenUrl(Data.ModuleStoreClient.PageUrl(listing.Flc));
                break;
        }
    }

    /// <summary>Download and install a module from selbevex central.</summary>
    /// <remarks>
    /// One download at a time. The button shows how far it has got while it runs.
    /// </remarks>
    private static async System.Threading.Tasks.Task GetModuleAsync(
        WindowElement window, Selbevex.Core.ModuleStoreListing listing)
    {
        // A single download runs across every tile. A second Get pressed while one runs is ignored
        // without a message.
        if (busyFlc is not null) return;
        busyFlc = listing.Flc;
        busyProgress = 0f;
        // The tile was built showing its action label. Its registered button is painted directly,
        // so the press shows progress before any byte arrives.
        SetBusyLabel(listing.Flc, "0%");

        var requirement = new Selbevex.Core.ModuleRequirement(
            new Selbevex.Core.ModuleRef
            {
                ProductCode = listing.Flc,
                Name = listing.Name,
                AuthorName = listing.AuthorName,
                Kind = listing.Kind == Selbevex.Core.ModuleStoreKind.Instrument
                    ? Selbevex.Core.ChainDeviceKind.Instrument
                    : Selbevex.Core.ChainDeviceKind.Effect,
            },
            listing.Action == Selbevex.Core.ModuleStoreAction.Update
                ? Selbevex.Core.ModuleResolutionState.NeedsDownload
                : Selbevex.Core.ModuleResolutionState.Missing,
            new Selbevex.Core.ModuleStoreFacts
            {
                Flc = listing.Flc,
                InCatalogue = true,
                Price = listing.Price,
                LicenceFlc = listing.LicenceFlc,
            },
            false,
            "not-installed");

        // Painted as it lands, so a slow download is not mistaken for a dead one.
        var reporter = new Progress<float>(v => { busyProgress = v; SetBusyLabel(listing.Flc, Percent(v)); });
        Selbevex.Core.ModuleInstallOutcome outcome;
        try
        {
            outcome = await Data.ModuleStoreClient
                .InstallWithOutcomeAsync(requirement, reporter).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            Console.WriteLine("[store] installing " + listing.Flc + " threw: " + e);
            outcome = Selbevex.Core.ModuleInstallOutcome.Failed("Could not install " + listing.Name + ": " + e.Message);
        }
        finally
        {
            // Busy state is cleared before the outcome is handled. The rebuilt shelf then shows
            // the tile's new action rather than a stale percentage.
            busyFlc = null;
            busyProgress = 0f;
        }

        if (outcome.Failure is null)
        {
            ResetGetNotice(true);
            StatusBar.ShowTransient("Installed " + listing.Name);
        }
        else
        {
            getFailure = outcome.Failure;
            getFailureSignIn = outcome.NeedsSignIn;
            Console.WriteLine("[store] Get " + listing.Flc + " failed: " + outcome.Failure);
            // One notice per problem, replacing the previous one.
            getFailureToast?.Dismiss();
            getFailureToast = Toasts.Keep(outcome.Failure, ToastKind.Problem);
        }

        // The shelf is rebuilt either way: an install changes what a tile offers.
        if (live is null || (!OnModules && !OnContent)) return;
        // The list is cleared before the full-page loading screen. LoadModulesAsync then repaints
        // the current tab when the fresh list arrives.
        modules = null;
        Swap(window, ShowLoading);
        await LoadModulesAsync(window, forceRefresh: true).ConfigureAwait(true);
    }

    /// <summary>The last install failure, or an expired sign-in, said on the shelf itself.</summary>
    private static void AddGetNotice(WindowElement window, VerticalStackElement stack)
    {
        var problem = getFailure;
        bool needsSignIn = getFailureSignIn;
        // A refused entitlements call would otherwise leave the shelf without explanation.
        if (problem is null && entitlementsRejected)
        {
            problem = "Your selbevex central sign-in has expired, so the store can't see what you own "
                + "or download anything. Sign in again to get modules.";
            needsSignIn = true;
        }
        if (problem is null) return;
        stack.AddChild(Text(problem, ContentWidth, () => BadText), "getNotice");
        if (needsSignIn)
        {
            stack.AddChild(Spacer(4), "signInGap");
            stack.AddChild(LinkRow(
                Data.ModuleStoreClient.Central?.State ==
                    Selbevex.Services.ServiceConnectionState.SignedOut
                    ? "Sign in" : "Sign in again", () => SignInAgain(window)), "signInAgain");
        }
        stack.AddChild(Spacer(6), "getNoticeGap");
    }

    /// <summary>
    /// Opens the sign-in dialog for selbevex central; once signed in, the notice is cleared and
    /// the module shelf is fetched again.
    /// </summary>
    private static void SignInAgain(WindowElement window)
    {
        var central = Data.ModuleStoreClient.Central;
        if (central is null)
        {
            StatusBar.ShowTransient("selbevex central isn't turned on — see Preferences > Services");
            return;
        }
        ServiceSignInDialog.Open(window, central, () =>
        {
            // The dialog can close without signing in, so the state is checked before anything is
            // cleared.
            if (!Data.WelcomeSignIn.IsSignedIn(central.State)) return;
            ResetGetNotice(true);
            if (live is null || (!OnModules && !OnContent)) return;
            // The shelf is drawn with its own "Asking…" line, tab strip included, until the fresh
            // list arrives.
            modules = null;
            ShowCurrentTab(window);
            _ = LoadModulesAsync(window, forceRefresh: true);
        });
    }

    /// <summary>
    /// Clears every notice together, so none can be left behind.
    /// </summary>
    private static void ResetGetNotice(bool dismissToast = true)
    {
        // entitlementsRejected is cleared too. If the licence call is still refused, the next
        // LoadModulesAsync sets it again.
        if (dismissToast) getFailureToast?.Dismiss();
        getFailureToast = null;
        getFailure = null;
        getFailureSignIn = false;
        entitlementsRejected = false;
    }

    private static void SetBusyLabel(string flc, string text)
    {
        // When no button for this code is on screen, nothing is painted. busyProgress still holds
        // the value, and AddAction reads it on the next rebuild.
        if (busyButtons.TryGetValue(flc, out var button) && button is not null)
            button.Set(new TraitValues.TVText(text));
    }

    /// <summary>Open a module's About modal; a product with no catalogue row opens nothing.</summary>
    private static void OpenAbout(WindowElement window, Selbevex.Core.ModuleStoreListing listing)
    {
        // A product page must not keep playing another product's preview.
        Data.ModulePreviewPlayer.Stop();
        if (moduleRows.TryGetValue(listing.Flc, out var row))
            ModuleAboutModal.ShowFor(window, row);
    }

    private static bool previewHooked;

    /// <summary>
    /// Rebuilds the module or content shelf when a preview starts or stops, so its play glyph
    /// follows.
    /// </summary>
    private static void RefreshShelf()
    {
        // Preview changes keep arriving after the store closes, because the handler is never
        // removed. This guard makes them do nothing then.
        if (live?.Parent is WindowElement w
            && modules is not null
            && (OnModules || OnContent))
            ShowCurrentTab(w);
    }

    // ---- studio loop packs ---------------------------------------------------------------------

    private static bool validatedOnly = true;

    /// <summary>The packs on the shelf: all of them, or only validated ones while the filter is on.</summary>
    private static List<PackProduct> Shown(IReadOnlyList<PackProduct> products)
    {
        var shown = new List<PackProduct>();
        foreach (var p in products)
        {
            var studio = StudioPack(p.Id);
            // Products with no studio pack are always shown. Only studio packs that are not
            // validated can be filtered out.
            if (studio is null || !validatedOnly || studio.Validated) shown.Add(p);
        }
        return shown;
    }

    /// <summary>How many packs the validation filter is leaving off the shelf.</summary>
    private static int Hidden(IReadOnlyList<PackProduct> products)
        => products.Count - Shown(products).Count;

    private static Selbevex.Services.Providers.SelbevexCentral.LoopPackProduct? StudioPack(Guid productId)
    {
        IReadOnlyDictionary<Guid, Selbevex.Services.Providers.SelbevexCentral.LoopPackProduct>? map =
            studioPacks;
        return map is not null && map.TryGetValue(productId,
            out Selbevex.Services.Providers.SelbevexCentral.LoopPackProduct? pack) ? pack : null;
    }

    /// <summary>selbevex central's studio loop-pack list, read once per open and keyed by the
    /// store product each belongs to, so tiles and the filter agree.</summary>
    private static async System.Threading.Tasks.Task LoadStudioLoopPacksAsync(WindowElement window)
    {
        try
        {
            var central = Data.ServiceHost.Registry?.Find("selbevex-central") as Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService;
            if (central is null) return;
            var packs = await central.GetLoopPacksAsync().ConfigureAwait(true);
            var byProduct = new Dictionary<Guid, Selbevex.Services.Providers.SelbevexCentral.LoopPackProduct>();
            foreach (var pack in packs)
                if (pack.ProductId != Guid.Empty) byProduct[pack.ProductId] = pack;
            // studioPacks is not cleared on open or refresh. Until this returns, the map from the
            // previous fetch is what the tiles and the filter use.
            studioPacks = byProduct;
        }
        catch (Exception e)
        {
            Console.WriteLine("[store] could not list studio loop packs: " + e.Message);
            return;
        }
        // The repaint happens only on the loop-pack shelf with its catalogue in. On a product page
        // the new map is used the next time a page is built.
        if (live is null || !onShelf || !string.Equals(tab, TabPacks, StringComparison.Ordinal)
            || catalogue is null)
            return;
        // Refill the shelf now that the tiles can be told apart.
        ShowCatalogue(window);
    }

    /// <summary>
    /// What a loop pack's tile says under its title: its loops, tempo and groups when the studio
    /// pack gives them, otherwise the product's pitch.
    /// </summary>
    private static string PackSubtitle(PackProduct product)
    {
        var studio = StudioPack(product.Id);
        if (studio is null) return product.Pitch ?? "";
        var parts = new List<string>();
        if (studio.Loops > 0) parts.Add($"{studio.Loops}" + (studio.Loops == 1 ? " loop" : " loops"));
        if (studio.Bpm > 0) parts.Add($"{studio.Bpm} BPM");
        if (!string.IsNullOrWhiteSpace(studio.Groups)) parts.Add(studio.Groups!.Replace(",", ", "));
        // For example, 24 loops at 120 BPM in groups "drums,bass" reads "24 loops · 120 BPM ·
        // drums, bass". With none of these, the product's pitch is shown instead.
        return parts.Count > 0 ? string.Join(" · ", parts) : product.Pitch ?? "";
    }

    /// <summary>
    /// The first tile on the grid: installs a .ezlp pack from a file.
    /// </summary>
    private static CardGrid.CardSpec ImportCard(WindowElement window) => new()
    {
        Key = "looppack/import",
        Title = "Import…",
        Subtitle = "Install a pack you already have the .ezlp for",
        Kind = CardGrid.CardKind.Import,
        Badge = "From a file",
        OnClick = () =>
        {
            Data.FilePicker.Open(".ezlp");
            // Pending starts the poller. The handler is replaced on every click, so only the
            // latest Import decides what a pick does.
            importPicker.Pending = true;
            importPicker.OnPicked = (fileName, bytes) =>
            {
                try
                {
                    var imported = Data.InstalledLoopPacks.Current.Install(fileName, bytes, null);
                    StatusBar.ShowTransient("Installed \"" + imported.Name + "\" — "
                        + $"{imported.LoopCount}" + (imported.LoopCount == 1 ? " loop" : " loops"));
                    // The current tab is redrawn so that badges reflect the new install.
                    ShowCurrentTab(window);
                }
                catch (Exception e)
                {
                    StatusBar.ShowTransient("Could not install \"" + fileName + "\": " + e.Message);
                }
            };
        },
    };
    private static readonly ImportPickPoller importPicker = new();

    /// <summary>Whether the studio pack for this product is installed right now.</summary>
    private static bool Installed(PackProduct product)
    {
        var studio = StudioPack(product.Id);
        return studio is not null && Data.InstalledLoopPacks.Current.Find(studio.ProductId) is not null;
    }

    private static string PackBadge(PackProduct product)
    {
        // Installed takes precedence over Owned, which takes precedence over price. A studio pack
        // at zero or below reads "Free" whatever the product says.
        if (Installed(product)) return "Installed";
        if (product.Licensed) return "Owned";
        var studio = StudioPack(product.Id);
        if (studio is not null) return studio.Price <= 0 ? "Free" : (product.Price ?? "See store");
        return product.Price ?? "See store";
    }

    /// <summary>
    /// The validated-only switch, and a line saying how many packs it is leaving off the shelf.
    /// </summary>
    private static void AddValidationFilter(VerticalStackElement stack, WindowElement window,
        int hidden)
    {
        // With no studio packs there is nothing to filter.
        if (studioPacks is null || studioPacks.Count == 0) return;

        stack.AddChild(Spacer(4), "filterGap");
        var filter = new BasicButtonElement((validatedOnly ? "☑  " : "☐  ")
            + "Only show validated packs",
            Color.White,
            new TraitValues.TVSmartFill
            {
                States = validatedOnly ? StaticResources.Theme.PositiveButtonStates
                                     : StaticResources.Theme.NeutralButtonStates,
            },
            new TraitValues.TVVector(0, 0), new TraitValues.TVVector(260, RailWidth),
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ =>
            {
                validatedOnly = !validatedOnly;
                ShowCatalogue(window);
            }));
        filter.Set(StaticResources.Theme.UiFontSmall);
        stack.AddChild(filter, "validatedFilter");
        // The count is shown only while the filter is on. With it off, nothing is hidden.
        if (validatedOnly && hidden > 0)
        {
            stack.AddChild(Spacer(2), "filterNoteGap");
            stack.AddChild(Text($"{hidden}" + (hidden == 1 ? " pack is" : " packs are")
                + " hidden until somebody at selbevex has looked at " + (hidden == 1 ? "it" : "them") + ".",
                ContentWidth, () => DimText), "validatedNote");
        }
    }

    /// <summary>What the product page says about buying.</summary>
    private static string PriceLine(PackProduct product)
    {
        if (product.Licensed)
            return "This one is yours — it is in the pattern explorer under selbevex central.";
        var studio = StudioPack(product.Id);
        if (studio is not null)
            return studio.Price <= 0
                ? "Free."
                : "Ʃ" + studio.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + " on selbevex.example.";
        return product.Price is { } p
            ? "From " + p + " on selbevex.example."
            : "Have a look on selbevex.example for what this costs.";
    }

    /// <summary>
    /// The studio pack section of a product page: whether it is validated, where it plays, and
    /// an Install or Remove button.
    /// </summary>
    private static void AddStudioPack(VerticalStackElement stack, WindowElement window, PackProduct product)
    {
        var studio = StudioPack(product.Id);
        if (studio is null) return;

        bool installed = Data.InstalledLoopPacks.Current.Find(studio.ProductId) is not null;
        stack.AddChild(Spacer(8), "studioGap");

        if (!studio.Validated)
        {
            stack.AddChild(Text("Nobody at selbevex has looked at this one yet.", ContentWidth,
                () => StaticResources.Theme.AccentWarning), "studioUnvalidated");
            stack.AddChild(Spacer(4), "studioUnvalidatedGap");
        }
        stack.AddChild(Text(studio.ServesLegacy
                ? "Plays in ralritor, and downloads into selbevex 3 as well."
                : "Plays in ralritor. Its loops are patterns played by instruments, so there " +
                  "is no selbevex 3 download of this one.",
            ContentWidth, () => BodyText), "studioWorks");

        if (installed)
        {
            stack.AddChild(Spacer(4), "studioStateGap");
            stack.AddChild(Text("Installed — add a channel from it with + > From Pack, and its loops " +
                "are in that channel's Patterns tab.", ContentWidth,
                () => StaticResources.Theme.AccentModPositive), "studioInstalled");
            var remove = new BasicButtonElement("Remove", Color.White,
                new TraitValues.TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
                new TraitValues.TVVector(0, 0), new TraitValues.TVVector(120, RailWidth),
                new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ =>
                {
                    Data.InstalledLoopPacks.Current.Uninstall(studio.ProductId);
                    StatusBar.ShowTransient("Removed \"" + studio.Name
                        + "\" — songs that used it still play");
                    // The page is rebuilt so that the Install button replaces Remove.
                    ShowProduct(window, product);
                }));
            remove.Set(StaticResources.Theme.UiFontSmall);
            stack.AddChild(Spacer(8), "studioRemoveGap");
            stack.AddChild(remove, "studioRemove");
            stack.AddChild(Spacer(4), "studioRemoveNoteGap");
            stack.AddChild(Text("Songs that used it keep the instruments and patterns they copied.",
                ContentWidth, () => DimText), "studioRemoveNote");
            return;
        }

        // A paid pack that is not yours yet has no Install button.
        if (studio.Price > 0 && !product.Licensed) return;

        // busy is read when the page is built. InstallStudioPackAsync rebuilds the page before and
        // after, which flips the label.
        bool busy = string.Equals(installing, studio.Flc, StringComparison.OrdinalIgnoreCase);
        var button = new BasicButtonElement(busy ? "Installing…" : "Install",
            Color.White,
            new TraitValues.TVSmartFill { States = StaticResources.Theme.PositiveButtonStates },
            new TraitValues.TVVector(0, 0), new TraitValues.TVVector(120, RailWidth),
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(args =>
            {
                if (!busy) _ = InstallStudioPackAsync(window, product, studio);
            }));
        button.Set(StaticResources.Theme.UiFontSmall);
        stack.AddChild(Spacer(8), "studioInstallGap");
        stack.AddChild(button, "studioInstall");
    }

    /// <summary>
    /// Download the studio pack's .ezlp from selbevex central and install it.
    /// </summary>
    private static async System.Threading.Tasks.Task InstallStudioPackAsync(
        WindowElement window, PackProduct product,
        Selbevex.Services.Providers.SelbevexCentral.LoopPackProduct studio)
    {
        var central = Data.ServiceHost.Registry?.Find("selbevex-central")
            as Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService;
        if (central is null)
        {
            StatusBar.ShowTransient("Sign in to selbevex central first (Preferences ▸ Services)");
            return;
        }

        // Set before the repaint, so the rebuilt page shows "Installing…" and ignores further
        // presses.
        installing = studio.Flc;
        if (live is not null && !onShelf) ShowProduct(window, product);

        try
        {
            byte[] bytes = await central.DownloadLoopPackAsync(studio.Flc).ConfigureAwait(true);
            var imported = Data.InstalledLoopPacks.Current.Install(studio.Name + ".ezlp", bytes, studio.Flc);
            Data.UsageTelemetry.Feature("store.install", ("kind", "loop pack"));

            StatusBar.ShowTransient("Installed \"" + imported.Name + "\" — "
                + $"{imported.LoopCount}" + (imported.LoopCount == 1 ? " loop" : " loops")
                + ", under + > From Pack");
        }
        catch (Exception e)
        {
            StatusBar.ShowTransient("Could not install that pack: " + e.Message);
            Console.WriteLine("[store] loop pack install failed: " + e);
        }
        finally
        {
            // Cleared even on failure, so the button comes back for a retry.
            installing = null;
            if (live is not null && !onShelf) ShowProduct(window, product);
        }
    }

    // ------------------------------------------------------------
    // Product page
    // ------------------------------------------------------------

    private static void ShowProduct(WindowElement window, PackProduct product)
    {
        // Same rule as the preset page: this marks a product page, so late lists leave it alone.
        onShelf = false;
        Swap(window, () =>
        {
            var stack = NewBody();
            stack.AddChild(LinkRow("‹ All packs", () => ShowCatalogue(window)), "back");
            stack.AddChild(Spacer(4), "backGap");
            stack.AddChild(Text(product.Name, ContentWidth, () => BodyText,
                StaticResources.Theme.UiFontSecondary), "name");
            if (!string.IsNullOrWhiteSpace(product.CreatorName))
                stack.AddChild(Text("by " + product.CreatorName, ContentWidth, () => DimText), "creator");
            stack.AddChild(Spacer(6), "gap1");

            // Play button only when there is a demo file to play.
            if (!string.IsNullOrWhiteSpace(product.DemoMp3Url))
            {
                var preview = new FilledRectangleElement(0, 0, (int)ContentWidth, 30,
                    new TraitValues.TVFillSolidColor(Color.Transparent));
                var play = PreviewPlayButton.Icon("store/" + product.Id,
                    () => product.DemoMp3Url, "Hear a preview of " + product.Name, 26f);
                play.Set<PositionTrait>(new TraitValues.TVVector(0f, 2f));
                preview.AddChild(play, "play");
                var caption = Text("Preview", ContentWidth - 36f, () => DimText);
                caption.Set<PositionTrait>(new TraitValues.TVVector(36f, 6f));
                preview.AddChild(caption, "label");
                stack.AddChild(preview, "preview");
                stack.AddChild(Spacer(4), "previewGap");
            }

            // The long pitch when there is one, the short one otherwise.
            string? body = !string.IsNullOrWhiteSpace(product.PitchExtended)
                ? product.PitchExtended
                : product.Pitch;
            if (!string.IsNullOrWhiteSpace(body))
            {
                AddPitch(stack, body!);
                stack.AddChild(Spacer(6), "gap2");
            }

            stack.AddChild(Text(PriceLine(product), ContentWidth,
                () => product.Licensed ? BodyText : DimText), "status");

            AddStudioPack(stack, window, product);
            AddReviews(stack, product.FourLetterCode, product.Name);

            stack.AddChild(Spacer(10), "gap3");
            if (!product.Licensed && !string.IsNullOrWhiteSpace(product.PageUrl))
            {
                stack.AddChild(LinkRow("Get this pack on selbevex.example ›",
                    () => ServicesTab.OpenUrl(product.PageUrl!)), "buy");
            }
            return stack;
        });
    }

    /// <summary>
    /// A product's description, one line at a time: lines starting with '=' are headings
    /// (one '=' is the larger), lines starting with '*' are bullets, blank lines are gaps.
    /// Inline markup inside a line is shown as written.
    /// </summary>
    private static void AddPitch(VerticalStackElement stack, string pitch)
    {
        // CRLF is normalised first, so Windows text does not leave a stray '\r' on each line.
        var lines = pitch.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0)
            {
                // Each element name carries the line index, so names stay distinct within the
                // stack.
                stack.AddChild(Spacer(4), "pitchGap" + i);
                continue;
            }
            if (line[0] == '=')
            {
                int level = 0;
                while (level < line.Length && line[level] == '=') level++;
                // For example, "== Features ==" is a level-2 heading "Features" in the regular
                // font, and "= Title" is a level-1 heading in the larger one. A line of only '='
                // is dropped without leaving a gap.
                string heading = line[level..].Trim(' ', '=');
                if (heading.Length == 0) continue;
                stack.AddChild(Spacer(4), "headGap" + i);
                stack.AddChild(
                    Text(heading, ContentWidth, () => BodyText,
                        level == 1 ? StaticResources.Theme.UiFontSecondary : StaticResources.Theme.UiFont),
                    "pitchHead" + i);
            }
            else if (line[0] == '*')
            {
                stack.AddChild(Text("  • " + line[1..].Trim(), ContentWidth, () => BodyText), "pitchBullet" + i);
            }
            else
            {
                stack.AddChild(Text(line, ContentWidth, () => BodyText), "pitchLine" + i);
            }
        }
    }

    // ------------------------------------------------------------
    // Reviews
    // ------------------------------------------------------------

    /// <summary>
    /// The reviews section of a product page, for any product with a code.
    /// </summary>
    private static void AddReviews(VerticalStackElement stack, string? flc, string name)
    {
        if (string.IsNullOrWhiteSpace(flc)) return;
        stack.AddChild(Spacer(10), "gapReviews");
        stack.AddChild(Text("REVIEWS", ContentWidth, () => DimText), "reviewsHeader");
        stack.AddChild(ReviewsSection.Build(
            ContentWidth, flc, name, null, () => live?.Parent as WindowElement), "reviews");
    }

    // ------------------------------------------------------------
    // Small pieces
    // ------------------------------------------------------------

    /// <summary>A wide neutral button used as a link on the page.</summary>
    private static Element LinkRow(string label, System.Action onClick)
    {
        var button = new BasicButtonElement(label, Color.White,
            new TraitValues.TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TraitValues.TVVector(0, 0), ModalButtons.Wide,
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ => onClick()));
        button.Set(StaticResources.Theme.UiFontSecondary);
        return button;
    }

    /// <summary>A button for the modal's footer.</summary>
    private static BasicButtonElement FooterButton(string label,
        GustUI.ButtonStates states, System.Action onClick)
    {
        var button = new BasicButtonElement(label, () => StaticResources.Theme.BodyText,
            new TraitValues.TVSmartFill { States = states },
            new TraitValues.TVVector(0, 0), ModalButtons.Footer,
            new TraitValues.TVEvent<TraitValues.ClickEventArgs>(_ => onClick()));
        button.Set(StaticResources.Theme.UiFontSecondary);
        return button;
    }

    // Fully opaque versions of the theme's colours, so the page does not show what is behind it.
    private static Color Opaque(Color colour) => new(colour.R, colour.G, colour.B, (byte)255);

    private static Element Spacer(int height)
        => new FilledRectangleElement(0, 0, (int)ContentWidth, height,
            new TraitValues.TVFillSolidColor(Color.Transparent));

    /// <summary>
    /// A text element sized to its own measured height at the given width.
    /// </summary>
    private static TextElement Text(string text, float width, Func<Color> color,
        TraitValues.TVFont? font = null)
    {
        var t = new TextElement();
        // A provisional height gives the element its wrapping width. The second Set then uses the
        // height measured at that width.
        t.Set<SizeTrait>(new TraitValues.TVVector(width, 20f));
        t.Set(font ?? StaticResources.Theme.UiFontSmall);
        t.Set(new TraitValues.TVColor(color));
        t.Set(new TraitValues.TVText(text ?? ""));
        t.Set<SizeTrait>(new TraitValues.TVVector(width, t.CalculatedSize().Y));
        return t;
    }
    private static TextElement Text(string text, float width, Color color,
        TraitValues.TVFont? font = null) => Text(text, width, () => color, font);

    private static Color Warn => new(226, 176, 92);

    /// <summary>
    /// Waits on the page for the file picker to hand back a chosen file, then passes it on.
    /// </summary>
    private sealed class ImportPickPoller : FilledRectangleElement
    {
        public ImportPickPoller() : base(0, 0, 0, 0, new TraitValues.TVFillSolidColor(Color.Transparent)) { }
        public bool Pending { get; set; }
        public System.Action<string, byte[]>? OnPicked { get; set; }

        public override void Update(Element? parent = null)
        {
            base.Update(parent);
            if (!Pending) return;
            var picked = Data.FilePicker.TakePicked();
            if (picked is null) return;
            // Pending is cleared before the handler runs, so one pick is handed on once.
            Pending = false;
            OnPicked?.Invoke(picked.Value.Item1, picked.Value.Item2);
        }
    }
}
