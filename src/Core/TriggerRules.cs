using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    // Pure decisions behind the Logic and action trigger tools.
    public static class LogicTriggerTypes
    {
        // Trigger types the Event dropdown never offers.
        static readonly string[] s_minigameHidden = { "None", "BoardSpace" };

        // Board mods hide the minigame-only events too.
        static readonly string[] s_boardHidden = { "None", "BoardSpace", "Hit", "WeaponHit", "RoundStart", "RoundEnd" };

        public static string[] Hidden(string modType)
        {
            // Any mod type other than "Board" gets the minigame list. The arrays returned are
            // shared statics, so callers must not modify them.
            return modType == "Board" ? s_boardHidden : s_minigameHidden;
        }

        // Why the Event dropdown does not offer a type name in this mod's type (null = it does).
        public static string WhyNotOffered(string typeName, string modType)
        {
            if (Array.IndexOf(Hidden(modType), typeName) < 0)
            {
                return null;
            }
            if (typeName == "None")
            {
                return "None is not offered by the Logic component's Event dropdown";
            }
            if (typeName == "BoardSpace")
            {
                return "BoardSpace triggers exist only on Board Space Event components; the Event dropdown does " +
                       "not offer them";
            }
            // Example: ("Hit", "Board") gives "the Event dropdown does not offer Hit in Board
            // mods".
            return "the Event dropdown does not offer " + typeName + " in " + modType + " mods";
        }
    }

    // The inspector's target toggle behavior: a hidden bit can be neither set nor cleared through the
    // offered controls, and with a single remaining toggle the flags cannot be changed at all.
    public static class TargetFlagRules
    {
        // actionHide: the action's own hidden target toggles, indexed like TargetBits.
        public static bool[] Hidden(bool[] actionHide, bool siteHideSource)
        {
            var h = new bool[3];
            for (int i = 0; i < 3; i++)
            {
                // A null or short actionHide counts its missing entries as shown.
                h[i] = actionHide != null && actionHide.Length > i && actionHide[i];
            }
            if (siteHideSource)
            {
                // A site that hides Source overrides the action, even when the action shows that
                // toggle.
                h[0] = true; // Source
            }
            return h;
        }

        // Rejection text, or null when the requested flags are a save the inspector can take.
        public static string Check(bool[] hidden, int current, int requested)
        {
            // Unknown bits are rejected before any toggle rule, so values above 7 never reach the
            // loop below.
            if ((requested & ~(TargetBits.Source | TargetBits.Receiver | TargetBits.Advanced)) != 0)
            {
                return "target flags must be a combination of Source, Receiver, Advanced";
            }
            // Two or more hidden toggles leave at most one toggle visible.
            int hiddenCount = hidden.Count(b => b);
            for (int i = 0; i < 3; i++)
            {
                // A requested hidden bit is rejected before the single-toggle rule. The caller's
                // hidden array must have at least three entries.
                if (hidden[i] && (requested & TargetBits.Bit(i)) != 0)
                {
                    return "the " + TargetBits.Names[i] + " target is not available here (the Action Editor hides " +
                           "that toggle for this action/trigger; it would be cleared as soon as the action is shown)";
                }
            }
            // Example: with Source and Advanced hidden, the visible mask is 2 and current 3, so
            // only 2 is accepted. With everything hidden, only 0 is accepted.
            if (hiddenCount >= 2 && requested != (current & VisibleMask(hidden)))
            {
                return "the Action Editor shows the only remaining target toggle disabled for this action/trigger, " +
                       "so the target flags cannot be changed (current: " + TargetBits.Format(current) + ")";
            }
            return null;
        }

        // The bits that are not hidden.
        public static int VisibleMask(bool[] hidden)
        {
            int mask = 0;
            for (int i = 0; i < 3; i++)
            {
                if (!hidden[i])
                {
                    mask |= TargetBits.Bit(i);
                }
            }
            return mask;
        }

        // JSON target flags: names, a comma-joined string, an array of names or an integer 0-7.
        // Throws InvalidParams.
        public static int Parse(JToken t, string path)
        {
            if (t == null || t.Type == JTokenType.Null)
            {
                throw RpcException.InvalidParams("'" + path + "' must be flag names (\"Source\", \"Receiver\", " +
                                                 "\"Advanced\"), joined by ',' or as an array, or an integer 0-7");
            }
            IEnumerable<string> names;
            if (t.Type == JTokenType.Integer)
            {
                long v = (long)t;
                if (v < 0 || v > 7)
                {
                    throw RpcException.InvalidParams("'" + path + "': " + v + " is not a combination of " +
                                                     "Source=1, Receiver=2, Advanced=4");
                }
                return (int)v;
            }
            if (t.Type == JTokenType.String)
            {
                string s = ((string)t).Trim();
                // "", "0" and "None" (in any case) mean no flags, but only in the string form;
                // inside an array "None" is rejected.
                if (s.Length == 0 || s == "0" || string.Equals(s, "None", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                // An empty piece such as the middle of "Source,,Receiver" fails the name lookup
                // and throws.
                names = s.Split(',');
            }
            else if (t is JArray)
            {
                var list = new List<string>();
                foreach (var el in (JArray)t)
                {
                    if (el.Type != JTokenType.String)
                    {
                        throw RpcException.InvalidParams("'" + path + "': array elements must be flag names");
                    }
                    list.Add((string)el);
                }
                names = list;
            }
            else
            {
                throw RpcException.InvalidParams("'" + path + "' must be flag names (\"Source\", \"Receiver\", " +
                                                 "\"Advanced\"), joined by ',' or as an array, or an integer 0-7");
            }
            int flags = 0;
            foreach (var n in names)
            {
                string name = n.Trim();
                // Names match without regard to case, and repeats are harmless because bits are
                // OR-ed: "receiver, Advanced, receiver" gives 6. An empty array gives 0.
                int i = Array.FindIndex(TargetBits.Names, s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    throw RpcException.InvalidParams("'" + path + "': '" + name + "' is not a target flag " +
                                                     "(Source, Receiver, Advanced)");
                }
                flags |= TargetBits.Bit(i);
            }
            return flags;
        }
    }

    // Per-class plausibility notes for action editing, so the agent gets a Note up front.
    public static class TargetActionNotes
    {
        // Non-null when an action of this class with these flags and resolved target count is likely to
        // execute on nothing: no Source/Receiver flag and no Advanced targets resolved. SpawnPrefabAction
        // is exempt unless spawnAtPosition is false; ShowMessageAction is exempt when its message target
        // is unknown or has the lowest bit set.
        public static string NoTargetWarning(string className, int flags, int resolvedTargetCount,
                                             bool? spawnAtPosition, int? messageTarget, string sourceName, string receiverName)
        {
            // A null spawnAtPosition is treated like true, so the warning fires only for an
            // explicit false.
            if (className == "SpawnPrefabAction" && spawnAtPosition != false)
            {
                return null;
            }
            if (className == "ShowMessageAction" && (messageTarget == null || (messageTarget.Value & 1) != 0))
            {
                return null;
            }
            bool source = (flags & TargetBits.Source) != 0;
            bool receiver = (flags & TargetBits.Receiver) != 0;
            // Advanced alone counts only when at least one target resolved: flags 4 with 0
            // resolved targets still warns.
            bool advanced = (flags & TargetBits.Advanced) != 0 && resolvedTargetCount > 0;
            if (source || receiver || advanced)
            {
                return null;
            }
            // "KillAction" is reported as "Kill". Null site names fall back to "Source" and
            // "Receiver".
            string stripped = className.EndsWith("Action", StringComparison.Ordinal)
                ? className.Substring(0, className.Length - 6) : className;
            return stripped + " has no target (no Source or Receiver flag and no Advanced targets), so it will " +
                   "execute on nothing: the playtest feed still reports action_executed, but there is no effect. " +
                   "Set targetFlags to Source (" + (sourceName ?? "Source") + "), Receiver (" +
                   (receiverName ?? "Receiver") + ") or Advanced with targets.";
        }

        // Behavior notes for an action class (null = no note).
        public static string RowNote(string className)
        {
            switch (className)
            {
                case "PlaySoundAction":
                    return "Needs a target. An AudioSource target plays the action's clip if one is set (else its " +
                           "own); any other target component plays a positional one-shot.";
                case "ChangeHealthAction":
                    return "Needs a target; only a player target is affected (in a Trigger or Logic Hit the player " +
                           "is Source (Activator)). With Use Health off a value of 0 does nothing (any operation); " +
                           "a non-zero value whose result is 0 or less kills, a result above 0 sets health to 1. " +
                           "Kill/Destroy (type Kill) kills without this arithmetic.";
                case "KillAction":
                    return "Kill/Destroy (type Kill): kills a player target without health arithmetic, with the " +
                           "same refusals as any death (respawn invulnerability, respawn animation, between " +
                           "rounds); a non-player target is deactivated, so target the player: Source (Activator) " +
                           "in a Trigger or Logic Hit, Receiver in player-settings triggers. Needs a target. " +
                           "Seen in a test: it killed AI players from a kill-zone trigger.";
                default:
                    return null;
            }
        }
    }

    // Field names with or without their m_ prefix are accepted interchangeably.
    public static class ParamNames
    {
        // The requested name itself when it matches a field exactly, or with the m_ prefix added;
        // otherwise the single case-insensitive match, null when none matches, InvalidParams when
        // several do.
        public static string Resolve(string input, System.Collections.Generic.IList<string> fields)
        {
            // An exact match wins before any case-insensitive search, so "speed" resolves to
            // "speed" even when "Speed" also exists.
            if (fields.Contains(input))
            {
                return input;
            }
            // With fields { "m_spawnAtPosition" }, "spawnAtPosition" resolves here without a
            // case-insensitive search.
            if (fields.Contains("m_" + input))
            {
                return "m_" + input;
            }
            // Example: fields "Speed" and "m_speed" both match "SPEED", so the call throws rather
            // than pick one.
            var matches = fields.Where(f => string.Equals(f, input, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(f, "m_" + input, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count > 1)
            {
                throw RpcException.InvalidParams("parameter '" + input + "' is ambiguous (" +
                    string.Join(", ", matches.ToArray()) + ")");
            }
            return matches.Count == 1 ? matches[0] : null;
        }

        // The name without its m_ prefix: "m_spawnAtPosition" -> "spawnAtPosition"; null when the
        // field has no such prefix.
        public static string Alias(string field)
        {
            // Exactly "m_" has no alias, because the name would be empty.
            return field.StartsWith("m_", StringComparison.Ordinal) && field.Length > 2
                ? field.Substring(2) : null;
        }
    }
}
