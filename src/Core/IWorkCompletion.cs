using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// How a started piece of work reports back to the caller waiting for it. TryCommit is the
    /// point of no return: it returns false once the caller has given up (or the work was
    /// settled), and then the work must not change anything. The first SetResult or
    /// SetException settles it; later ones are ignored.
    /// </summary>
    public interface IWorkCompletion
    {
        /// <summary>The caller gave up (its deadline passed) before the work committed.</summary>
        bool IsCancelled { get; }

        /// <summary>Time left until the caller's deadline; negative once it has passed.</summary>
        TimeSpan Remaining { get; }

        bool TryCommit();
        void SetResult(object result);
        void SetException(Exception error);
    }
}
