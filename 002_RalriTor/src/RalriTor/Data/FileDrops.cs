using System;
using System.Collections.Generic;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using Microsoft.Xna.Framework;
using System.IO;

namespace RalriTor.Data
{
    /// <summary>
    /// Drag-and-drop onto the studio window.
    ///
    /// Every arriving file is handed to the drop router, which decides where it
    /// lands. A file that a modal window refuses is reported in one toast on the
    /// studio window, naming the window and the kinds of files it could not use.
    /// </summary>
    public static class FileDrops
    {
        public static readonly string[] AudioExtensions = { ".wav", ".mp3", ".ogg", ".flac", ".aiff", ".aif" };
        public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        /// <summary>Whether the extension names audio that gets imported as a song.</summary>
        public static bool IsAudio(string name) => Array.IndexOf(AudioExtensions, GustUI.TraitValues.TVFileDrop.ExtensionOf(name)) >= 0;

        /// <summary>
        /// Whether some service can import the file.
        ///
        /// Asked of the registry rather than of a list here, so registering an
        /// importer is all the rest of the work a new format needs.
        /// </summary>
        public static bool IsSongImport(string name)
        {
            // Before the host has started there is no registry to ask, so nothing counts as
            // importable.
            if (!ServiceHost.Started || ServiceHost.Registry == null) return false;

            var ext = GustUI.TraitValues.TVFileDrop.ExtensionOf(name);
            foreach (var (_, importer) in ServiceHost.Registry.SongImporters())
                foreach (var e in importer.ImportExtensions)
                    if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static Element Root => GustUI.Resources.StaticResources.RootWindow;

        /// <summary>The active window's space is in GustUI units, which the client canvas is not.</summary>
        public static Vector2 ClientToGustUi(int clientX, int clientY)
        {
            float width = Root?.GetSize().X ?? 0f;
            // Scale is client pixels per GustUI unit: a 1600-pixel client over an 800-unit root
            // gives 2, so client (400, 300) becomes (200, 150). If either width is 1 or less, the
            // scale stays 1 so nothing divides by zero or near zero.
            float scale = width > 1f && (RalriTorGame.Current?.Window?.ClientBounds.Width ?? 0) > 1
                ? (RalriTorGame.Current.Window.ClientBounds.Width / width) : 1f;
            return new Vector2(clientX / scale, clientY / scale);
        }

        /// <summary>Where the mouse is now, in GustUI units, or null when it is not over our window.</summary>
        public static Vector2? MousePoint()
        {
            try
            {
                var m = Microsoft.Xna.Framework.Input.Mouse.GetState();
                var b = RalriTorGame.Current?.Window?.ClientBounds ?? default;
                // The right and bottom edges are exclusive. A window with no size counts as not
                // under the mouse.
                if (b.Width <= 0 || b.Height <= 0 || m.X < 0 || m.Y < 0 || m.X >= b.Width || m.Y >= b.Height) return null;
                return ClientToGustUi(m.X, m.Y);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[drop] could not read the mouse: {ex.Message}");
                return null;
            }
        }

        /// <summary>Feed the hover to the router while a drag is in flight. Safe with no active window.</summary>
        public static void DragOver(string path, Vector2 point)
        {
            if (Root == null || string.IsNullOrEmpty(path)) return;
            FileDropRouter.DragOver(Root, new GustUI.TraitValues.DroppedFileEventArgs(NameOf(path), path, null, point));
        }

        /// <summary>A drag ended without a file arriving: clear the router's hover tracking.</summary>
        public static void EndDrag() => FileDropRouter.EndDrag();
        static string NameOf(string path)
        {
            // These ids are not file paths, so they are kept whole as their own name rather than
            // cut down by Path.GetFileName.
            if (path.StartsWith("splice-asset:", StringComparison.Ordinal)) return path;

            var name = Path.GetFileName(path);
            // A path ending in a separator has no file name, so the whole path names the drop.
            return string.IsNullOrEmpty(name) ? path : name;
        }

        /// <summary>Called every frame by the host, on the main thread.</summary>
        public static void Pump()
        {
            // Passed by ref through every drop this frame, so the router can read the window an
            // earlier drop resolved and replace it.
            ModalWindowElement target = null;

            var root = Root;
            if (root == null) return;

            // Everything queued this frame, by whatever route it arrived, routed
            // with the same rules. Refusals are gathered so the frame gets one
            // toast rather than one per file.
            List<(ModalWindowElement window, string name)> refused = null;

            // Take returns null once the queue is empty, so this drains every drop queued before
            // this frame.
            for (var dropped = DropImport.Take(); dropped != null; dropped = DropImport.Take())
            {
                var args = new GustUI.TraitValues.DroppedFileEventArgs(dropped.Name, dropped.Path, dropped.Bytes, dropped.Point);

                FileDropOutcome outcome;
                try
                {
                    outcome = FileDropRouter.Drop(root, args, ref target);
                }
                catch (Exception ex)   // a broken handler reports, it does not kill the frame
                {
                    Console.WriteLine($"[drop] {dropped.Name}: {ex}");
                    Toasts.Keep($"Could not use \"{dropped.Name}\": {ex.Message}", ToastKind.Problem);
                    // A drop that threw is already toasted on its own and never joins the
                    // refusals.
                    continue;
                }

                var at = dropped.Point is Vector2 p ? $"{(int)p.X},{(int)p.Y}" : "no point";
                Console.WriteLine($"[drop] {dropped.Name} at {at} -> {target?.ActiveTitle ?? "no window"}: {outcome}");

                // A refusal with no resolved window is logged only; there is no window to name in
                // a toast.
                if (outcome == FileDropOutcome.Refused && target != null)
                    (refused ??= new List<(ModalWindowElement, string)>()).Add((target, dropped.Name));
            }

            if (refused == null) return;

            // The toast names the first window that refused and the files dropped on it.
            var lead = refused[0].window;
            var names = new List<string>();
            foreach (var (window, name) in refused)
                if (window == lead) names.Add(name);

            PromptModal.Tell(root as WindowElement, "Can't use that here", RefusalMessage(WindowName(lead), names));
        }

        /// <summary>
        /// The window wearing a modal, by its title up to any " — " subtitle.
        /// Never empty.
        /// </summary>
        static string WindowName(ModalWindowElement window)
        {
            var title = window.ActiveTitle ?? "";
            var cut = title.IndexOf(" — ", StringComparison.Ordinal);
            // The cut must be past position 0, so a title that starts with " — " is kept rather
            // than emptied. "Mixer — take 2" becomes "Mixer".
            title = (cut > 0 ? title[..cut] : title).Trim();

            if (title.Length <= 0)
                return "This window";

            return title;
        }

        /// <summary>
        /// The bytes the drop carried, or nothing. A file that did not read is
        /// a refused drop the artist is told about, never a session crash.
        /// </summary>
        public static byte[] ReadBytes(GustUI.TraitValues.DroppedFileEventArgs drop)
        {
            // A failed read is logged and toasted, and the caller gets null.
            try { return drop.Bytes; }
            catch (Exception ex)
            {
                Console.WriteLine($"[drop] read failed: {ex.Message}");
                Toasts.Keep($"Could not read \"{drop.Name}\": {ex.Message}", ToastKind.Problem);
                return null;
            }
        }

        public static string RefusalMessage(string windowName, IEnumerable<string> fileNames)
        {
            // What the files ARE, not what they are called: "song.mp3, song2.mp3"
            // reads as if mp3 files carry names, when the named thing is that
            // there were two of them. Extensions, de-duplicated, in arrival order.
            var kinds = new List<string>();
            foreach (var n in fileNames)
            {
                // Lowercased so ".WAV" and ".wav" count as one kind.
                var e = Path.GetExtension(n ?? "").ToLowerInvariant();
                var kind = e.Length > 0 ? e : $"\"{n}\"";   // an extensionless drop still names itself
                if (!kinds.Contains(kind)) kinds.Add(kind);
            }

            // For a.mp3, b.mp3, c.wav and notes the kinds are .mp3, .wav and "notes", giving
            // ".mp3, .wav or "notes"". No names at all gives "these".
            var noun = kinds.Count switch
            {
                0 => "these",
                1 => kinds[0],
                _ => string.Join(", ", kinds.GetRange(0, kinds.Count - 1)) + " or " + kinds[^1],
            };

            return $"{windowName} doesn't know what to do with {noun} files.";
        }
    }
}
