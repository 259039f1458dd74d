using System.Runtime.InteropServices;
using GustUI.Managers;

namespace RalriTor.Data;

/// <summary>
/// The text clipboard of the host, reached through SDL2.
///
/// SDL_SetClipboardText makes SDL keep its own copy of the text, so it stays pasteable
/// after the things that put it there are gone.
/// </summary>
public static class SystemClipboard
{
    public static void Install()
    {
        // Replaces whatever read and write delegates the bridge held before.
        ClipboardBridge.Read = ReadText;
        ClipboardBridge.Write = WriteText;
    }

    private static string? ReadText()
    {
        try
        {
            var pointer = Sdl.SDL_GetClipboardText();
            // A null pointer is read as no text.
            if (pointer == nint.Zero)
                return null;

            // SDL allocates the returned string, and it is freed here even when the conversion
            // throws.
            try { return Marshal.PtrToStringUTF8(pointer); }
            finally { Sdl.SDL_free(pointer); }
        }
        catch (Exception ex)
        {
            // Failures such as the library not loading are logged and read as an empty clipboard.
            Console.WriteLine("[clipboard] " + ex.Message);
            return null;
        }
    }

    private static void WriteText(string? text)
    {
        // Null or empty text is never written, so the clipboard keeps its previous content.
        if (string.IsNullOrEmpty(text))
            return;

        try { Sdl.SDL_SetClipboardText(text); }
        catch (Exception ex) { Console.WriteLine("[clipboard] " + ex.Message); }
    }

    private static class Sdl
    {
        private const string Lib = "SDL2";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint SDL_GetClipboardText();

        /// <summary>
        /// Marshalled as UTF-8, the encoding SDL takes for clipboard text.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string? text);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_free(nint mem);

        /// <summary>
        /// Runs once per process; registering a second resolver for the same assembly would throw.
        /// </summary>
        static Sdl()
        {
            // The library file is named differently on each platform.
            NativeLibrary.SetDllImportResolver(typeof(Sdl).Assembly, (name, asm, path) =>
            {
                // Returning zero leaves other libraries to the default lookup.
                if (name != Lib)
                    return nint.Zero;

                // Tried in order: the Linux names, then the macOS one, then the bare name.
                foreach (var candidate in new[] { "libSDL2-2.0.so.0", "libSDL2.so", "libSDL2.dylib", Lib })
                {
                    if (NativeLibrary.TryLoad(candidate, out var handle))
                        return handle;
                }

                return nint.Zero;
            });
        }
    }
}
