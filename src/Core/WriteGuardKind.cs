namespace PummelPartyMcp.Core
{
    /// <summary>Which checks the registry's write guard runs (see <see cref="WriteGuard"/>).</summary>
    public enum WriteGuardKind
    {
        OpenMod,
        Lifecycle,
    }
}
