using System;
using System.Runtime.InteropServices;

namespace RalriTor.Data;

/// <summary>
/// Reads the display scale of the current GL window: its drawable width
/// against its window width, or 1 when either is unknown.
/// </summary>
internal static class SystemDpi
{
    private const string Sdl = "libSDL2.dylib";

    [DllImport(Sdl, EntryPoint = "SDL_GL_GetCurrentWindow", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SDL_GL_GetCurrentWindow();

    [DllImport(Sdl, EntryPoint = "SDL_GetWindowSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_GetWindowSize(nint window, out int w, out int h);

    [DllImport(Sdl, EntryPoint = "SDL_GL_GetDrawableSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_GL_GetDrawableSize(nint window, out int w, out int h);

    public static float GetScale()
    {
        nint window = SDL_GL_GetCurrentWindow();
        // With no current GL window (no context yet, or a thread without one), the scale falls
        // back to 1.
        if (window == IntPtr.Zero) return 1f;
        SDL_GetWindowSize(window, out int windowWidth, out _);
        SDL_GL_GetDrawableSize(window, out int drawableWidth, out _);
        // Guards the division when either size is zero, as while a window is minimised. Only
        // widths are compared. A 2560-pixel drawable in a 1280-point window gives 2.
        if (windowWidth <= 0 || drawableWidth <= 0) return 1f;
        return (float)drawableWidth / windowWidth;
    }
}
