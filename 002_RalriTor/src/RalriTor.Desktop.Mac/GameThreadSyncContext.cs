using System;
using System.Collections.Generic;
using System.Threading;

namespace RalriTor.Data
{
    /// <summary>Spec 020, item 6: post continuations made on the game thread (which is every
    /// awaited Module Store command by design) back onto it, so resuming UI state can never
    /// run against the wrong thread — the root cause of the Install-Sample-Pack-hung report.
    /// Pump once per Update; null context = empty slot = plain ThreadPool behaviour.</summary>
    public sealed class GameThreadSyncContext : SynchronizationContext
    {
        private readonly int threadId;
        /// <summary>
        /// The one context created by InstallIfMissing. PumpCurrent drains it from any scene, so
        /// every scene shares one queue.
        /// </summary>
        private static GameThreadSyncContext Installed;
        private List<(SendOrPostCallback cb, object state)> pending = new List<(SendOrPostCallback cb, object state)>();
        private List<(SendOrPostCallback cb, object state)> draining = new List<(SendOrPostCallback cb, object state)>();
        private readonly object gate = new object();

        private GameThreadSyncContext(int threadId)
        {
            this.threadId = threadId;
        }

        /// <summary>Observer for a continuation that throws during Pump. The context must
        /// drain the whole queue (one throw otherwise strands every later continuation), so
        /// it logs — and then reports here, so the Module Store can put it on a panel banner
        /// when the scene tears down and its own completion handler is gone (defect 10).</summary>
        public static Action<Exception> ContinuationFailed { get; set; }

        /// <summary>True when the caller is on the thread that installed this context (the
        /// thread id is captured at install, on the game thread).</summary>
        public bool OnGameThread => Environment.CurrentManagedThreadId == threadId;

        public static bool InstallIfMissing()
        {
            // Any existing context, including one this class did not create, blocks installation;
            // Installed is then left as it was.
            if (SynchronizationContext.Current is not null)
            {
                return false;
            }
            // The thread id is captured here, so this must be called on the game thread.
            Installed = new GameThreadSyncContext(Environment.CurrentManagedThreadId);
            SynchronizationContext.SetSynchronizationContext(Installed);
            return true;
        }

        /// <summary>Drain on behalf of a scene that isn't currently initialising — the Module
        /// Store's <c>_active</c> singleton lives ACROSS scenes, so the Play scene's own Update
        /// pump and the Library Manager's may both drain the ONE store context (31.05.2026:
        /// the Start transcriber's Flutter download finished but its continuation — EULA prompt,
        /// stub install — only arrived after Library Mode entered, because nothing pumped while
        /// the Play scene was inactive and `_active` belongs to whichever scene built it first).
        /// Cheap no-op unless the CURRENT thread is the game thread — which, by design, is every
        /// thread a continuation can be captured on — and a context has been installed.</summary>
        public static void PumpCurrent()
        {
            var context = Installed;
            if (context is not null && context.OnGameThread)
            {
                context.Pump();
            }
        }

        /// <summary>
        /// Post never runs the callback inline, even on the game thread; it waits for the next
        /// Pump.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            if (d is null)
            {
                return;
            }
            lock (gate)
            {
                pending.Add((d, state));
            }
        }

        /// <summary>Rare in game code but part of the contract — a blocking wait must still be
        /// on the game thread or it self-deadlocks; off it the callback is marshalled over and
        /// the caller waits (propagating any exception, like Post callers can never observe).</summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (d is null)
            {
                return;
            }
            if (OnGameThread)
            {
                d(state);
                return;
            }
            // An off-thread Send blocks until the game thread pumps, so it returns only while
            // something keeps calling Pump.
            using var done = new ManualResetEventSlim();
            Exception failure = null;
            Post(_ =>
            {
                try
                {
                    d(state);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
            if (failure is not null)
            {
                // The original exception is kept as the inner exception and rethrown on the
                // caller's thread.
                throw new InvalidOperationException("A Send to the game thread failed.", failure);
            }
        }

        /// <summary>
        /// Returning the same instance keeps every captured copy feeding the one queue that Pump
        /// drains.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        public void Pump()
        {
            // The lists are swapped under the lock and the callbacks run outside it. A callback
            // that posts again lands in the fresh pending list and runs on the next Pump, not this
            // one.
            lock (gate)
            {
                if (pending.Count == 0)
                {
                    return;
                }
                (pending, draining) = (draining, pending);
            }
            try
            {
                for (var i = 0; i < draining.Count; i++)
                {
                    try
                    {
                        draining[i].cb(draining[i].state);
                    }
                    catch (Exception ex)
                    {
                        // Drain the rest anyway — but loudly, and tellingly: one bad
                        // continuation must not silently eat everything behind it. A row
                        // that stays "Installing" forever with nothing in the log was the
                        // exact symptom this hid; the observer lets the Module Store put
                        // the failure itself on a panel banner (baseline defect 10).
                        System.Console.WriteLine("[sync] a continuation threw on the game thread: " + ex.Message);
                        // The observer is optional, and the loop keeps going after it either way.
                        ContinuationFailed?.Invoke(ex);
                    }
                }
            }
            finally
            {
                // Clearing in finally leaves the swapped-out list empty for the next swap, even if
                // the observer throws.
                draining.Clear();
            }
        }

        /// <summary>
        /// This counts only work not yet picked up; a batch Pump is draining is not included.
        /// </summary>
        public int PendingCount
        {
            get
            {
                lock (gate)
                {
                    return pending.Count;
                }
            }
        }
    }
}
