using Selbevex.Services;

namespace RalriTor.Data
{
    /// <summary>
    /// The songs that ship with ralritor. They are a song source,
    /// alongside the other services, so they list and fetch like one.
    ///
    /// They are always here and need no connection. Each carries the art id
    /// of the song it came from, so the listing can show the same art.
    ///
    /// A demo's entry path doubles as its handle, which is what lets
    /// ReadAsync find it again without the listing keeping its own map.
    /// </summary>
    public sealed class DemoLibraryService : ServiceBase, ISongStorage
    {
        /// <summary>
        /// This id is also the key under which the enabled flag is stored, and
        /// ApplyFirstRunDefaults names it. Renaming it leaves a flag saved under the old id with no
        /// effect.
        /// </summary>
        public const string ServiceId = "demos";

        // The Guid is the art id of the song a demo came from; empty where
        // it has none.
        public static readonly (string Key, string Name, string Description, System.Guid ArtProductId, string Resource)[] Bundled =
        {
            ("synth",          "Synth",        "Module synthesis from first principles", System.Guid.Empty, "demos/synth.ezproj"),
            ("thedark",        "The Dark",     "Techno, ported from a REAPER project", System.Guid.Empty, "demos/thedark.ezproj"),
            ("elevation",      "Elevation",    "122 BPM, ported from a REAPER project", System.Guid.Empty, "demos/elevation.ezproj"),
            ("too-many-chords","Too many chords","Nine voices on one row, chords drawn with per-note bend", System.Guid.Empty, "demos/too-many-chords.ezproj"),
            // The two real songs already shipped as bundled legacy books.
            ("sample",  "Sample song", "A real legacy .eez, imported live", System.Guid.Empty, "songs/demo.eez"),
            ("selbevex2", "selbevex 2.0",  "A real legacy .eez, imported live", new System.Guid("0ff733a5-10ba-4542-a28d-d598edb7078c"), "songs/selbevex2-demo.eez"),
        };

        public override string Id => ServiceId;
        public override string Name => "Demos";
        public override string Description => "The songs that ship with ralritor.";
        public override string Website => null;
        public override ServiceCapabilities Capabilities => ServiceCapabilities.Songs;
        public override IServiceAuthenticator Authenticator => null;

        /// <summary>
        /// There is nothing to reach, so connecting always succeeds at once and clears any error
        /// left from before.
        /// </summary>
        public override System.Threading.Tasks.Task ConnectAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            State = ServiceConnectionState.Connected;
            LastError = null;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Keys match ordinal and case-sensitive, so "Synth" does not find "synth". An unknown or
        /// null key gives null. The tuple comes back as a copy, so changing it does not touch
        /// Bundled.
        /// </summary>
        public static (string Key, string Name, string Description, System.Guid ArtProductId, string Resource)? Find(string key)
        {
            foreach (var demo in Bundled)
                if (string.Equals(demo.Key, key, System.StringComparison.Ordinal)) return demo;
            return null;
        }

        /// <summary>
        /// True when a demo resource is an ez3 .eez rather than an selbevex
        /// .ezproj.
        /// </summary>
        public static bool IsLegacyDemo(string key) =>
            Find(key) is { } demo && demo.Resource.EndsWith(".eez", System.StringComparison.OrdinalIgnoreCase);

        // ISongStorage ---------------------------------------------------------

        public System.Collections.Generic.IReadOnlyList<string> ReadableExtensions =>
            new[] { ".ezproj", ".eez" };

        /// <summary>
        /// Write, delete and folder creation all throw NotSupportedException, so this must stay
        /// Read.
        /// </summary>
        public bool ListsSongsOnly => true;
        public ListingStyle PreferredListing => ListingStyle.Grid;
        public StorageCapabilities StorageCapabilities => StorageCapabilities.Read;

        /// <summary>
        /// The path is ignored and the list is always flat, in Bundled order. Path and Handle both
        /// carry the key, so ReadAsync resolves an entry whichever of the two reaches it.
        /// </summary>
        public System.Threading.Tasks.Task<StorageListing> ListAsync(string path, System.Threading.CancellationToken cancellationToken = default)
        {
            var entries = new System.Collections.Generic.List<StorageEntry>();
            foreach (var demo in Bundled)
            {
                entries.Add(new StorageEntry
                {
                    Path = demo.Key,
                    Handle = demo.Key,
                    Name = demo.Name,
                    Description = demo.Description,
                    ArtProductId = demo.ArtProductId,
                    IsFolder = false,
                    Size = -1,
                });
            }
            return System.Threading.Tasks.Task.FromResult(new StorageListing { Entries = entries });
        }

        public System.Threading.Tasks.Task<byte[]> ReadAsync(StorageEntry entry, System.Threading.CancellationToken cancellationToken = default)
        {
            // Handle wins over Path. An entry with only Path set still resolves. A null entry
            // leaves key null, Find misses, and the message reads "(null)".
            var key = entry?.Handle ?? entry?.Path;
            if (Find(key) is not { } demo) throw new System.InvalidOperationException($"No demo called {key ?? "(null)"} ships with this build.");
            return SongRepository.FetchContentAsync(demo.Resource);
        }

        public System.Threading.Tasks.Task<byte[]> ReadAsync(StorageEntry entry, System.Action<long, long> onBytes, System.Threading.CancellationToken cancellationToken = default)
        {
            // Same lookup as the overload above, so both overloads accept and reject the same
            // entries.
            var key = entry?.Handle ?? entry?.Path;
            if (Find(key) is not { } demo) throw new System.InvalidOperationException($"No demo called {key ?? "(null)"} ships with this build.");
            return SongRepository.FetchContentAsync(demo.Resource, onBytes, cancellationToken);
        }

        public System.Threading.Tasks.Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, System.Threading.CancellationToken cancellationToken = default) =>
            throw new System.NotSupportedException("The bundled demos are read-only.");

        public System.Threading.Tasks.Task DeleteAsync(StorageEntry entry, System.Threading.CancellationToken cancellationToken = default) =>
            throw new System.NotSupportedException("The bundled demos are read-only.");

        public System.Threading.Tasks.Task CreateFolderAsync(string path, System.Threading.CancellationToken cancellationToken = default) =>
            throw new System.NotSupportedException("The bundled demos are read-only.");

        /// <summary>
        /// This checks demo keys, not resource paths, so "synth" exists and "demos/synth.ezproj"
        /// does not.
        /// </summary>
        public System.Threading.Tasks.Task<bool> ExistsAsync(string path, System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(Find(path) != null);
    }
}
