namespace PummelPartyMcp.Core
{
    /// <summary>The game side of an <see cref="EditPipeline"/>: the editing context it checks
    /// between frames, the selection and the undo baseline it watches.</summary>
    public interface IEditHost
    {
        /// <summary>Null while the editing context is unchanged, else the error to report.</summary>
        RpcException Validate();
        bool TargetIsSoleSelection();
        void SelectTarget();
        bool BaselineCoversTarget();
        object BaselineToken();
        bool MouseHeld();
    }
}
