using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The one rule deciding what a client call is allowed to do: every method except the
    /// diagnostic set is sendable only while the tools are enabled. A call the gate refuses
    /// never reaches the game at all.
    /// </summary>
    public static class SessionGate
    {
        /// <summary>
        /// Shared by EditorClosed and by the Stopping branch of Check.
        /// </summary>
        public const string EditorClosedMessage =
            "the Mod Editor was closed; the call was not run and nothing was changed.";

        /// <summary>The read-only diagnostics that keep working whatever the tool access.</summary>
        public static readonly string[] DiagnosticTools =
            { "ping", "get_status", "get_log", "self_test" };

        /// <summary>
        /// An exact, case-sensitive match against the four diagnostic names.
        /// </summary>
        public static bool IsDiagnostic(string method) => Array.IndexOf(DiagnosticTools, method) >= 0;

        /// <summary>The session gate every sendable call goes through before it runs: null when
        /// the call may run, otherwise the error for <see cref="ToolAccess.BlockIncomplete"/>
        /// (the Workshop publish block could not be installed completely),
        /// <see cref="ToolAccess.EditorUnreadable"/> (the game's editor state is unreadable),
        /// <see cref="ToolAccess.Stopping"/> (<see cref="EditorClosed"/>), or the editor still
        /// opening (a brief transient the client retries).</summary>
        public static RpcException Check(ToolAccess access, string method, string missing)
        {
            // Diagnostics pass under every access value, including Stopping, BlockIncomplete and
            // EditorUnreadable.
            if (access == ToolAccess.Enabled || IsDiagnostic(method)) return null;
            switch (access)
            {
                case ToolAccess.BlockIncomplete:
                    // The missing list is appended only when it is non-empty. The reply always
                    // names the diagnostics that still work.
                    return new RpcException("PUBLISH_BLOCK_INCOMPLETE",
                        "the Workshop publish block could not be installed completely when the Mod Editor opened"
                        + (string.IsNullOrEmpty(missing) ? "" : " (missing: " + missing + ")")
                        + "; every tool except " + string.Join(", ", DiagnosticTools)
                        + " is off until the Mod Editor is closed. Nothing was run."
                        + " See get_status.publishBlock and the BepInEx log.");
                case ToolAccess.EditorUnreadable:
                    return new RpcException("INTERNAL",
                        "the plugin cannot read the Mod Editor (EditorSystem.Instance; game version changed?); every tool except "
                        + string.Join(", ", DiagnosticTools) + " is off until the Mod Editor is closed. Nothing was run. "
                        + "The Workshop publish block is installed. See self_test and the BepInEx log.");
                case ToolAccess.Stopping:
                    return EditorClosed();
                // Any other access value is treated as the editor still starting up. The code is
                // the same as for a closed editor, but the text asks for a retry.
                default:
                    return new RpcException("EDITOR_NOT_OPEN",
                        "the Mod Editor is still opening (the plugin is starting); the call was not run and nothing was changed. Retry in a second.");
            }
        }

        /// <summary>The client's error for every call while the editor is closed: polite, with
        /// nothing changed.</summary>
        public static RpcException EditorClosed() => new RpcException("EDITOR_NOT_OPEN", EditorClosedMessage);

        /// <summary>An edit started while the editor was up but still running when it was
        /// closed, so the edit may have applied partly.</summary>
        public static RpcException EditorClosedWhileRunning() => new RpcException(
            "EDITOR_CLOSED_DURING_CALL",
            "the Mod Editor was closed while the call was running; a write may have partly applied (a read tool changed nothing). "
            + "Open the Mod Editor and check get_status / get_object before retrying; do not retry blindly.");
    }
}
