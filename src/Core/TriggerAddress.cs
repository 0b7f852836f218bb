/*
 * Parses and checks the JSON parameters that locate one action list: a scope, an object guid with
 * an optional component for object scope, a trigger slot name, and an optional chain of popup
 * (action, choice) steps. SlotName splits "Name" or "Name[n]" into a property and an index.
 * TriggerAddress.Parse checks the scope first, then the guid/component rules that scope implies,
 * then the trigger and the path, and throws InvalidParams at the first problem it finds. Describe
 * turns a parsed address back into readable text for messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    // One popup step of a display-popup path: the popup slot to edit (action index, choice index).
    public sealed class TriggerPathStep
    {
        public int Action;
        public int Choice;
    }

    // A triggerName as get_action_graph reports it: "PropertyName", or "PropertyName[index]" for
    // list slots. The word before '[' must be an identifier; inside the brackets only digits (up to
    // six of them).
    public struct SlotName
    {
        public string Property;  // the field/getter name without the index; null on a failed parse
        public int Index;        // -1 for a plain property

        public static bool TryParse(string text, out SlotName name)
        {
            // The name is reset first, so every failed parse leaves Property null and Index -1.
            name = new SlotName { Property = null, Index = -1 };
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // Surrounding spaces are trimmed, so " Triggers[0] " parses. A space inside, as in
            // "Triggers [0]", fails because "Triggers " is not an identifier.
            var s = text.Trim();
            int lb = s.IndexOf('[');
            if (lb < 0)
            {
                if (!IsIdentifier(s))
                {
                    return false;
                }
                name.Property = s;
                return true;
            }
            // Requires a closing bracket at the very end and a name before '[': "Triggers[0]x" and
            // "[0]" both fail.
            if (!s.EndsWith("]", StringComparison.Ordinal) || lb == 0)
            {
                return false;
            }
            string prop = s.Substring(0, lb);
            // Takes the text between the first '[' and the final ']'. For "A[1][2]" that is
            // "1][2", which fails the digit check.
            string idx = s.Substring(lb + 1, s.Length - lb - 2);
            // At most six digits, so the value is at most 999999 and fits an int. Leading zeros
            // are allowed: "007" parses as 7.
            if (!IsIdentifier(prop) || idx.Length == 0 || idx.Length > 6 ||
                !System.Linq.Enumerable.All(idx, char.IsDigit))
            {
                return false;
            }
            name.Property = prop;
            name.Index = int.Parse(idx, CultureInfo.InvariantCulture);
            return true;
        }

        private static bool IsIdentifier(string s)
        {
            // An identifier is 1 to 128 characters and starts with a letter or '_', followed by
            // letters, digits or '_'. char.IsLetter also accepts non-ASCII letters.
            return s.Length > 0 && s.Length <= 128 &&
                   (char.IsLetter(s[0]) || s[0] == '_') &&
                   System.Linq.Enumerable.All(s, c => char.IsLetterOrDigit(c) || c == '_');
        }

        public override string ToString()
        {
            // Rebuilds the canonical form, so "Triggers[07]" prints as "Triggers[7]".
            return Index < 0 ? Property : Property + "[" + Index + "]";
        }
    }

    // A trigger slot selected over the MCP channel, plus the display-popup path that leads to it.
    // Tools address actions by this (scope, guid+component, trigger name, path).
    public sealed class TriggerAddress
    {
        public const string ScopeObject = "object";
        public const string ScopePlayerSettings = "playerSettings";
        public const int MaxPathDepth = 8; // bounds the popup walk

        public string Scope = ScopeObject;
        public string Guid;                                 // object scope — already normalized
        public string Component;                            // optional, to choose among same-guid components
        public string Trigger;                              // "PropertyName" or "PropertyName[index]"
        public SlotName Slot;                               // Trigger, parsed: property name + list index (-1 plain)
        public List<TriggerPathStep> Path = new List<TriggerPathStep>();

        public bool IsPlayerSettings { get { return Scope == ScopePlayerSettings; } }

        // Parses the params shared by the action tools:
        //   target: "guid": str, "component": str?,            (object scope)
        //           "trigger": str ("Triggers[0]", "OnEnterActions", ...), "path": [{"action","choice"}]?
        //   target: "scope": "playerSettings", "trigger": <one of CallSites.PlayerSettingTriggers>
        // normalizeGuid validates and formats the guid.
        public static TriggerAddress Parse(JObject p, Func<string, string, string> normalizeGuid, bool requireTrigger = true)
        {
            var a = new TriggerAddress();
            JToken st = p["scope"];
            // An absent or JSON-null scope keeps the default object scope. The match ignores case,
            // but the stored value is always the canonical constant.
            if (st != null && st.Type != JTokenType.Null)
            {
                if (st.Type != JTokenType.String)
                {
                    throw RpcException.InvalidParams("'scope' must be \"" + ScopeObject + "\" or \"" + ScopePlayerSettings + "\"");
                }
                string scope = (string)st;
                if (string.Equals(scope, ScopeObject, StringComparison.OrdinalIgnoreCase))
                {
                    a.Scope = ScopeObject;
                }
                else if (string.Equals(scope, ScopePlayerSettings, StringComparison.OrdinalIgnoreCase))
                {
                    a.Scope = ScopePlayerSettings;
                }
                else
                {
                    throw RpcException.InvalidParams("'scope' must be \"" + ScopeObject +
                        "\" or \"" + ScopePlayerSettings + "\" (got \"" + scope + "\")");
                }
            }
            // Str throws for a present value that is not a string or is blank, so all three are
            // checked before the scope rules below.
            string guid = Str(p, "guid"), comp = Str(p, "component"), trig = Str(p, "trigger");
            if (a.IsPlayerSettings)
            {
                if (guid != null || comp != null)
                {
                    // The example in the message is PlayerSettingTriggers[2], "onDeathTrigger".
                    throw RpcException.InvalidParams("scope \"" + ScopePlayerSettings +
                        "\" takes no 'guid'/'component'; 'trigger' names the player-settings trigger (e.g. \"" +
                        CallSites.PlayerSettingTriggers[2] + "\")");
                }
            }
            else
            {
                if (guid == null)
                {
                    throw RpcException.InvalidParams("'guid' (object guid) is required, or pass scope \"" +
                        ScopePlayerSettings + "\"");
                }
                // normalizeGuid receives the raw text and the parameter name "guid" for its
                // messages, and may throw.
                a.Guid = normalizeGuid(guid, "guid");
                a.Component = comp;
            }
            if (trig == null)
            {
                // With requireTrigger false, a missing trigger leaves Trigger and Slot unset.
                if (requireTrigger)
                {
                    throw RpcException.InvalidParams(a.IsPlayerSettings
                        ? "'trigger' is required (one of " + string.Join(", ", CallSites.PlayerSettingTriggers) + ")"
                        : "'trigger' is required: the triggerName from get_action_graph, e.g. \"Triggers[0]\" or \"OnEnterActions\"");
                }
            }
            else
            {
                SlotName slot;
                if (!SlotName.TryParse(trig, out slot))
                {
                    throw RpcException.InvalidParams("'trigger': \"" + trig +
                        "\" is not a trigger name (expected e.g. \"Triggers[0]\" or \"OnEnterActions\", as get_action_graph reports it)");
                }
                // Player-settings triggers must be plain names, so a name like "tickTrigger[0]" is
                // refused.
                if (a.IsPlayerSettings && slot.Index >= 0)
                {
                    throw RpcException.InvalidParams("'trigger': player-settings triggers have no index");
                }
                // The name is carried as the caller typed it (trimmed).
                a.Trigger = trig.Trim();
                a.Slot = slot;
            }
            JToken pt = p["path"];
            // A JSON-null path is treated like an absent one.
            if (pt != null && pt.Type != JTokenType.Null)
            {
                var steps = pt as JArray;
                if (steps == null)
                {
                    throw RpcException.InvalidParams("'path' must be an array of {\"action\": <index>, \"choice\": <index>}");
                }
                if (steps.Count > MaxPathDepth)
                {
                    throw RpcException.InvalidParams("'path' is limited to " + MaxPathDepth + " steps");
                }
                // A non-empty path needs a trigger, but an empty array is accepted without one.
                if (steps.Count > 0 && a.Trigger == null)
                {
                    throw RpcException.InvalidParams("'path' needs 'trigger'");
                }
                for (int i = 0; i < steps.Count; i++)
                {
                    var step = steps[i] as JObject;
                    if (step == null)
                    {
                        throw RpcException.InvalidParams("'path[" + i + "]' must be {\"action\": <index>, \"choice\": <index>}");
                    }
                    // Unknown keys are rejected, and NonNegative throws when a key is missing, so
                    // each step must have exactly the keys action and choice.
                    foreach (var prop in step.Properties())
                    {
                        if (prop.Name != "action" && prop.Name != "choice")
                        {
                            throw RpcException.InvalidParams("'path[" + i + "]': unknown key '" + prop.Name + "' (expected action, choice)");
                        }
                    }
                    a.Path.Add(new TriggerPathStep
                    {
                        Action = NonNegative(step["action"], "path[" + i + "].action"),
                        Choice = NonNegative(step["choice"], "path[" + i + "].choice")
                    });
                }
            }
            return a;
        }

        // Non-empty string property, or null when absent/null.
        private static string Str(JObject p, string name)
        {
            JToken t = p[name];
            if (t == null || t.Type == JTokenType.Null)
            {
                return null;
            }
            // A whitespace-only string is rejected, but the value returned is not trimmed.
            if (t.Type != JTokenType.String || ((string)t).Trim().Length == 0)
            {
                throw RpcException.InvalidParams("'" + name + "' must be a non-empty string");
            }
            return (string)t;
        }

        private static int NonNegative(JToken t, string name)
        {
            long v;
            // Only a JSON integer from 0 to 100000 is accepted: the string "2" and the float 2.0
            // are rejected.
            if (t == null || t.Type != JTokenType.Integer || (v = (long)t) < 0 || v > 100000)
            {
                throw RpcException.InvalidParams("'" + name + "' must be an integer >= 0");
            }
            return (int)v;
        }

        // Readable address for logs and msg strings, e.g.
        // 'Triggers[0] > popup action 2 choice 0'. Player-settings triggers carry
        // a "player settings" scope marker.
        public string Describe()
        {
            // Example: scope playerSettings with trigger "tickTrigger" and no path gives "player
            // settings tickTrigger", and each path step appends " > popup action A choice C".
            string s = IsPlayerSettings ? "player settings " + Trigger : Trigger;
            foreach (var step in Path)
            {
                s += " > popup action " + step.Action + " choice " + step.Choice;
            }
            return s;
        }
    }
}
