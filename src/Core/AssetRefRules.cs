using System;
using System.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Pure decisions of the asset-guid resolver: which saved shape a member's entry takes.
    /// </summary>
    public static class AssetRefRules
    {
        /// <summary>
        /// Decides the saved shape of a member's entry, in order: a registered instance is an
        /// asset; else the first non-empty field guid when the member has guid fields; else
        /// the instance's guid when it is registered or there are no guid fields; else null.
        /// </summary>
        public static AssetRefDecision Decide(bool hasInstance, string instanceGuid,
            bool instanceIsRegistered, bool guidIsRegistered, bool hasGuidFields,
            params string[] fieldGuids)
        {
            if (hasInstance && instanceIsRegistered)
                return new AssetRefDecision { Shape = AssetRefShape.Asset };
            if (hasGuidFields)
            {
                // fieldGuids may be null; the first non-empty value wins, so ("", "abc") gives
                // "abc".
                var byGuid = fieldGuids?.FirstOrDefault(g => !string.IsNullOrEmpty(g));
                if (byGuid != null) return new AssetRefDecision { Shape = AssetRefShape.ByGuid, Guid = byGuid };
            }
            // This is reached when the guid fields are empty or absent. The instance guid is used
            // only if it is registered or the member has no guid fields at all.
            if (hasInstance && !string.IsNullOrEmpty(instanceGuid) && (guidIsRegistered || !hasGuidFields))
                return new AssetRefDecision { Shape = AssetRefShape.ByGuid, Guid = instanceGuid };
            // There is no registered instance and no usable guid.
            return new AssetRefDecision { Shape = AssetRefShape.Null };
        }
    }
}
