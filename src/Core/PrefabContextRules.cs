namespace PummelPartyMcp.Core
{
    /// <summary>
    /// What is refused while a prefab is being edited in place (the "prefab context", entered
    /// with open_prefab / create_prefab for an unregistered subtree, left with close_prefab).
    /// </summary>
    public static class PrefabContextRules
    {
        public static string Message(string tool, string prefabName)
        {
            // open_prefab gets its own message because a second open from the editor would save
            // the first prefab without the instance refresh.
            if (tool == "open_prefab")
                return $"the prefab '{prefabName}' is already open; call close_prefab first (opening another prefab from the editor would save the open one without the instance refresh)";
            // Any other tool name gets this generic text; membership in RefusedWhilePrefabOpen is
            // not checked here.
            return $"a prefab ('{prefabName}') is being edited; call close_prefab first (or use Return to Hierarchy in the editor)";
        }

        /// <summary>Tools refused while a prefab is open.</summary>
        public static readonly string[] RefusedWhilePrefabOpen =
            { "create_prefab", "open_prefab", "import_asset", "remove_asset",
              "create_test_mod", "open_test_mod", "start_playtest" };

        /// <summary>These are refused outside a prefab context.</summary>
        public static readonly string[] OnlyWhilePrefabOpen = { "close_prefab" };
    }
}
