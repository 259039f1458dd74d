/*
 * Prepares the installed modules, showing a progress toast only when preparing is needed. It then
 * opens any installed preset packs and logs the outcome.
 */
using RalriTor.Data;

namespace RalriTor;

internal static class ModulePrepareProgress
{
	internal static async Task RunAsync()
	{
		var modules = InstalledModules.Current;
		if (!modules.NeedsPreparing)
		{
			// Preparing still runs when nothing needs it, but without a toast or progress
			// callback.
			await modules.PrepareAsync().ConfigureAwait(true);
			return;
		}

		var toast = Toasts.Progress("Getting your modules ready");

		await modules.PrepareAsync((done, total, doneBytes, totalBytes) =>
		{
			if (toast == null || !toast.IsOpen)
				return;
			// Progress uses bytes when a byte total is known, then the item count, and otherwise
			// shows as complete.
			float fraction = totalBytes > 0
				? (float)doneBytes / totalBytes
				: (total > 0 ? (float)done / total : 1f);
			toast.Report(fraction);
			// For example, done 2 of 5 shows "3 of 5", and the caption stops at "5 of 5".
			toast.ReportCaption($"{System.Math.Min(done + 1, total)} of {total}");
		}).ConfigureAwait(true);

		toast?.Dismiss();

		// A failure here is only logged, so it never disturbs startup.
		try
		{
			int opened = modules.OpenPresetPacks();
			if (opened > 0)
				System.Console.WriteLine($"[presets] opened {opened} installed preset pack(s)");
		}
		catch (System.Exception ex)
		{
			System.Console.WriteLine($"[presets] installed packs could not be opened: {ex.Message}");
		}
	}
}
