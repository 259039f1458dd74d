/*
 * Converts one uploaded Vital file on the thread pool: either a single preset or a whole bank of
 * presets. The presets are saved as one bank, and the outcome is reported through the status bar,
 * toasts and the console. IsBusy stops a second import from starting while one is running, and
 * LastConverted and LastError describe the last one.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data
{
    /// <summary>
    /// Converts a .vitalbank or .vital file into Bifrost presets on a background thread and saves
    /// them as a bank for the ordinary preset browser.
    /// </summary>
    public static class VitalBankImport
    {
        public static bool IsBusy { get; private set; }

        /// <summary>Number of presets converted by the last completed import.</summary>
        public static int LastConverted { get; private set; }

        /// <summary>Failure text from the last import.</summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// Both checks ignore case; ".vitalbank" does not end with ".vital", so the two types never
        /// overlap.
        /// </summary>
        public static bool Accepts(string name)
            => name.EndsWith(".vitalbank", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".vital", StringComparison.OrdinalIgnoreCase);

        public static async Task Import(string name, byte[] bytes)
        {
            // A call made while busy only shows a toast, and leaves LastConverted and LastError as
            // they are.
            if (IsBusy)
            {
                Toasts.Keep("A Vital bank is already being imported.", ToastKind.Problem);
                return;
            }
            IsBusy = true;
            LastConverted = 0;
            LastError = null;
            try
            {
                // The file name without its extension names the bank, so "Pads.vitalbank" becomes
                // "Pads".
                string bankName = Path.GetFileNameWithoutExtension(name);
                StatusBar.ShowTransient("Converting " + bankName + " to Bifrost…");
                var presets = new System.Collections.Generic.List<Preset>();
                // Progress<T> posts each report to the context that created it, so status-bar
                // updates arrive on the calling thread rather than the worker.
                var progress = new Progress<(int done, int total)>(p =>
                    StatusBar.ShowTransient("Converting Vital presets: " + p.done + " / " + p.total));
                VitalBankConverter.Summary summary = await Task.Run(() =>
                {
                    // Only the exact ".vital" extension takes the single-preset path, which uses
                    // the bank name for both the preset and the bank and reports one conversion
                    // with no failures.
                    if (name.EndsWith(".vital", StringComparison.OrdinalIgnoreCase))
                    {
                        presets.Add(VitalBankConverter.ConvertPreset(bytes, bankName, bankName));
                        return new VitalBankConverter.Summary(1, System.Array.Empty<string>());
                    }
                    // The converter hands each preset to `presets.Add` on the worker thread; the
                    // list is only read after the await returns.
                    using (var iconStream = new MemoryStream(bytes, writable: false))
                        return VitalBankConverter.ConvertBank(
                            iconStream,
                            bankName,
                            presets.Add,
                            (done, total) =>
                            {
                                // Progress is reported on every tenth preset and on the last one,
                                // so a bank of 25 reports 10, 20 and 25.
                                if ((done % 10) == 0 || done == total)
                                    ((IProgress<(int, int)>)progress).Report((done, total));
                            });
                });
                // Saving is skipped when nothing was converted, though the message below still
                // reports zero presets.
                if (presets.Count > 0)
                    await PresetLibrary.SaveBank(presets);

                string message = "Imported " + presets.Count + " Bifrost presets into " + bankName + ".";
                // Only the first failure goes into the toast; all of them are written to the
                // console below.
                if (summary.Failures.Count > 0)
                    message += " " + summary.Failures.Count + " could not be converted: " + summary.Failures[0];
                message += " Open Bifrost's preset browser; hover a preset for conversion differences.";
                LastConverted = presets.Count;
                Console.WriteLine("[vital-import] " + message);
                Toasts.Keep(message, ToastKind.Problem);
                foreach (string error in summary.Failures)
                    Console.WriteLine("[vital-import] " + error);
            }
            catch (Exception error)
            {
                // On an exception LastConverted stays 0 and the message is kept in LastError.
                LastError = error.Message;
                Toasts.Keep("Vital import failed: " + error.Message, ToastKind.Problem);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
