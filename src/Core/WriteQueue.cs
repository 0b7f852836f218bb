using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Runs write calls one at a time, in the order they arrived. The plugin pumps it once a frame
    /// on the main thread: when the running write has settled (or its caller gave up before it
    /// committed), the next waiting write starts. A waiting write whose caller gave up is dropped
    /// without starting.
    /// <para>Thread: main thread only (writes are queued from the dispatcher's start callback).</para>
    /// </summary>
    public sealed class WriteQueue
    {
        /// <summary>
        /// Wraps the caller's completion, so the queue sees the write settle however the write
        /// settles it (through the invocation, or the completion directly).
        /// </summary>
        private sealed class Entry : IWorkCompletion
        {
            public readonly string Name;
            public readonly IWorkCompletion Caller;
            public readonly Action<IWorkCompletion> Start;
            public bool Settled;
            public Stopwatch Age;

            public Entry(string name, IWorkCompletion caller, Action<IWorkCompletion> start)
            {
                Name = name;
                Caller = caller;
                Start = start;
            }

            public bool IsCancelled { get { return Caller.IsCancelled; } }
            public TimeSpan Remaining { get { return Caller.Remaining; } }
            public bool TryCommit() { return !Settled && Caller.TryCommit(); }

            public void SetResult(object result)
            {
                if (Settled) return;
                Settled = true;
                Caller.SetResult(result);
            }

            public void SetException(Exception error)
            {
                if (Settled) return;
                Settled = true;
                Caller.SetException(error);
            }
        }

        private readonly IPluginLog m_log;
        private readonly Queue<Entry> m_pending = new Queue<Entry>();
        private Entry m_active;

        public WriteQueue(IPluginLog log)
        {
            m_log = log ?? NullPluginLog.Instance;
        }

        /// <summary>A write has started and not yet settled.</summary>
        public bool IsBusy { get { return m_active != null && !Done(m_active); } }
        public int PendingCount { get { return m_pending.Count; } }
        /// <summary>The running write's tool name, or null.</summary>
        public string ActiveName { get { return IsBusy ? m_active.Name : null; } }
        /// <summary>How long the running write has been running, or null.</summary>
        public TimeSpan? ActiveAge { get { return IsBusy ? m_active.Age.Elapsed : (TimeSpan?)null; } }

        /// <summary>
        /// Queues a write; <paramref name="start"/> runs on a later Pump with the completion the
        /// write must settle.
        /// </summary>
        public void Enqueue(string name, IWorkCompletion completion, Action<IWorkCompletion> start)
        {
            m_pending.Enqueue(new Entry(name, completion, start));
        }

        /// <summary>Starts the next waiting write when none is running. Once a frame.</summary>
        public void Pump()
        {
            if (m_active != null)
            {
                if (!Done(m_active)) return;
                m_active = null;
            }
            while (m_pending.Count > 0)
            {
                Entry next = m_pending.Dequeue();
                // The caller gave up while this write waited: it never starts.
                if (next.Caller.IsCancelled) continue;
                m_active = next;
                next.Age = Stopwatch.StartNew();
                try { next.Start(next); }
                catch (Exception e) { next.SetException(e); }
                // One write starts per frame, so each sees the state the last one left rendered.
                return;
            }
        }

        /// <summary>Fails every waiting write (the running one continues); returns how many.</summary>
        public int FailPending(Func<Exception> error)
        {
            int failed = 0;
            while (m_pending.Count > 0)
            {
                Entry entry = m_pending.Dequeue();
                if (entry.Caller.IsCancelled) continue;
                entry.SetException(error());
                failed++;
            }
            return failed;
        }

        /// <summary>
        /// Fails the waiting writes with <paramref name="pendingError"/> and the running one with
        /// <paramref name="runningError"/>, and empties the queue. A late settlement of the running
        /// write is then ignored. Returns how many calls were failed.
        /// </summary>
        public int Reset(Func<Exception> pendingError, Func<Exception> runningError)
        {
            int failed = FailPending(pendingError);
            Entry active = m_active;
            m_active = null;
            if (active != null && !Done(active))
            {
                m_log.Warning("write '" + active.Name + "' was still running after " +
                    active.Age.Elapsed.TotalSeconds.ToString("0.#") + " s; its caller gets an error");
                active.SetException(runningError());
                failed++;
            }
            return failed;
        }

        /// <summary>
        /// Settled, or given up by its caller before it committed (it can then change nothing).
        /// </summary>
        private static bool Done(Entry entry) => entry.Settled || entry.Caller.IsCancelled;
    }
}
