using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Save-state protection for the playtest path:
    /// before the pipeline's first editor-thread job of a start_playtest,
    /// snapshot each prefab's content bytes and its per-entry focus names; at
    /// the flow's terminal editor-thread completion read every snapshot once
    /// from the real file and compare via PrefabWriteGuard
    /// (the END-POINT check, not the per-save one
    /// add/update_asset already runs, which a second save after a repair can
    /// pass while the first broken file survives). Host-side mock in
    /// Tests.Core.FakePrefabSave. Created on the editor thread; Prepare and
    /// Verify run there.
    /// </summary>
    public sealed class PlaytestSaveReport
    {
        public System.Collections.Generic.List<PrefabFileOutcome> Outcomes = new System.Collections.Generic.List<PrefabFileOutcome>();
        /// <summary>
        /// An empty list counts as Ok.
        /// </summary>
        public bool Ok { get { return Outcomes.All(o => o.Ok); } }
        /// <summary>
        /// Counts every checked file, failed ones included.
        /// </summary>
        public int Verified { get { return Outcomes.Count; } }
        public System.Collections.Generic.List<PrefabFileOutcome> Failed { get { return Outcomes.Where(o => !o.Ok).ToList(); } }
        /// <summary>
        /// Names of files put back to their snapshot or whose bundle was removed.
        /// </summary>
        public System.Collections.Generic.List<string> RestoredNames { get { return Outcomes.Where(o => o.Restored || o.Removed).Select(o => o.Name).ToList(); } }
        public JArray ToJson() { return new JArray(Outcomes.Select(o => o.ToJson()).ToArray()); }
    }

    public sealed class PrefabSaveProtection : IPlaytestSaveProtection
    {
        private readonly Func<System.Collections.Generic.List<PrefabFileJob>> m_prepare;
        private System.Collections.Generic.List<PrefabFileJob> m_jobs;

        public PrefabSaveProtection(Func<System.Collections.Generic.List<PrefabFileJob>> prepare)
        {
            m_prepare = prepare ?? throw new ArgumentNullException(nameof(prepare));
        }

        /// <summary>
        /// A null job list becomes empty, so Verify then reports Ok with nothing checked.
        /// </summary>
        public void Prepare() { m_jobs = m_prepare() ?? new System.Collections.Generic.List<PrefabFileJob>(); }
        public PlaytestSaveReport Verify()
        {
            // Verify without Prepare yields an empty report; each call runs Finish on every job
            // again.
            return new PlaytestSaveReport { Outcomes = (m_jobs ?? new System.Collections.Generic.List<PrefabFileJob>()).Select(PrefabWriteGuard.Finish).ToList() };
        }
    }

    // ---------------------------------------------------------------------
    // Save-protection seam + flow engine that move the pre-host start_playtest
    // / stop_playtest sequences off the dispatcher thread.
    // ---------------------------------------------------------------------

    /// <summary>
    /// What start_playtest's central save does:
    /// before the editor's save, SNAPSHOT each prefab the mod's
    /// prefabUsages reference — the bytes under the system id (entries with
    /// NO difficulty setting) and the bytes under the mod id (EVERY entry,
    /// difficulty-specific ones included) plus each entry's AI focus
    /// name — and read each file back ONCE after the editor's save + load,
    /// comparing via PrefabWriteGuard; a prefab whose file is corrupt is
    /// RESTORED to the snapshot (or its malformed bundle removed; the broken
    /// bytes are saved to .broken). Implementations: PrefabSaveProtection
    /// (real prefab files) and Tests.Core.FakePrefabSave.
    /// </summary>
    public interface IPlaytestSaveProtection
    {
        /// <summary>Snapshot the mod's prefab files (called once on the editor thread).</summary>
        void Prepare();
        /// <summary>Verify (and, if needed, restore) every prefab (called once on the editor thread).</summary>
        PlaytestSaveReport Verify();
    }

    /// <summary>
    /// The dispatcher state machine for the playtest start/stop calls.
    /// This mirrors the deleted editor
    /// host's waits: wait for play mode, wait for the editor to return to the
    /// edit scene and stop the mod's playtest scene — and it commits the
    /// editor's Enter/Stop call only after the pipeline atomically commits time
    /// to the remaining sequence. The host never blocks; the completion is
    /// signalled from within Tick when Complete / Fail runs.
    /// </summary>
    public sealed class PlaytestFlow
    {
        public static readonly TimeSpan DefaultStartBudget = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan DefaultStopBudget = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan DefaultReplyMargin = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Caps how long a stop waits for an entering editor before pressing Stop.
        /// </summary>
        public static readonly TimeSpan DefaultEnterWaitBeforeStop = TimeSpan.FromSeconds(15);
        /// <summary>Editor-specific checks and the save-protection seam.</summary>
        public IPlaytestSaveProtection SaveProtection;
        /// <summary>
        /// The central-save report captured after EnterPlayMode returns (in that
        /// frame's drain); null until then. The CALLER reads it — e.g. the
        /// geometry handler reconciles leftover MCP_* components when
        /// !Ok (the host-side convention).
        /// </summary>
        public PlaytestSaveReport SaveReport { get { return m_saveReport; } }
        /// <summary>
        /// Stays null for stop flows and when no protection is set.
        /// </summary>
        private PlaytestSaveReport m_saveReport;

        private readonly IPlaytestHost m_host;
        private readonly IWorkCompletion m_completion;
        private readonly Func<TimeSpan> m_clock;
        private readonly bool m_isStart;
        private readonly Func<Outcome, object> m_buildResult;
        private readonly TimeSpan m_t0;
        private Phase m_phase;
        private TimeSpan m_phaseStart;
        private bool m_committed;
        private bool m_alreadyStopping;
        public TimeSpan StartBudget = DefaultStartBudget;
        public TimeSpan StopBudget = DefaultStopBudget;
        public TimeSpan ReplyMargin = DefaultReplyMargin;
        public TimeSpan EnterWaitBeforeStop = DefaultEnterWaitBeforeStop;

        private PlaytestFlow(IPlaytestHost host, IWorkCompletion completion, bool isStart,
            Func<Outcome, object> buildResult, Func<TimeSpan> clock)
        {
            m_host = host ?? throw new ArgumentNullException(nameof(host));
            m_completion = completion ?? throw new ArgumentNullException(nameof(completion));
            m_buildResult = buildResult ?? throw new ArgumentNullException(nameof(buildResult));
            m_isStart = isStart;
            // The default clock is a Stopwatch started here; tests can inject their own.
            if (clock == null)
            {
                var sw = Stopwatch.StartNew();
                clock = () => sw.Elapsed;
            }
            m_clock = clock;
            // Elapsed counts from construction, so time queued before Start is included.
            m_t0 = clock();
        }

        /// <summary>The start_playtest call: Play with the seed choices, central save first.</summary>
        public static PlaytestFlow ForStart(IPlaytestHost host, IWorkCompletion completion,
            Func<Outcome, object> buildResult, Func<TimeSpan> clock = null)
        {
            return new PlaytestFlow(host, completion, true, buildResult, clock);
        }

        /// <summary>The stop_playtest call: wait out transitional states, then ThePlayToggle.isOn = false.</summary>
        public static PlaytestFlow ForStop(IPlaytestHost host, IWorkCompletion completion,
            Func<Outcome, object> buildResult, Func<TimeSpan> clock = null)
        {
            return new PlaytestFlow(host, completion, false, buildResult, clock);
        }

        public bool IsDone { get { return m_phase == Phase.Done; } }
        /// <summary>True once the Enter/Stop call itself has been sent to the editor.</summary>
        public bool IsCommitted { get { return m_committed; } }

        /// <summary>First tick; false = still waiting for the editor (queue again).</summary>
        public bool Start()
        {
            try
            {
                // Cancelled before any editor call, so nothing changed.
                if (m_completion.IsCancelled) return Fail(Cancelled());
                return m_isStart ? BeginStart() : BeginStop();
            }
            catch (Exception e)
            {
                return Fail(Wrap(e));
            }
        }

        public bool Tick()
        {
            // After completion, Tick does nothing and reports done.
            if (m_phase == Phase.Done) return true;
            try { return Step(); }
            catch (Exception e) { return Fail(Wrap(e)); }
        }

        private bool BeginStart()
        {
            // Snapshot BEFORE EnterPlayMode —
            // once the editor thread executes the enter, the dispatcher is
            // free to write prefab files outside our control.
            if (SaveProtection != null) SaveProtection.Prepare();
            // Commit follows Prepare and precedes EnterPlayMode. A TIMEOUT here leaves the editor
            // untouched, and once committed the call can no longer be cancelled.
            Commit(StartBudget, "start the playtest");
            Exception enterError = null;
            // Hold the Play exception so Verify still runs first; a failed save check outranks it
            // and folds it into the message.
            try { m_host.EnterPlayMode(); } catch (Exception e) { enterError = e; }
            // The editor's save and load happen INSIDE EnterPlayMode on this
            // thread — finish save protection BEFORE reporting the entry
            // status, so a bad file never enters play mode silently
            // (the end-point check).
            m_saveReport = SaveProtection != null ? SaveProtection.Verify() : null;
            // A failed save check is reported before any Play error or state check.
            if (m_saveReport != null && !m_saveReport.Ok) return Fail(SaveFailure(enterError));
            if (enterError != null) throw enterError;
            PlayState state = m_host.State;
            // Editing right after Play means the playtest copy failed to load.
            if (state == PlayState.Editing)
                return Fail(new RpcException("INTERNAL", "the playtest could not start: the editor saved the mod, failed to load its playtest copy and stayed in edit mode (the editor shows its own error popup; see get_log)"));
            if (state == PlayState.PlayMode) return Complete(PlayState.PlayMode);
            if (state != PlayState.EnteringPlayMode)
                return Fail(new RpcException("INTERNAL", $"the playtest start left the editor in state {state}; the mod was saved; check get_status"));
            Enter(Phase.AwaitPlay);
            // Step at once, so a transition that already finished completes on this same tick.
            return Step();
        }

        /// <summary>
        /// The save+verify FAILED: report that START_PLAYTEST FAILED and the
        /// editor was never allowed to enter play mode — INTERNAL "the editor
        /// saved the mod, but these prefab files failed the check after the
        /// save: …; nothing could be restored" on the frame where precheck and
        /// recovery both fail — a stale-but-valid playtest_copy_ prefab may
        /// still remain at the OUTSIDE_MOD_GAME_PATH-exempt path, and the tool
        /// reports no playtestScenePath. If the editor is
        /// already in an entering/play-mode state (a load exception can lie
        /// about whether the playtest scene started playing), the error says
        /// so plainly instead of repeating the über-message as if only the
        /// restore messaging were wrong.
        /// </summary>
        private RpcException SaveFailure(Exception enterError)
        {
            PlayState state;
            // If the state cannot be read it is treated as Closed, so the playtest is reported as
            // not started.
            try { state = m_host.State; } catch (Exception) { state = PlayState.Closed; }
            bool started = state == PlayState.EnteringPlayMode || state == PlayState.PlayMode;
            System.Collections.Generic.List<string> restored = m_saveReport.RestoredNames;
            string warning = started
                ? $"the playtest WAS started (state {state}) and may run with the prefab files the save wrote; stop it with stop_playtest before editing"
                : $"the playtest was NOT started (editor state {state})";
            string message = "start_playtest: the editor saved the mod, but these prefab files failed the check after the save: "
                + PrefabWriteGuard.Describe(m_saveReport.Failed)
                + ". " + (restored.Count > 0
                    ? "Restored to their content before the save: " + string.Join(", ", restored.ToArray()) + ". "
                    : "Nothing could be restored. ")
                + warning
                + ". The in-memory edits are intact; fix the cause and save_mod again"
                + (enterError != null ? " (the Play call also threw " + enterError.GetType().Name + ": " + enterError.Message + ")" : string.Empty);
            var data = new JObject { ["playtestStarted"] = started, ["state"] = state.ToString(),
                ["prefabs"] = m_saveReport.ToJson(), ["restoredPrefabs"] = new JArray(restored.ToArray()) };
            return new RpcException("INTERNAL", message, data);
        }

        private bool BeginStop()
        {
            switch (m_host.State)
            {
                case PlayState.Editing:
                    // Already editing: succeed without committing anything.
                    return Complete(PlayState.Editing, alreadyStopped: true);
                case PlayState.ExitingPlayMode:
                    // Already leaving (someone pressed Stop): committed when started.
                    m_alreadyStopping = true;
                    Enter(Phase.AwaitEditing);
                    return Step();
                case PlayState.EnteringPlayMode:
                    // The Stop button is disabled until play mode; wait, then press.
                    Enter(Phase.AwaitPlayBeforeStop);
                    return Step();
                case PlayState.PlayMode:
                    return PressStop();
                default:
                    return Fail(new RpcException("EDITOR_NOT_OPEN", "the mod editor is not open"));
            }
        }

        private bool PressStop()
        {
            // Commit before PressStop so a too-short remaining time fails with nothing changed.
            Commit(StopBudget, "stop the playtest");
            m_host.PressStop();
            Enter(Phase.AwaitEditing);
            return Step();
        }

        private bool Step()
        {
            // Cancellation is honoured only before commit; after it, the flow runs to its own
            // deadlines so the editor change is always reported.
            if (!m_committed && m_completion.IsCancelled) return Fail(Cancelled());
            // Never drive the editor toolbar of another mod.
            RpcException sameMod = m_host.CheckSameMod();
            if (sameMod != null)
                return Fail(m_committed
                    ? new RpcException(sameMod.Code, Applied() + sameMod.Message)
                    : sameMod);
            PlayState state = m_host.State;
            switch (m_phase)
            {
                case Phase.AwaitPlay:
                    if (state == PlayState.PlayMode) return Complete(state);
                    if (state == PlayState.Editing || state == PlayState.ExitingPlayMode)
                        return Fail(new RpcException("INVALID_STATE", $"the mod was saved and the playtest started, but it returned to edit mode (state {state}) before play mode was reached " +
                            "(a load error or the playtest was stopped by hand); see get_log"));
                    // Stop waiting ReplyMargin before the caller's limit, so the reply is sent in
                    // time. With 1.5 s remaining and a 1 s margin it keeps waiting; at 0.9 s it
                    // fails.
                    if (WaitOver(m_completion.Remaining - ReplyMargin))
                        return Fail(new RpcException("TIMEOUT", $"the mod was saved and the playtest is starting, but play mode was not reached within {Elapsed().TotalSeconds:0} s (state {state}); " +
                            "it may still finish: check get_status, then use stop_playtest; do not retry start_playtest blindly"));
                    return false;
                case Phase.AwaitPlayBeforeStop:
                    if (state == PlayState.PlayMode) return PressStop();
                    if (state == PlayState.Editing) return Complete(state, alreadyStopped: true);
                    // Someone else pressed Stop while we waited; the next tick follows the exit.
                    if (state == PlayState.ExitingPlayMode) { m_alreadyStopping = true; Enter(Phase.AwaitEditing); return false; }
                    // Still starting. Bound the wait too — a stop_playtest
                    // that steps aside for the entire Start budget shifts the
                    // entire cost onto the later start_playtest that must
                    // cancel it, burning its whole start budget. Give up after
                    // StopBudget + a couple of seconds here; nothing performed
                    // was destructive.
                    // The wait is capped so there is margin like the other
                    // waits have: a full StopBudget ceiling left Commit's
                    // budget+ReplyMargin check a negative margin and the other
                    // waits a zero one.
                    TimeSpan giveUp = EnterWaitBeforeStop - (m_clock() - m_phaseStart);
                    TimeSpan margin = m_completion.Remaining - StopBudget;
                    if (margin < giveUp) giveUp = margin;
                    if (WaitOver(giveUp))
                        return Fail(new RpcException("INVALID_STATE", $"the playtest is still starting (state {state} after {Elapsed().TotalSeconds:0} s); the editor's Stop button is disabled until play mode " +
                            "is reached; nothing was changed, retry stop_playtest later"));
                    return false;
                case Phase.AwaitEditing:
                    // Both the Editing state and a restored edit scene are required; m_committed
                    // tells the caller whether this call pressed Stop.
                    if (state == PlayState.Editing && m_host.EditSceneRestored())
                        return Complete(state, false, m_alreadyStopping, m_committed);
                    // The editor exits play mode and flips isOn back to
                    // false on frames it alone controls; only after THAT
                    // (editor state Editing) is the edit scene restored —
                    // restoring earlier undoes the editor's own work in the
                    // playtest scene, and the next entry's isOn = true text
                    // edit then hits the rebuilt entry and re-enters play
                    // mode.
                    if (WaitOver(m_completion.Remaining - ReplyMargin))
                        return Fail(new RpcException("TIMEOUT", m_committed
                            ? $"the Stop sequence was sent, but the editor did not return to edit mode within {Elapsed().TotalSeconds:0} s (state {state}); check get_status"
                            : $"the playtest is ending (state {state}) but the editor did not return to edit mode within {Elapsed().TotalSeconds:0} s; nothing was changed by this call; check get_status"));
                    return false;
                default:
                    return true;
            }
        }

        // Non-blocking phase clock.
        private static bool WaitOver(TimeSpan remainingBudget) { return remainingBudget <= TimeSpan.Zero; }
        private void Commit(TimeSpan needed, string what)
        {
            TimeSpan remaining = m_completion.Remaining;
            // The time check runs before TryCommit, which is why this error can promise that
            // nothing was changed.
            if (remaining < needed)
                throw new RpcException("TIMEOUT", $"not enough of the call's time limit left to {what} ({Math.Max(0, remaining.TotalSeconds):0.#} s left, {needed.TotalSeconds:0} s needed; " +
                    "it waited behind other write calls); nothing was changed (safe to retry)");
            // TryCommit false means the call was cancelled first.
            if (!m_completion.TryCommit()) throw Cancelled();
            m_committed = true;
        }

        private RpcException Cancelled() { return new RpcException("TIMEOUT", "the call timed out before it changed anything; nothing was changed (safe to retry)"); }

        private string Applied()
        {
            return m_isStart
                ? "the playtest start was requested (Play: toolbar choices applied, then the editor saves the mod and enters play mode), but then: "
                : "the Stop sequence was sent, but then: ";
        }

        private Exception Wrap(Exception e)
        {
            // Before commit, errors pass through unchanged; afterwards they name what was already
            // applied.
            if (!m_committed) return e;
            string message = e is RpcException re ? re.Message : e.GetType().Name + ": " + e.Message;
            // An RpcException keeps its code; any other exception becomes INTERNAL.
            return new RpcException(e is RpcException ? ((RpcException)e).Code : "INTERNAL", Applied() + message + " (editor state now " + SafeState() + ")");
        }

        private string SafeState()
        {
            // Reading the state can throw; error text then shows "unknown".
            try { return m_host.State.ToString(); } catch { return "unknown"; }
        }

        /// <summary>
        /// Each phase restarts the phase timer used by the wait-before-stop cap.
        /// </summary>
        private void Enter(Phase p) { m_phase = p; m_phaseStart = m_clock(); }
        private TimeSpan Elapsed() { return m_clock() - m_t0; }

        private bool Complete(PlayState final, bool alreadyStopped = false, bool alreadyStopping = false, bool stopPressed = false)
        {
            object result;
            try
            {
                // A throwing result builder turns into a failure, and the flow is not marked done
                // first.
                result = m_buildResult(new Outcome
                {
                    AlreadyStopped = alreadyStopped,
                    AlreadyStopping = alreadyStopping,
                    StopPressed = stopPressed,
                    FinalState = final,
                    Elapsed = Elapsed(),
                    SaveReport = m_saveReport,
                });
            }
            catch (Exception e) { return Fail(Wrap(e)); }
            // Done is set before completion is signalled.
            m_phase = Phase.Done;
            m_completion.SetResult(result);
            return true;
        }
        /// <summary>
        /// Always returns true: the flow is finished and needs no more ticks.
        /// </summary>
        private bool Fail(Exception e) { m_phase = Phase.Done; m_completion.SetException(e); return true; }

        /// <summary>What the flow observed, for the tool's reply wording.</summary>
        public sealed class Outcome
        {
            public bool AlreadyStopped;
            public bool AlreadyStopping;
            public bool StopPressed;
            public PlayState FinalState;
            public TimeSpan Elapsed;
            /// <summary>The central-save report; null when no protection applied.</summary>
            public PlaytestSaveReport SaveReport;
        }

        private enum Phase { AwaitPlay, AwaitPlayBeforeStop, AwaitEditing, Done }
    }
}
