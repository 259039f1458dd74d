using GustUI.Elements;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// A device built from a module of your own that has since been published and is installed here: linking the copy to
/// the store module makes the device that module (at the installed version, its settings kept), so it follows the
/// module's versions and licence like any store device.
/// </summary>
public static class ModuleLinkToPublished
{
    /// <summary>What a copy can be linked to: the installed module and its version.</summary>
    public sealed record LinkOffer(InstalledModuleEntry Entry, int Version);

    /// <summary>The installed module a plain copy (no store reference) built from <paramref name="definition"/> is; null when there is none.</summary>
    public static LinkOffer? Offer(ChainDevice? device, ModuleDefinition? definition)
    {
        if (device is null || device.Ref is not null || definition is null) return null;
        var published = definition.Origin?.PublishedAs;
        var entry = InstalledModules.Current.Entries.FirstOrDefault(e => !e.IsPresetPack && !e.IsContentPack
            && (e.ModuleId == definition.Id
                || (published is not null && string.Equals(e.Flc, published.ProductCode, StringComparison.OrdinalIgnoreCase))));
        if (entry is null || entry.LatestCompatible <= 0) return null;
        int version = published is not null && entry.FindVersion(published.Version) is not null ? published.Version : entry.LatestCompatible;
        return new LinkOffer(entry, version);
    }

    /// <summary>Asks, then links the device to the offered module in one undoable step.</summary>
    public static void Ask(WindowElement window, Channel? channel, Guid deviceId, LinkOffer offer, EditHistory? history)
    {
        if (channel is null || history is null) return;
        PromptModal.AskConfirm(window, $"Link to {offer.Entry.Name} v{offer.Version}?",
            $"This device becomes {offer.Entry.Name} v{offer.Version} as installed from the store: its graph is the store's, "
            + "its settings are kept where the controls match, and it follows the module's new versions. Ctrl+Z undoes it.",
            "Link", () =>
            {
                if (ChainMath.DeviceById(channel.Chain, deviceId) is not { } device) return;
                ChainDevice linked;
                try { linked = InstalledModules.Current.CreateDevice(offer.Entry.Flc, offer.Version); }
                catch (Exception ex) when (ex is InvalidOperationException or SealedPackageException or IOException)
                {
                    Toasts.Keep($"{offer.Entry.Name} did not open: {ex.Message}", ToastKind.Problem);
                    return;
                }
                var kept = new ChainDevice { Id = device.Id, Components = SongSerializer.CloneValue(device.Components) };
                ModuleMaterializer.Materialize(kept, InstalledModules.Current.Open(offer.Entry.Flc).Definition(offer.Version)!);
                history.Do(new UpgradeModuleEdit(channel.Id, device.Id, linked.Ref!, kept.Components, kept.Wires, linked.MaxVoices,
                    "link to " + offer.Entry.Name));
                history.BreakCoalescing();
                StatusBar.ShowTransient($"Linked to {offer.Entry.Name} v{offer.Version} — Ctrl+Z undoes it");
            }, destructive: false);
    }
}
