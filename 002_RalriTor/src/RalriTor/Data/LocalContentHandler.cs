using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RalriTor.Data;

// GustUI's WebCore fetches its pages' *local* media over HTTP. These requests are for files
// this very binary ships, so this handler answers them off disk.
public sealed class LocalContentHandler : HttpMessageHandler
{
	readonly string contentRoot; // any directory the files live under

	/// <summary>
	/// Resolved once, at construction; throws MissingContentException when no root is found.
	/// </summary>
	public LocalContentHandler() => contentRoot = FindContentRoot(AppContext.BaseDirectory);

	// Dev runs carry the content at src/RalriTor/wwwroot, shipping builds at data/.
	internal static string FindContentRoot(string baseDirectory)
	{
		// Order matters: the first directory that exists wins, so data/ takes precedence over
		// wwwroot.
		foreach (var candidate in new[] {
			Path.Combine(baseDirectory, "data"),
			Path.Combine(baseDirectory, "..", "Resources", "data"), // the .app bundle
			Path.Combine(baseDirectory, "wwwroot"),
		})
			if (Directory.Exists(candidate)) return Path.GetFullPath(candidate);

		// Walks up to the folder holding ralritor.sln; the returned path is not checked for
		// existence.
		for (var dir = new DirectoryInfo(baseDirectory); dir != null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "ralritor.sln")))
				return Path.Combine(dir.FullName, "src", "RalriTor", "wwwroot");

		// Fail where the cause is written down.
		throw new MissingContentException(baseDirectory);
	}

	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		// Only the path is used: it is looked up under the content root.
		var path = (request.RequestUri.IsAbsoluteUri ? request.RequestUri.AbsolutePath : request.RequestUri.OriginalString)
			.TrimStart('/');
		var file = Path.Combine(contentRoot, path.Replace('/', Path.DirectorySeparatorChar));
		if (!File.Exists(file))
			return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });

		// A Range request gets only the requested slice of the file.
		if (request.Headers.Range is { } byteRange && byteRange.Ranges.FirstOrDefault() is { } range)
		{
			using var from = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
			var total = from.Length;
			var start = range.From ?? 0;
			// The end is clamped to the last byte: for a 1000-byte file, "bytes=900-2000" serves
			// 900..999, so count is 100.
			var end = Math.Min(range.To ?? total - 1, total - 1);
			var count = end - start + 1;
			var bytes = new byte[count];
			from.Seek(start, SeekOrigin.Begin);
			for (var got = 0; got < count;)
			{
				var n = from.Read(bytes, (int)got, (int)(count - got));
				if (n == 0) break; // the file shrank under us
				got += n;
			}
			var partial = new HttpResponseMessage(HttpStatusCode.PartialContent)
				{ Content = new ByteArrayContent(bytes) };
			partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, end, total);
			partial.RequestMessage = request;
			return Task.FromResult(partial);
		}

		// The whole file is read into memory for each request.
		return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
			{ Content = new ByteArrayContent(File.ReadAllBytes(file)), RequestMessage = request });
	}
}

// Names the DIRECTORY the content should have lived in, which is the part worth naming.
public sealed class MissingContentException : DirectoryNotFoundException
{
	public MissingContentException(string baseDirectory) : base(
		"ralritor can't start: its data folder is missing. Looked for " +
		Path.Combine(baseDirectory, "data") + " (and ../Resources/data for a .app bundle), and for " +
		"ralritor.sln in the folders above it.") => BaseDirectory = baseDirectory;

	public string BaseDirectory { get; }
}
