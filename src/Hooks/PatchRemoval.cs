/*
 * Removes all Harmony patches owned by one id and reports the result. Remove takes the methods
 * PatchedBy finds for that id, unpatches each one for that owner only, then runs PatchedBy again
 * to see what is still there. A failure on one method is recorded in Errors and the loop goes on,
 * so one bad method does not stop the others from being removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace PummelPartyMcp.Hooks
{
    /// <summary>
    /// Removes every patch one Harmony id placed, and reports what could not be removed.
    /// </summary>
    public static class PatchRemoval
    {
        public sealed class Result
        {
            public int Removed;
            public List<string> Left = new List<string>();
            public List<string> Errors = new List<string>();
            /// <summary>
            /// True only when nothing is left and nothing failed. A nonzero Removed alone does not
            /// mean the removal worked.
            /// </summary>
            public bool Clean => Left.Count == 0 && Errors.Count == 0;
        }

        public static List<MethodBase> PatchedBy(string harmonyId)
        {
            var patched = new List<MethodBase>();
            // Works on a copied list, so the loop does not walk Harmony's own collection while it
            // is being queried.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(m);
                if (info != null && info.Owners.Contains(harmonyId)) patched.Add(m);
            }
            return patched;
        }

        public static Result Remove(string harmonyId)
        {
            var result = new Result();
            if (string.IsNullOrEmpty(harmonyId))
            {
                result.Errors.Add("no Harmony id");
                return result;
            }

            List<MethodBase> targets;
            try { targets = PatchedBy(harmonyId); }
            catch (Exception e)
            {
                result.Errors.Add("patch list: " + e.GetType().Name + ": " + e.Message);
                return result;
            }

            result.Removed = targets.Count;
            var harmony = new Harmony(harmonyId);
            foreach (MethodBase m in targets)
            {
                // Passing harmonyId as the owner removes only this id's prefixes and postfixes.
                // Patches from other owners on the same method stay.
                try { harmony.Unpatch(m, HarmonyPatchType.All, harmonyId); }
                catch (Exception e) { result.Errors.Add(Describe(m) + ": " + e.GetType().Name + ": " + e.Message); }
            }

            // If this second check throws, Left keeps its empty starting list and Removed is not
            // reduced.
            try { result.Left = PatchedBy(harmonyId).Select(Describe).ToList(); }
            catch (Exception e) { result.Errors.Add("patch check: " + e.GetType().Name + ": " + e.Message); }

            // Leftovers are taken from the first count, with a floor of zero. For example, 5
            // targets with 2 still patched gives Removed = 3.
            result.Removed -= Math.Min(result.Removed, result.Left.Count);
            return result;
        }

        private static string Describe(MethodBase m)
        {
            return m == null ? "?" : m.DeclaringType?.Name + "." + m.Name;
        }
    }
}
