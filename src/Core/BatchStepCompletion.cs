using System;

namespace PummelPartyMcp.Core {
  // The completion one batch step receives. It has its own deadline, which the runner sets to the
  // earlier of the step's own limit and the batch's. It counts as cancelled once that deadline
  // passes or the outer completion is cancelled, but never after it has committed or settled.
  public sealed class BatchStepCompletion : IWorkCompletion {
    readonly IWorkCompletion m_outer;
    readonly Func<TimeSpan> m_clock;
    readonly TimeSpan m_deadline;
    bool m_committed;
    bool m_cancelled;

    public BatchStepCompletion(IWorkCompletion outer, Func<TimeSpan> clock, TimeSpan deadline) {
      m_outer = outer;
      m_clock = clock;
      m_deadline = deadline;
    }

    public bool Done { get; private set; }
    public object Result { get; private set; }
    public Exception Error { get; private set; }
    public TimeSpan Deadline { get { return m_deadline; } }
    public bool Committed { get { return m_committed; } }

    public bool IsCancelled {
      get {
        if (m_committed || Done) return false;
        // Latches: once the deadline or an outer cancel has been seen, the step stays cancelled
        // even if the outer state changes, until it commits or settles.
        if (!m_cancelled && (Remaining <= TimeSpan.Zero || m_outer.IsCancelled)) m_cancelled = true;
        return m_cancelled;
      }
    }

    public TimeSpan Remaining { get { return m_deadline - m_clock(); } }

    public bool TryCommit() {
      if (Done) return false;
      if (m_committed) return true;
      if (IsCancelled) return false;
      // A refused outer commit (outer already done or cancelled) latches this step as cancelled,
      // so later TryCommit calls fail at the IsCancelled check.
      if (!m_outer.TryCommit()) { m_cancelled = true; return false; }
      m_committed = true;
      return true;
    }

    public void SetResult(object result) {
      if (Done) return;
      Result = result;
      Done = true;
    }

    public void SetException(Exception error) {
      if (Done) return;
      // A null error still settles the step as failed, because the runner treats Error == null as
      // success.
      Error = error ?? new Exception("unknown error");
      Done = true;
    }
  }
}
