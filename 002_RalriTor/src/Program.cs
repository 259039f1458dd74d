using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using RalriTor.Data;

namespace RalriTor;

/// <summary>
/// The program's start: reads the command line into <see cref="StudioOptions"/>, installs what the
/// rest of the program expects to find before the first frame, and runs the game.
/// </summary>
public static class Program
{
    public const string Usage =
        "usage: ralritor [song-file] [--open FILE] [--demo KEY] [--control-port PORT] [--hold-for-click] [--data FOLDER]";

    [STAThread]
    public static int Main(string[] args)
    {
        if (!ReadOptions(args, out string dataRoot, out string error))
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        Prepare(dataRoot);

        try
        {
            using var game = new RalriTorGame();
            QuitGuard.Install(game);
            game.Run();
        }
        catch (Exception ex)
        {
            CrashReporter.Report(ex, "the game loop");
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Installs what the rest of the program expects before the first frame: the data folder,
    /// the system SDL, crash and memory reports, the clipboard, and the game thread's
    /// synchronization context. Call on the thread that will run the game.
    /// </summary>
    public static void Prepare(string dataRoot)
    {
        AppDataRoot.Use(dataRoot);
        UseSystemSdl();
        CrashReporter.Install();
        MemoryDiagnostics.Install();
        SystemClipboard.Install();
        GameThreadSyncContext.InstallIfMissing();
    }

    /// <summary>
    /// Fills <see cref="StudioOptions"/> from the command line: a song to open (bare or after
    /// --open), a demo key, the control port, hold-for-click, and the data folder.
    /// </summary>
    public static bool ReadOptions(string[] args, out string dataRoot, out string error)
    {
        dataRoot = null;
        error = null;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg == "--hold-for-click")
            {
                StudioOptions.HoldForClick = true;
                continue;
            }
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                StudioOptions.OpenSong = arg;
                continue;
            }
            if (arg is not ("--open" or "--demo" or "--control-port" or "--data"))
            {
                error = "unknown option " + arg;
                return false;
            }
            if (i + 1 >= args.Length)
            {
                error = arg + " needs a value";
                return false;
            }
            string value = args[++i];
            switch (arg)
            {
                case "--open":
                    StudioOptions.OpenSong = value;
                    break;
                case "--demo":
                    StudioOptions.DemoSong = value;
                    break;
                case "--data":
                    dataRoot = value;
                    break;
                default:
                    if (!int.TryParse(value, out int port) || port is < 1 or > 65535)
                    {
                        error = "--control-port takes a port from 1 to 65535, not " + value;
                        return false;
                    }
                    StudioOptions.ControlPort = port;
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// The window and DPI helpers name SDL by its macOS file; elsewhere the same library goes by
    /// its own name. Only consulted when a name did not load as written.
    /// </summary>
    private static bool sdlResolverInstalled;

    private static void UseSystemSdl()
    {
        if (sdlResolverInstalled) return;
        sdlResolverInstalled = true;
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
        {
            if (!name.Contains("SDL2", StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
            foreach (var candidate in new[] { "libSDL2-2.0.so.0", "libSDL2.so", "SDL2.dll", "libSDL2-2.0.0.dylib" })
                if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
            return IntPtr.Zero;
        };
    }
}
