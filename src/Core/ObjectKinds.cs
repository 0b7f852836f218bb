namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The object-creation catalogue with the pure availability rules the handlers apply
    /// per call: which mod types the creation action is defined for, whether it is
    /// disabled while a prefab is being edited, and the hierarchy and parent verdicts.
    /// </summary>
    public sealed class ObjectKindInfo
    {
        public string Kind;
        public string ObjectType;   // the object type the creation flow carries
        public string Menu;         // game menu path, for the error messages
        public bool MinigameOnly;   // only offered in Minigame mods
        public bool BoardOnly;      // only offered in Board mods
        public bool NotInPrefab;    // disabled while a prefab is being edited
    }

    public static class ObjectKinds
    {
        /// <summary>
        /// K leaves every availability flag false. M sets only MinigameOnly.
        /// </summary>
        static ObjectKindInfo K(string kind, string type, string menu) => new ObjectKindInfo { Kind = kind, ObjectType = type, Menu = menu };
        static ObjectKindInfo M(string kind, string type, string menu) => new ObjectKindInfo { Kind = kind, ObjectType = type, Menu = menu, MinigameOnly = true };

        /// <summary>
        /// This order is the order of KindList.
        /// </summary>
        public static readonly ObjectKindInfo[] All =
        {
            K("empty", "Empty", "Create Empty"),
            new ObjectKindInfo { Kind = "prefabInstance", ObjectType = "NewPrefabInstance", Menu = "Prefab Instance", NotInPrefab = true },
            K("cube", "Cube", "3D Object > Cube"),
            K("sphere", "Sphere", "3D Object > Sphere"),
            K("plane", "Plane", "3D Object > Plane"),
            K("prop", "Prop", "3D Object > Prop"),
            K("particleSystem", "ParticleSystem", "3D Object > Particle System"),
            K("text", "Text", "3D Object > Text"),
            K("lineRenderer", "LineRenderer", "3D Object > Line Renderer"),
            M("playerSpawn", "PlayerSpawn", "Minigame Object > Player Spawn"),
            M("item", "Item", "Minigame Object > Item"),
            M("trigger", "Trigger", "Minigame Object > Trigger"),
            M("logic", "Logic", "Minigame Object > Logic"),
            M("weaponSource", "FireWeapon", "Minigame Object > Weapon Source"),
            new ObjectKindInfo { Kind = "boardSpace", ObjectType = "BoardSpace", Menu = "Board Object > Board space", BoardOnly = true, NotInPrefab = true },
            K("directionalLight", "DirectionalLight", "Light > Directional Light"),
            K("pointLight", "PointLight", "Light > Point Light"),
            K("spotLight", "SpotLight", "Light > Spot Light"),
            K("audioSource", "AudioSource", "Audio > Audio Source"),
        };

        public static ObjectKindInfo Find(string kind)
        {
            foreach (var k in All)
                if (string.Equals(k.Kind, kind, System.StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        public static string KindList => string.Join(", ", System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(All, k => k.Kind)));

        /// <summary>Why creating this kind is unavailable right now, null when it is.</summary>
        public static string WhyUnavailable(ObjectKindInfo k, string modType, bool usesHierarchy,
            bool editingPrefab, bool parentHidesChildren, string parentName)
        {
            // The order decides which reason is reported. For example, a board space inside a
            // prefab of a Minigame mod reports the Board-only rule, not the prefab rule.
            if (!usesHierarchy && !editingPrefab) return modType + " mods have no scene hierarchy; objects can only be created while a prefab is being edited";
            if (parentHidesChildren) return "'" + parentName + "' does not support child objects (prefab instance, board space, item or text)";
            // Mod types are compared case-sensitively against "Minigame" and "Board".
            if (k.MinigameOnly && modType != "Minigame") return "'" + k.Kind + "' (" + k.Menu + ") is only offered in Minigame mods";
            if (k.BoardOnly && modType != "Board") return "'" + k.Kind + "' (" + k.Menu + ") is only offered in Board mods";
            if (k.NotInPrefab && editingPrefab) return "'" + k.Kind + "' (" + k.Menu + ") is disabled while a prefab is being edited";
            return null;
        }
    }
}
