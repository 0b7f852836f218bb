using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The MCP's internal lifecycle: whether the background sockets are listening.
    /// </summary>
    public enum LifecycleState
    {
        /// <summary>Back at the game menus; no sockets. The rest state of every run.</summary>
        Dormant,
        /// <summary>The sockets are listening and the session's tools are usable.</summary>
        Armed,
        /// <summary>The sockets are listening, but the off-switch is engaged and every tool
        /// stays off.</summary>
        ArmedToolsOff,
        /// <summary>The editor was left; waiting for in-flight edit work to finish (or the grace
        /// ceiling) before the sockets are torn down.</summary>
        Disarming
    }

    /// <summary>
    /// What the host must do in response to an event. The lifecycle is a pure state machine;
    /// <c>PummelPartyMcpPlugin</c> performs arming, disarming and arming failure and reports the outcome
    /// back through <see cref="EditorLifecycle.Armed(bool, bool, TimeSpan, DateTime)"/>,
    /// <see cref="EditorLifecycle.ArmAborted(bool, TimeSpan, DateTime)"/> or
    /// <see cref="EditorLifecycle.Disarmed(bool)"/>.
    /// </summary>
    public enum LifecycleAction
    {
        /// <summary>
        /// Nothing for the host to do.
        /// </summary>
        None,
        /// <summary>Create host handlers and start the sockets.</summary>
        Arm,
        /// <summary>Stop the sockets, close the connected pipes and drop the host handlers.</summary>
        BeginDisarm,
        /// <summary>Eviction condition met: close whatever is still connected. New connections
        /// stay refused until the host acknowledges with
        /// <see cref="EditorLifecycle.Disarmed(bool)"/>.</summary>
        FinishDisarm
    }

    /// <summary>
    /// The lifecycle decision logic, pure of system time and the host game. PummelPartyMcpPlugin
    /// owns the Update loop: it detects events (scene loads, the Mod Editor visibility signals,
    /// work drain) and performs the actions the machine returns.
    /// </summary>
    public sealed class EditorLifecycle
    {
        /// <summary>The Mod Editor scene's name.</summary>
        public const string EditorSceneName = "ModEditorScene";

        /// <summary>Eviction grace ceiling after the editor left.</summary>
        public static readonly TimeSpan DisarmGrace = TimeSpan.FromSeconds(2);

        /// <summary>Minimum main-thread frames that must pass while the MCP is Disarming before
        /// the host may evict without the work having drained: the editor's own updates restore
        /// the scene objects an edit touched, so eviction must wait for those frames, not only
        /// for the grace time.</summary>
        public const int MinGraceFrames = 10;

        /// <summary>
        /// Set only once the editor object has been observed. Only after that does its absence
        /// count as the editor being closed.
        /// </summary>
        bool m_seenEditor;
        TimeSpan m_disarmStartedAt;
        int m_graceFrames;
        /// <summary>
        /// Set when the editor reappears during Disarming. Disarmed then returns Arm instead of
        /// going dormant.
        /// </summary>
        bool m_pendingRearm;

        /// <summary>When the sockets were last armed; null before the first arming.</summary>
        public DateTime? ArmedUtc { get; private set; }
        /// <summary>How many times the sockets have been started this run.</summary>
        public int SessionsThisRun { get; private set; }
        /// <summary>Why the MCP disarmed, surfaced at the diagnostic tools.</summary>
        public string DisarmReason { get; private set; }
        /// <summary>
        /// True from the moment Arm is returned until Armed or ArmAborted reports back. It keeps a
        /// repeated scene load from requesting a second arming.
        /// </summary>
        public bool Arming { get; private set; }
        public bool SeenEditor => m_seenEditor;
        public string StateName => State.ToString().ToLowerInvariant();

        public LifecycleState State { get; private set; } = LifecycleState.Dormant;

        /// <summary>True for the Mod Editor scene.</summary>
        public static bool IsEditorScene(string sceneName)
        {
            return string.Equals(sceneName, EditorSceneName, StringComparison.Ordinal);
        }

        /// <summary>SceneManager.sceneLoaded: arms on entering the editor, and disarms when a
        /// different scene loads before the Mod Editor ever appeared.</summary>
        public LifecycleAction OnSceneLoaded(string sceneName, bool editorExists, TimeSpan now)
        {
            // The editor counts as present if its object exists or the scene name matches. A load
            // of the editor scene arms even before the editor object exists.
            var inEditor = editorExists || IsEditorScene(sceneName);
            switch (State)
            {
                case LifecycleState.Dormant:
                    // While an arming is already outstanding, later editor scene loads return
                    // None.
                    if (inEditor && !Arming)
                    {
                        Arming = true;
                        return LifecycleAction.Arm;
                    }
                    return LifecycleAction.None;
                case LifecycleState.Disarming:
                    // Reopened within the grace: arm again once torn down.
                    if (inEditor) m_pendingRearm = true;
                    return LifecycleAction.None;
                default:
                    // While armed, an existing editor only records that it was seen. Its later
                    // absence is detected per frame by OnFrame, not here.
                    if (editorExists)
                    {
                        m_seenEditor = true;
                        return LifecycleAction.None;
                    }
                    // A non-editor scene loading after arming disarms only if the editor was never
                    // seen. Once seen, closing is left to OnFrame.
                    if (!m_seenEditor && !IsEditorScene(sceneName))
                        return StartDisarm("the Mod Editor never appeared and scene " + sceneName + " loaded", now);
                    return LifecycleAction.None;
            }
        }

        /// <summary>The arming outcome reported back by the host:
        /// <paramref name="toolsOn"/> is the session's tool access.</summary>
        public void Armed(bool toolsOn, bool editorExists, TimeSpan now, DateTime utcNow)
        {
            Arming = false;
            State = toolsOn ? LifecycleState.Armed : LifecycleState.ArmedToolsOff;
            // If the editor object does not exist yet at arming, OnFrame waits for it to appear
            // before treating its absence as a close.
            m_seenEditor = editorExists;
            m_graceFrames = 0;
            m_pendingRearm = false;
            DisarmReason = null;
            // The arming (and the session counter) always stand: a session with its tools off
            // still has sockets.
            ArmedUtc = utcNow;
            SessionsThisRun++;
        }

        /// <summary>Per Update while armed or disarming. <paramref name="workIdle"/> says all
        /// in-flight edit work is finished (nothing armed, executing or committing).</summary>
        public LifecycleAction OnFrame(bool editorExists, TimeSpan now, bool workIdle)
        {
            switch (State)
            {
                case LifecycleState.Armed:
                case LifecycleState.ArmedToolsOff:
                    if (editorExists)
                    {
                        m_seenEditor = true;
                        return LifecycleAction.None;
                    }
                    if (m_seenEditor)
                        return StartDisarm("the Mod Editor was closed", now);
                    return LifecycleAction.None; // the editor has not appeared yet
                case LifecycleState.Disarming:
                    // The editor reappearing during the grace does not cancel the teardown. It
                    // only schedules a rearm after Disarmed.
                    if (editorExists) m_pendingRearm = true;
                    m_graceFrames++;
                    // Eviction without drained work needs both the frame count and the time. At 60
                    // fps the 2 s pass after about 120 frames. At very low frame rates the 10
                    // frames can outlast the 2 s. Drained work finishes at once.
                    var graceOver = m_graceFrames >= MinGraceFrames
                        && now - m_disarmStartedAt >= DisarmGrace;
                    if (workIdle || graceOver) return LifecycleAction.FinishDisarm;
                    return LifecycleAction.None;
                default:
                    return LifecycleAction.None;
            }
        }

        /// <summary>The host, after tearing everything down: None if nothing is left (dormant),
        /// or a request to arm again (editor reopened during the grace).</summary>
        public LifecycleAction Disarmed(bool editorExists)
        {
            // Rearm when a reopen was seen during the grace, or when the editor is still present
            // at teardown.
            var rearm = m_pendingRearm || editorExists;
            State = LifecycleState.Dormant;
            m_pendingRearm = false;
            m_seenEditor = false;
            m_graceFrames = 0;
            if (rearm)
            {
                Arming = true;
                return LifecycleAction.Arm;
            }
            return LifecycleAction.None;
        }

        /// <summary>The arming failed: recorded as an arming with the tools off.</summary>
        public void ArmAborted(bool editorExists, TimeSpan now, DateTime utcNow)
        {
            // A failed arming still counts in SessionsThisRun and sets ArmedUtc. It lands in
            // ArmedToolsOff, so only diagnostics run.
            Armed(false, editorExists, now, utcNow);
        }

        /// <summary>Enters Disarming with the given reason and starts the grace clock.</summary>
        LifecycleAction StartDisarm(string reason, TimeSpan now)
        {
            State = LifecycleState.Disarming;
            DisarmReason = reason;
            m_disarmStartedAt = now;
            m_graceFrames = 0;
            return LifecycleAction.BeginDisarm;
        }
    }
}
