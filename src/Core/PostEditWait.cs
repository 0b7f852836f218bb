namespace PummelPartyMcp.Core
{
    /// <summary>What an <see cref="EditPipeline"/> waits for after its apply step.</summary>
    public enum PostEditWait
    {
        /// <summary>The default: the call ends right after the apply.</summary>
        None = 0,
        /// <summary>Wait until the editor pushed the edit's undo entry.</summary>
        AwaitPush,
        /// <summary>Wait until the undo baseline covers the target.</summary>
        AwaitBaseline,
    }
}
