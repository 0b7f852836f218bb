namespace PummelPartyMcp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Pure placement decisions for create_game_object. No Unity, no game
    /// object: the plugin measures facts and asks here.
    ///
    /// New objects go under the scene's "Creation" root. When that root is inactive,
    /// nothing is created; when the parent is not the Creation root and not active in
    /// the hierarchy, the object is placed via the Creation root instead. The guard
    /// re-measures per call and keeps no state.
    /// </summary>
    public static class CreationRules
    {
        /// <summary>
        /// Base name for new empty objects: Unity's Create Empty. EmptyObjectName
        /// counts it among the siblings.
        /// </summary>
        public const string EmptyBaseName = "GameObject";

        /// <summary>
        /// Null when creation may go ahead; an error sentence when the Creation root is
        /// inactive (nothing is created then). <paramref name="parentIsCreationRoot"/>
        /// is whether the parent IS the Creation root.
        /// <paramref name="placement"/> is ViaCreationRoot when the parent is neither the
        /// Creation root nor active in the hierarchy; Direct otherwise.
        /// </summary>
        public static string Decide(
            bool parentIsCreationRoot, bool creationRootActive,
            bool parentActiveInHierarchy, string creationRootName,
            out CreatePlacement placement)
        {
            // Placement is set before the inactive-root check so the out value is defined on every
            // path, including the refusal where nothing is created.
            placement = CreatePlacement.Direct;
            if (!creationRootActive)
            {
                return "'" + creationRootName + "' (where new objects are created) is inactive, "
                    + "so the editor cannot set up a new object; switch it on first (set_object "
                    + "active: true, or the checkbox in the editor), then create the object. "
                    + "Nothing was created";
            }

            // The Creation root itself is never redirected; it is already known to be active here.
            // Any parent that is active in the hierarchy takes the object directly.
            if (!parentIsCreationRoot && !parentActiveInHierarchy)
            {
                placement = CreatePlacement.ViaCreationRoot;
            }

            return null;
        }

        /// <summary>
        /// The name for a new "Create Empty" child: counts the siblings (including the new
        /// object) named "GameObject" or "GameObject (N)". With at most one such name the
        /// result is "GameObject", otherwise "GameObject (count - 1)", so two empty objects
        /// under the same parent do not end up with the same name.
        /// </summary>
        public static string EmptyObjectName(IEnumerable<string> childNamesIncludingNew)
        {
            int occupied = 0;
            foreach (string name in childNamesIncludingNew)
            {
                // The name test is ordinal and does not parse N, so "GameObject (abc)" also
                // counts. Null names are skipped.
                if (name != null
                    && (name == EmptyBaseName
                        || (name.StartsWith("GameObject (", StringComparison.Ordinal)
                            && name.EndsWith(")", StringComparison.Ordinal))))
                {
                    occupied++;
                }
            }

            // For example, siblings "GameObject" and "GameObject (1)" plus the new "GameObject"
            // give 3, so the result is "GameObject (2)". The new object alone gives 1, so the
            // result is "GameObject".
            return occupied <= 1 ? EmptyBaseName : EmptyBaseName + " (" + (occupied - 1) + ")";
        }

        /// <summary>
        /// Items in <paramref name="after"/> that were not in <paramref name="before"/> (a
        /// before/after list diff using the items' default equality): used to find exactly
        /// the components an AddComponent just introduced. Null items are skipped, and
        /// duplicate entries in <paramref name="after"/> are returned once.
        /// </summary>
        public static List<T> NewItems<T>(IEnumerable<T> before, IEnumerable<T> after) where T : class
        {
            // A null before or after list is treated as empty.
            var seen = new HashSet<T>(before ?? Enumerable.Empty<T>());
            var added = new List<T>();
            foreach (T item in after ?? Enumerable.Empty<T>())
            {
                // "is null" ignores any overloaded == on T. added.Contains keeps the first
                // occurrence only and preserves the order of after.
                if (!(item is null) && !seen.Contains(item) && !added.Contains(item))
                {
                    added.Add(item);
                }
            }

            return added;
        }
    }
}
