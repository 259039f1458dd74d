using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;

namespace RalriTor.Data
{
    /// <summary>
    /// Where recorded songs live: a registered service holding
    /// <see cref="ServiceCapabilities.Songs"/>, for audio recorded through
    /// this machine's own input.
    /// </summary>
    public sealed class RecordingService : ServiceBase
    {
        /// <remarks>The name this service is installed under.</remarks>
        public const string ServiceId = "recording";

        /// <summary>
        /// Id returns the same constant the service is installed under, so the two cannot drift
        /// apart.
        /// </summary>
        public override string Id => ServiceId;
        public override string Name => "Recording";
        public override string Description => "Audio recorded through this machine's own input.";
        public override string Website => null;
        public override ServiceCapabilities Capabilities => ServiceCapabilities.Songs;
        /// <summary>
        /// There is nothing remote to reach, so this completes at once and ignores the token.
        /// </summary>
        public override Task ConnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>The service and licence recordings made here are filed under: the user's own work.</summary>
    public static class RecordingWaveSource
    {
        /// <summary>
        /// One shared instance, so every recording is filed under the same service object.
        /// </summary>
        public static readonly RecordingService Service = new RecordingService();

        public static readonly Selbevex.Services.WaveLicence Licence = new Selbevex.Services.WaveLicence
        {
            Tier = Selbevex.Services.LicenceTier.Own,
            Name = "Your own recording",
            Details = "Recorded by the user through ralritor's own audio input. selbevex claims no rights in it and places no restriction on its use.",
        };
    }

    /// <summary>
    /// The host's answer to a file picker: either a path queued beforehand or
    /// the native open dialog, handed back as name, bytes and full path.
    /// </summary>
    public static class FilePicker
    {
        /// <summary>
        /// A single slot: queuing again replaces the earlier path.
        /// </summary>
        static string queuedPath;
        /// <summary>
        /// Holds at most one picked file until TakePicked hands it over.
        /// </summary>
        static (string name, byte[] bytes, string full)? pending;

        /// <summary>The native path of the file most recently handed over by <see cref="TakePicked"/>, or null.</summary>
        public static string LastPickedFullPath { get; private set; }

        /// <summary>A route that got a path instead of using the picker. Cleared when read.</summary>
        public static void Queue(string path) => queuedPath = path;

        public static bool HasQueued => !string.IsNullOrEmpty(queuedPath);

        /// <summary>Read what was queued, once, and forget it either way.</summary>
        static (string name, byte[] bytes, string full)? TakeQueued()
        {
            var path = queuedPath;
            // Cleared before any check, so a missing or unreadable file is not tried again.
            queuedPath = null;
            if (string.IsNullOrEmpty(path)) return null;

            try
            {
                if (!File.Exists(path))
                {
                    Console.WriteLine($"[filepick] queued file does not exist: {path}");
                    return null;
                }

                return (Path.GetFileName(path), File.ReadAllBytes(path), path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[filepick] queued open failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>Ask the host for a file of the given type. A queued path is taken instead of opening the picker.</summary>
        public static void Open(string accept)
        {
            // A queued path always bypasses the dialog. If it cannot be read, pending becomes
            // null.
            if (HasQueued) { pending = TakeQueued(); return; }

            try
            {
                var path = NativeDialogs.OpenFile(accept);

                // A cancelled dialog or a vanished file leaves pending as it was.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    pending = (Path.GetFileName(path), File.ReadAllBytes(path), path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[filepick] open failed: {ex.Message}");
            }
        }

        /// <summary>Hand over a picked file exactly once.</summary>
        public static (string name, byte[] bytes)? TakePicked()
        {
            var p = pending;
            pending = null;
            // Also set when nothing was pending, so after an empty take it reads null.
            LastPickedFullPath = p?.full;

            return p == null ? null : (p.Value.name, p.Value.bytes);
        }
    }
}
