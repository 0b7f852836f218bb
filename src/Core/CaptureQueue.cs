using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PummelPartyMcp.Core {
  // Serializes photo captures so one capture can't disturb the camera state of another. Pure: it
  // owns the admission — which capture runs next, when a running one is considered stuck, what
  // failing waiters see — while the caller supplies the start delegate and the frame ticks.
  //
  // The slot is released at completion (Release), so only one capture is active at a time.
  //
  // Slot timeout: a running capture releases on completion, or after the slot timeout (measured on
  // the clock, default 5 s) AND at least MinFramesBeforeReclaim game frames — whichever comes last,
  // so a frame stall alone can never reclaim the slot quickly. Reclaiming fails the stuck entry and
  // un-blocks the line for the next queued capture; a late Release for the reclaimed entry changes
  // nothing.
  //
  // Thread: main thread only.
  public sealed class CaptureQueue {
    public const int MinFramesBeforeReclaim = 10;

    public sealed class Entry {
      public readonly IWorkCompletion Completion;
      // what the caller needs to start and release this capture
      public readonly object State;
      public Entry(IWorkCompletion completion, object state) {
        if (completion == null) throw new ArgumentNullException("completion");
        Completion = completion;
        State = state;
      }
    }

    readonly Func<Entry, bool> m_start;
    readonly Func<TimeSpan> m_clock;
    readonly TimeSpan m_slotTimeout;
    readonly IPluginLog m_log;
    readonly Queue<Entry> m_waiting = new Queue<Entry>();
    Entry m_active;
    TimeSpan m_activeSince;
    long m_frames;
    long m_activeSinceFrame;
    bool m_pumping;

    // start: begins the capture; returns false when it finishes (or fails) synchronously, so the
    // queue moves on. clock: a monotonic TimeSpan clock; null uses Stopwatch. slotTimeout: how long
    // a start may run before its entry is reclaimed.
    public CaptureQueue(Func<Entry, bool> start, IPluginLog log = null, TimeSpan? slotTimeout = null, Func<TimeSpan> clock = null) {
      if (start == null) throw new ArgumentNullException("start");
      m_start = start;
      m_log = log ?? NullPluginLog.Instance;
      m_slotTimeout = slotTimeout ?? DefaultSlotTimeout;
      if (clock == null) { var sw = Stopwatch.StartNew(); clock = () => sw.Elapsed; }
      m_clock = clock;
    }

    public static readonly TimeSpan DefaultSlotTimeout = TimeSpan.FromSeconds(5);

    public bool Idle { get { return m_active == null && m_waiting.Count == 0; } }
    public bool Busy { get { return m_active != null; } }
    public int WaitingCount { get { return m_waiting.Count; } }

    // Queues a capture and starts it when the line opens.
    public void Enqueue(Entry entry) {
      if (entry == null) throw new ArgumentNullException("entry");
      m_waiting.Enqueue(entry);
      Pump();
    }

    // The running capture finished (completed, failed after start, or aborted): clear its entry if
    // it still holds the slot, then start the next waiter. Releasing a reclaimed entry is a no-op.
    public void Release(Entry entry) {
      // Comparing by reference lets a release for a reclaimed or never-active entry leave the
      // current capture alone.
      if (entry != null && ReferenceEquals(m_active, entry)) m_active = null;
      Pump();
    }

    // Fails every waiting (not yet started) capture with a fresh error from `error`; the count.
    public int FailWaiting(Func<Exception> error) {
      int failed = 0;
      // error() is called per entry, so each waiter gets its own exception instance.
      while (m_waiting.Count > 0) { Fail(m_waiting.Dequeue(), error()); failed++; }
      return failed;
    }

    // Fails every waiting capture AND reclaims the running one (its entry's late hand-off becomes a
    // no-op); the count.
    public int FailAll(Func<Exception> error) {
      int failed = 0;
      // The active entry is failed first, then the waiters in queue order.
      if (m_active != null) { Fail(m_active, error()); m_active = null; failed++; }
      while (m_waiting.Count > 0) { Fail(m_waiting.Dequeue(), error()); failed++; }
      return failed;
    }

    // One frame passed (main thread, from the pending-poller tick).
    public void FrameTick() {
      m_frames++;
      Pump();
    }

    // Starts waiting captures while the slot is free, reclaiming entries that held it too long.
    // Reentrancy-guarded: an exception that escapes a start synchronously is failed and skipped
    // here, and a call arriving from inside the pump's own work just returns.
    public void Pump() {
      if (m_pumping) return;
      m_pumping = true;
      try {
        for (;;) {
          if (m_active != null) {
            // Both limits must pass. With 5 s and 10 frames, a capture started at frame 100 keeps
            // the slot until 5 s have elapsed and the frame count reaches 110.
            if (m_clock() - m_activeSince < m_slotTimeout || m_frames - m_activeSinceFrame < MinFramesBeforeReclaim) return;
            // stuck: reclaim the slot; the stalled entry's late completion changes nothing
            Entry stuck = m_active;
            m_active = null;
            m_log.Warning(string.Format("screenshot: a capture did not finish within {0:0.#} s (frames stalled or the coroutine stopped); releasing the capture slot", m_slotTimeout.TotalSeconds));
            Fail(stuck, new RpcException("TIMEOUT", string.Format("the capture did not finish within {0:0.#} s (the game's frames stalled?); call screenshot again", m_slotTimeout.TotalSeconds)));
          }
          if (m_waiting.Count == 0) return;
          Entry next = m_waiting.Dequeue();
          // Cancelled waiters are dropped without being started or failed.
          if (next.Completion.IsCancelled) continue;  // the caller gave up while it waited
          m_active = next;
          // Timing starts just before start, so the start's own work counts toward the slot
          // timeout.
          m_activeSince = m_clock();
          m_activeSinceFrame = m_frames;
          bool asynchronous;
          try { asynchronous = m_start(next); }
          catch (Exception err) { Fail(next, err); asynchronous = false; }
          if (!ReferenceEquals(m_active, next)) continue;  // the start reclaimed or settled its own slot
          if (asynchronous) return;
          // The capture finished synchronously, so free the slot and try the next waiter.
          m_active = null;  // finished synchronously
        }
      } finally {
        // Reset in finally so that an exception leaving Pump does not block every later pump.
        m_pumping = false;
      }
    }

    static void Fail(Entry e, Exception error) {
      // A throw from a completion's SetException is swallowed, so one completion cannot stop the
      // others from being failed.
      try { e.Completion.SetException(error); } catch (Exception) { }
    }
  }
}
