using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data
{
    /// <summary>
    /// Every image the scene and model elements can show, by id.
    ///
    /// Imported images live in the host's store under prefixed keys; images a
    /// package carries are resolved from the package seeds and module sources.
    /// </summary>
    public static class ImageAssetLibrary
    {
        const string IndexKey = "selbevex.imageAssets.index";
        const string EntryPrefix = "selbevex.imageAssets.";

        /// <summary>Generous for album art, which is the point of importing one.</summary>
        public const int MaxBytes = 1000000;

        /// <summary>One decoded texture per asset, null when it would not decode.</summary>
        static readonly Dictionary<Guid, Texture2D> textures = new();

        static List<ImageAsset> cache;

        /// <summary>Set when the stored index could not be read, so it is never overwritten with a partial list.</summary>
        static bool indexUnreadable;

        static ImageAssetLibrary()
        {
            // When the package seeds change, their textures and any failed decodes are dropped.
            PackageSeeds.Changed += _ =>
            {
                // Keys are collected first, because removing from a dictionary while enumerating
                // its keys throws.
                var stale = new List<Guid>();
                foreach (var id in textures.Keys)
                    if (PackageSeeds.Images.Owns(id) || textures[id] == null) stale.Add(id);
                foreach (var id in stale) textures.Remove(id);
            };
        }

        /// <summary>Everything imported so far, in the order it was made, read once.</summary>
        public static IReadOnlyList<ImageAsset> All()
        {
            // Loaded once; every later change goes through the cache and Persist.
            if (cache != null) return cache;
            cache = new List<ImageAsset>();

            try
            {
                var data = BrowserStore.Get(IndexKey);
                // No index means an empty library, which is not treated as unreadable.
                if (string.IsNullOrEmpty(data)) return cache;

                foreach (var entry in JsonSerializer.Deserialize<List<IndexEntry>>(data) ?? new())
                {
                    var blob = BrowserStore.Get(EntryPrefix + entry.Id);
                    // An entry whose blob is missing is skipped, and the next Persist writes an
                    // index without it.
                    if (!string.IsNullOrEmpty(blob))
                        cache.Add(new ImageAsset { Id = entry.Id, Name = entry.Name, Data = blob });
                }
                Console.WriteLine($"[images] library loaded: {cache.Count} asset(s)");
            }
            catch (Exception ex) { indexUnreadable = true; Console.WriteLine($"[images] library read failed: {ex.Message}"); }

            return cache;
        }

        /// <summary>An image by id: one imported here, or one a package carries.</summary>
        public static ImageAsset Find(Guid id)
        {
            // An imported id wins over package seeds and module sources.
            foreach (var a in All()) if (a.Id == id) return a;

            // Package bytes are base64-encoded again on every call; only the texture is cached.
            if (PackageSeeds.Images.FindById(id) is { } packaged)
                return new ImageAsset { Id = packaged.Id, Name = packaged.Name, Data = Convert.ToBase64String(packaged.Bytes) };

            if (StoreModuleSources.Image(id) is (string n, byte[] b) && n != null && b != null)
                return new ImageAsset { Id = id, Name = n, Data = Convert.ToBase64String(b) };

            return null;
        }

        /// <summary>Whether the package floor carries this one -- never a user import, which always lives in <see cref="cache"/> instead.</summary>
        public static bool IsPackageOwned(Guid id) =>
            PackageSeeds.Images.Owns(id) && !All().Any(a => a.Id == id);

        /// <summary>
        /// Store raw image bytes, returning the id that names them now.
        /// Null when the bytes are unusable: too many, or nothing at all.
        /// </summary>
        public static Guid? Import(string name, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            if (bytes.Length > MaxBytes)
            {
                Console.WriteLine($"[images] \"{name}\" is {bytes.Length} bytes; limit is {MaxBytes}");
                return null;
            }

            // Each import gets a fresh Guid, so importing the same bytes twice makes two assets.
            var asset = new ImageAsset { Name = name, Data = Convert.ToBase64String(bytes) };
            Save(asset);
            return asset.Id;
        }

        /// <summary>Add or replace an asset and persist it.</summary>
        public static void Save(ImageAsset asset)
        {
            ArgumentNullException.ThrowIfNull(asset);
            // Makes sure the stored library is loaded into the cache before it is edited.
            All();
            cache.RemoveAll(a => a.Id == asset.Id);
            // A replaced asset moves to the end of the order.
            cache.Add(asset);
            // Drops the old texture so the next Texture call decodes the new data.
            textures.Remove(asset.Id);
            Persist();
        }

        public static void Delete(Guid id)
        {
            All();
            // An unknown id changes nothing and writes nothing.
            if (cache.RemoveAll(a => a.Id == id) == 0) return;
            textures.Remove(id);
            Persist();
        }

        /// <summary>Decode an asset's texture on first use and keep it. Null when the id names nothing, which lets the image fall back to its own placeholder rather than show yesterday's picture.</summary>
        public static Texture2D Texture(Guid? id)
        {
            if (!id.HasValue) return null;
            var key = id.Value;
            if (textures.TryGetValue(key, out var cached)) return cached;

            Texture2D texture = null;
            try
            {
                var asset = Find(key);
                if (asset != null && !string.IsNullOrEmpty(asset.Data)
                    && GustUI.Resources.StaticResources.GraphicsDevice != null)
                {
                    using var stream = new MemoryStream(Convert.FromBase64String(asset.Data));
                    texture = Texture2D.FromStream(GustUI.Resources.StaticResources.GraphicsDevice, stream);
                }
            }
            catch (Exception ex) { Console.WriteLine($"[images] decode failed for {key}: {ex.Message}"); }

            textures[key] = texture; // negative results cached too, or a broken id decodes every frame
            return texture;
        }

        static void Persist()
        {
            try
            {
                var index = new List<IndexEntry>();
                foreach (var a in cache)
                {
                    index.Add(new IndexEntry { Id = a.Id, Name = a.Name });
                    // Blobs are written even when the index cannot be.
                    BrowserStore.Set(EntryPrefix + a.Id, a.Data);
                }
                // An index that failed to read is never replaced by the cache, which may hold only
                // part of it.
                if (!indexUnreadable) BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));
            }
            catch (Exception ex) { Console.WriteLine($"[images] library write failed: {ex.Message}"); }
        }

        public sealed class ImageAsset
        {
            public  Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; } = "";
            public string Data { get; set; } = ""; // base64, so the whole library is one string per key
        }

        private sealed class IndexEntry
        {
            public  Guid Id { get; set; }
            public string Name { get; set; } = "";
        }

        private static class BrowserStore
        {
            public static string Get(string key) { return DesktopStore.Get(key); }
            public static void Set(string key, string value) => DesktopStore.Set(key, value);
        }
    }
}
