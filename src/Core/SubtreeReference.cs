/*
 * Holds a reference's owner and location and whether it points inside.
 */
namespace PummelPartyMcp.Core
{
    public sealed class SubtreeReference
    {
        public string Owner, Where;
        public bool PointsInside;
    }
}
