namespace PummelPartyMcp.Core
{
    /// <summary>The game side of the write guard: the editor's state, and the Workshop id reset
    /// that runs after an open-mod guard passed.</summary>
    public interface IEditorGuardHost
    {
        EditorSnapshot Capture();
        void EnforceDefaultWorkshopId();
    }
}
