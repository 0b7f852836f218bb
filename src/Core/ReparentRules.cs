using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Pure rules for 'move_object': a prefab's root object cannot be moved, an object cannot
    /// be moved under itself or its descendants or into another context, and a destination
    /// that does not support child objects is refused.
    /// </summary>
    public static class ReparentRules
    {
        /// <summary>
        /// Upper bound on parent steps walked in IsSelfOrDescendant (100000).
        /// </summary>
        const int Cap = 100000; // generous cycle guard

        /// <summary>True when <paramref name="node"/> is <paramref name="ancestor"/> or a
        /// descendant of it. <paramref name="parentOf"/> returns null past the root.</summary>
        public static bool IsSelfOrDescendant<T>(T node, T ancestor, Func<T, T> parentOf) where T : class
        {
            var n = 0;
            // The object casts compare references, so any == overload on T is bypassed.
            for (var cur = node; (object)cur != null; cur = parentOf(cur))
            {
                if ((object)cur == (object)ancestor) return true;
                // Past the cap the walk returns false, i.e. the node is treated as not a
                // descendant.
                if (++n > Cap) break; // defensive: a cycle cannot exist in the game's data
            }
            return false;
        }

        /// <summary>Returns null when the move is allowed, otherwise the rejection reason
        /// (surfaced verbatim as the tool's error message). Every delegate and the name
        /// formatter is injected so the rules are testable without the game.</summary>
        public static string Check<T>(T target, T newParent,
            Func<T, T> parentOf, Func<T, bool> hidesChildren,
            Func<T, bool> isContextRootObject, Func<T, object> contextOf,
            Func<T, string> nameOf) where T : class
        {
            if (target == null) return "no object";
            // The root check runs before the destination checks, so moving a root reports that
            // reason even with no destination.
            if (isContextRootObject(target)) return "'" + nameOf(target) + "' is the prefab's root object and cannot be moved";
            if (newParent == null) return "no destination";
            // Also caught by the descendant walk below. Checked first for the clearer message.
            if (target == newParent) return "an object cannot become its own parent";
            if (IsSelfOrDescendant(newParent, target, parentOf)) return "'" + nameOf(newParent) + "' is a descendant of '" + nameOf(target) + "'; moving would create a cycle";
            // Contexts compare by reference, not by equality.
            if (!ReferenceEquals(contextOf(target), contextOf(newParent))) return "the destination belongs to a different context (scene vs prefab, or another prefab)";
            if (hidesChildren(newParent)) return "'" + nameOf(newParent) + "' does not support child objects (prefab instance, board space, item or text)";
            return null;
        }
    }
}
