using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The sealed packages that were <i>used</i>, held for the length of the grant's own term. These
/// are here rather than in the shelf because of who added them: you did not download them. They
/// are the versions the song being listened to <i>names</i>.
///
/// A second store, on purpose. Listening grants are one bundle: one song, its recorded pin, and
/// the exact directly referenced closure, with expiry.
/// </summary>
public sealed class ListenSessions
{
	/// <summary>The prefix on a listen session's <see cref="PackageSeeds"/> owner.</summary>
	public const string SeedOwnerPrefix = "listen:";

	/// <summary>The shared instance.</summary>
	public static ListenSessions Current => current ??= new ListenSessions();

	private static ListenSessions? current;

	private readonly Func<DateTimeOffset> clock;
	/// <summary>
	/// Keys compare case-insensitively, and SeedOwner upper-cases the code, so "abc" and "ABC"
	/// share one session and one seed owner.
	/// </summary>
	private readonly Dictionary<string, ListenSession> sessions = new(StringComparer.OrdinalIgnoreCase);

	public ListenSessions(Func<DateTimeOffset>? clock = null) => this.clock = clock ?? (() => DateTimeOffset.UtcNow);

	/// <summary>
	/// Fires after a session is opened or dropped.
	/// </summary>
	public event Action? Changed;

	/// <summary>The owner a given session's seeds are filed under.</summary>
	public static string SeedOwner(string flc) => SeedOwnerPrefix + (flc ?? "").ToUpperInvariant();

	/// <summary>The product codes currently held.</summary>
	public IReadOnlyList<string> Codes => sessions.Values.Select(s => s.Flc).ToList();

	public int Count => sessions.Count;

	/// <summary>
	/// Holds a session for an opened grant bundle and replaces any session already open for the
	/// same product, the way a newer grant for the same song replaces the last one.
	/// </summary>
	public ListenSession Open(OpenedSealedPackage package, string? sessionId = null, DateTimeOffset? expires = null)
	{
		ArgumentNullException.ThrowIfNull(package);

		SealedHeader header = package.Header;
		if (!header.Grant.IsListen)
		{
			throw new SealedPackageException(
				"That package is not a listen grant, so it does not belong in the listen session store.");
		}

		DateTimeOffset now = clock();
		// Expiry comes from the explicit argument first, then the grant's own expiry, then 24
		// hours from now. For example, opened at 10:00 with neither set, the session runs until
		// 10:00 the next day.
		DateTimeOffset wall = expires ?? header.Grant.Expires ?? now.AddHours(24);
		// Either check alone rejects the grant. An expiry equal to now already counts as run out.
		if (header.Grant.IsExpiredAt(now) || now >= wall)
		{
			// A grant that has run out is not a session.
			throw new SealedPackageException(
				"That listen grant has already run out. selbevex central will issue another one.");
		}

		// Carve the version lists back out of the bundle, and stamp each definition with the
		// reference of its own version number.
		SealedBundle bundle = SealedBundle.Read(package.Bundle);
		Dictionary<int, IReadOnlyList<ModuleDefinition>> byVersion = new();
		foreach (SealedBundleVersion version in bundle.Versions)
		{
			// Versions the header does not list are skipped. They get no origin stamp and are
			// never resolvable from this session.
			if (header.FindVersion(version.N) is null)
			{
				continue;
			}

			ModuleRef published = header.ToRef(version.N);
			foreach (ModuleDefinition definition in version.Definitions)
			{
				// This stamps the definitions of the bundle just read, and those same objects are
				// what gets seeded.
				definition.Origin ??= new ModuleOrigin();
				definition.Origin.PublishedAs = published;
			}

			byVersion[version.N] = version.Definitions;
		}

		InstalledModuleEntry entry = InstalledModuleEntry.FromHeader(header, now, package.Bundle.LongLength);

		ListenSession session = new(
			entry,
			header,
			bundle,
			byVersion,
			sessionId ?? header.Grant.SessionId ?? "",
			wall,
			now);

		// Clear first so a newer grant for the same product cannot leave the older one's seeded
		// entries behind.
		Drop(entry.Flc, notify: false);
		sessions[entry.Flc] = session;
		Seed(session);

		Console.WriteLine(
			$"[modules] listening to {entry.Name} ({entry.Flc}) by {entry.AuthorName}: " +
			$"{byVersion.Count} version(s), grant runs out {wall:u}");

		// There is only one notification for the replace, because the Drop above was silent.
		Changed?.Invoke();

		return session;
	}

	/// <summary>The session for <paramref name="flc"/>, or null — an expired one counts as none.</summary>
	public ListenSession? Find(string? flc)
	{
		if (string.IsNullOrWhiteSpace(flc) || !sessions.TryGetValue(flc, out ListenSession? session))
		{
			return null;
		}

		// Expiry is enforced on lookup, so every public path that goes through Find sees an
		// expired session as absent.
		if (session.IsExpiredAt(clock()))
		{
			// Drop it here rather than waiting for a timer: whoever asks gets nothing.
			Drop(session.Flc);
			return null;
		}

		return session;
	}

	/// <summary>True when a listen session is open for the device's referenced module.</summary>
	public bool IsOpen(string? flc) => Find(flc) is not null;

