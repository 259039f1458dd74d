using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace RalriTor.Data;

// Crash reporting: the crash is written to a log file and the console, and ralritor offers
// to open a GitHub issue instead of vanishing. Everything here is fail-soft: a reporting
// failure must never mask or replace the original crash.
static class CrashReporter
{
	/// <summary>
	/// One flag shared by Report and Refuse: only the first of them, across all threads, speaks to
	/// the user.
	/// </summary>
	static readonly object gate = new();
	static bool reported;

	/// <summary>AppDomain.UnhandledException wires here, so background threads can't take
	/// ralritor down silently.</summary>
	public static void Install()
	{
		// A non-Exception payload becomes null, and Report ignores it.
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
			Report(e.ExceptionObject as Exception, "a background thread");
	}

	/// <summary>Called once, from the exception that is about to end the
	/// process: logs it, tells the user, and opens a prepared bug report
	/// when one could be drafted. A crash already known only gets its
	/// known-crash message.</summary>
	public static void Report(Exception ex, string where)
	{
		// Returns before the flag is set, so a later real crash still gets reported.
		if (ex == null) return;
		lock (gate)
		{
			if (reported) return;
			reported = true;
		}

		// The log and console copy are written before any network lookup, so the details survive
		// if those calls hang or fail.
		var details = Describe(ex, where);
		TryWriteLog(details);
		Console.Error.WriteLine(details);

		try
		{
			// Blocks on the async lookup because the process is about to end. Any failure falls
			// through to drafting a report.
			var (known, issue) = BugReporter.AlreadyKnownAsync(ex.ToString()).GetAwaiter().GetResult();
			if (known)
			{
				Tell(BugReporter.KnownCrashMessage(issue), "ralritor has stopped");
				return;
			}
		}
		catch (Exception) { }

		var drafted = false;
		string draftUrl = null;
		try
		{
			(draftUrl, drafted) = BugReporter.DraftForCrashAsync(ex, where).GetAwaiter().GetResult();
		}
		catch (Exception) { }

		Tell(BugReporter.CrashMessage(drafted), "ralritor has stopped");
		if (!string.IsNullOrEmpty(draftUrl))
			BugReporter.OpenPrepared(draftUrl);
	}

	/// <summary>Tells the user why the app can't start.
	/// At most once, like Report: the app closes on what this says.</summary>
	public static void Refuse(string message)
	{
		lock (gate)
		{
			if (reported) return;
			reported = true;
		}

		Console.Error.WriteLine(message);
		Tell(message, "ralritor can't start");
	}

	// A native alert through osascript; it gives up by itself after two minutes.
	static void Tell(string message, string title = "ralritor has stopped")
	{
		// The alert closes itself after 120 seconds. Where osascript cannot be started, TryDialog
		// returns false and nothing is shown.
		var script = "display alert \"" + Escape(title) + "\" message \"" + Escape(message) +
			"\" as critical giving up after 120";
		TryDialog("osascript", "-e", script);
	}

	/// <summary>
	/// Backslashes are doubled first, so the escapes added for quotes are not doubled again: a"b
	/// becomes a\"b.
	/// </summary>
	static string Escape(string value) =>
		value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("\"", "\\\"");

