using System;
using System.Collections.Generic;
using System.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// A member the mod requires, as listed by list_required_members.
    /// </summary>
    public sealed class RequiredMember
    {
        public string Kind;
        public string Type;
        public string Name;
        public string Extra;
        public bool IsStatic;
        public string Assembly;
        public string[] Params;
        public string UsedBy;

        public string Id
        {
            // Example: Kind "enumValue", Type "E", Extra "F", Name "A" gives "E.F = A"; a null
            // Name gives just the type.
            get { return Kind == "enumValue" ? Type + "." + Extra + " = " + Name : (Name == null ? Type : Type + "." + Name); }
        }
    }

    /// <summary>
    /// One component of an object with its guid, as get_object lists them, and whether it
    /// fits the expected type — the same type may appear more than once.
    /// </summary>
    public sealed class RefComponent
    {
        public string TypeName;
        public string Guid;
        public bool Matches;
    }

    public static class ReferenceRules
    {
        /// <summary>
        /// Decides how a reference guid is serialized: as a registered asset, or as the one
        /// fitting component of a scene object; refuses when neither is found or when the
        /// object has no or several fitting components. 'components' is evaluated lazily.
        /// </summary>
        public static RefDecision Decide(string guid, bool registeredAsset, string assetObjectGuid,
            string foundObjectName, ExpectedRefKind expected, bool transformFits,
            Func<IList<RefComponent>> components, string expectedName, string path)
        {
            // If the guid is a registered asset, the found object counts only when it is the
            // asset's own object; the guids are compared case-insensitively.
            bool objectKnown = foundObjectName != null
                && (!registeredAsset || string.Equals(assetObjectGuid, guid, StringComparison.OrdinalIgnoreCase));

            // A registered asset that is not also a known object is taken as the asset.
            if (registeredAsset && !objectKnown)
                return new RefDecision { Source = RefSource.Asset };
            // Neither an asset nor a known object matches, so the call is refused.
            if (!objectKnown)
                throw RpcException.InvalidParams("'" + path + "': no asset or object with guid " + guid + " (see list_assets / get_hierarchy)");

            // The guid names both: the asset is taken unless only a component of the object fits.
            if (registeredAsset && (expected != ExpectedRefKind.Other || transformFits))
                return new RefDecision { Source = RefSource.Asset };

            // The components are fetched only here, after every asset path has returned; a null
            // factory counts as no components.
            var comps = components?.Invoke() ?? new RefComponent[0];
            var matches = new List<int>();
            for (int i = 0; i < comps.Count; i++)
                if (comps[i].Matches) matches.Add(i);

            // The index is a position in comps, so several components of the same type stay
            // distinct.
            if (matches.Count == 1)
                return new RefDecision { Source = RefSource.ObjectComponent, ComponentIndex = matches[0] };
            if (matches.Count == 0)
            {
                var have = (comps.Count == 0) ? "none"
                    : string.Join(", ", comps.Select(c => c.TypeName + " " + c.Guid));
                throw RpcException.InvalidParams($"'{path}': object '{foundObjectName}' has no component of type {expectedName} " +
                    $"(its components: {have})");
            }
            // Every fitting component is listed with its guid, so the caller can pass the one they
            // mean.
            var list = string.Join(", ", matches.Select(i => comps[i].TypeName + " " + comps[i].Guid));
            throw RpcException.InvalidParams($"'{path}': object '{foundObjectName}' has {matches.Count} components of type {expectedName} ({list}); " +
                $"pass the guid of the component you mean");
        }
    }
}
