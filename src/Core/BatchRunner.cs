using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core {
  // Runs BatchPlan.Steps in order and finishes the outer completion once, with the batch report:
  //
  //   { completed, attempted, total, failedStep?, stoppedEarly, stopReason?,
  //     results: [ { index, id?, tool, ok, result? | error? } ], note }
  //
  // Ticked every frame on the main thread. Each step runs through an IBatchStepExecutor and gets a
  // per-step BatchStepCompletion with a deadline (min(now + step timeout, outer deadline - reply
  // margin)). The runner waits for the step's completion; a step that overruns its deadline by more
  // than the grace period stops the batch with "stepDidNotFinish". A step that fails reports its own
  // error; the rest continue unless StopOnError.
  public sealed class BatchRunner {
    public static readonly TimeSpan DefaultStepStartBudget = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan DefaultReplyMargin = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DefaultStepGrace = TimeSpan.FromSeconds(2);

    readonly BatchPlan m_plan;
    readonly IWorkCompletion m_outer;
    readonly IBatchStepExecutor m_exec;
    readonly Func<TimeSpan> m_clock;
    readonly TimeSpan m_outerDeadline;
    public TimeSpan StepStartBudget = DefaultStepStartBudget;
    public TimeSpan ReplyMargin = DefaultReplyMargin;
    public TimeSpan StepGrace = DefaultStepGrace;

    int m_next;
    BatchStep m_current;
    BatchStepCompletion m_currentCompletion;
    int m_completed;
    string m_stopReason;
    bool m_finished;
    bool m_anyCommitted;
    readonly Dictionary<string, JToken> m_results = new Dictionary<string, JToken>(StringComparer.Ordinal);
    readonly Dictionary<string, string> m_failedIds = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly JArray m_rows = new JArray();
    int m_firstFailed = -1;

    public BatchRunner(BatchPlan plan, IWorkCompletion outer, IBatchStepExecutor exec, Func<TimeSpan> clock = null) {
      if (plan == null) throw new ArgumentNullException("plan");
      if (outer == null) throw new ArgumentNullException("outer");
      if (exec == null) throw new ArgumentNullException("exec");
      m_plan = plan; m_outer = outer; m_exec = exec;
      if (clock == null) {
        var sw = Stopwatch.StartNew();
        clock = () => sw.Elapsed;
      }
      m_clock = clock;
      // An unbounded outer completion (e.g. TimeSpan.MaxValue remaining) would overflow the
      // deadline; cap it at one day from now.
      TimeSpan outerRemaining = outer.Remaining;
      // With the clock at 3 s and 120 s remaining, the outer deadline is 123 s.
      m_outerDeadline = outerRemaining > TimeSpan.FromDays(1) ? m_clock() + TimeSpan.FromDays(1) : m_clock() + outerRemaining;
    }

    public bool IsFinished { get { return m_finished; } }

    public bool Start() { return Advance(); }
    public bool Tick() { return Advance(); }

    /// <summary>
    /// Holds back the reply margin so the report can still go out before the outer deadline. For
    /// example, a deadline of 123 s, a 1 s margin and the clock at 100 s leave 22 s.
    /// </summary>
    TimeSpan BatchLeft() { return m_outerDeadline - ReplyMargin - m_clock(); }

    // Advance the run until a current step is still executing (or the batch finishes).
    bool Advance() {
      if (m_finished) return true;
      try {
        for (;;) {
          if (m_current != null) {
            BatchStepCompletion cc = m_currentCompletion;
            // The step has not settled yet, so return false and look again on the next Tick.
            if (!cc.Done) {
              // Bounded overrun: once the step is far past its own deadline (grace included),
              // stop the whole batch. Its work may still run, but the batch no longer has to wait;
              // the report notes that it did not finish.
              if (m_clock() > cc.Deadline + StepGrace) {
                string extra = cc.Committed
                  ? string.Format("the step was applied but did not finish within its time limit (+{0:0} s); the batch was stopped because it may still be running", StepGrace.TotalSeconds)
                  : string.Format("the step did not finish within its time limit (+{0:0} s); the batch was stopped", StepGrace.TotalSeconds);
                Record(m_current, false, null, new RpcException("TIMEOUT", extra));
                // Cleared before Finish so the catch below cannot record this step a second time.
                m_current = null;
                return Finish("stepDidNotFinish");
              }
              return false;
            }
            // Cleared before Record so that, if Record throws, the catch below does not add a
            // second row for the step.
            BatchStep finished = m_current; m_current = null;
            bool ok = cc.Error == null;
            Record(finished, ok, cc.Result, cc.Error);
            // Cancelled before any step changed anything: the outer caller has given up.
            if (!ok && !m_anyCommitted && m_outer.IsCancelled) {
              // The stop reason stays null when this was the last step, since nothing was skipped.
              return Finish(m_next < m_plan.Steps.Count ? "cancelled" : null);
            }
            if (!ok && m_plan.StopOnError) return Finish(m_next < m_plan.Steps.Count ? "stepFailed" : null);
          }

          if (m_next >= m_plan.Steps.Count) return Finish(null);
          // Once any step has committed, an outer cancel no longer stops the batch, and the
          // remaining steps still run.
          if (!m_anyCommitted && m_outer.IsCancelled) return Finish("cancelled");
          // A step starts only with at least StepStartBudget (4 s by default) of batch time left.
          // With 3.5 s left, the batch stops with timeBudget and no later step is started.
          if (BatchLeft() < StepStartBudget) return Finish("timeBudget");

          // m_next advances before placeholder resolution, so a step whose references fail still
          // counts as attempted.
          BatchStep step = m_plan.Steps[m_next++];
          JObject resolved;
          try {
            // References can only reach steps that are already recorded. A failed or not-yet-run
            // id throws inside ResultOf, and the step fails without starting.
            resolved = Placeholders.Resolve(step.Params, ResultOf);
          } catch (RpcException refError) {
            Record(step, false, null, refError);
            if (m_plan.StopOnError) return Finish(m_next < m_plan.Steps.Count ? "stepFailed" : null);
            continue;
          }

          TimeSpan now = m_clock();
          TimeSpan ownLimit = m_outerDeadline - ReplyMargin;
          TimeSpan stepDeadline = now + step.Timeout;
          // For example, with the clock at 10 s, a 30 s step timeout, a 123 s outer deadline and a
          // 1 s margin, the deadline is min(40, 122) = 40 s.
          TimeSpan deadline = stepDeadline < ownLimit ? stepDeadline : ownLimit;
          // Each step gets its own tracker, but every tracker shares the runner's m_anyCommitted.
          var sc = new BatchStepCompletion(new CommitTracker(this), m_clock, deadline);
          m_current = step;
          m_currentCompletion = sc;
          try {
            m_exec.Start(step, resolved, sc);
          } catch (Exception err) {
            // A synchronous throw settles the step, so the next loop pass sees Done and records it
            // within this same call.
            sc.SetException(err);
          }
        }
      } catch (Exception err) {
        // Anything that escapes ends the batch with internalError, and the in-flight step is
        // reported as failed.
        if (m_current != null) { Record(m_current, false, null, err); m_current = null; }
        return Finish("internalError");
      }
    }

    // Records the step's outcome in its per-step report row.
    void Record(BatchStep step, bool ok, object result, Exception error) {
      var row = new JObject { ["index"] = step.Index };
      if (step.Id != null) row["id"] = step.Id;
      row["tool"] = step.Tool;
      row["ok"] = ok;
      if (ok) {
        // Results that are not JTokens are serialized with JToken.FromObject, and a null result
        // becomes JSON null.
        JToken value = result as JToken ?? (result == null ? JValue.CreateNull() : JToken.FromObject(result));
        row["result"] = value;
        m_completed++;
        // Only successful steps that have an id can be referenced by later placeholders.
        if (step.Id != null) m_results[step.Id] = value;
      } else {
        var re = error as RpcException;
        var err = new JObject {
          ["code"] = (re != null ? re.Code : null) ?? "INTERNAL",
          ["message"] = re != null ? re.Message : error?.GetType().Name + ": " + (error != null ? error.Message : null)
        };
        if (re != null && re.ErrorData != null) {
          // Error data that cannot be serialized is dropped, and the row still carries its code
          // and message.
          try { err["data"] = re.ErrorData as JToken ?? JToken.FromObject(re.ErrorData); } catch (Exception) { }
        }
        row["error"] = err;
        // failedStep reports only the first failure's index.
        if (m_firstFailed < 0) m_firstFailed = step.Index;
        if (step.Id != null) m_failedIds[step.Id] = "failed";
      }
      m_rows.Add(row);
    }

    // Resolves a step id for placeholder substitution.
    JToken ResultOf(string id) {
      JToken value;
      if (m_results.TryGetValue(id, out value)) return value == null ? JValue.CreateNull() : value;
      string failed;
      if (m_failedIds.TryGetValue(id, out failed)) {
        throw RpcException.InvalidParams("step '" + id + "' " + failed + ", so its result cannot be referenced");
      }
      throw RpcException.InvalidParams("step '" + id + "' has not run, so its result cannot be referenced");
    }

    // Always finishes the outer completion, with whatever ran. `stopReason` names why the run did not
    // cover all steps (null when it did).
    bool Finish(string stopReason) {
      if (m_finished) return true;
      m_finished = true;
      m_stopReason = stopReason;
      int total = m_plan.Steps.Count, attempted = m_rows.Count;
      var result = new JObject { ["completed"] = m_completed, ["attempted"] = attempted, ["total"] = total };
      if (m_firstFailed >= 0) result["failedStep"] = m_firstFailed;
      // attempted counts recorded rows, so a last step that ran and failed still counts as
      // attempted.
      bool stoppedEarly = attempted < total;
      result["stoppedEarly"] = stoppedEarly;
      if (stopReason != null && stoppedEarly) result["stopReason"] = stopReason;
      else if (stopReason == "stepDidNotFinish" || stopReason == "internalError") result["stopReason"] = stopReason;
      result["results"] = m_rows;
      result["note"] = Note(stopReason, stoppedEarly, attempted, total);
      // The m_finished guard above makes this the outer completion's only settlement from the
      // runner.
      m_outer.SetResult(result);
      return true;
    }

    // One sentence that is true for every outcome and names what a caller must keep in mind.
    string Note(string stopReason, bool stoppedEarly, int attempted, int total) {
      string outcome;
      switch (stopReason) {
        case "stepFailed":
          // Rows are added one per step in plan order, so attempted is the position of the first
          // step that was not run.
          outcome = string.Format("Stopped at the first failed step (steps[{0}], stopOnError); steps[{1}] and later were not run.", m_firstFailed, attempted);
          break;
        case "timeBudget":
          outcome = string.Format("Stopped because less than {0:0} s of the batch's time limit was left; steps[{1}] and later were not started (nothing of them was applied).",
            StepStartBudget.TotalSeconds, attempted);
          break;
        case "stepDidNotFinish":
          // The stuck step's TIMEOUT row is the last one added, so it sits at attempted - 1.
          outcome = string.Format("Stopped because steps[{0}] did not finish in time; later steps were not run.", attempted - 1);
          break;
        case "cancelled":
          outcome = "Stopped because the caller gave up before any step changed anything.";
          break;
        case "internalError":
          outcome = "Stopped by an internal error.";
          break;
        default:
          outcome = m_firstFailed < 0
            ? string.Format("All {0} steps succeeded.", total)
            : string.Format("All {0} steps were attempted; {1} failed (stopOnError false), the others were applied.", total, total - m_completed);
          break;
      }
      return outcome + " There is no rollback: every step that succeeded stays applied (object creation is not undoable in the editor; revert with delete_object, or undo one step per call). Nothing was saved unless a save_mod step ran.";
    }

    // Takes commit responsibility for the whole batch: each step's completion wraps this tracker,
    // whose TryCommit commits the outer completion. The first commit through any step commits
    // everything once, and later TryCommits (and IsCancelled checks) reflect it.
    sealed class CommitTracker : IWorkCompletion {
      readonly BatchRunner m_runner;
      public CommitTracker(BatchRunner runner) { m_runner = runner; }
      // once any step committed, the batch can no longer be cancelled
      public bool IsCancelled { get { return !m_runner.m_anyCommitted && m_runner.m_outer.IsCancelled; } }
      public bool TryCommit() {
        if (m_runner.m_anyCommitted) return true;             // a previous step committed the batch
        if (!m_runner.m_outer.TryCommit()) return false;      // outer already done / cancelled
        m_runner.m_anyCommitted = true;
        return true;
      }
      // time left until the outer deadline
      public TimeSpan Remaining { get { return m_runner.m_outerDeadline - m_runner.m_clock(); } }
      // settlement through the tracker is ignored — BatchRunner observes the real per-step completion
      public void SetResult(object result) { }
      public void SetException(Exception error) { }
    }
  }
}
