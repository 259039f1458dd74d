using System;
using System.Globalization;
using System.Diagnostics;
using System.Runtime;
using RalriTor.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>Feeds the core's settle-compaction rule the editor's state every frame and runs the compacting collection it
/// asks for.</summary>
internal static class SettleCompactor
{
	/// <summary>The rule that decides when a collection is due.</summary>
	private static readonly SettleCompaction rule = new();

	/// <summary>
	/// Runs from type initialisation, giving the rule a monotonic time base.
	/// </summary>
	private static readonly Stopwatch clock = Stopwatch.StartNew();

	/// <summary>Collections fired so far and the last one's figures, for the logs.</summary>
	public static (int Collections, string? LastReason, double LastPauseMs, double MaxPauseMs,
		double LastBeforeMb, double LastAfterMb, string PromptedBy) Status
		=> (rule.Count, lastReason, lastPauseMs, maxPauseMs, lastBeforeMb, lastAfterMb, rule.Armed);

	/// <summary>Called every frame: builds the rule's frame from the editor's state and collects when the rule says so.</summary>
	public static void Tick(RalriTorGame game, TimeSpan sinceInput)
	{
		if (OperatingSystem.IsBrowser()) return; // No LOH to compact in the browser.
		// The rule gets a fresh snapshot of editor, engine and audio activity each frame.
		var frame = new SettleCompaction.Frame(
			clock.Elapsed,
			// A song load in progress.
			busy: game.SongLoadStats().InProgress is not null,
			// Start-up and welcome animations, and pattern renders still pending.
			engineBusy: StartCurtain.Active || WelcomeReveal.Active || !SongRepository.PatternRendersFinished
				|| SongRepository.DeferredPatternFaceCount > 0 || SongRepository.PeaksCache.HasPendingWork,
			// Playback, recording, capture, previews and recent MIDI activity.
			audioActive: RalriTor.Audio.SongAudioBridge.IsPlaying || RalriTor.Audio.TransportRecorder.IsRecording
				|| RalriTor.Audio.AudioCapture.IsCapturing || RalriTor.Audio.LoopPreview.IsLooping || PreviewPlayback.AnyPlaying || MidiInput.SecondsSinceAnyActivity < SettleCompaction.InputQuiet.TotalSeconds,
			sinceInput,
			// The bounce renderer's reset count.
			resetTotal: RalriTor.Audio.SongAudioBridge.BounceRendererStatus.releases,
			// The managed allocation total.
			managedAllocated: GC.GetTotalAllocatedBytes(false));
		// The rule returns a reason only when a collection is due, and null otherwise.
		if (rule.Tick(ref frame) is { } reason)
		{
			Collect(reason);
			// The allocation total is read after collecting, so the rule measures new allocation
			// from this point.
			rule.Collected(GC.GetTotalAllocatedBytes(false));
		}
	}

	/// <summary>
	/// These are written only by Collect and read by Status, for logging.
	/// </summary>
	private static string? lastReason;
	private static double lastPauseMs, maxPauseMs, lastBeforeMb, lastAfterMb;

	/// <summary>Compacts the LOH and collects at the highest generation, measuring the pause.</summary>
	private static void Collect(string reason)
	{
		var before = GC.GetTotalMemory(false);
		var pauseBefore = GC.GetTotalPauseDuration();
		var t0 = Stopwatch.GetTimestamp();
		// The runtime resets CompactOnce after the next full blocking collection, so it is set
		// again before every collection.
		GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
		GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
		var wallMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
		// The pause comes from the runtime's cumulative pause counter, so it can differ from the
		// wall time around the call.
		var pauseMs = (GC.GetTotalPauseDuration() - pauseBefore).TotalMilliseconds;
		var after = GC.GetTotalMemory(false);
		lastReason = reason; lastPauseMs = Math.Round(pauseMs, 1); maxPauseMs = Math.Max(maxPauseMs, lastPauseMs);
		// Bytes are converted to MiB here, so 3670016 bytes becomes 3.5.
		lastBeforeMb = Math.Round(before / 1048576.0, 1); lastAfterMb = Math.Round(after / 1048576.0, 1);
		Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
			$"[gc] settle compaction ({reason}): paused {pauseMs:0.0} ms ({wallMs:0.0} ms wall), managed {lastBeforeMb:0.0} -> {lastAfterMb:0.0} MB"));
	}
}