	static bool TryDialog(string tool, params string[] args)
	{
		try
		{
			var info = new ProcessStartInfo
			{
				FileName = tool,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			// ArgumentList passes the whole script as one argument, without hand quoting.
			foreach (var arg in args) info.ArgumentList.Add(arg);
			using var process = Process.Start(info);
			if (process == null) return false;
			// Waits until the alert is dismissed or gives up.
			process.WaitForExit();
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	static string Describe(Exception ex, string where)
	{
		var text = new StringBuilder();
		text.AppendLine("ralritor " + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?"));
		text.AppendLine(Environment.OSVersion.VersionString + " | .NET " + Environment.Version);
		text.AppendLine("Crashed in " + where + " at " +
			DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
		text.AppendLine();
		// Walks the inner-exception chain, outermost first.
		for (var current = ex; current != null; current = current.InnerException)
		{
			text.AppendLine(current.GetType().FullName + ": " + current.Message);
			text.AppendLine(current.StackTrace ?? "  (no stack trace)");
			text.AppendLine();
		}
		return text.ToString().TrimEnd();
	}

	static void TryWriteLog(string details)
	{
		try
		{
			var folder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ralritor", "crashes");
			Directory.CreateDirectory(folder);
			// The file name carries the local time to the second.
			File.WriteAllText(Path.Combine(folder,
				"crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt"), details);
			PruneOldLogs(folder);
		}
		catch (Exception) { }
	}

	// Keeps the 20 newest crash logs.
	static void PruneOldLogs(string folder)
	{
		try
		{
			var logs = new DirectoryInfo(folder).GetFiles("crash-*.txt");
			if (logs.Length <= 20) return;
			// Newest first by write time, so everything from index 20 on is older; with 23 logs,
			// the 3 oldest are deleted.
			Array.Sort(logs, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
			for (var i = 20; i < logs.Length; i++)
				logs[i].Delete();
		}
		catch (Exception) { }
	}
}

static class NativeWindow
{
	public static nint Handle()
	{
		return IntPtr.Zero;
	}

	public static bool IsAppActive()
	{
		// With no current game, the app counts as active.
		return RalriTorGame.Current?.IsActive ?? true;
	}
}

static class WindowControlBridge
{
	const uint SDL_WINDOW_MINIMIZED = 0x40;
	const uint SDL_WINDOW_MAXIMIZED = 0x80;
	const string Sdl = "libSDL2.dylib";
	[DllImport(Sdl, EntryPoint = "SDL_GL_GetCurrentWindow", CallingConvention = CallingConvention.Cdecl)]
	static extern nint SDL_GL_GetCurrentWindow();
	[DllImport(Sdl, EntryPoint = "SDL_MaximizeWindow", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_MaximizeWindow(nint window);
	[DllImport(Sdl, EntryPoint = "SDL_MinimizeWindow", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_MinimizeWindow(nint window);
	[DllImport(Sdl, EntryPoint = "SDL_RestoreWindow", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_RestoreWindow(nint window);
	[DllImport(Sdl, EntryPoint = "SDL_RaiseWindow", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_RaiseWindow(nint window);
	[DllImport(Sdl, EntryPoint = "SDL_SetWindowPosition", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_SetWindowPosition(nint window, int x, int y);
	[DllImport(Sdl, EntryPoint = "SDL_SetWindowSize", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_SetWindowSize(nint window, int w, int h);
	[DllImport(Sdl, EntryPoint = "SDL_GetWindowPosition", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_GetWindowPosition(nint window, out int x, out int y);
	[DllImport(Sdl, EntryPoint = "SDL_GetWindowSize", CallingConvention = CallingConvention.Cdecl)]
	static extern void SDL_GetWindowSize(nint window, out int w, out int h);
	[DllImport(Sdl, EntryPoint = "SDL_GetWindowFlags", CallingConvention = CallingConvention.Cdecl)]
	static extern uint SDL_GetWindowFlags(nint window);

	/// <summary>On SDL2 the game's own IsActive answers for the window.</summary>
	public static bool IsAppActive(bool gameIsActive)
	{
		return gameIsActive;
	}

	public static bool Maximize()
	{
		return With(w => SDL_MaximizeWindow(w));
	}

	public static bool Minimize()
	{
		return With(w => SDL_MinimizeWindow(w));
	}

	public static bool Restore()
	{
		return With(w => SDL_RestoreWindow(w));
	}

	public static bool Focus()
	{
		return With(w => SDL_RaiseWindow(w));
	}

	public static bool Move(int x, int y)
	{
		return With(w =>
		{
			// SDL moves in points, not pixels; the harness speaks pixels
			float scale = SystemDpi.GetScale();
			SDL_SetWindowPosition(w, ToPoints(x, scale), ToPoints(y, scale));
		});
	}

	public static bool Resize(int width, int height)
	{
		return With(w =>
		{
			float scale = SystemDpi.GetScale();
			SDL_SetWindowSize(w, ToPoints(width, scale), ToPoints(height, scale));
		});
	}

	public static bool MoveResize(int x, int y, int width, int height)
	{
		return With(w =>
		{
			float scale = SystemDpi.GetScale();
			SDL_SetWindowPosition(w, ToPoints(x, scale), ToPoints(y, scale));
			SDL_SetWindowSize(w, ToPoints(width, scale), ToPoints(height, scale));
		});
	}

	/// <summary>x/y/width/height/zoomed/iconic from the native window,
	/// in device pixels; zoomed/iconic are the maximized/minimized
	/// state flags.</summary>
	public static (int X, int Y, int Width, int Height, bool Zoomed, bool Iconic) GetState()
	{
		// Without a current GL window, every field is zero and neither flag is set.
		nint window = SDL_GL_GetCurrentWindow();
		if (window == nint.Zero) return (0, 0, 0, 0, false, false);
		float scale = SystemDpi.GetScale();
		SDL_GetWindowPosition(window, out int x, out int y);
		SDL_GetWindowSize(window, out int w, out int h);
		uint flags = SDL_GetWindowFlags(window);
		// SDL reports points; multiplying by the scale gives pixels, so 800 points at scale 2 is
		// 1600.
		return (
			(int)Math.Round(x * scale),
			(int)Math.Round(y * scale),
			(int)Math.Round(w * scale),
			(int)Math.Round(h * scale),
			(flags & SDL_WINDOW_MAXIMIZED) != 0,
			(flags & SDL_WINDOW_MINIMIZED) != 0);
	}

	/// <summary>
	/// Without a current GL window the action never runs and the call reports false.
	/// </summary>
	static bool With(Action<nint> action)
	{
		nint window = SDL_GL_GetCurrentWindow();
		if (window == nint.Zero) return false;
		action(window);
		return true;
	}

	// Pixels to points at the given display scale.
	static int ToPoints(int pixels, float scale) => scale == 1f ? pixels :
		(int)Math.Round(pixels / scale);
}
