using System.Runtime.InteropServices;
using System.Text;

namespace RalriTor.Data;

/// macOS App Translocation: Gatekeeper may run a downloaded app from a randomised
/// location under "/AppTranslocation/". Velopack locates the install by asking where
/// the running file sits, so that answer is mapped back to the app's original path.
internal static class MacTranslocation
{
    private const string Marker = "/AppTranslocation/";
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// SecTranslocateCreateOriginalPathForURL: Security.framework's own answer for
    /// "where is this really?".
    [DllImport(Security)]
    private static extern nint SecTranslocateCreateOriginalPathForURL(nint translocatedPath, nint error);

    [DllImport(CoreFoundation)]
    private static extern nint CFURLCreateFromFileSystemRepresentation(nint allocator, byte[] buffer, nint length, [MarshalAs(UnmanagedType.U1)] bool isDirectory);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFURLGetFileSystemRepresentation(nint url, [MarshalAs(UnmanagedType.U1)] bool resolveAgainstBase, byte[] buffer, nint maxBufLen);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint cf);

    /// True when we are running translocated but could not find the original.
    public static bool Unresolved { get; private set; }

    /// The locator to hand to Velopack.
    public static Velopack.Locators.IVelopackLocator Locator() => new Velopack.Locators.OsxVelopackLocator(new Process(), null);

    /// A path with no ".app/" in it is resolved whole.
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("path")]
    internal static string Untranslocate(string path)
    {
        // A null or untranslocated path comes back unchanged.
        if (path == null || path.IndexOf(Marker, StringComparison.Ordinal) < 0)
            return path;

        // The bundle prefix is what gets resolved; the remainder is appended to the
        // original (Contents/MacOS/...).
        var dot = path.IndexOf(".app/", StringComparison.OrdinalIgnoreCase);
        // ".../AppTranslocation/X/d/App.app/Contents/MacOS/App" splits into bundle ".../App.app"
        // and suffix "/Contents/MacOS/App".
        var bundle = dot > 0 ? path[..(dot + ".app".Length)] : path;
        var suffix = dot > 0 ? path[(dot + ".app".Length)..] : "";

        var original = OriginalPath(bundle);
        // A resolution that is still translocated is discarded.
        if (original == null || original.IndexOf(Marker, StringComparison.Ordinal) >= 0)
        {
            // Unresolved is only ever set, never cleared, so one failed lookup marks the whole
            // run.
            Unresolved = true;
            Console.WriteLine("[update] running translocated and the original could not be found: " + path);
            return path;
        }

        Console.WriteLine("[update] running translocated; updating the original at " + original);
        return original + suffix;
    }

    private static string OriginalPath(string translocated)
    {
        var url = nint.Zero;
        var answer = nint.Zero;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(translocated);
            // The bundle is passed as a directory; with no ".app/" the whole path is passed as one
            // too.
            url = CFURLCreateFromFileSystemRepresentation(nint.Zero, bytes, bytes.Length, true);
            if (url == nint.Zero) return null;
            answer = SecTranslocateCreateOriginalPathForURL(url, nint.Zero);
            if (answer == nint.Zero) return null;

            // A path longer than the buffer makes the call return false, and that reads as
            // unresolved.
            var buffer = new byte[4096];
            if (!CFURLGetFileSystemRepresentation(answer, true, buffer, buffer.Length)) return null;
            // The representation is NUL-terminated; without a NUL the whole buffer is used.
            var length = Array.IndexOf(buffer, (byte)0);
            // The trailing slash is trimmed because the suffix starts with "/".
            return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length).TrimEnd('/');
        }
        catch (Exception ex)
        {
            Console.WriteLine("[update] could not resolve the translocated path: " + ex.Message);
            return null;
        }
        finally
        {
            // Both objects come from Create calls and are owned here, so they are released on
            // every way out of the try.
            if (answer != nint.Zero) CFRelease(answer);
            if (url != nint.Zero) CFRelease(url);
        }
    }

    /// Velopack's default process impl with the path answer corrected. Everything
    /// else is delegated to it.
    private sealed class Process : Velopack.Locators.IProcessImpl
    {
        private readonly Velopack.Locators.DefaultProcessImpl inner = new(new Velopack.Logging.ConsoleVelopackLogger());
        private string path;

        /// <summary>
        /// Resolved on first use and cached; later calls return the same answer, unresolved or not.
        /// </summary>
        public string GetCurrentProcessPath() => path ??= Untranslocate(inner.GetCurrentProcessPath());

        public uint GetCurrentProcessId() => inner.GetCurrentProcessId();

        public void StartProcess(string exePath, IEnumerable<string> args, string workDir, bool showWindow) => inner.StartProcess(exePath, args, workDir, showWindow);

        public void Exit(int exitCode) => inner.Exit(exitCode);
    }
}
