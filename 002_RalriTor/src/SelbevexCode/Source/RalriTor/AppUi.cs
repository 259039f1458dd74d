/*
 * Holds two separate helpers. GeneratorPcmState stores a per-channel deadline in a concurrent
 * dictionary. A channel counts as cacheless until its deadline passes, then TakeExpired removes it
 * and hands it back. StateFor classifies how a channel's generator audio is currently supplied.
 * ModulePreviewPlayer keeps one preview key, cancels any pending download when the selection
 * changes, and raises Changed whenever the playing module changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Audio;
using Selbevex.Services;

namespace RalriTor.Data
{
    /// <summary>
    /// Keeps, per channel, a short window after its generator clips were touched during which the
    /// channel is treated as having no cached PCM, and tells how a channel's generator audio is
    /// currently backed.
    /// </summary>
    internal static class GeneratorPcmState
    {
        /// <summary>How long a channel stays cacheless after it was last touched.</summary>
        internal const double CachelessSeconds = 10.0;

        /// <summary>
        /// Stopwatch timestamps are monotonic, so wall-clock changes do not move the deadlines; 10
        /// s becomes 10 × Frequency ticks.
        /// </summary>
        private static long Now => Stopwatch.GetTimestamp();
        private static long Ticks(double seconds) => (long)(seconds * Stopwatch.Frequency);

        /// <summary>Restarts the window for a channel.</summary>
        internal static void Touch(System.Guid channelId)
            => until[channelId] = Now + Ticks(CachelessSeconds);

        /// <summary>True while a channel is still inside its window.</summary>
        internal static bool IsCacheless(System.Guid channelId)
            => until.TryGetValue(channelId, out var t) && Now < t;

        /// <summary>
        /// Removes and returns the channels whose deadline has passed. With none, it returns the
        /// shared EmptyChannels list, so callers must not add to the result.
        /// </summary>
        internal static List<System.Guid> TakeExpired()
        {
            List<System.Guid> expired = null;
            var now = Now;
            foreach (var kv in until)
            {
                if (now >= kv.Value && until.TryRemove(kv.Key, out _))
                    (expired ??= new List<System.Guid>()).Add(kv.Key);
            }
            return expired ?? EmptyChannels;
        }

        internal static void Clear() => until.Clear();

        private static readonly ConcurrentDictionary<System.Guid, long> until = new ConcurrentDictionary<System.Guid, long>();
        private static readonly List<System.Guid> EmptyChannels = new List<System.Guid>();

        // ---- per-channel PCM state ----

        internal enum Pcm { Live, Rendering, FromCache }

        /// <summary>
        /// Only channels with at least one clip that references a pattern are affected.
        /// </summary>
        internal static bool Applies(Channel ch)
        {
            if (ch == null) return false;
            foreach (var c in ch.Clips) if (c.PatternId != null) return true;
            return false;
        }

        internal static Pcm StateFor(Channel ch)
        {
            if (ch == null) return Pcm.Live;
            // The cached-PCM check comes first, so a channel the renderer reports as using cached
            // PCM is FromCache even while its patterns render; a missing renderer counts as no.
            if (SongRepository.Renderer?.ChannelUsedCachedPcm(ch.Id) ?? false) return Pcm.FromCache;
            if (!SongRepository.AnyPatternRendering(ch.Clips)) return Pcm.Live;
            return Pcm.Rendering;
        }
    }

    /// <summary>Plays the preview of one store module at a time: pressing Play on another module
    /// switches, pressing it again stops.</summary>
    internal static class ModulePreviewPlayer
    {
        /// <summary>
        /// Set as soon as Play is pressed, so it names the module being downloaded as well as the
        /// one sounding.
        /// </summary>
        internal static string PlayingFlc { get; private set; }
        internal static event Action Changed;
        private static System.Threading.CancellationTokenSource cancel;

        /// <summary>
        /// The comparison ignores case, and a null key is never playing.
        /// </summary>
        internal static bool IsPlaying(string flc) => flc != null && string.Equals(PlayingFlc, flc, StringComparison.OrdinalIgnoreCase);

        internal static void Toggle(string flc, string demoUrl, string name)
        {
            // Pressing the playing module again stops it; any other module first stops the current
            // preview. Changed fires before the download so listeners see the pending state, and
            // PlayAsync is not awaited.
            if (IsPlaying(flc))
            {
                Stop();
                return;
            }
            Stop();
            PlayingFlc = flc;
            cancel = new System.Threading.CancellationTokenSource();
            Changed?.Invoke();
            PlayAsync(flc, demoUrl, name, cancel.Token);
        }

        internal static void Stop()
        {
            // Cancels a pending download even when nothing is marked playing; Changed and
            // LoopPreview.Stop only run if a module was set.
            cancel?.Cancel();
            cancel = null;
            if (PlayingFlc == null) return;
            PlayingFlc = null;
            RalriTor.Audio.LoopPreview.Stop();
            Changed?.Invoke();
        }

        private static async Task PlayAsync(string flc, string demoUrl, string name, System.Threading.CancellationToken cancellationToken)
        {
            var central = ModuleStoreClient.Central;
            if (central == null)
            {
                PlayingFlc = null;
                Changed?.Invoke();
                return;
            }
            WaveAudio audio = null;
            try
            {
                // Resumes on the captured context; any exception is swallowed and handled like a
                // missing preview below.
                audio = await central.GetModulePreviewAsync(flc, demoUrl, cancellationToken).ConfigureAwait(true);
            }
            catch (Exception) { }
            // Drops a stale result. If module A is still downloading when B is pressed, A's
            // download finds B playing and returns without changing anything.
            if (cancellationToken.IsCancellationRequested || !IsPlaying(flc)) return;
            if (audio == null || audio.Left.Length == 0)
            {
                PlayingFlc = null;
                // Shows the service's last error when the client is a ServiceBase that has one,
                // otherwise "No preview for …".
                StatusBar.ShowTransient((central as ServiceBase)?.LastError ?? ("No preview for " + name + "."));
                Changed?.Invoke();
                return;
            }
            // Loops the whole buffer from sample 0; PlayingFlc stays set until Stop or another
            // Toggle.
            RalriTor.Audio.LoopPreview.Play(audio.Left, audio.Right, 0, audio.Left.Length, audio.SampleRate);
        }
    }
}
