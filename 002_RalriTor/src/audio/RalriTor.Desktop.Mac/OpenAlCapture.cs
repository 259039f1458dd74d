/*
 * Opens an OpenAL capture device for live microphone input through delegates bound to the native
 * library's exports. TryOpen loads the library, binds the capture functions and tries each
 * CaptureFormats candidate until a device both opens and starts. The returned instance keeps the
 * device handle and the delegates it still needs. Read then drains available frames as mono 16-bit
 * PCM, downmixing stereo through a reused scratch buffer, and Stop ends capture and closes the
 * device.
 */
using System.Runtime.InteropServices;

namespace RalriTor.Audio;

// Direct P/Invoke view of OpenAL's capture API, which XNA's managed bindings don't expose.
internal sealed class OpenAlCapture
{
    private const int AlcCaptureDeviceSpecifier = 0x0310, AlcCaptureSamples = 0x0312;
    private const int AlFormatMono16 = 0x1101, AlFormatStereo16 = 0x1103;
    private readonly GetErrorFn getError;
    private readonly DeviceFn captureStop;
    private readonly CloseDeviceFn closeDevice;
    private readonly GetIntegervFn getIntegerv;
    private readonly CaptureSamplesFn captureSamples;
    private readonly IntPtr device;
    /// <summary>
    /// Stereo scratch buffer that Read grows on demand and reuses; it starts empty, so the first
    /// stereo read allocates it.
    /// </summary>
    private byte[] stereo = [];

    private OpenAlCapture(IntPtr device, int sampleRate, int channels, string name,
        GetErrorFn getError, DeviceFn captureStop, CloseDeviceFn closeDevice,
        GetIntegervFn getIntegerv, CaptureSamplesFn captureSamples)
    {
        this.device = device;
        SampleRate = sampleRate;
        Channels = channels;
        Name = name;
        this.getError = getError;
        this.captureStop = captureStop;
        this.closeDevice = closeDevice;
        this.getIntegerv = getIntegerv;
        this.captureSamples = captureSamples;
    }

    internal int SampleRate { get; }
    internal int Channels { get; }
    internal string Name { get; }

    /// <summary>
    /// On failure this returns null and puts a reason in error; on success error is set empty.
    /// </summary>
    internal static OpenAlCapture? TryOpen(int preferredRate, TimeSpan buffer, out string error)
    {
        var library = LoadOpenAl();
        if (library == IntPtr.Zero) { error = "OpenAL library not found"; return null; }
        OpenDeviceFn open;
        GetErrorFn getError;
        DeviceFn capturePath;
        DeviceFn captureStop;
        CloseDeviceFn closeDevice;
        GetIntegervFn getIntegerv;
        CaptureSamplesFn captureSamples;
        GetStringFn getString;
        try
        {
            open = Export<OpenDeviceFn>(library, "alcCaptureOpenDevice");
            getError = Export<GetErrorFn>(library, "alcGetError");
            capturePath = Export<DeviceFn>(library, "alcCaptureStart");
            captureStop = Export<DeviceFn>(library, "alcCaptureStop");
            closeDevice = Export<CloseDeviceFn>(library, "alcCaptureCloseDevice");
            getIntegerv = Export<GetIntegervFn>(library, "alcGetIntegerv");
            captureSamples = Export<CaptureSamplesFn>(library, "alcCaptureSamples");
            getString = Export<GetStringFn>(library, "alcGetString");
        }
        catch (EntryPointNotFoundException e) { error = e.Message; return null; }
        // Candidates are tried in order, and the first one that opens and starts capturing wins.
        foreach (var (requested, channels) in CaptureFormats.Candidates(preferredRate))
        {
            // The cast truncates before the multiply, with a floor of 1024; for example 48000 Hz
            // with 0.1 s gives 4800 × 4 = 19200, while 8000 Hz with 0.01 s gives 320, raised to
            // 1024.
            var bufferFrames = Math.Max(1024, (int)(requested * buffer.TotalSeconds) * 4);
            var format = channels == 2 ? AlFormatStereo16 : AlFormatMono16;
            // The checked cast throws OverflowException for a negative rate instead of wrapping
            // it.
            var handle = open(IntPtr.Zero, checked((uint)requested), format, bufferFrames);
            // Reading the error after a failed open clears it, so the next candidate does not
            // inherit it.
            if (handle == IntPtr.Zero) { getError(IntPtr.Zero); continue; }
            capturePath(handle);
            // a device that opens but refuses to capture is not a working format
            if (getError(handle) != 0) { closeDevice(handle); continue; }
            var name = Marshal.PtrToStringUTF8(getString(handle, AlcCaptureDeviceSpecifier)) ?? "default";
            error = string.Empty;
            return new OpenAlCapture(handle, requested, channels, name,
                getError, captureStop, closeDevice, getIntegerv, captureSamples);
        }
        error = "no capture format the device accepts";
        return null;
    }

    /// <summary>
    /// Returns the number of bytes written into mono. Frames are capped by both the samples
    /// available and mono's capacity at 2 bytes per frame; for example, a 1000-byte mono buffer
    /// with 300 samples available reads 300 frames.
    /// </summary>
    internal int Read(byte[] mono)
    {
        getIntegerv(device, AlcCaptureSamples, 1, out var available);
        var frames = Math.Min(available, mono.Length / 2);
        if (frames <= 0) return 0;
        if (Channels == 1)
        {
            captureSamples(device, mono, frames);
            return frames * 2;
        }
        // A stereo 16-bit frame is 4 bytes.
        if (stereo.Length < frames * 4) stereo = new byte[frames * 4];
        captureSamples(device, stereo, frames);
        // The byte count returned here is whatever DownmixStereo16 reports.
        return CaptureFormats.DownmixStereo16(stereo, frames, mono, 0);
    }

    internal void Stop()
    {
        captureStop(device);
        closeDevice(device);
        // Reads the error on the null device so a later open starts with none left over.
        getError(IntPtr.Zero);
    }

    /// <summary>
    /// GetExport throws EntryPointNotFoundException for a missing symbol, and TryOpen turns that
    /// into an error message.
    /// </summary>
    private static T Export<T>(IntPtr library, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    // the copy next to the executable first, then whatever the system resolves
    private static IntPtr LoadOpenAl()
    {
        var leaf = OperatingSystem.IsWindows() ? "soft_oal.dll"
            : OperatingSystem.IsMacOS() ? "libopenal.1.dylib" : "libopenal.so.1";
        var dir = AppContext.BaseDirectory;
        // The x64 subfolder is checked before the base directory itself.
        foreach (var path in new[] { Path.Combine(dir, "x64", leaf), Path.Combine(dir, leaf) })
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out var bundled)) return bundled;
        return NativeLibrary.TryLoad(leaf, out var system) ? system : IntPtr.Zero;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr OpenDeviceFn(IntPtr deviceName, uint frequency, int format, int bufferFrames);
    /// <summary>
    /// ALCboolean is a single byte, hence the U1 return marshaling.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool CloseDeviceFn(IntPtr device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetStringFn(IntPtr device, int param);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void GetIntegervFn(IntPtr device, int param, int size, [Out] out int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DeviceFn(IntPtr device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetErrorFn(IntPtr device);
    /// <summary>
    /// [Out] makes the native side's writes come back into the managed array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CaptureSamplesFn(IntPtr device, [Out] byte[] buffer, int frames);
}
