using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Pure rules for the subtree that create_prefab turns into a prefab (no UnityEngine/editor dependencies).
    /// </summary>
    public static class PrefabSourceRules
    {
        /// <summary>
        /// A subtree containing a Prefab Instance or a BoardSpace can't become a prefab.
        /// Returns the refusal reason, or null if allowed.
        /// </summary>
        public static string Check(int prefabInstances, int boardSpaces)
        {
            // Either count above zero refuses; both must be zero (or negative) to allow.
            if (prefabInstances > 0 || boardSpaces > 0)
                return "the editor refuses to create a prefab from a subtree that contains a Prefab Instance or Board Space component";
            return null;
        }

        /// <summary>
        /// Finds the "objectGuid" reference values inside an RPC-encoded component value
        /// (get_object output shape), recursing through every object and array; a
        /// "truncated"/"unsupported"/"unavailable" marker anywhere flips 'incomplete' true
        /// (those values could be hiding a reference we cannot see, so the caller refuses
        /// rather than guess). Every encoded guid means a reference; whether the target is
        /// inside the subtree is recorded so the refusal can list scene references distinctly.
        /// </summary>
        public static void FindObjectRefs(JToken token, string path, string owner,
            ICollection<string> insideGuids, List<SubtreeReference> found, ref bool incomplete)
        {
            // The walk stops once 200 references are collected, which bounds work on very large
            // values.
            if (token == null || found.Count >= 200) return;
            if (token is JObject obj)
            {
                // Markers are checked before the guid test, so a marker on a reference object
                // still makes the scan incomplete.
                if (obj["truncated"] != null || obj["unsupported"] != null ||
                    obj["unavailable"] != null || obj["truncatedItems"] != null)
                    incomplete = true;
                var g = obj["objectGuid"];
                if (g != null && g.Type == JTokenType.String)
                {
                    var guid = (string)g;
                    found.Add(new SubtreeReference { Owner = owner, Where = path,
                        PointsInside = insideGuids != null && insideGuids.Contains(guid) });
                    // An object holding a string objectGuid is one reference; its other properties
                    // are not searched further.
                    return;
                }
                foreach (var p in obj.Properties())
                    FindObjectRefs(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name,
                        owner, insideGuids, found, ref incomplete);
            }
            else if (token is JArray arr)
            {
                for (int i = 0; i < arr.Count; i++)
                    FindObjectRefs(arr[i], path + "[" + i + "]", owner, insideGuids, found, ref incomplete);
            }
        }

        /// <summary>
        /// Refusal when the reference scan could not read every value; null if the scan was complete.
        /// </summary>
        public static string RefusalForIncompleteScan(bool incomplete)
        {
            if (!incomplete) return null;
            return "some component values of the subtree could not be read (or were cut off), so object/action references inside them cannot be ruled out; nothing was created. " +
                "Check the objects with get_object (values shown as unavailable/truncated), simplify them, or create an empty prefab and build its contents inside it";
        }

        public static string RefusalForReferences(IList<SubtreeReference> refs)
        {
            if (refs == null || refs.Count == 0) return null;
            // The counts cover every reference, but the listing shows at most 8 of them.
            int pointingInside = refs.Count(r => r.PointsInside);
            return $"the subtree has {refs.Count} object/action reference(s) ({pointingInside} to objects inside it, {refs.Count - pointingInside} to scene objects outside it): " +
                string.Join("; ", refs.Take(8).Select(r => r.Owner + " " + r.Where + (r.PointsInside ? " (inside)" : " (outside)"))) +
                ". The editor copies them unchanged, so the prefab's actions would keep pointing at the scene objects instead of the copies (and instances would not remap them). " +
                "Remove those references first, or create an empty prefab and build its contents inside it.";
        }
    }
}
