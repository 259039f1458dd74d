using System.Diagnostics;

namespace RalriTor.Data;

/// <summary>
/// The save tasks still running when the app is asked to close.
///
/// They have to finish before the process does: a .ezsong that did not finish serialising is a song
/// that will not open next time.
/// </summary>
public static class SongSaves
{
    private static readonly object gate = new();
    /// <summary>
    /// Every tracked task, read by Busy.
    /// </summary>
    private static readonly List<Task> running = [];
    /// <summary>
    /// Only the tasks started by Run; these are what WaitForIdle waits for at exit.
    /// </summary>
    private static readonly List<Task> writes = [];

    /// <summary>Runs a save write in the background and registers it for the wait at exit.</summary>
    public static Task<T> Run<T>(Func<T> write)
    {
        ArgumentNullException.ThrowIfNull(write);

        var task = Task.Run(write);

        lock (gate)
            writes.Add(task);

        return Track(task)!;
    }

    /// <summary>Whether a tracked save is still in flight.</summary>
    public static bool Busy
    {
        get
        {
            lock (gate)
            {
                // Pruned on each read, so the list does not grow with finished saves.
                running.RemoveAll(t => t.IsCompleted);
                return running.Count > 0;
            }
        }
    }

    /// <summary>Registers a task that is already running.</summary>
    public static TTask Track<TTask>(TTask task) where TTask : Task
    {
        ArgumentNullException.ThrowIfNull(task);

        lock (gate)
            running.Add(task);

        return task;
    }

    /// <returns>
    /// Whether every save finished successfully. False means the deadline passed or a write failed.
    /// </returns>
    public static bool WaitForIdle(TimeSpan timeout)
    {
        Task[] tasks;
        lock (gate)
        {
            writes.RemoveAll(task => task.IsCompleted);
            // Copied under the lock so the wait happens outside it, and saves can still register
            // meanwhile.
            tasks = writes.ToArray();
        }

        var finished = true;

        if (tasks.Length > 0)
        {
            var stopwatch = Stopwatch.StartNew();

            Console.WriteLine($"[save] waiting for {tasks.Length} save(s) to finish before exiting");

            try
            {
                // WaitAll throws once all tasks end if any of them faulted. In that case finished
                // stays true, and the check at the end fails on that task.
                finished = Task.WaitAll(tasks, timeout);
            }
            catch (AggregateException)
            {
                // A failed save still finished — the check below reports it.
            }

            Console.WriteLine($"[save] waited {stopwatch.ElapsedMilliseconds} ms; finished: {finished}");
        }

        // With no writes pending this is true.
        return finished && Array.TrueForAll(tasks, task => task.IsCompletedSuccessfully);
    }
}
