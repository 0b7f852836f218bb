using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace PummelPartyMcp.Core
{
    public static class DispatcherExtensions
    {
        public static T Invoke<T>(this IMainThreadDispatcher dispatcher, Func<T> work, TimeSpan timeout)
        {
            // If work throws, the exception escapes Start and Drain records it with SetException.
            return (T)dispatcher.Invoke(c => c.SetResult(work()), timeout);
        }
    }

    /// <summary>
    /// Runs queued actions on the Unity main thread.
    /// <para>
    /// Posters block until the action has executed. The poster's
    /// wait is bounded: if the main thread has not picked the work up by the deadline,
    /// the item is CANCELLED (first state transition wins) and the caller gets a
    /// clean TIMEOUT error. A drain that started the work wins instead — it then owns
    /// completion (see <see cref="IWorkCompletion"/>).
    /// </para>
    /// </summary>
    public sealed class MainThreadDispatcher : IMainThreadDispatcher
    {
        // How long a poster keeps waiting after its call committed. Calls that get
        // cancelled before committing still report a clean "nothing was applied" TIMEOUT.
        public static readonly TimeSpan DefaultCommitGrace = TimeSpan.FromSeconds(4);

        private static Exception DefaultShutdownError()
        {
            return RpcException.Internal("plugin is shutting down");
        }

        private sealed class WorkItem : IWorkCompletion
        {
            // States: Pending -> (Running | Cancelled[by poster]); Running -> Committed,
            // Completed, or Cancelled[by poster, before it committed].
            // Committed is terminal but not finished: the call changed game state and
            // is now only waiting out the stall grace.
            private const int Pending = 0;
            private const int Running = 1;
            private const int Completed = 2;
            private const int Cancelled = 3;
            private const int Committed = 4;

            private int m_state;
            private readonly Func<TimeSpan> m_clock;
            private readonly TimeSpan m_deadline;

            public readonly Action<IWorkCompletion> Start;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public object Result;
            public Exception Error;

            public WorkItem(Action<IWorkCompletion> start, Func<TimeSpan> clock, TimeSpan deadline)
            {
                Start = start;
                m_clock = clock;
                m_deadline = deadline;
            }

            public bool IsCancelled { get { return Volatile.Read(ref m_state) == Cancelled; } }
            public bool IsFinished
            {
                get
                {
                    var s = Volatile.Read(ref m_state);
                    // Running and Committed both count as unfinished, so such items stay in
                    // m_started until completed or abandoned.
                    return s == Completed || s == Cancelled;
                }
            }
            /// <summary>
            /// This turns negative once the deadline has passed.
            /// </summary>
            public TimeSpan Remaining { get { return m_deadline - m_clock(); } }

            public bool TryStart()
            {
                // This fails if the poster already cancelled, so Drain skips the item.
                return Interlocked.CompareExchange(ref m_state, Running, Pending) == Pending;
            }

            public bool TryCommit()
            {
                var prev = Interlocked.CompareExchange(ref m_state, Committed, Running);
                // Calling it again after committing still returns true. It returns false once the
                // item is cancelled or completed, and then the action must not apply its change.
                return prev == Running || prev == Committed;
            }

            public bool TryCancel()
            {
                if (Interlocked.CompareExchange(ref m_state, Cancelled, Pending) == Pending)
                {
                    return true;
                }
                // Only a Running item that has not committed can be cancelled here; Committed and
                // Completed items keep their state.
                return Interlocked.CompareExchange(ref m_state, Cancelled, Running) == Running;
            }

            public void SetResult(object result)
            {
                Complete(result, null);
            }

            public void SetException(Exception error)
            {
                // A null error is replaced so Invoke's Error check still reports a failure.
                Complete(null, error ?? new Exception("unknown error"));
            }

            public void FailAndRelease(Exception error)
            {
                // Only a Pending item: one failed mid-drain (plugin disposing)
                // holds no half-applied change.
                if (Interlocked.CompareExchange(ref m_state, Completed, Pending) == Pending)
                {
                    Error = error;
                    Done.Set();
                }
            }

            private void Complete(object result, Exception error)
            {
                var s = Volatile.Read(ref m_state);
                if (s != Running && s != Committed)
                {
                    return; // already finished or cancelled by the poster
                }
                // Result, Error and Done are set only by the thread whose compare-exchange moves
                // the item to Completed.
                if (Interlocked.CompareExchange(ref m_state, Completed, s) == s)
                {
                    Result = result;
                    Error = error;
                    Done.Set();
                }
            }
        }

        private readonly TimeSpan m_commitGrace;
        private readonly ConcurrentQueue<WorkItem> m_queue = new ConcurrentQueue<WorkItem>();
        /// <summary>
        /// Volatile so posters on other threads read the error Shutdown installed.
        /// </summary>
        private volatile Func<Exception> m_shutdownError = DefaultShutdownError;
        private volatile bool m_shutdown;

        /// <summary>
        /// Holds items whose Start returned before they finished, so AbandonRunning can release
        /// their posters. Guarded by its own lock.
        /// </summary>
        private readonly List<WorkItem> m_started = new List<WorkItem>();
        private readonly Func<TimeSpan> m_clock;

        /// <param name="commitGrace">After TryCommit on a work item, how long its poster
        /// waits for a possibly stalled Unity main thread.</param>
        public MainThreadDispatcher(TimeSpan? commitGrace = null)
        {
            m_commitGrace = commitGrace.HasValue ? commitGrace.Value : DefaultCommitGrace;
            var sw = Stopwatch.StartNew();
            m_clock = () => sw.Elapsed; // monotonic: unaffected by wall-clock jumps
        }

        public int PendingCount { get { return m_queue.Count; } }

        /// <summary>
        /// BLOCKING — call from background threads only.
        /// </summary>
        public object Invoke(Action<IWorkCompletion> start, TimeSpan timeout)
        {
            if (start == null)
            {
                throw new ArgumentNullException(nameof(start));
            }
            if (m_shutdown)
            {
                throw m_shutdownError();
            }

            // The deadline sits on the monotonic clock; Remaining counts down from it for the
            // action.
            var item = new WorkItem(start, m_clock, m_clock() + timeout);
            m_queue.Enqueue(item);
            // If Shutdown ran its FailQueued between the check above and Enqueue, this item would
            // never be drained. Failing the queue again releases it.
            if (m_shutdown)
            {
                FailQueued(); // raced with Shutdown
            }

            if (!item.Done.Wait(timeout))
            {
                // Race-free: first transition wins.
                if (item.TryCancel())
                {
                    // The item was Pending, or Running without a commit, so Drain skips it or the
                    // action's TryCommit fails.
                    throw new RpcException("TIMEOUT", string.Format(
                        "the call did not complete within {0:0.#} s and was cancelled before it changed anything " +
                        "(nothing was applied; safe to retry)", timeout.TotalSeconds));
                }
                // The work committed: a started Unity main-thread
                // action cannot be cancelled, only waited out past the deadline.
                if (!item.Done.Wait(m_commitGrace))
                {
                    // The reported time is the total wait, e.g. 10 s timeout plus 4 s grace gives
                    // 14 s.
                    throw new RpcException("TIMEOUT", string.Format(
                        "the change was applied, but the call did not finish within {0:0.#} s (the game's main thread is stalled?); ",
                        (timeout + m_commitGrace).TotalSeconds) +
                        "check get_status / get_object before retrying");
                }
            }

            if (item.Error != null)
            {
                // Rethrows with the action's original stack trace kept.
                ExceptionDispatchInfo.Capture(item.Error).Throw();
            }
            return item.Result;
        }

        /// <summary>Runs up to maxItems queued actions, within maxMilliseconds. Returns how many ran.</summary>
        public int Drain(int maxItems, double maxMilliseconds)
        {
            if (m_shutdown)
            {
                // This fails queued items so their posters return now instead of waiting out their
                // timeout.
                FailQueued();
                return 0;
            }

            int ran = 0;
            var sw = Stopwatch.StartNew();
            // The time budget is checked only between items, so one long action can overrun
            // maxMilliseconds.
            while (ran < maxItems && sw.Elapsed.TotalMilliseconds < maxMilliseconds)
            {
                WorkItem item;
                if (!m_queue.TryDequeue(out item))
                {
                    break;
                }
                if (!item.TryStart())
                {
                    // Cancelled items do not count toward ran or maxItems.
                    continue; // poster timed out, cancelled the item, and moved on
                }
                ran++;
                try
                {
                    item.Start(item);
                }
                catch (Exception e)
                {
                    item.SetException(e); // synchronous start error (e.g. sync command)
                }
                if (!item.IsFinished)
                {
                    lock (m_started)
                    {
                        // Finished items are pruned on each add, so the list only grows with
                        // actions that are still open.
                        m_started.RemoveAll(w => w.IsFinished);
                        m_started.Add(item);
                    }
                }
            }
            return ran;
        }

        /// <summary>Started-but-unfinished actions. For plugin diagnostics.</summary>
        public int RunningCount
        {
            get
            {
                lock (m_started)
                {
                    m_started.RemoveAll(w => w.IsFinished);
                    return m_started.Count;
                }
            }
        }

        /// <summary>
        /// Completes all still-running started actions with an error.
        /// Returns how many were abandoned.
        /// </summary>
        public int AbandonRunning(Func<Exception> error)
        {
            List<WorkItem> victims;
            lock (m_started)
            {
                // A snapshot is taken under the lock, and the items are completed outside it.
                victims = new List<WorkItem>(m_started);
                m_started.Clear();
            }
            int n = 0;
            foreach (var item in victims)
            {
                if (!item.IsFinished)
                {
                    // error() is called once per item, so each poster gets its own exception.
                    item.SetException(error());
                    n++;
                }
            }
            return n;
        }

        public void Shutdown()
        {
            Shutdown(null);
        }

        public void Shutdown(Func<Exception> error)
        {
            // The error is set before the flag, so a poster that sees m_shutdown reads the new
            // error.
            m_shutdownError = error ?? DefaultShutdownError;
            m_shutdown = true;
            FailQueued();
        }

        private void FailQueued()
        {
            WorkItem item;
            while (m_queue.TryDequeue(out item))
            {
                // This only affects Pending items; cancelled items left in the queue are just
                // discarded.
                item.FailAndRelease(m_shutdownError());
            }
        }
    }
}
