using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalriTor.Data;

/// <summary>
/// A frame clock: <see cref="Tick"/> is called once per drawn frame, and
/// <see cref="NextPresented"/> lets a waiter resume once further frames have been drawn.
/// </summary>
public sealed class FrameGate
{
    /// <summary>The game loop's shared frame clock.</summary>
    public static FrameGate Game { get; } = new FrameGate();

    private readonly object gate = new object();
    private readonly List<(long at, TaskCompletionSource<bool> done)> waiters = new List<(long, TaskCompletionSource<bool>)>();
    private long frame;

    /// <summary>
    /// A task that completes on the second tick from now. Waiters carry their target frame
    /// from registration, and completions fire outside the lock.
    /// </summary>
    public System.Threading.Tasks.Task NextPresented()
    {
        // The target is two ticks ahead. Registered at frame 5, the task completes on the tick
        // that makes frame 7, which is the second tick after registration.
        var done = new TaskCompletionSource<bool>();
        lock (gate)
            waiters.Add((frame + 2, done));
        return done.Task;
    }

    /// <summary>One frame's paint completed. Call once per tick of the game's own clock.</summary>
    public void Tick()
    {
        // Completions are gathered under the lock but fired after it is released. TrySetResult may
        // run awaiting continuations inline on this thread, and they should not run while gate is
        // held.
        List<TaskCompletionSource<bool>> ready = null;
        lock (gate)
        {
            frame++;
            // Walking backwards keeps RemoveAt(k) from shifting entries not yet visited. This
            // leaves ready in reverse registration order.
            for (var k = waiters.Count - 1; k >= 0; k--)
                if (waiters[k].at <= frame)
                {
                    (ready ?? (ready = new List<TaskCompletionSource<bool>>())).Add(waiters[k].done);
                    waiters.RemoveAt(k);
                }
        }
        // Reading ready from its end completes the waiters in the order they registered.
        if (ready != null)
            for (var j = ready.Count - 1; j >= 0; j--)
                ready[j].TrySetResult(true);
    }

    /// <summary>Parked waits, for the load's diagnostics.</summary>
    public int Pending { get { lock (gate) return waiters.Count; } }
}
