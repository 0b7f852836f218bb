/*
 * Decides which actions a mod's action-list palette may show, and describes how each editable
 * action list's picker is configured. PaletteGates turns mod type names into flag bits, tests an
 * action's mod-type and usage masks against them, and WhyNotUsable turns a failed test into reason
 * text. CallSites maps a component type and property, a player-settings trigger or a popup choice
 * to a CallSite that holds the caption, target names, default target flags and usage mask, which
 * ToJson reports. WhySlotHidden reads current component values through a callback to tell when the
 * inspector hides a slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    // mod_palette's action-visibility gates: which mod types and usage masks let an action appear.
    // Plain ints rather than enums.
    public static class PaletteGates
    {
        /// <summary>
        /// Each mod type is one bit. UsageBoardSpaceOnly also has the value 2, like Map, but it
        /// belongs to the separate usage mask, not to the mod-type mask.
        /// </summary>
        public const int Minigame  = 1 << 0;
        public const int Map       = 1 << 1;
        public const int Item      = 1 << 2;
        public const int BoardSpace = 1 << 3;
        public const int UsageBoardSpaceOnly = 1 << 1;

        // The mod-type flag for a mod type name.
        public static int ModTypeFlag(string modType)
        {
            switch (modType)
            {
                case "Minigame":   return Minigame;
                case "Board":      return Map;        // name "Board", flag value 2 = Map
                case "Item":       return Item;
                case "BoardSpace": return BoardSpace;
                // Because an unknown name gets 0 here, ModTypeGate fails for it.
                default:           return 0;          // not a mod type — the caller rejects, never gates
            }
        }

        // Names in flag-value order, the strings the tool reports to the agent.
        public static string[] ModTypeNames(int flags)
        {
            // Example: flags 5 (Minigame plus Item) gives ["Minigame", "Item"], and flags 0 gives
            // an empty array.
            var names = new List<string>();
            if ((flags & Minigame) != 0)   names.Add("Minigame");
            if ((flags & Map) != 0)        names.Add("Board");
            if ((flags & Item) != 0)       names.Add("Item");
            if ((flags & BoardSpace) != 0) names.Add("BoardSpace");
            return names.ToArray();
        }

        /// <summary>
        /// Every bit of the mod's flag must be in the action's mask. A flag of 0 is refused
        /// explicitly, because (x &amp; 0) == 0 would otherwise let every action through. Example:
        /// an action mask of 3 passes "Board" (3 &amp; 2 == 2) and fails "Item" (3 &amp; 4 == 0).
        /// </summary>
        public static bool ModTypeGate(int actionModTypes, string modType)
        {
            int f = ModTypeFlag(modType);
            return f != 0 && (actionModTypes & f) == f;
        }

        // Every usage bit the action needs must also be offered by the site.
        public static bool UsageGate(int actionUsage, int siteUsage)
        {
            // An action with usage 0 passes on any site. An action needing bit 2 fails on a site
            // offering 0, because 0 & 2 = 0, which is not 2.
            return (siteUsage & actionUsage) == actionUsage;
        }

        // Why an action is filtered out of a site's palette, or null when it passes. 'siteUsage' is
        // null for sites whose column carries no usage flags.
        public static string WhyNotUsable(string uiName, int actionModTypes, int actionUsage,
                                          string modType, int? siteUsage, string siteLabel = null)
        {
            // The mod-type gate is tested first, so a mod-type mismatch is the reason reported
            // even when the usage gate would also fail. An action mask with no mod-type bits reads
            // "only available in no ... mods".
            if (!ModTypeGate(actionModTypes, modType))
            {
                string[] names = ModTypeNames(actionModTypes);
                return uiName + " is only available in " +
                       (names.Length == 0 ? "no" : string.Join("/", names)) +
                       " mods (this is a " + modType + " mod)";
            }
            // A null siteUsage skips the usage gate, so only the mod-type gate applies to such
            // sites.
            if (siteUsage != null && !UsageGate(actionUsage, siteUsage.Value))
            {
                return uiName + " is only available in the action lists of Board Space Event triggers " +
                       "and Display Popup choices" +
                       (siteLabel != null ? " (not in " + siteLabel + ")" : "");
            }
            return null;
        }
    }

    // One editable action list in the mod, tagged with how its action picker is configured:
    // its caption, target names, default targets and usage mask.
    public sealed class CallSite
    {
        public string Label;              // the Action Picker dialog's title fragment
        public string ReceiverName = "Receiver";
        public string SourceName = "Source";
        public bool HideSource;
        public int DefaultTargets;
        public int UsageFlags;            // the usage mask used when opening its palette

        /// <summary>
        /// appendDefaultTargetFlags is null when DefaultTargets is 0; otherwise it holds the flag
        /// names, e.g. 1 gives "Source" and 2 gives "Receiver". boardSpaceOnlyActions only reports
        /// whether the UsageBoardSpaceOnly bit is set.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                ["label"] = Label,
                ["receiverName"] = ReceiverName,
                ["sourceName"] = SourceName,
                ["hideSource"] = HideSource,
                ["appendDefaultTargetFlags"] = DefaultTargets == 0 ? null : TargetBits.Format(DefaultTargets),
                ["boardSpaceOnlyActions"] = (UsageFlags & PaletteGates.UsageBoardSpaceOnly) != 0
            };
        }
    }

    public static class CallSites
    {
        /// <summary>
        /// A short factory for the tables below. When usage is omitted it is 0, so the site offers
        /// no usage bits.
        /// </summary>
        private static CallSite S(string label, string recv, string src, bool hide, int def, int usage = 0)
        {
            return new CallSite { Label = label, ReceiverName = recv, SourceName = src, HideSource = hide,
                                  DefaultTargets = def, UsageFlags = usage };
        }

        // Resolve (componentType, property) to its site.
        public static CallSite ForSlot(string componentType, string property, string logicTriggerType)
        {
            // The lookup key is "ComponentType.Property". An unlisted pair falls through to a
            // generic site captioned with that key, with Receiver/Source names and no default
            // targets.
            switch (componentType + "." + property)
            {
                case "ModLogic.Triggers":
                    // The trigger type goes into the caption, e.g. "Logic: On Hit". The Source
                    // toggle is hidden for every Logic trigger type except Hit and WeaponHit.
                    return S("Logic: On " + logicTriggerType, "This Object", "Activator",
                             hide: logicTriggerType != "Hit" && logicTriggerType != "WeaponHit", def: 0);
                case "ModTrigger.OnHitActions":   return S("Trigger: On Hit Actions", "This Trigger", "Activator", false, 0);
                // The Enter, Exit and Stay sites default to target flag 1 (Source), while On Hit
                // Actions defaults to none.
                case "ModTrigger.OnEnterActions": return S("Trigger: On Enter Actions", "This Trigger", "Activator", false, 1);
                case "ModTrigger.OnExitActions":  return S("Trigger: On Exit Actions", "This Trigger", "Activator", false, 1);
                case "ModTrigger.OnStayActions":  return S("Trigger: On Stay Actions", "This Trigger", "Activator", false, 1);
                case "ModItem.OnPickupTrigger":   return S("Item: 'On Pickup' Actions", "Item", "Player", false, 0);
                case "ModItem.OnWhileHeldTrigger":return S("Item: 'While held' Actions", "Item", "Player", false, 0);
                case "ModItem.OnUseTrigger":      return S("Item: 'On Use' Actions", "Item", "Player", false, 0);
                case "ModItem.OnDropTrigger":     return S("Item: 'On Drop' Actions", "Item", "Player", false, 0);
                // Only board-space event sites and popup choices carry UsageBoardSpaceOnly, so an
                // action that needs that bit passes UsageGate only there.
                case "ModBoardSpaceEvent.OnEnterTrigger": return S("Board Space Event: On Player Land", "This Board Space", "This Player", false, 0, PaletteGates.UsageBoardSpaceOnly);
                case "ModBoardSpaceEvent.OnPassTrigger":  return S("Board Space Event: On Player Passing", "This Board Space", "This Player", false, 0, PaletteGates.UsageBoardSpaceOnly);
                case "ModDestructible.OnHitActions": return S("Hittable: On Hit", "This (Destructible)", "Hitter", false, 0);
                case "ModFireWeapon.WeaponHitTrigger": return S("Weapon: On Hit", "Weapon", "Hit Object", false, 0);
            }
            return S(componentType + "." + property, "Receiver", "Source", false, 0);
        }

        // The six player-settings triggers with their own dialog captions. The field names are the
        // wire trigger names.
        public static CallSite ForPlayerSetting(string field)
        {
            // Names outside the six return null. The tick, respawn, round-start and round-end
            // sites hide Source and default to 2 (Receiver).
            switch (field)
            {
                case "weaponHitTrigger": return S("Player Settings: On Weapon Hit", "Hit Player", "Source Player", false, 0);
                case "tickTrigger":      return S("Player Settings: On Tick", "Player", "Source", true, 2);
                case "onDeathTrigger":   return S("Player Settings: On Death", "Dying Player", "Damage Source", false, 0);
                case "onRespawnTrigger": return S("Player Settings: On Respawn", "Player", "Source", true, 2);
                case "onFirstSpawnTrigger": return S("Player Settings: On Round Start", "Player", "Source", true, 2);
                case "onRoundEndTrigger": return S("Player Settings: On Round End", "Player", "Source", true, 2);
                default: return null;
            }
        }

        // The six trigger names of player settings.
        public static readonly string[] PlayerSettingTriggers =
            { "weaponHitTrigger", "tickTrigger", "onDeathTrigger", "onRespawnTrigger",
              "onFirstSpawnTrigger", "onRoundEndTrigger" };

        // Display Popup choice sites; choiceIndex is the 0-based choice position.
        public static CallSite PopupChoice(int choiceIndex)
        {
            // The caption is 1-based: choiceIndex 0 gives "Display Popup Choice 1: On Select".
            return S("Display Popup Choice " + (choiceIndex + 1) + ": On Select", "This Board Space",
                     "This Player", false, 0, PaletteGates.UsageBoardSpaceOnly);
        }

        // Why a property slot is hidden in the inspector right now, or null.
        // 'read' returns a property's current value of the component.
        public static string WhySlotHidden(string componentType, string property, Func<string, object> read)
        {
            if (componentType == "ModTrigger")
            {
                // Equals(value, true) treats null and non-bool values as false. 'forced' is true
                // when TriggerOnHit is true or TriggerShape is "CustomCollider".
                bool forced = Equals(read("TriggerOnHit"), true) || read("TriggerShape") as string == "CustomCollider";
                switch (property)
                {
                    case "OnHitActions":
                        if (!forced)
                        {
                            return "the Trigger inspector shows 'On Hit Actions' only while TriggerOnHit is true " +
                                   "(or TriggerShape is CustomCollider); set it with set_property first";
                        }
                        break;
                    case "OnEnterActions": case "OnExitActions": case "OnStayActions":
                        // Strips the 2-character "On" prefix and the 7-character "Actions" suffix:
                        // "OnEnterActions" has 14 characters, Substring(2, 5) gives "Enter", and
                        // the flag is "TriggerOnEnter".
                        string flag = "TriggerOn" + property.Substring(2, property.Length - 9);
                        // 'forced' is checked before the slot's own flag, so a forced trigger
                        // hides Enter/Exit/Stay whatever their flags say.
                        if (forced)
                        {
                            return "the Trigger inspector hides '" + property + "' while TriggerOnHit is true or " +
                                   "TriggerShape is CustomCollider";
                        }
                        if (!Equals(read(flag), true))
                        {
                            return "the Trigger inspector shows '" + property + "' only while " + flag + " is true; " +
                                   "set it with set_property first";
                        }
                        break;
                }
            }
            if (componentType == "ModItem")
            {
                // A missing or non-string ItemType reads as null: that hides OnUseTrigger but
                // leaves OnWhileHeldTrigger and OnDropTrigger shown.
                string itemType = read("ItemType") as string;
                switch (property)
                {
                    case "OnWhileHeldTrigger": case "OnDropTrigger":
                        if (itemType == "Pickup")
                        {
                            return "the Item inspector hides '" + property + "' for ItemType Pickup";
                        }
                        break;
                    case "OnUseTrigger":
                        if (itemType != "Carried" && itemType != "Weapon")
                        {
                            return "the Item inspector shows 'On Use' only for ItemType Carried or Weapon";
                        }
                        break;
                }
            }
            // Other component types and properties are never reported hidden.
            return null;
        }
    }
}
