using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Runs work on the Unity main thread. Invoke blocks until the work settles its completion
    /// (or the timeout passes) and returns the result or rethrows the error.
    /// </summary>
    public interface IMainThreadDispatcher
    {
        object Invoke(Action<IWorkCompletion> start, TimeSpan timeout);
    }
}
