using GustUI.Resources;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor.Data;

/// <summary>
/// The pictures of installed content packs as textures: a pack's cover, or one item's picture, decoded once from the
/// pack's stored art and kept until the packs change. Asked for on the UI thread, where textures may be made.
/// </summary>
public static class ContentPackArt
{
    private static readonly Dictionary<(Guid Pack, Guid? Item), Texture2D?> decoded = [];
    private static bool watching;

    /// <summary>The pack's cover (no <paramref name="itemId"/>) or the item's picture; null when it has none or it does not decode.</summary>
    public static Texture2D? Get(Guid packId, Guid? itemId = null)
    {
        if (!watching)
        {
            watching = true;
            InstalledContentPacks.Current.Changed += Forget;
        }
        if (decoded.TryGetValue((packId, itemId), out var known)) return known;
        Texture2D? texture = null;
        if (InstalledContentPacks.Current.LoadArt(packId, itemId) is { } bytes && StaticResources.GraphicsDevice is { } device)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                texture = Texture2D.FromStream(device, stream);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[content-art] {packId}/{itemId} did not decode: {ex.GetType().Name} {ex.Message}");
            }
        }
        decoded[(packId, itemId)] = texture;
        return texture;
    }

    // A pack installed or removed may change any picture: decode them again when next asked for. The old textures
    // are left to the rows still showing them.
    private static void Forget() => decoded.Clear();
}
