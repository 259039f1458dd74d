/*
 * Plans a pack sync and runs it with a progress toast that tracks only the jobs needing work. A
 * single job gets a one-bar toast, and several get a two-level toast with an overall count and a
 * per-item bar. If the user closes the toast early, the result appears in a fresh toast instead.
 */
using System.Linq;
using RalriTor.Data;
using GustUI.Elements;
using PackJob = RalriTor.Data.PackSync.PackJob;

namespace RalriTor;

internal static class PackSyncProgress
{
	internal static async Task RunAsync(WindowElement window)
	{
		List<PackJob> jobs;
		try
		{
			jobs = await RalriTor.Data.PackSync.Plan().ConfigureAwait(true);
		}
		catch (System.Exception ex)
		{
			System.Console.WriteLine($"[packs] sync plan failed: {ex.Message}");
			// When planning fails, nothing is synced and the error is only logged.
			return;
		}
		if (jobs.Count == 0)
			return;

		var work = jobs.Where(j => j.NeedsWork).ToList();
		if (work.Count == 0)
		{
			// The jobs still run when none need work, but without a toast.
			await RalriTor.Data.PackSync.Run(jobs).ConfigureAwait(true);
			return;
		}

		bool single = work.Count == 1;
		var toast = single
			? Toasts.Progress(Describe(work))
			: Toasts.Progress2(Describe(work));
		if (!single)
			toast?.ReportCount(1, work.Count);

		bool dismissed = false;
		// This flag decides whether the result updates this toast or needs a new one.
		toast?.WhenDismissed(() => dismissed = true);

		await RalriTor.Data.PackSync.Run(
			jobs,
			() => Report(toast, work, single)).ConfigureAwait(true);

		// Only jobs that needed work count towards failures and the "ready" text.
		int failed = work.Count(j => j.Error != null);
		string done = work.Count == 1 ? "Pack ready" : $"{work.Count} packs ready";
		string problem = $"{Count(failed, "pack")} couldn't be fetched — see Preferences › Services";

		if (dismissed)
		{
			if (failed == 0)
				Toasts.Show(done, ToastKind.Done);
			else
				Toasts.Keep(problem, ToastKind.Problem);
			return;
		}
		if (failed == 0)
			toast?.Done(done);
		else
			toast?.Fail(problem);
	}

	private static void Report(Toasts.ProgressToast? toast, List<PackJob> work, bool single)
	{
		if (toast == null || !toast.IsOpen)
			return;

		// The first unfinished job is treated as the current one, and its Progress is on a 0–100
		// scale.
		var current = work.FirstOrDefault(j => !j.Done);
		float within = current == null ? 1f : current.Progress / 100f;

		if (single)
		{
			toast.Report(within, Describe(work));
			toast.ReportCaption($"{(int)(within * 100)}%");
			return;
		}

		// For example, with 3 jobs and 1 done, the overall bar is 0.33 and the count reads 2 of 3.
		int done = work.Count(j => j.Done);
		toast.Report((float)done / work.Count, Describe(work));
		toast.ReportCount(done + 1, work.Count);
		toast.ReportItem(within);
	}

	private static string Describe(List<PackJob> work)
	{
		// Names the first unfinished job, or falls back to a generic phrase when that name is
		// empty or every job is done.
		string name = work.FirstOrDefault(j => !j.Done)?.Name ?? "";
		return !string.IsNullOrEmpty(name) ? $"Getting {name}"
			: work.Count == 1 ? "Getting your pack" : "Getting your packs";
	}

	/// <summary>
	/// For example, 1 gives "1 pack" and 2 gives "2 packs".
	/// </summary>
	private static string Count(int n, string noun) => $"{n} {noun}" + (n == 1 ? "" : "s");
}
