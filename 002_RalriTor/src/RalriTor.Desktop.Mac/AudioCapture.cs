using System.Runtime.InteropServices.JavaScript;

namespace RalriTor.Audio;

/// <summary>
/// The CAPTURE half of STT. Pull-driven: the app pumps <see cref="Drain"/> once a
/// frame and feeds the mono samples to its recognizer; <see cref="SampleRate"/> is
/// what the engine adapts to.
///
/// In the browser the page's script does the capturing; elsewhere the host plugs a
/// native backend into the Desktop* hooks, and without one the answer is
/// "unsupported".
/// </summary>
public static partial class AudioCapture
{
	/// <summary>Host-provided native mic backend. Returns "ok" (or an empty
	/// string) on success, else an error string.</summary>
	public static Func<string>? DesktopStart { get; set; }
	public static Action? DesktopStop { get; set; }
	/// <summary>Native drain: pull up to sampleCapacity mono float samples and
	/// return how many were written.</summary>
	public static Func<float[], int, int>? DesktopDrain { get; set; }
	public static Func<int>? DesktopSampleRate { get; set; }
	public static Func<string>? DesktopStatus { get; set; }

	/// <summary>Live clock from the host capture thread (platforms with one):
	/// the CURRENT frame count and the host timestamp (in Stopwatch ticks) it
	/// was taken at. Lets the view align last-drained-sample with now.</summary>
	public static Func<(long framesNow, long timestamp)>? DesktopClock { get; set; }

	public static bool TryGetClock(out double seconds, out long total)
	{
		seconds = 0;
		total = 0;
		if (!IsCapturing || OperatingSystem.IsBrowser() || DesktopClock == null) return false;
		(long now, long ticks) = DesktopClock();
		// A zero timestamp means the host clock has no reading yet, so report no clock rather than
		// time zero.
		if (ticks == 0) return false;
		// Ticks to seconds: at a Frequency of 10,000,000, 25,000,000 ticks gives 2.5 s.
		seconds = (double)ticks / System.Diagnostics.Stopwatch.Frequency;
		total = now;
		return true;
	}

	/// <summary>True between a successful StartAsync and the next Stop.</summary>
	public static bool IsCapturing { get; private set; }

	/// <summary>The engine's sample rate (taps inside use it as the SOURCE rate; the
	/// app resamples). 0 while not capturing — which also makes the idle UI a
	/// stable "OFF".</summary>
	public static int SampleRate => !IsCapturing
		? 0
		: OperatingSystem.IsBrowser()
			? (int)CaptureRateJs()
			: DesktopSampleRate?.Invoke() ?? 0;

	/// <summary>Session status: "denied"/"insecure"/"error:&lt;why&gt;" or the
	/// capture-module status values after a start.</summary>
	public static string Status => OperatingSystem.IsBrowser()
		? CaptureStatusJs()
		: DesktopStatus?.Invoke() ?? "unsupported";

	public static string LastError { get; private set; } = string.Empty;

	/// <summary>Request mic access and start capturing. False (with
	/// <see cref="LastError"/> set) when the user denies, the page isn't a secure
	/// context, or the engine stalls.</summary>
	public static async Task<bool> StartAsync()
	{
		// Already capturing counts as success without restarting the backend.
		if (IsCapturing) return true;
		string err;
		if (OperatingSystem.IsBrowser())
		{
			err = await StartCaptureJs().ConfigureAwait(true);
		}
		else
		{
			// A missing backend becomes an error string, so the caller gets false with LastError
			// set.
			err = DesktopStart != null ? DesktopStart() : "no capture backend on this build";
		}
		// Both an empty string and "ok" mean success; anything else is kept as LastError and
		// capture stays off.
		bool ok = string.IsNullOrEmpty(err) || err == "ok";
		LastError = ok ? string.Empty : err;
		IsCapturing = ok;
		return ok;
	}

	/// <summary>Stop capturing and hand the mic to whoever comes next (the
	/// sequencer's engine and the capture CANNOT both own an
	/// AVAudioEngine).</summary>
	public static void Stop()
	{
		if (OperatingSystem.IsBrowser())
		{
			StopCaptureJs();
		}
		else
		{
			DesktopStop?.Invoke();
		}
		// Cleared even with no desktop backend, so SampleRate falls to 0 and Drain returns 0
		// afterwards.
		IsCapturing = false;
	}

	/// <summary>Pull captured audio without blocking: fills <paramref name="destination"/>
	/// with up to its length of mono float [-1,1] samples and returns the count (0 = nothing
	/// new). In the browser the samples arrive as a byte array that is copied into the
	/// caller's buffer.</summary>
	public static int Drain(float[] destination)
	{
		// The backend is not called for a null or empty buffer, or while not capturing.
		if (destination == null || destination.Length < 1 || !IsCapturing) return 0;
		if (!OperatingSystem.IsBrowser())
		{
			return DesktopDrain?.Invoke(destination, destination.Length) ?? 0;
		}
		byte[] raw = DrainCaptureJs(destination.Length);
		// Fewer than four bytes cannot hold one float; Cast also drops any trailing bytes that
		// don't make a whole float.
		if (raw == null || raw.Length < 4) return 0;
		var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(raw.AsSpan());
		// Capped at the destination length so the copy never overruns the caller's buffer, even if
		// the script returns more than asked.
		int n = Math.Min(floats.Length, destination.Length);
		floats[..n].CopyTo(destination);
		return n;
	}

	/* Fully-qualified types: these appear in the [JSImport] signatures, which are
	   generated OUTSIDE this file — this file's usings don't reach them. */
	[JSImport("globalThis.selbevexAudio.startCapture")]
	private static partial System.Threading.Tasks.Task<string> StartCaptureJs();

	[JSImport("globalThis.selbevexAudio.stopCapture")]
	private static partial void StopCaptureJs();

	[JSImport("globalThis.selbevexAudio.drainCapture")]
	private static partial byte[] DrainCaptureJs(int maxSamples);

	[JSImport("globalThis.selbevexAudio.captureStatus")]
	private static partial string CaptureStatusJs();

	[JSImport("globalThis.selbevexAudio.captureRate")]
	private static partial double CaptureRateJs();
}