	/// <summary>
	/// Makes the device's chain entry real from the session's definitions, at the version the
	/// device <i>references</i> — not at whatever the bundle calls latest.
	/// </summary>
	public bool TryMaterialize(ChainDevice device, out string? reason)
	{
		ArgumentNullException.ThrowIfNull(device);
		reason = null;

		ModuleRef? moduleRef = device.Ref;
		if (moduleRef is null)
		{
			reason = "The device does not reference a store module.";
			return false;
		}

		ListenSession? session = Find(moduleRef.ProductCode);
		if (session is null)
		{
			reason = "No listen copy of " + moduleRef.Name + " is open.";
			return false;
		}

		// The pin policy can resolve to a different version than the one the device names.
		int? version = session.Entry.ResolveVersion(moduleRef.Version, moduleRef.PinPolicy);
		if (version is not { } number)
		{
			reason = $"The listen copy of {session.Entry.Name} has no version {moduleRef.Version}.";
			return false;
		}

		ModuleDefinition? definition = session.Definition(number);
		if (definition is null)
		{
			reason = $"The listen copy of {session.Entry.Name} has no version {number}.";
			return false;
		}

		ModuleMaterializer.Materialize(device, definition);

		// The reference is rewritten to name the resolved version and its permissions.
		if (number != moduleRef.Version
			|| moduleRef.Permissions != session.Entry.FindVersion(number)?.Permissions)
		{
			// The rewritten reference keeps the device's pin policy.
			device.Ref = session.Entry.ToRef(number, moduleRef.PinPolicy);
		}

		return true;
	}

	/// <summary>Drops the session and its seeds; true when there was one.</summary>
	public bool Drop(string? flc) => Drop(flc, notify: true);

	/// <summary>
	/// Drops every session and its seeds. What the user <b>installed</b> is a different store and
	/// is untouched; this only ever holds grants.
	/// </summary>
	public void Clear()
	{
		if (sessions.Count == 0)
		{
			return;
		}

		foreach (ListenSession session in new List<ListenSession>(sessions.Values))
		{
			PackageSeeds.Clear(SeedOwner(session.Flc));
		}

		sessions.Clear();
		Changed?.Invoke();
	}

	/// <summary>
	/// Drops every session <paramref name="song"/> does not reference: a grant that is not in the
	/// new song goes. The referenced set is <see cref="SongModules.ReferencedDevices"/>.
	/// </summary>
	public int RetainFor(Song? song)
	{
		if (sessions.Count == 0)
			return 0;

		HashSet<string> referenced = new(StringComparer.OrdinalIgnoreCase);

		// A null song references nothing, so every session is dropped.
		if (song is not null)
		{
			foreach (ChainDevice device in SongModules.ReferencedDevices(song))
				referenced.Add(device.Ref.ProductCode);
		}

		int dropped = 0;
		// Codes is a fresh list, so dropping while looping does not change what is being
		// enumerated.
		foreach (string flc in Codes)
		{
			// Drops are silent here, and Changed fires once after the loop, only if something
			// went.
			if (!referenced.Contains(flc) && Drop(flc, notify: false))
			{
				dropped++;
			}
		}

		if (dropped > 0)
		{
			Console.WriteLine($"[modules] dropped {dropped} listen grant(s) the new song does not use");
			Changed?.Invoke();
		}

		return dropped;
	}

	/// <summary>Drops sessions whose grant has run out.</summary>
	public IReadOnlyList<string> DropExpired()
	{
		if (sessions.Count == 0)
		{
			return Array.Empty<string>();
		}

		DateTimeOffset now = clock();
		List<string> expired = new();

		// Expired codes are collected first and dropped in a second pass, because Drop removes
		// from the dictionary.
		foreach (ListenSession session in new List<ListenSession>(sessions.Values))
		{
			if (session.IsExpiredAt(now))
			{
				expired.Add(session.Flc);
			}
		}

		foreach (string flc in expired)
		{
			Console.WriteLine($"[modules] the listen grant for {flc} has run out");
			Drop(flc, notify: false);
		}

		if (expired.Count > 0)
		{
			Changed?.Invoke();
		}

		return expired;
	}

	private bool Drop(string? flc, bool notify)
	{
		if (string.IsNullOrWhiteSpace(flc) || !sessions.Remove(flc))
		{
			return false;
		}

		PackageSeeds.Clear(SeedOwner(flc));

		if (notify)
		{
			Changed?.Invoke();
		}

		return true;
	}

	/// <summary>
	/// Seeds the session's definitions into <see cref="PackageSeeds"/> under its own owner, plus the
	/// layout and images of the latest compatible version — or of the newest bundled version when
	/// the bundle does not carry that one.
	/// </summary>
	private static void Seed(ListenSession session)
	{
		string owner = SeedOwner(session.Flc);
		// Clearing first means re-seeding leaves nothing from an earlier seed under this owner.
		PackageSeeds.Clear(owner);

		// Definitions from every bundled version are seeded. The layout and images come from one
		// version only.
		foreach ((int _, IReadOnlyList<ModuleDefinition> definitions) in session.DefinitionsByVersion)
		{
			foreach (ModuleDefinition definition in definitions)
			{
				PackageSeeds.Definitions.Add(owner, definition);
			}
		}

		int current = session.Entry.LatestCompatible;
		SealedBundleVersion? source =
			session.Bundle.FindVersion(current)
			?? (session.Bundle.Versions.Count > 0 ? session.Bundle.Versions[^1] : null);
		if (source is null)
		{
			return;
		}

		if (source.Layout is not null)
		{
			PackageSeeds.Layouts.Add(owner, source.Layout);
		}

		foreach (BundleImage image in source.Images)
		{
			byte[]? bytes = session.Bundle.Asset(image.Sha256);
			// Images whose asset is not in the bundle are skipped.
			if (bytes is not null)
			{
				PackageSeeds.Images.Add(owner, new PackageImage { Id = image.Id, Name = image.Name, Bytes = bytes });
			}
		}

		// One notification follows all the adds.
		PackageSeeds.NotifyChanged(owner);
	}
}
