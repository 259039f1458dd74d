/*
 * Builds and runs one modal panel that describes a module: a header with art, name, badges, author
 * and facts, then a permissions matrix, optional upgrade note, embeds, credits and reviews, then a
 * status line and footer buttons. The public entry points (chain device, remix parent, installed
 * entry, store product) each build a ModuleRef and look up an installed entry, then all funnel
 * into Show. Show calls Close first, so a new panel always replaces the old one. Static fields
 * hold the live modal and the preview state: Header writes them, PreviewAsync and ShowPlayButton
 * read them after an asynchronous store lookup, and Close clears the elements. Store-dependent
 * results (price, demo button, install outcome) arrive later and are written into the empty status
 * line created at the bottom of the stack.
 */
using System;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace RalriTor
{
    /// <summary>
    /// What a module is and what it says it may do, opened for a chain device, a remix, an installed
    /// module or a store product. One panel, whatever opened it; it offers an upgrade or a pin when a
    /// newer version was delivered, and explains a refusal when there is one.
    /// </summary>
    static class ModuleAboutModal
    {
        /// <summary>
        /// The open modal, or null when none is shown. Show replaces it and Close kills it and
        /// nulls it.
        /// </summary>
        static GustUI.Elements.ModalWindowElement? live;
        /// <summary>
        /// Demo play button on the art tile. It is created only after the demo URL arrives, and a
        /// non-null value stops ShowPlayButton from adding a second one.
        /// </summary>
        static BasicButtonElement? playButton;
        /// <summary>
        /// Product code of the panel last built by Header. PreviewAsync compares against it to drop
        /// lookups for a panel that has since been replaced by another product, and Close uses it
        /// to decide whether to stop playback. Close does not clear it; the next Header overwrites
        /// it.
        /// </summary>
        static string? playFlc;
        static string? playName;
        static string? playUrl;
        /// <summary>
        /// Art frame that receives the play button; Close nulls it, which stops a late
        /// ShowPlayButton from attaching to a discarded panel.
        /// </summary>
        static Element? playArt;

        const float Width = 640f;
        const float ArtBox = 132f;
        /// <summary>
        /// Height that CardGridLayout gives for a 132-wide tile, so the art box keeps the card
        /// grid's proportions.
        /// </summary>
        static float ArtTall => CardGridLayout.HeightFor(ArtBox);
        const float Gap = 14f;

        /// <summary>
        /// Status and badge tones: green for success, amber for warnings and refusals, red for
        /// failures.
        /// </summary>
        static readonly Color GoodText = new(0x78, 0xd2, 0x8c);
        static readonly Color WarnText = new(0xeb, 0xb4, 0x5a);
        static readonly Color BadText = new(0xe1, 0x78, 0x78);

        /// <summary>
        /// Read from the theme on each access rather than stored once; they are usually passed on
        /// as lambdas to text elements.
        /// </summary>
        static Color BodyText => StaticResources.Theme.BodyText;
        static Color DimText => StaticResources.Theme.SecondaryText;

        /// <summary>The about panel for a chain device.</summary>
        internal static void ShowFor(WindowElement window, ChainDevice device, string? refusalReasonKey = null)
        {
            // A null device and a device without a module reference both end here. The message
            // goes to the status bar and no panel opens.
            var reference = device?.Ref;
            if (reference is null)
            {
                StatusBar.ShowTransient("This device's graph lives in your song — there is nothing to license.");
                return;
            }

            // The installed entry may be null, and that later decides whether the footer offers
            // Get or Upgrade/Keep.
            Show(window, reference, device, Data.ModuleGate.EntryFor(reference), refusalReasonKey);
        }

        /// <summary>
        /// The derivation's own About — keyed by the carried parent reference. Its text is the
        /// parent's, stated in canonical wording.
        /// </summary>
        internal static void ShowForRemix(WindowElement window, ModuleRef parent, string? refusalReasonKey = null)
        {
            // A missing parent opens nothing and shows no message.
            if (parent is null)
                return;

            // No device is passed, so Upgrade/Keep never appear here. The note names the parent
            // and its author, falling back to "its author" when the name is blank, and appends the
            // parent's terms.
            Show(window, parent, null, Data.ModuleGate.EntryFor(parent), refusalReasonKey, null, $"This is your remix of {parent.Name} by {(string.IsNullOrWhiteSpace(parent.AuthorName) ? "its author" : parent.AuthorName)}. The graph is yours; these are the terms it was made under. {ModuleRemix.Terms(parent)}");
        }

        /// <summary>
        /// About a module the session does not hold (gallery, library view). There is no chain
        /// device to upgrade or to pin, so Upgrade/Keep are omitted.
        /// </summary>
        internal static void ShowFor(WindowElement window, InstalledModuleEntry? entry, int? version = null, string? refusalReasonKey = null)
        {
            if (entry is null)
                return;

            // The explicit version wins; otherwise the entry's latest compatible version is shown.
            var stated = version ?? entry.LatestCompatible;
            // When the entry does not carry that version (for example version 5 asked for while
            // the entry holds 1 to 3), a bare reference is built with identity fields only. It
            // leaves Version and Permissions at their defaults; otherwise ToRef fills them for the
            // stated version.
            ModuleRef reference = entry.FindVersion(stated) is null ? new ModuleRef {
                ProductCode = entry.Flc,
                ProductId = entry.ProductId,
                ModuleId = entry.ModuleId,
                Name = entry.Name,
                AuthorName = entry.AuthorName,
                Kind = entry.Kind,
            } : entry.ToRef(stated);
            // The entry is passed as given, not looked up again through ModuleGate.
            Show(window, reference, null, entry, refusalReasonKey);
        }

        /// <summary>
        /// About for a store product the device does not hold. The store fact supplies the
        /// permission declaration.
        /// </summary>
        internal static void ShowFor(WindowElement window, SelbevexCentral.ModuleProductInfo? product)
        {
            // A null product or a product without store details opens nothing.
            if (product?.Product is null)
                return;

            // ModuleId falls back to Guid.Empty and Version to 0 when the store omits them. Kind
            // becomes Effect only for "effect" in any letter case; any other value, including
            // null, gives Generator. Missing permissions become an empty ModulePermissions.
            ModuleRef reference = new()
            {
                ProductCode = product.Flc,
                ProductId = product.Product.Id,
                ModuleId = product.Product.ModuleId ?? Guid.Empty,
                Version = product.Versions?.Current ?? 0,
                Name = product.Name,
                AuthorName = product.Author?.Name ?? "",
                Kind = string.Equals(product.Product.Kind, "effect", StringComparison.OrdinalIgnoreCase)
                    ? ChainDeviceKind.Effect : ChainDeviceKind.Generator,
                Permissions = product.Permissions ?? new ModulePermissions(),
            };

            // The store description is passed as the override, so Show skips reading a bundle
            // manifest, and lineage, embeds and credits stay empty for this panel.
            Show(window, reference, null, Data.ModuleGate.EntryFor(reference), null, product.Product.Description);
        }

        /// <summary>
        /// Open — or refresh — the panel for a device that cannot be materialized, saying why.
        /// </summary>
        internal static void Refuse(WindowElement window, ChainDevice device, string reasonKey)
        {
            // Because Show closes any open panel first, calling this again rebuilds the panel with
            // the new reason instead of stacking a second one.
            ShowFor(window, device, reasonKey);
        }

        /// <summary>Dismisses the panel *without* touching the patch — "Remove it" lives elsewhere.</summary>
        internal static void Close()
        {
            // The handler is unsubscribed first, so a later player change cannot restyle a
            // discarded button. Playback is stopped only when it is this panel's product; other
            // previews keep playing.
            Data.ModulePreviewPlayer.Changed -= SyncPlayButton;
            if (playFlc is not null && Data.ModulePreviewPlayer.IsPlaying(playFlc))
                Data.ModulePreviewPlayer.Stop();
            playButton = null;
            playArt = null;
            // Kill removes the modal from its window. Nulling it makes the reviews' window lookup
            // return null afterwards.
            live?.Kill();
            live = null;
        }

        static void Show(WindowElement window, ModuleRef reference, ChainDevice? device, InstalledModuleEntry? entry, string? refusalReasonKey, string? descriptionOverride = null, string? remixNote = null)
        {
            // Without a window to attach to or a reference to describe, nothing is built and the
            // open panel is left as it is.
            if (window is null || reference is null)
                return;
            // Clears the previous panel and its preview wiring before Header overwrites the shared
            // play fields.
            Close();

            // A device's own decision is preferred, because it can reflect state the bare
            // reference does not carry.
            var decision = device is not null ? Data.ModuleGate.For(device) : Data.ModuleGate.For(reference);
            // A derivation's own description is never borrowed from a delivered edition under that
            // same code — that code is a parent's, not this recipe.
            var manifest = descriptionOverride is null ? ManifestFor(entry, reference.Version) : null;
            // An override replaces the manifest description; when neither exists, the header shows
            // no description line.
            var description = descriptionOverride ?? manifest?.Description;

            var stack = new VerticalStackElement { Spacing = 8f };
            // Fixes the stack at 640 wide; every child below is built to that width.
            stack.Set<GustUI.Traits.SizeTrait>(new TVVector(Width, 0f));

            // The refusal leads the panel. Grace is passed as whole days, truncated by the int
            // cast, so 7.9 days becomes 7.
            if (!string.IsNullOrEmpty(refusalReasonKey))
                stack.AddChild(Paragraph(
                    ModuleWording.Reason(refusalReasonKey, reference.Name, reference.AuthorName, (int)ModuleAccess.Grace.TotalDays),
                    WarnText, StaticResources.Theme.UiFontSecondary, Width), "refusal");

            if (!string.IsNullOrEmpty(remixNote))
                stack.AddChild(Paragraph(remixNote, () => BodyText, StaticResources.Theme.UiFontSecondary, Width), "remix-note");

            // The order of the AddChild calls is the top-to-bottom order of the panel.
            stack.AddChild(Header(reference, entry, decision, device, description, manifest), "header");

            stack.AddChild(SectionHeader("What you can do"), "matrix-header");
            // The matrix is built from the reference's permissions and the decision computed
            // above.
            var matrix = ModulePermissionsMatrix.Build(Width, reference.Permissions, decision, reference.Name, reference.AuthorName);
            stack.AddChild(matrix.Root, "matrix");

            AddUpgradeNote(stack, reference, entry);
            AddEmbeds(stack, manifest);
            AddCredits(stack, manifest);
            AddReviews(stack, reference);
            AddPresetPacksSeam(stack);

            // Starts empty and dim. Actions and the async lookups keep this instance and later
            // write price, install or error text into it.
            var status = Paragraph("", () => DimText);
            stack.AddChild(status, "status");

            // The modal is 680 wide, 40 more than the stack. Its height is the stack's height
            // measured at this point plus 130.
            live = new ModalWindowElement(
                "About this module",
                stack,
                Actions(window, reference, entry, decision, device, status),
                null,
                new TVVector(Width + 40f, stack.GetSize().Y + 130f),
                true, false, true, null, false, true)
            {
                // Closing from the modal's own chrome runs the same cleanup as the Close button,
                // including stopping this product's preview.
                OnCloseRequested = Close
            };
            // Added under a fixed key; Close always runs before this, so no earlier panel is still
            // attached.
            window.AddChild(live, "moduleAbout");
        }

        // ----- header -----------------------------------------------------------------------------

        static Element Header(ModuleRef reference, InstalledModuleEntry? entry, ModuleAccessDecision decision, ChainDevice? device, string? description, ModuleBundleManifest? manifest)
        {
            // Transparent container, first sized to the art box and resized at the end to fit the
            // taller of the art and the text column.
            var head = new FilledRectangleElement(0, 0, (int)Width, (int)ArtTall, new TVFillSolidColor(Color.Transparent));

            // Resets the shared preview state for this panel. playUrl and playButton are cleared
            // so that only a later demo lookup can add the button.
            playArt = Art(reference, entry);
            playFlc = reference.ProductCode;
            playName = reference.Name;
            playUrl = null;
            playButton = null;
            head.AddChild(playArt, "art");

            // 640 − 132 − 14 = 494 pixels for the text column to the right of the art.
            const float textWidth = Width - ArtBox - Gap;
            var text = new VerticalStackElement { Spacing = 4f };
            text.Set<GustUI.Traits.PositionTrait>(new TVVector(ArtBox + Gap, 0f));
            text.Set<GustUI.Traits.SizeTrait>(new TVVector(textWidth, 0f));

            text.AddChild(Line(reference.Name, () => BodyText, textWidth, StaticResources.Theme.UiFontSecondary), "name");
            text.AddChild(Badges(ModuleAbout.Badges(reference, entry?.Versions, decision, device?.BypassReason), textWidth), "badges");
            // Reads as "Effect · by Name · CODE"; a blank author shows as "unknown".
            text.AddChild(Line((reference.Kind == ChainDeviceKind.Effect ? "Effect" : "Generator") + " · by " + (string.IsNullOrWhiteSpace(reference.AuthorName) ? "unknown" : reference.AuthorName) + " · " + reference.ProductCode, () => DimText, textWidth), "who");
            if (!string.IsNullOrWhiteSpace(description))
                text.AddChild(Paragraph(description!, BodyText, width: textWidth), "description");
            text.AddChild(Paragraph(Facts(reference, manifest), DimText, width: textWidth), "facts");

            head.AddChild(text, "text");
            // A long description can make the text column taller than the art, and the header
            // grows to match.
            head.Set<GustUI.Traits.SizeTrait>(new TVVector(Width, Math.Max(ArtTall, text.GetSize().Y)));
            return head;
        }

        static Element Art(ModuleRef reference, InstalledModuleEntry? entry)
        {
            // The placeholder tile is coloured from the product code, with the module name drawn
            // near its bottom edge.
            var frame = new FilledRectangleElement(0, 0, (int)ArtBox, (int)ArtTall, new TVFillSolidColor(Data.PackArt.TileColour(reference.ProductCode, 0.42f)));

            var label = new TextElement { WordWrap = true };
            label.Set<GustUI.Traits.PositionTrait>(new TVVector(10f, ArtTall - 52f));
            label.Set<GustUI.Traits.SizeTrait>(new TVVector(ArtBox - 20f, 44f));
            label.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSecondary);
            label.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(Color.White * 0.92f));
            label.Set<GustUI.Traits.TextTrait>(new TVText(reference.Name ?? ""));
            frame.AddChild(label, "label");

            // The returned version is the edition the art really came from, so fallback art is
            // cached under that edition. For example, v2 without art and latest-compatible v4 with
            // art gives the key "FLC:4".
            var (bytes, version) = ArtBytes(entry, reference.Version);
            // ArtBytes returns non-null bytes only when entry is non-null, which is what the !
            // here relies on.
            if (bytes is not null)
                Data.PackArt.RequestBytes(entry!.Flc + ":" + version, bytes, texture =>
                {
                    // The texture may arrive after the panel is gone; a frame with no parent is
                    // ignored.
                    if (frame.Parent is null)
                        return;
                    var image = new GustUI.Elements.ImageElement(texture, GustUI.Elements.ImageScaleMode.Cover);
                    image.Set<GustUI.Traits.PositionTrait>(new TVVector(0f, 0f));
                    image.Set<GustUI.Traits.SizeTrait>(new TVVector(ArtBox, ArtTall));
                    // The name label is removed, and the image covers the whole box in its place.
                    label.Kill();
                    frame.AddChild(image, "image");
                });
            return frame;
        }

        static (byte[]? Bytes, int Version) ArtBytes(InstalledModuleEntry? entry, int version)
        {
            if (entry is null)
                return (null, 0);
            // Only sealed-package and invalid-operation failures are turned into "no art". Other
            // exceptions propagate to Show.
            try { return ArtBytesFrom(entry, version); }
            catch (Exception x) when (x is SealedPackageException or InvalidOperationException)
            {
                Console.WriteLine($"[modules] about: no art for {entry.Flc}: {x.Message}");
                return (null, 0);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static (byte[]? Bytes, int Version) ArtBytesFrom(InstalledModuleEntry entry, int version)
        {
            // Open can throw; the two exception types caught by ArtBytes end up there.
            var opened = Data.InstalledModules.Current.Open(entry.Flc);
            // Only that edition's own art is its box: a shared picture would stand for a tone it was not built
            // for; an edition without art falls back to the latest compatible one, then to its tile's colour.
            var carried = opened.Bundle.FindVersion(version);
            // Example: asked for v3 and v3 carries art, so (art, 3) is returned. If v3 has none
            // and latest compatible v4 does, (art, 4) is returned. If neither has art, (null, 0)
            // leaves the coloured tile.
            if (carried?.Art is { Length: > 0 })
                return (carried.Art, carried.N);
            carried = opened.Bundle.FindVersion(entry.LatestCompatible);
            if (carried?.Art is { Length: > 0 })
                return (carried.Art, carried.N);
            return (null, 0);
        }

        /// <summary>
        /// Lays chips left to right in a 20-high row. Each chip is its text width plus 14, with 6
        /// between chips. The first chip that does not fit ends the row, so any later, shorter
        /// badges are dropped too. Example at width 494: chips of 200 and 200 leave x at 412, and a
        /// 90-wide third chip would reach 502, so it and all after it are skipped.
        /// </summary>
        static Element Badges(System.Collections.Generic.IReadOnlyList<ModuleBadge> badges, float width)
        {
            var row = new FilledRectangleElement(0, 0, (int)width, 20, new TVFillSolidColor(Color.Transparent));
            float x = 0f;
            foreach (var badge in badges)
            {
                var font = StaticResources.Theme.UiFontSmall;
                float chipWidth = GustUI.Elements.TextElement.Measure(badge.Text, font).X + 14f;

                if (x + chipWidth > width)
                    break;

                var tone = Tone(badge.Tone);

                // The fill is the tone at 30% and the border at 55%; the label text uses the full
                // tone.
                var chip = new FilledRectangleElement((int)x, 0, (int)chipWidth, 19, new TVFillRoundedColor { Color = tone * 0.30f, Radius = 0, BorderColor = tone * 0.55f, BorderSize = 1 });
                // x increases with every chip, so keys built from it never repeat within the row.
                row.AddChild(chip, "chip" + x);

                var label = new TextElement { WordWrap = false };
                label.Set<GustUI.Traits.PositionTrait>(new TVVector(x, 1f));
                label.Set<GustUI.Traits.SizeTrait>(new TVVector(chipWidth, 17f));
                label.Set<GustUI.Traits.FontTrait>(font);
                label.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(tone));
                label.Set<GustUI.Traits.HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = GustUI.TraitValues.HorizontalAlignment.Center });
                label.Set<GustUI.Traits.TextTrait>(new TVText(badge.Text));
                row.AddChild(label, "chipText" + x);

                x += chipWidth + 6f;
            }
            return row;
        }

        /// <summary>
        /// Produces one dim line: any lineage entries, then usage tier and attribution, joined with
        /// "  ·  ".
        /// </summary>
        static string Facts(ModuleRef reference, ModuleBundleManifest? manifest)
        {
            var facts = new System.Collections.Generic.List<string>();

            foreach (var line in Lineage(reference, manifest))
                facts.Add(line);

            // Without permissions, the tier value 6 is used and attribution reads as not required.
            var tier = (LicenceTier)(reference.Permissions?.UsageTier ?? 6);
            facts.Add("Usage: " + LicenceInfo.ShortName(tier));
            facts.Add(reference.Permissions?.AttributionRequired ?? false ? "Attribution required" : "Attribution not required");

            return string.Join("  ·  ", facts);
        }

        /// <summary>
        /// Authorship made visible, never assumed: what a remix started from (its direct parent),
        /// and the original it ultimately traces to when that differs.
        /// </summary>
        static System.Collections.Generic.List<string> Lineage(ModuleRef reference, ModuleBundleManifest? manifest)
        {
            // Only a manifest that names a parent produces lines.
            var lines = new System.Collections.Generic.List<string>();
            var parent = manifest?.RemixOf;
            if (parent is null)
                return lines;

            lines.Add($"Remix of {parent.Name} by {parent.AuthorName}");

            var original = parent;
            // Seeded with this module's code and its parent's, so a chain that loops back to
            // either stops.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { reference.ProductCode, parent.ProductCode };
            // Walks up through installed ancestors' manifests at most 8 steps. It stops at the
            // first ancestor that is not a remix, whose manifest cannot be read, or whose code was
            // already seen. Example: C remixes B and B remixes A, giving "Remix of B by …" and
            // then "originally A by …".
            for (int depth = 0; depth < 8; depth++)
            {
                var earlier = ManifestFor(Data.InstalledModules.Current.Find(original.ProductCode), original.Version)?.RemixOf;
                if (earlier is null || !seen.Add(earlier.ProductCode))
                    break;
                original = earlier;
            }

            // When the walk never got past the parent, only the "Remix of" line is shown.
            if (!string.Equals(original.ProductCode, parent.ProductCode, StringComparison.OrdinalIgnoreCase))
                lines.Add($"originally {original.Name} by {original.AuthorName}");

            return lines;
        }

        /// <summary>The changelog of the newer version that upgrading would bring.</summary>
        static void AddUpgradeNote(VerticalStackElement stack, ModuleRef reference, InstalledModuleEntry? entry)
        {
            // The newest usable version is computed before the null check, so HighestUsable also
            // receives null versions. The note appears only when an installed entry offers a
            // version above the one referenced, for example v3 over v2.
            int newer = ModuleAbout.HighestUsable(entry?.Versions);
            if (entry is null || newer <= reference.Version)
                return;

            var delivered = entry.FindVersion(newer);
            stack.AddChild(SectionHeader($"Version {newer} changes the interface"), "upgrade-header");
            stack.AddChild(Paragraph(string.IsNullOrWhiteSpace(delivered?.Changelog) ? "Its author published no note about what changed." : delivered!.Changelog, () => BodyText, width: Width), "upgrade-note");
            // Describes how Upgrade behaves; the text itself performs nothing.
            stack.AddChild(Paragraph("Upgrading is an explicit, undoable step: knob positions travel by slot, and anything whose slot no longer exists is reported rather than dropped quietly.", () => DimText, width: Width), "upgrade-hint");
        }

        static void AddEmbeds(VerticalStackElement stack, ModuleBundleManifest? manifest)
        {
            // With no manifest or no embeds, the section and its header are both left out.
            if (manifest is null || manifest.Embeds is null || manifest.Embeds.Count == 0)
                return;
            stack.AddChild(SectionHeader("Built on"), "embeds-header");
            foreach (var embed in manifest.Embeds)
                stack.AddChild(Paragraph("• " + (string.IsNullOrWhiteSpace(embed.Name) ? "(unnamed module)" : embed.Name), () => BodyText, width: Width), $"embed-{embed.ModuleId:N}");
        }

        static void AddCredits(VerticalStackElement stack, ModuleBundleManifest? manifest)
        {
            if (manifest is null || manifest.Credits is null || manifest.Credits.Count == 0)
                return;
            stack.AddChild(SectionHeader("Credits inside it"), "credits-header");
            // Author and licence parts are added only when present. Rows are keyed by remote id
            // plus title.
            foreach (var credit in manifest.Credits)
                stack.AddChild(Paragraph("• " + credit.Title + (string.IsNullOrWhiteSpace(credit.Author) ? "" : " by " + credit.Author) + (string.IsNullOrWhiteSpace(credit.LicenceName) ? "" : " — " + credit.LicenceName), () => BodyText, width: Width), "credit-" + credit.RemoteId + credit.Title);
        }

        static void AddReviews(VerticalStackElement stack, ModuleRef reference)
        {
            // Without a product code there is nothing to fetch reviews for, so the header is left
            // out too.
            if (string.IsNullOrWhiteSpace(reference?.ProductCode))
                return;

            stack.AddChild(SectionHeader("Reviews"), "reviews-header");
            stack.AddChild(
                ReviewsSection.Build(
                    Width,
                    reference.ProductCode,
                    reference.Name,
                    reference.Version > 0 ? reference.Version : null,
                    () => live?.Parent as WindowElement),
                "reviews");
        }

        static void AddPresetPacksSeam(VerticalStackElement stack)
        {
        }

        static System.Collections.Generic.List<BasicButtonElement> Actions(
            WindowElement window, ModuleRef reference, InstalledModuleEntry? entry,
            ModuleAccessDecision decision, ChainDevice? device, TextElement status)
        {
            // Builds the footer buttons in order: the Upgrade/Keep pair or Get (or neither), then
            // Open store page, Report and Close.
            var buttons = new System.Collections.Generic.List<BasicButtonElement>();
            int newer = ModuleAbout.HighestUsable(entry?.Versions);
            // Started without awaiting; its exceptions are caught and logged inside, and the
            // discard only drops the task.
            _ = PreviewAsync(reference);

            // Upgrade/Keep need a device, so panels for remixes, gallery entries and store
            // products never offer them. An installed entry with no newer version gets neither
            // pair nor Get.
            if (entry is not null && newer > reference.Version && device is not null)
            {
                buttons.Add(Button($"Upgrade to v{newer}…", primary: true, _ => Upgrade(device, entry, newer, status)));
                buttons.Add(Button($"Keep v{reference.Version}", primary: false, _ => Keep(device, status)));
            }
            else if (entry is null)
            {
                var get = Button("Get it…", primary: true, _ => Get(reference, status));
                buttons.Add(get);
                // Relabels this Get button once the store replies; until then it reads "Get it…".
                _ = PriceAsync(reference, get, status);
            }

            buttons.Add(Button("Open store page", primary: false, _ => ServicesTab.OpenUrl(Data.ModuleStoreClient.PageUrl(reference.ProductCode))));

            // Opens the same store page as the button above; the tooltip explains why.
            var report = Button("Report", primary: false, _ => ServicesTab.OpenUrl(Data.ModuleStoreClient.PageUrl(reference.ProductCode)));
            TooltipElement.Attach(report, $"Opens the store page for {reference.Name}, where a module can be reported to selbevex central.");
            buttons.Add(report);
            buttons.Add(Button("Close", primary: false, _ => Close()));
            return buttons;
        }

        /// <summary>
        /// After the store replies, the Get button becomes "Buy Ʃx.xx" when buying is possible, or
        /// "Install it" when it can install now; otherwise it keeps "Get it…". The status line gets
        /// the resolver's detail. A failure is only logged, leaving button and status unchanged.
        /// </summary>
        static async Task PriceAsync(ModuleRef reference, BasicButtonElement? button, TextElement status)
        {
            try
            {
                var facts = await Data.ModuleStoreClient.FactsAsync();
                var requirement = ModuleResolver.Resolve(reference, facts(reference.ProductCode), Data.ModuleStoreClient.SignedIn, AppVersion.Display);
                if (button is null || status is null)
                    return;

                if (requirement.CanBuy)
                    button.Set<GustUI.Traits.TextTrait>(new TVText("Buy " + Price(requirement.Facts.Price)));
                else if (requirement.CanInstallNow)
                    button.Set<GustUI.Traits.TextTrait>(new TVText("Install it"));

                SetStatus(status, Detail(requirement), () => DimText);
            }
            catch (Exception x)
            {
                Console.WriteLine($"[modules] about: store lookup failed: {x.Message}");
            }
        }

        /// <summary>
        /// Any state not listed gives an empty status. NeedsPurchase reads Facts with !, so that
        /// state expects store facts to be present.
        /// </summary>
        static string Detail(ModuleRequirement requirement) => requirement.State switch
        {
            ModuleResolutionState.Owned => "You own this — it will install here.",
            ModuleResolutionState.Free => "Free — claiming it installs it here.",
            ModuleResolutionState.NeedsPurchase => $"{Price(requirement.Facts!.Price)} on the store.",
            ModuleResolutionState.CanRenderWithoutThis => "You can hear it in this song without a licence.",
            ModuleResolutionState.SignInRequired => "Sign in to selbevex central to check for your licence.",
            ModuleResolutionState.Retired => "Removed from selbevex central.",
            ModuleResolutionState.AppTooOld => "Needs a newer ralritor.",
            ModuleResolutionState.Unavailable => "The store has nothing to say about it right now.",
            _ => "",
        };

        static async Task PreviewAsync(ModuleRef reference)
        {
            try
            {
                var facts = await Data.ModuleStoreClient.FactsAsync();
                // Drops the result when the panel now shows a different product. A reopened panel
                // for the same product still accepts it.
                if (reference.ProductCode == playFlc)
                    ShowPlayButton(facts(reference.ProductCode)?.DemoUrl);
            }
            catch (Exception x)
            {
                Console.WriteLine($"[modules] about: preview lookup failed: {x.Message}");
            }
        }

        static void ShowPlayButton(string? demoUrl)
        {
            // Gives up when there is no demo URL, when the art is gone because the panel closed,
            // or when a button already exists.
            if (string.IsNullOrWhiteSpace(demoUrl) || playArt is null || playButton is not null)
                return;

            playUrl = demoUrl;
            // A 26×26 round button, 8 pixels in from the art's bottom-right corner: x = 132 − 34 =
            // 98. A click toggles the preview using the shared fields.
            playButton = new BasicButtonElement(
                GustUI.UIFont.Icon(GustUI.UIFont.Symbol.Play), Color.White,
                new TVFillRoundedColor { Color = Color.Black * 0.66f, Radius = 13, BorderColor = Color.White * 0.35f, BorderSize = 1 },
                new TVVector(ArtBox - 26f - 8f, ArtTall - 26f - 8f), new TVVector(26f, 26f),
                new TVEvent<ClickEventArgs>(_ => Data.ModulePreviewPlayer.Toggle(playFlc!, playUrl!, playName)))
            { Depth = 3, SwallowsPointer = true };
            playButton.Set<GustUI.Traits.FontTrait>(GustUI.Resources.StaticResources.Theme.SymbolFont);
            playArt.AddChild(playButton, "play");

            // Removing before adding keeps exactly one subscription when the button is built
            // again. The immediate sync shows pause if this product is already playing.
            Data.ModulePreviewPlayer.Changed -= SyncPlayButton;
            Data.ModulePreviewPlayer.Changed += SyncPlayButton;
            SyncPlayButton();
        }

        /// <summary>
        /// Shows pause while this panel's product plays and play otherwise. It does nothing once
        /// Close has nulled the button.
        /// </summary>
        static void SyncPlayButton()
        {
            if (playButton is null)
                return;
            playButton.Set<GustUI.Traits.TextTrait>(new TVText(GustUI.UIFont.Icon(
                Data.ModulePreviewPlayer.IsPlaying(playFlc)
                    ? GustUI.UIFont.Symbol.PauseCircle : GustUI.UIFont.Symbol.Play)));
        }

        /// <summary>
        /// Two decimals in invariant culture with a Ʃ prefix, so 4.5 becomes "Ʃ4.50" whatever the
        /// user's locale.
        /// </summary>
        static string Price(decimal price) => "Ʃ" + price.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// async void, as a click handler; every exception after the first await is caught and
        /// turned into status text. Unlike the price lookup, it asks for facts with true.
        /// </summary>
        static async void Get(ModuleRef reference, TextElement status)
        {
            SetStatus(status, "Asking the store…", () => DimText);

            try
            {
                var facts = await Data.ModuleStoreClient.FactsAsync(true);
                var requirement = ModuleResolver.Resolve(reference, facts(reference.ProductCode), Data.ModuleStoreClient.SignedIn, AppVersion.Display);

                // When the module can be neither installed nor claimed from here, the store page
                // is opened instead.
                if (!requirement.CanInstallNow && !requirement.CanClaim)
                {
                    ServicesTab.OpenUrl(Data.ModuleStoreClient.PageUrl(reference.ProductCode));
                    SetStatus(status, $"Opened the store page for {requirement.Name}.", () => DimText);
                    return;
                }

                // A null result means the install succeeded; any other string is shown in red as
                // the refusal.
                var refusal = await Data.ModuleStoreClient.InstallAsync(requirement);
                SetStatus(status, refusal ?? $"{requirement.Name} is installed. Reopen the song to hear it.", refusal is null ? GoodText : BadText);
            }
            catch (Exception x)
            {
                SetStatus(status, ServiceBase.Describe(x), BadText);
            }
        }

        /// <summary>Upgrade in place, saying why when the new version cannot be materialized.</summary>
        static void Upgrade(ChainDevice device, InstalledModuleEntry entry, int version, TextElement status)
        {
            // Without an open song or a device reference, nothing changes.
            var song = Data.SongRepository.Song;
            if (song is null || device?.Ref is null)
                return;

            var previous = device.Ref;
            // Moves to the new version and clears any pin, then tries to build the device from it.
            // On failure the previous reference is restored, so the device is left exactly as it
            // was.
            device.Ref = device.Ref with { Version = version, PinPolicy = ModulePinPolicy.None };
            string? refusal;
            if (!Data.InstalledModules.Current.TryMaterialize(device, out refusal))
            {
                device.Ref = previous;
                SetStatus(status, refusal ?? "Could not upgrade.", BadText);
                return;
            }

            // Only after a successful build: the bypass is cleared, the credit recorded and the
            // song marked changed.
            device.BypassReason = null;
            Data.SongModuleGate.RecordCredit(song, device.Ref);
            Data.SongRepository.MarkSongDirty();
            SetStatus(status, $"Upgraded to v{version}.", GoodText);
            StatusBar.ShowTransient($"{entry.Name} upgraded to v{version}");
        }

        static void Keep(ChainDevice device, TextElement status)
        {
            if (device?.Ref is null)
                return;

            // Keeps the current version and only changes the pin policy. The song is marked
            // changed so the pin is saved.
            device.Ref = device.Ref with { PinPolicy = ModulePinPolicy.Pinned };
            Data.SongRepository.MarkSongDirty();
            SetStatus(status, $"Pinned to v{device.Ref.Version}.", () => DimText);
        }

        /// <summary>
        /// Null entry means no manifest. Sealed or invalid bundles are logged and give null; other
        /// exceptions propagate.
        /// </summary>
        static ModuleBundleManifest? ManifestFor(InstalledModuleEntry? entry, int version)
        {
            if (entry is null)
                return null;
            try { return ManifestFrom(entry, version); }
            catch (Exception x) when (x is SealedPackageException or InvalidOperationException)
            {
                // A dead bundle simply does not open, and the facts line says nothing.
                Console.WriteLine($"[modules] about: {entry.Flc} would not open: {x.Message}");
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static ModuleBundleManifest? ManifestFrom(InstalledModuleEntry entry, int version)
        {
            var opened = Data.InstalledModules.Current.Open(entry.Flc);
            // Uses the requested edition, else the latest compatible one. When that edition's
            // manifest reads as null, the bundle-level manifest is used.
            var carried = opened.Bundle.FindVersion(version) ?? opened.Bundle.FindVersion(entry.LatestCompatible);
            return ModuleBundle.ReadManifest(carried?.ManifestJson) ?? ModuleBundle.ReadManifest(opened.Bundle.ManifestJson);
        }

        /// <summary>
        /// Any tone without its own colour, including future ones, falls back to the dim text
        /// colour.
        /// </summary>
        static Color Tone(ModuleBadgeTone tone) => tone switch
        {
            ModuleBadgeTone.Good => GoodText,
            ModuleBadgeTone.Warn => WarnText,
            ModuleBadgeTone.Bad => BadText,
            _ => DimText,
        };

        // ----- element helpers ---------------------------------------------------------------------

        static BasicButtonElement Button(string text, bool primary, Action<ClickEventArgs> onClick)
        {
            // Primary buttons use white text on positive fill states; the rest use body text on
            // neutral ones. Every button gets the footer size.
            var button = new BasicButtonElement(
                text,
                () => primary ? Color.White : BodyText,
                new TVSmartFill { States = primary ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
                position: new TVVector(0f, 0f),
                size: ModalButtons.Footer,
                new TVEvent<ClickEventArgs>(args => onClick(args)));
            button.Set<GustUI.Traits.FontTrait>(StaticResources.Theme.UiFontSecondary);
            return button;
        }

        /// <summary>
        /// Upper-cased with the invariant culture, in the small dim font, across the full panel
        /// width.
        /// </summary>
        static TextElement SectionHeader(string text) => Line(text.ToUpperInvariant(), () => DimText, Width, StaticResources.Theme.UiFontSmall);

        static TextElement Line(string text, System.Func<Color> colour, float width, TVFont? font = null)
        {
            // The provisional 22-pixel height is replaced with the measured height once the text
            // is set, so the stack spaces rows by their real size. Null text becomes empty.
            var line = new TextElement { WordWrap = false };
            line.Set<GustUI.Traits.SizeTrait>(new TVVector(width, 22f));
            line.Set<GustUI.Traits.FontTrait>(font ?? StaticResources.Theme.UiFontSmall);
            line.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(colour));
            line.Set<GustUI.Traits.TextTrait>(new TVText(text ?? ""));
            line.Set<GustUI.Traits.SizeTrait>(new TVVector(width, line.CalculatedSize().Y));
            return line;
        }

        static TextElement Paragraph(string text, System.Func<Color> colour, TVFont? font = null, float width = Width)
        {
            // Same pattern as Line but wrapped: start at 20 high, then take the measured height of
            // the wrapped text.
            var paragraph = new TextElement { WordWrap = true };
            paragraph.Set<GustUI.Traits.SizeTrait>(new TVVector(width, 20f));
            paragraph.Set<GustUI.Traits.FontTrait>(font ?? StaticResources.Theme.UiFontSmall);
            paragraph.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(colour));
            paragraph.Set<GustUI.Traits.TextTrait>(new TVText(text ?? ""));
            paragraph.Set<GustUI.Traits.SizeTrait>(new TVVector(width, paragraph.CalculatedSize().Y));
            return paragraph;
        }

        /// <summary>
        /// Fixed-colour overload; the colour is captured once, unlike the theme lambdas.
        /// </summary>
        static TextElement Paragraph(string text, Color colour, TVFont? font = null, float width = Width)
            => Paragraph(text, () => colour, font, width);

        static void SetStatus(TextElement? status, string text, System.Func<Color> colour)
        {
            // A null status is ignored. After each text change the height is measured again,
            // because the new text may wrap to more lines.
            if (status is null)
                return;
            status.Set<GustUI.Traits.ForegroundColorTrait>(new TVColor(colour));
            status.Set<GustUI.Traits.TextTrait>(new TVText(text ?? ""));
            status.Set<GustUI.Traits.SizeTrait>(new TVVector(Width, status.CalculatedSize().Y));
        }

        static void SetStatus(TextElement? status, string text, Color colour)
            => SetStatus(status, text, () => colour);
    }
}
