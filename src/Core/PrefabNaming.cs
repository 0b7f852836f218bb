using System;
using System.Collections.Generic;
using System.Globalization;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The name a prefab write will use, resolved before the editor is called.
    /// </summary>
    public sealed class PrefabNamePlan
    {
        /// <summary>The name to resolve the target file and validate against.</summary>
        public string Name;
        /// <summary>The name the editor derived for the prefab.</summary>
        public string EditorName;
        /// <summary>True when the requested name was taken and a "_N" variant is used.</summary>
        public bool Adjusted;

        /// <summary>
        /// The comparison is ordinal, so a name that differs from the editor's only in case still
        /// needs a rename.
        /// </summary>
        public bool NeedsRename
        {
            get { return !string.Equals(Name, EditorName, StringComparison.Ordinal); }
        }
    }

    public static class PrefabNaming
    {
        /// <summary>Largest "_N" suffix tried before giving up.</summary>
        public const int MaxSuffix = 99;

        /// <summary>
        /// Decides the name for a prefab write.
        /// </summary>
        /// <param name="requested">The caller's 'name', or null when none was given.</param>
        /// <param name="editorName">The name the editor would give the prefab.</param>
        /// <param name="assetNames">Names already taken by loaded custom assets (compared case-insensitively).</param>
        /// <param name="fileFree">
        /// True when neither Assets\Prefabs\NAME.pfab nor its .pmeta exists on disk for that name.
        /// </param>
        /// <exception cref="RpcException">
        /// InvalidParams for a name the editor would use that is not valid, ALREADY_EXISTS when the
        /// editor's file exists or no candidate is free.
        /// </exception>
        public static PrefabNamePlan Plan(string requested, string editorName,
            IEnumerable<string> assetNames, Func<string, bool> fileFree)
        {
            // The editor's own name is validated and checked on disk first, because the editor
            // writes that file whichever name is planned.
            string editorBad = AssetImportRules.ValidateName(editorName);
            if (editorBad != null)
                throw RpcException.InvalidParams("the editor would name the prefab '" + Trunc(editorName) +
                    "', which " + editorBad + "; rename the source object first (set_object) or use " +
                    "another one");
            if (!fileFree(editorName))
                throw new RpcException("ALREADY_EXISTS", "the editor would create 'Assets\\Prefabs\\" + editorName +
                    ".pfab' but that file (or its .pmeta) already exists on disk (case-insensitively) " +
                    "without a loaded prefab of that name; nothing was created, because the editor would " +
                    "overwrite it");
            // A null list means no loaded asset names are taken.
            var taken = new HashSet<string>(assetNames != null ? assetNames : new string[0], StringComparer.OrdinalIgnoreCase);
            string baseName = requested != null ? requested : editorName;
            // Up to 100 candidates are tried: the base name, then base_1 to base_99. Example: with
            // "Crate" and "Crate_1" taken, "Crate_2" is chosen.
            for (int n = 0; n <= MaxSuffix; n++)
            {
                string candidate = n == 0 ? baseName : baseName + "_" + n;
                if (AssetImportRules.ValidateName(candidate) != null)
                    break; // "_N" suffixes only get longer
                // The editor's own name skips fileFree, since its file was already found free
                // above.
                if (!taken.Contains(candidate) &&
                    (string.Equals(candidate, editorName, StringComparison.Ordinal) || fileFree(candidate)))
                {
                    // Adjusted is true only when the caller supplied the name and a suffix had to
                    // be added.
                    return new PrefabNamePlan { Name = candidate, EditorName = editorName, Adjusted = requested != null && n > 0 };
                }
            }
            throw new RpcException("ALREADY_EXISTS", string.Format(CultureInfo.InvariantCulture,
                "no free prefab name found for '{0}' (tried up to _{1}); pass a different 'name'", Trunc(baseName), MaxSuffix));
        }

        private static string Trunc(string s)
        {
            return s == null ? "<null>" : (s.Length > 40 ? s.Substring(0, 40) + "..." : s);
        }
    }
}
