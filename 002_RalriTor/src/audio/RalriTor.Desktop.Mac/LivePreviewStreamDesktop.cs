/*
 * Connects LivePreviewStream's desktop hooks to one shared stereo DynamicSoundEffectInstance at
 * module load. The caller starts it at a sample rate, submits PCM chunks, polls how many are still
 * queued and stops it, while Shutdown disposes it.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Audio;

namespace RalriTor.Audio;

// Desktop body for LivePreviewStream: its own streaming instance, fed PCM chunks by the caller.
internal static class LivePreviewStreamDesktop
{
    private static DynamicSoundEffectInstance? sound;
    private static int soundSampleRate;

    /// <summary>
    /// Runs when the module loads, so the hooks are set before LivePreviewStream can call them.
    /// </summary>
    [ModuleInitializer]
    internal static void Install()
    {
        LivePreviewStream.DesktopStart = Start;
        LivePreviewStream.DesktopSubmit = Submit;
        LivePreviewStream.DesktopPendingChunks = () => sound?.PendingBufferCount ?? 0;
        LivePreviewStream.DesktopStop = Stop;
    }

    private static bool Start(int sampleRate)
    {
        try
        {
            // The rate is fixed when an instance is built, so a different rate needs a new one.
            if (sound is null || soundSampleRate != sampleRate)
            {
                sound?.Dispose();
                sound = new DynamicSoundEffectInstance(sampleRate, AudioChannels.Stereo);
                soundSampleRate = sampleRate;
            }
            sound.Play();
            return true;
        }
        catch (Exception) { return false; }   // no usable audio output: the caller is told streaming did not start
    }

    private static void Submit(byte[] pcm) => sound?.SubmitBuffer(pcm);

    private static void Stop() => sound?.Stop();

    internal static void Shutdown()
    {
        // The field is cleared first, so later Submit and Stop calls do nothing until Start builds
        // a new instance.
        var inst = sound;
        sound = null;
        if (inst is not null) { inst.Stop(); inst.Dispose(); }
    }
}
