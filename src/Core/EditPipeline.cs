using System;
using System.Diagnostics;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// What an edit step does once it has run on the main thread.
    /// </summary>
    public sealed class EditOutcome
    {
        /// <summary>The step changed the target. False: unless the step asks to await the
        /// baseline, the call completes at once without recording undo.</summary>
        public bool Changed;
        /// <summary>
        /// Which wait follows the apply. The default value ends the call right after the apply,
        /// with no wait.
        /// </summary>
        public PostEditWait Then;
        /// <summary>Builds the whole method result once the edit's completion is known (called at
        /// the end of the commit, so the report can say whether undo was recorded).</summary>
        public Func<EditReport, object> BuildResult;
    }

    /// <summary>
    /// The edit executor's round trip report: whether an undo step was recorded for the edit,
    /// is still pending, or the baseline wait timed out.
    /// </summary>
    public sealed class EditReport
    {
        public bool Changed;
        public bool UndoRecorded;
        /// <summary>Changed, but no undo step has landed in the observation window, so the
        /// reply reports it as pending.</summary>
        public bool UndoPending;
        public bool BaselineTimedOut;
    }

    /// <summary>
    /// The shared pipeline behind every object/component/variable edit: the target is
    /// selected, the editor's undo baseline is awaited, the edit is applied, and the editor's
    /// own serialization of the change is awaited before the result is reported.
    /// </summary>
    public sealed class EditPipeline
    {
        /// <summary>
        /// Defaults: 5 s for the undo baseline before the apply, and 3 s for the editor to
        /// serialize the change after it.
        /// </summary>
        public static readonly TimeSpan DefaultBaselineTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan DefaultPushTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// The target is reselected at most five times while awaiting the baseline. The sixth lost
        /// selection fails the call.
        /// </summary>
        const int MaxReselects = 5;

        readonly IEditHost m_host;
        readonly IWorkCompletion m_completion;
        readonly Func<EditOutcome> m_apply;
        readonly Func<TimeSpan> m_clock;
        readonly bool m_selectFirst;
        Phase m_phase;
        TimeSpan m_phaseStart;
        int m_reselects;
        object m_token;
        EditOutcome m_outcome;
        bool m_committed;

        /// <summary>The time the service side needs after the commit to collect the result and
        /// build the reply: the deadline check that decides commit-or-reject leaves this much
        /// room.</summary>
        public static readonly TimeSpan DefaultCommitMargin = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// Default reserve = 3 s push wait + 0.5 s margin = 3.5 s. A call with less time left never
        /// applies its edit.
        /// </summary>
        public TimeSpan CommitReserve => PushTimeout + CommitMargin;

        /// <summary>True once the edit has been applied.</summary>
        public bool IsCommitted => m_committed;

        public TimeSpan BaselineTimeout = DefaultBaselineTimeout;
        /// <summary>The settling wait for the editor's own serialization of the commit.</summary>
        public TimeSpan PushTimeout = DefaultPushTimeout;
        public TimeSpan CommitMargin = DefaultCommitMargin;

        /// <summary>
        /// The clock is injectable so the waits can be driven without real time. By default it is a
        /// Stopwatch started at construction.
        /// </summary>
        public EditPipeline(IEditHost host, IWorkCompletion completion, bool selectFirst, Func<EditOutcome> apply, Func<TimeSpan> clock = null)
        {
            m_host = host ?? throw new ArgumentNullException(nameof(host));
            m_completion = completion ?? throw new ArgumentNullException(nameof(completion));
            m_apply = apply ?? throw new ArgumentNullException(nameof(apply));
            m_selectFirst = selectFirst;
            if (clock == null)
            {
                var sw = Stopwatch.StartNew();
                clock = () => sw.Elapsed;
            }
            m_clock = clock;
        }

        /// <summary>True once the completion has been resolved or faulted.</summary>
        public bool IsDone => m_phase == Phase.Done;

        /// <summary>Called on the main thread: validates and prepares the selection, and
        /// applies the edit right away when nothing has to be selected first. Returns true
        /// once finished.</summary>
        public bool Start()
        {
            try
            {
                if (m_completion.IsCancelled) return Fail(CancelledError());
                var budget = m_completion.Remaining;
                // Checked before validation or selection, so a call that waited too long behind
                // other writes changes nothing, not even the selection.
                if (budget < CommitReserve)
                    return Fail(new RpcException("TIMEOUT", $"the call could not start in time ({Math.Max(0, budget.TotalSeconds):0.#} s of its time limit left after waiting behind other write calls, "
                        + $"{CommitReserve.TotalSeconds:0.#} s needed); nothing was changed (safe to retry)"));
                var invalid = m_host.Validate();
                if (invalid != null) return Fail(invalid);
                // Without a selection step the edit applies at once. The baseline token is then
                // taken after the apply (see AwaitPush).
                if (!m_selectFirst) return Apply();
                if (!m_host.TargetIsSoleSelection())
                {
                    m_host.SelectTarget();
                    // A locked selection makes reselecting a silent no-op, which would
                    // otherwise look like a hung client.
                    if (!m_host.TargetIsSoleSelection())
                        return Fail(new RpcException("INVALID_STATE", "the editor did not accept the selection (selection is locked, e.g. while a board space or AI node gizmo is being dragged); try again"));
                }
                Enter(Phase.AwaitBaseline);
                return Step();
            }
            catch (Exception e){ return Fail(e); }
        }

        /// <summary>One main-thread step: checks the selection, the cancel token and the
        /// deadlines. Returns true once finished.</summary>
        public bool Tick()
        {
            if (m_phase == Phase.Done) return true;
            try { return Step(); }
            catch (Exception e){ return Fail(e); }
        }

        static RpcException CancelledError() => new RpcException(
            "TIMEOUT", "the call timed out before the edit was applied; nothing was changed (safe to retry)");

        bool Step()
        {
            // Once the edit has applied, cancellation no longer fails the call. The post-edit
            // waits run to their own limits and report what happened.
            if (!m_committed && m_completion.IsCancelled) return Fail(CancelledError());

            switch (m_phase)
            {
                case Phase.AwaitBaseline:
                {
                    var invalid = m_host.Validate();
                    if (invalid != null) return Fail(invalid);
                    if (!m_host.TargetIsSoleSelection())
                    {
                        // The reselect count spans all ticks of the baseline wait. It is never
                        // reset.
                        if (++m_reselects > MaxReselects)
                            return Fail(new RpcException("INVALID_STATE", "the selection keeps changing in the editor; nothing was changed"));
                        m_host.SelectTarget();
                        return false;
                    }
                    var remaining = m_completion.Remaining;
                    // Rechecked every tick, because waiting for the baseline eats into the call's
                    // time limit.
                    if (remaining < CommitReserve)
                        return Fail(new RpcException("TIMEOUT", $"too little of the call's time limit is left to apply the edit and wait for the editor's undo step ({Math.Max(0, remaining.TotalSeconds):0.#} s); "
                            + "nothing was changed (the object was selected; safe to retry)"));
                    // The token is captured before the apply. A different token afterwards means
                    // the editor recorded an undo step for this edit.
                    if (m_host.BaselineCoversTarget())
                    {
                        m_token = m_host.BaselineToken();
                        return Apply();
                    }
                    if (Elapsed() >= BaselineTimeout)
                        return Fail(m_host.MouseHeld()
                            ? new RpcException("INVALID_STATE", "the left mouse button is held in the game window, so the editor does not record undo snapshots; release it and retry (the object was selected, nothing else changed)")
                            : new RpcException("TIMEOUT", $"the editor did not take an undo snapshot of the selected object within {BaselineTimeout.TotalSeconds:0.#} s; nothing was changed"));
                    return false;
                }

                case Phase.AwaitPush:
                {
                    var invalid = m_host.Validate();
                    // After the apply, validation failures keep their code but say the edit was
                    // applied, so the client does not retry blindly.
                    if (invalid != null) return Fail(new RpcException(invalid.Code, "the edit was applied, but then: " + invalid.Message));
                    if (m_host.BaselineToken() != m_token)
                        return Complete(new EditReport { Changed = true, UndoRecorded = true });
                    // A missing undo step is reported as pending, not as a failure, because the
                    // edit already applied.
                    if (PostEditWaitOver())
                        return Complete(new EditReport { Changed = true, UndoPending = true });
                    return false;
                }

                case Phase.AwaitPostBaseline:
                {
                    var invalid = m_host.Validate();
                    if (invalid != null) return Fail(new RpcException(invalid.Code, "the edit was applied, but then: " + invalid.Message));
                    // Here the report never claims UndoRecorded. It only says whether the baseline
                    // came back within the wait.
                    if (m_host.BaselineCoversTarget())
                        return Complete(new EditReport { Changed = m_outcome.Changed });
                    if (PostEditWaitOver())
                        return Complete(new EditReport { Changed = m_outcome.Changed, BaselineTimedOut = true });
                    return false;
                }

                default:
                    return true;
            }
        }

        /// <summary>
        /// The post-edit wait ends at PushTimeout or when the call's time limit runs out, whichever
        /// comes first.
        /// </summary>
        bool PostEditWaitOver() => Elapsed() >= PushTimeout || m_completion.Remaining <= TimeSpan.Zero;

        bool Apply()
        {
            // The commit decision: the last point before the edit applies. A wait behind other
            // write calls can outlast the call's own time limit, in which case nothing applies.
            if (!m_completion.TryCommit()) return Fail(CancelledError());
            // Set before the edit runs. From here on, cancellation is ignored by Step.
            m_committed = true;
            m_outcome = m_apply() ?? throw RpcException.Internal("edit returned no outcome");
            // An unchanged edit completes at once without waiting, unless it asked to await the
            // baseline.
            if (!m_outcome.Changed && m_outcome.Then != PostEditWait.AwaitBaseline)
                return Complete(new EditReport { Changed = false });
            switch (m_outcome.Then)
            {
                case PostEditWait.AwaitPush:
                    // The token is still null only when no baseline phase ran, i.e. no selection
                    // was requested.
                    if (m_token == null) m_token = m_host.BaselineToken();
                    Enter(Phase.AwaitPush);
                    return Step();
                case PostEditWait.AwaitBaseline:
                    Enter(Phase.AwaitPostBaseline);
                    return Step();
                default:
                    // With no wait requested, undo is reported as recorded whenever the target
                    // changed, without observing it.
                    return Complete(new EditReport { Changed = m_outcome.Changed, UndoRecorded = m_outcome.Changed });
            }
        }

        void Enter(Phase p) { m_phase = p; m_phaseStart = m_clock(); }
        TimeSpan Elapsed() => m_clock() - m_phaseStart;

        bool Complete(EditReport report)
        {
            object result;
            // Without a BuildResult the call completes with a null result.
            try { result = m_outcome?.BuildResult != null ? m_outcome.BuildResult(report) : null; }
            catch (Exception e)
            {
                // Too late for a rejection when the edit already applied: surface what
                // happened instead of inviting a doubly-applied retry.
                return Fail(m_committed && report.Changed
                    ? new RpcException("INTERNAL", "the edit was applied, but building the reply failed: " + e.GetType().Name + ": " + e.Message)
                    : e);
            }
            // Done is set before the completion resolves, so a later Tick returns at once.
            m_phase = Phase.Done;
            m_completion.SetResult(result);
            return true;
        }

        bool Fail(Exception e)
        {
            m_phase = Phase.Done;
            m_completion.SetException(e);
            return true;
        }

        enum Phase { AwaitBaseline, AwaitPush, AwaitPostBaseline, Done }
    }
}
