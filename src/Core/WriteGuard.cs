using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The write guard for a state-writing bridge op:
    ///   <c>OpenMod()</c> -- a mod must be open in the editor. `allowPlayMode`
    ///   additionally permits the call while the editor is in play mode.
    ///   <c>Lifecycle(targetName)</c> -- the editor lifecycle guard; carries a
    ///   function that computes the target mod name from the call.
    /// </summary>
    public sealed class WriteGuard
    {
        public WriteGuardKind Kind { get; }
        public bool AllowPlayMode { get; }
        /// <summary>
        /// Null for OpenMod guards.
        /// </summary>
        public Func<object, string> TargetName { get; } // lifecycle guard only

        WriteGuard(WriteGuardKind kind, bool allowPlayMode, Func<object, string> targetName)
        {
            Kind = kind;
            AllowPlayMode = allowPlayMode;
            TargetName = targetName;
        }

        public static WriteGuard OpenMod(bool allowPlayMode = false) =>
            new WriteGuard(WriteGuardKind.OpenMod, allowPlayMode, null);

        public static WriteGuard Lifecycle(Func<object, string> targetName) =>
            new WriteGuard(WriteGuardKind.Lifecycle, false,
                targetName ?? throw new ArgumentNullException(nameof(targetName)));
    }

}
