using System;
using System.Collections.Generic;
using System.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Pure rules for 'list_object_components' / 'add_object_component' / 'remove_object_component':
    /// mod type flags, the perform-checks verdicts and the removal verdict -- no game types, so
    /// the whole policy is testable.
    /// </summary>
    public sealed class ComponentTypeInfo
    {
        public string Name;
        public string FullName;
        public string UiName;
        public string Folder;
        public string BaseTypeFullName;
        public bool Addable;
        /// <summary>
        /// A bit set of FlagMinigame, FlagMap, FlagItem and FlagBoardSpace.
        /// </summary>
        public int ModTypeFlags;
        public bool DisallowMultiple;
        public bool BaseClassDisallowMultiple;
        /// <summary>Whether the component's game object may have children.</summary>
        public bool SupportsChildren = true;
    }

    /// <summary>A component present on a specific object: the game's full name and its base
    /// class's full name (enough to re-run the verdicts on another object).</summary>
    public sealed class ComponentFact
    {
        public string FullName;
        public string BaseTypeFullName;
        /// <summary>The registered type this fact was recorded from, when known.</summary>
        public ComponentTypeInfo Reflected;
    }

    /// <summary>The perform-check input about an object: which components it already has,
    /// whether it has any child game objects and whether it is a prefab instance.</summary>
    public sealed class ObjectFacts
    {
        public List<ComponentFact> Components = new List<ComponentFact>();
        public bool HasChildren;
        public bool IsPrefabInstance;
    }

    public static class ComponentRules
    {
        /// <summary>
        /// Bit flags combined with OR. For example, 5 = Minigame | Item.
        /// </summary>
        public const int FlagMinigame = 1, FlagMap = 2, FlagItem = 4, FlagBoardSpace = 8;

        /// <summary>
        /// Case-sensitive mod type names, with "Board" mapped to FlagMap. Any other name is never
        /// usable.
        /// </summary>
        public static bool CanUseItem(string modType, int flags) => modType switch
        {
            "BoardSpace" => (flags & FlagBoardSpace) != 0,
            "Item" => (flags & FlagItem) != 0,
            "Board" => (flags & FlagMap) != 0,
            "Minigame" => (flags & FlagMinigame) != 0,
            _ => false
        };

        /// <summary>The mod types a component's flags select, in game order.</summary>
        public static string[] ModTypeNames(int flags)
        {
            // Names follow the fixed order Minigame, Board, Item, BoardSpace. Flags of 0 give an
            // empty array.
            var n = new List<string>();
            if ((flags & FlagMinigame) != 0) n.Add("Minigame");
            if ((flags & FlagMap) != 0) n.Add("Board");
            if ((flags & FlagItem) != 0) n.Add("Item");
            if ((flags & FlagBoardSpace) != 0) n.Add("BoardSpace");
            return n.ToArray();
        }

        /// <summary>The add-menu gate, null when the component is offered for this mod type.</summary>
        public static string WhyNotOffered(ComponentTypeInfo t, string modType)
        {
            if (!t.Addable) return t.UiName + " is not offered by the editor's Add Component picker";
            if (!CanUseItem(modType, t.ModTypeFlags))
            {
                var types = ModTypeNames(t.ModTypeFlags);
                return types.Length != 0
                    ? t.UiName + " is only available in " + string.Join("/", types) + " mods (this is a " + modType + " mod)"
                    : t.UiName + " is not available for any mod type in the editor";
            }
            return null;
        }

        /// <summary>The perform-check verdicts for one component type against one object:
        /// whether adding is blocked and the reasons, one per line.</summary>
        public static (bool Block, string Reason) PerformChecks(ComponentTypeInfo type, ObjectFacts obj, bool editingPrefab)
        {
            var block = false;
            var reason = "";

            // A null type blocks with an empty reason. WhyNotAddable replaces an empty reason with
            // a generic one.
            if (type == null) return (true, "");

            var objModCompFullNames = new HashSet<string>(StringComparer.Ordinal);
            var objModCompBaseFullNames = new HashSet<string>(StringComparer.Ordinal);
            var types = new List<ComponentTypeInfo>();
            if (obj != null)
                foreach (var c in obj.Components)
                {
                    objModCompFullNames.Add(c.FullName);
                    objModCompBaseFullNames.Add(c.BaseTypeFullName ?? "");
                    // Collects each distinct registered type on the object that forbids children.
                    // The no-children conflict check below uses this list.
                    if (c.Reflected != null && !c.Reflected.SupportsChildren && !types.Any(n => n.FullName == c.Reflected.FullName))
                        types.Add(c.Reflected);
                }
            var objHasChildren = obj != null && obj.HasChildren;

            if (!type.SupportsChildren && objHasChildren)
            {
                block = true;
                reason = AddReason(reason, type.UiName + " component can only be added when the selected gameobject has no child gameobjects.");
            }
            if (type.FullName == "ModBoardSpaceEvent" && !editingPrefab)
            {
                block = true;
                reason = AddReason(reason, "The " + type.UiName + " component can only be used inside of a prefab to create a custom board space. It cannot be placed on a non-custom board space.");
            }
            if (editingPrefab)
            {
                if (type.FullName == "ModPrefabInstance" || type.FullName == "ModBoardSpace")
                {
                    block = true;
                    reason = AddReason(reason, type.UiName + " component can not be used inside a prefab.");
                }
            }
            if (obj != null)
            {
                // ModPrefabInstance skips the duplicate, no-children and base-class checks below.
                // Only the transform-only rule applies to it.
                if (type.FullName == "ModPrefabInstance")
                {
                    // The object may only carry its transform components: two components with
                    // a 'UnityEngine.Transform', or just a 'UnityEngine.RectTransform' and a
                    // 'ModTransform'; anything else blocks.
                    if (!((objModCompFullNames.Count == 2 && objModCompFullNames.Contains("UnityEngine.Transform"))
                        || (objModCompFullNames.Count == 2 && objModCompFullNames.Contains("UnityEngine.RectTransform") && objModCompFullNames.Contains("ModTransform"))))
                    {
                        block = true;
                        reason = AddReason(reason, type.UiName + " component can only be added when the selected gameobject has no other components.");
                    }
                }
                else
                {
                    // If the duplicate check fires, the no-children conflicts are not also
                    // reported.
                    if (type.DisallowMultiple && objModCompFullNames.Contains(type.FullName))
                    {
                        block = true;
                        reason = AddReason(reason, "Gameobjects can only support a single " + type.UiName + " component.");
                    }
                    else if (!type.SupportsChildren)
                    {
                        // Adds one reason per conflicting type. The type itself is skipped,
                        // because a copy of the same type is the duplicate rule's case.
                        foreach (var componentType in types)
                            if (componentType.FullName != type.FullName)
                            {
                                block = true;
                                reason = AddReason(reason, type.UiName + " cannot be added to a gameobject containing a " + componentType.UiName + " component.");
                            }
                    }
                    // Independent of the checks above. A type already on the object also trips
                    // this check, because its own base name is in the set.
                    if (type.BaseClassDisallowMultiple)
                    {
                        if (objModCompBaseFullNames.Contains(type.BaseTypeFullName ?? ""))
                        {
                            block = true;
                            reason = AddReason(reason, "Another component on the selected object(s) conflicts with the " + type.UiName + " component. Cannot add multiple components with " + type.BaseTypeFullName + " base.");
                        }
                    }
                }
                // Outside the ModPrefabInstance branch, so the Mover/Simple Animator exclusion
                // applies to every object.
                if (type.FullName == "ModMover" && objModCompFullNames.Contains("ModSimpleAnimator"))
                {
                    block = true;
                    reason = AddReason(reason, "A " + type.UiName + " component cannot be added to a gameobject that contains a Simple Animator component.");
                }
                else if (type.FullName == "ModSimpleAnimator" && objModCompFullNames.Contains("ModMover"))
                {
                    block = true;
                    reason = AddReason(reason, "A " + type.UiName + " component cannot be added to a gameobject that contains a Mover component.");
                }
            }
            // Every rule that fires adds its line, and any one of them blocks.
            return (block, reason);
        }

        /// <summary>The whole add gate for one object: why the component can not be added
        /// there, or null when it can. With 'obj' = null only the object-independent
        /// checks apply.</summary>
        public static string WhyNotAddable(ComponentTypeInfo type, ObjectFacts obj, string modType, bool editingPrefab)
        {
            // Checks run in order (offered, prefab instance, perform checks), and the first
            // failing one supplies the whole reply.
            var offered = WhyNotOffered(type, modType);
            if (offered != null) return offered;
            // With obj null the prefab-instance refusal is skipped.
            if (obj != null && obj.IsPrefabInstance)
                return "components cannot be added to a prefab instance (the inspector shows no Add Component button for it); edit the prefab instead";
            var checks = PerformChecks(type, obj, editingPrefab);
            if (checks.Block)
                return !string.IsNullOrEmpty(checks.Reason) ? checks.Reason : "blocked by the editor's component rules";
            return null;
        }

        /// <summary>The removal verdict for one component, null when it can be removed:
        /// non-addable components have no remove button, and on a prefab instance only the
        /// ModPrefabInstance component can be removed.</summary>
        public static string WhyNotRemovable(ComponentTypeInfo type, bool objectIsPrefabInstance)
        {
            if (type == null) return "not a registered mod component";
            if (!type.Addable) return type.UiName + " cannot be removed in the editor (no remove button for non-addable components)";
            // On a prefab instance, only the ModPrefabInstance component passes this check.
            if (objectIsPrefabInstance && type.FullName != "ModPrefabInstance")
                return "the inspector does not show " + type.UiName + " on a prefab instance, so it cannot be removed there";
            return null;
        }

        /// <summary>
        /// Lines are joined with "\n". The first reason gets no leading newline.
        /// </summary>
        static string AddReason(string reason, string newReason) =>
            !string.IsNullOrEmpty(reason) ? reason + "\n" + newReason : newReason;
    }
}
