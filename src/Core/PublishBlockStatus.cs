using System.Collections.Generic;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// State of the publish block: whether it is active and complete, how many places were
    /// patched, and what is missing.
    /// </summary>
    public sealed class PublishBlockStatus
    {
        public bool Active { get; }
        public bool Complete { get; }
        public int PatchedCount { get; }
        public IReadOnlyList<string> Missing { get; }

        public PublishBlockStatus(bool active, bool complete, int patchedCount, IReadOnlyList<string> missing)
        {
            Active = active;
            Complete = complete;
            PatchedCount = patchedCount;
            // A null list becomes empty, so Missing is never null.
            Missing = missing ?? new string[0];
        }

        /// <summary>
        /// Shared status for when no block was applied: inactive, incomplete and nothing patched.
        /// </summary>
        public static readonly PublishBlockStatus NotApplied = new PublishBlockStatus(false, false, 0, new string[0]);
    }
}
