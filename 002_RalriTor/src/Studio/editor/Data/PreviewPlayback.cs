using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalriTor.Audio;

namespace RalriTor.Data;

/// <summary>Which module's listening block, if any, is playing.</summary>
/// <remarks>
/// One static, because one audio device: starting a block anywhere replaces the last, and the player an opened block embeds
/// asks here whether it is running.
/// </remarks>
public static class PreviewPlayback
{
	/// <summary>The key of the block that is, or was last asked to be, playing.</summary>
	public static string? NowPlaying { get; private set; }

	/// <summary>A fetched block waiting on its bytes.</summary>
	public static bool Fetching { get; private set; }

	/// <summary>True while <paramref name="key"/>'s block is playing, or waiting on its bytes.</summary>
	public static bool IsPlaying(string? key)
	{
		// A null key is never playing.
		if (key is null || NowPlaying != key) return false;
		// A fetch leaves endsAt at 0, so this must come before the time test.
		if (Fetching) return true;
		// Playback is considered over once its length has elapsed.
		return Environment.TickCount64 < endsAt;
	}

	/// <summary>True while anything holds the audition.</summary>
	public static bool AnyPlaying => NowPlaying is not null && (Fetching || Environment.TickCount64 < endsAt);

	/// <summary>When the playing block has played out, in <see cref="Environment.TickCount64"/> milliseconds.</summary>
	private static long endsAt;

	/// <summary>Plays decoded samples under <paramref name="key"/>, taking over from whatever is playing.</summary>
	public static void Play(string key, short[] left, short[] right, int sampleRate)
	{
		// Null or empty samples are ignored outright. The current playback, NowPlaying and
		// LastError are left untouched.
		if (left is null || right is null || left.Length == 0) return;
		LastError = null;
		Fetching = false;
		NowPlaying = key;
		// 1000 * frames / rate.
		endsAt = Environment.TickCount64 + (long)(1000.0 * left.Length / Math.Max(1, sampleRate));
		LoopPreview.Play(left, right, 0, left.Length, sampleRate);
	}

	/// <summary>Starts the cut at <paramref name="url"/> playing under <paramref name="key"/>, fetching it if there is no copy
	/// to hand.</summary>
	public static void PlayUrl(string key, string? url)
	{
		// With no url only the error is set, and whatever is playing keeps playing.
		if (string.IsNullOrWhiteSpace(url)) { LastError = "There is no preview for this one."; return; }
		LastError = null;
		NowPlaying = key;
		Fetching = true;
		// Not playing yet.
		endsAt = 0;
		// This is not awaited. Failures surface through Fail, called from the catch inside
		// FetchAndPlayAsync.
		_ = FetchAndPlayAsync(key, url);
	}

	/// <summary>Plays <paramref name="url"/> under <paramref name="key"/>, or stops it if that is what is playing.</summary>
	public static void ToggleUrl(string key, string? url)
	{
		// A block that is still fetching counts as playing, so toggling it during the fetch stops
		// it.
		if (IsPlaying(key)) { Stop(); return; }
		PlayUrl(key, url);
	}

	/// <summary>Plays the samples under <paramref name="key"/>, or stops them if that key is what is playing.</summary>
	public static void Toggle(string key, short[] left, short[] right, int sampleRate)
	{
		if (IsPlaying(key)) { Stop(); return; }
		Play(key, left, right, sampleRate);
	}

	/// <summary>Stops whatever is playing.</summary>
	public static void Stop()
	{
		// Clearing NowPlaying also makes an in-flight fetch drop its result when it checks the
		// key.
		NowPlaying = null;
		Fetching = false;
		endsAt = 0;
		LoopPreview.Stop();
	}

	/// <summary>The bytes of fetches already made, for the life of the editor, so reopening a block does not fetch its
	/// preview again.</summary>
	private static readonly Dictionary<string, byte[]> Downloaded = new(StringComparer.Ordinal);

	/// <summary>Fetches <paramref name="url"/>'s bytes, decodes them as an external audio file and plays the result under
	/// <paramref name="key"/> if that is still what is wanted; otherwise says what is wrong.</summary>
	private static async Task FetchAndPlayAsync(string key, string url)
	{
		try
		{
			byte[]? bytes;
			// Fetches for different keys can overlap, so the cache is only touched under its lock.
			// The cache is keyed by url, not by block key.
			lock (Downloaded) Downloaded.TryGetValue(url, out bytes);
			if (bytes is null)
			{
				var http = ServiceHost.Http;
				if (http is null || !ServiceHost.NetworkAvailable) { Fail(key, "There is no network to fetch this preview over."); return; }
				// Awaiting with ConfigureAwait(true) resumes on the captured context, so the state
				// changes below happen there.
				using var response = await http.GetAsync(ServiceHost.ResolveUrl("selbevex", url)).ConfigureAwait(true);
				if (!response.IsSuccessStatusCode) { Fail(key, "The preview could not be fetched (" + (int)response.StatusCode + ")."); return; }
				bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
				// Two overlapping fetches of one url both download, and the later write wins.
				lock (Downloaded) Downloaded[url] = bytes;
			}
			// Stopped or replaced during the fetch. The bytes stay cached for next time.
			if (NowPlaying != key) return;
			// Decoding a whole cut is slow, so it runs off the UI thread.
			var encoded = bytes;
			var decoded = await Task.Run(() => Selbevex.Legacy.Audio.ExternalAudioDecoder.Decode(encoded, url)).ConfigureAwait(true);
			// The key is checked again, because the user may have moved on during decoding.
			if (NowPlaying != key) return;
			if (decoded is null || decoded.FrameCount == 0) { Fail(key, "That preview is in a format this build cannot play."); return; }
			Play(key, decoded.Left, decoded.Right, decoded.SampleRate);
		}
		catch (Exception ex) { Fail(key, "The preview could not be played: " + ex.Message); }
	}

	/// <summary>Reports why <paramref name="key"/>'s block did not play, in the console and through <see cref="LastError"/>,
	/// and clears the playing state if that block is still what is wanted.</summary>
	private static void Fail(string key, string message)
	{
		Console.WriteLine("[preview] " + message);
		LastError = message;
		// LastError is always set, but the playing state is cleared only if this block still owns
		// it.
		if (NowPlaying == key) { NowPlaying = null; Fetching = false; }
	}

	/// <summary>Why the last asked-for preview could not be played, or null.</summary>
	public static string? LastError { get; private set; }
}
