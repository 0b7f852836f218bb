namespace PummelPartyMcp.Core
{
    /// <summary>
    /// What the tools of the armed session may do; <see cref="SessionGate.Check"/> decides on it.
    /// </summary>
    public enum ToolAccess
    {
        /// <summary>The session is arming: only the diagnostics answer, the rest are asked to retry.</summary>
        Starting,
        /// <summary>Every tool may run.</summary>
        Enabled,
        /// <summary>The Workshop publish block is incomplete: only the diagnostics answer.</summary>
        BlockIncomplete,
        /// <summary>EditorSystem.Instance cannot be read: only the diagnostics answer.</summary>
        EditorUnreadable,
        /// <summary>The session is disarming: only the diagnostics answer.</summary>
        Stopping,
    }
}
