/*
 * Holds a table of per-field rules for Action Editor parameters, keyed "Class.field" (or
 * "Class.field.key" for nested values), and the helpers that enforce them. A caller looks up a
 * rule with Get and then, depending on the value's shape, clamps a primitive with ApplyClamp,
 * checks an enum with CheckEnum, or, for a rule whose Complex kind is set, parses a JSON patch
 * with ComplexValues.Parse and merges and clamps it with ComplexValues.Merge. Choice cost amounts
 * are clamped by cost type through ClampChoiceCost. The Note, Refusal, WrapperProperty and
 * Subfields entries are only stored here for other code to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    // Parameter constraints of the Action Editor. Every range and allowed-value list
    // mirrors the game's own clamps, so a value can never be set that the in-game
    // inspector would refuse or adjust.
    public static class ActionParamRules
    {
        // key "Class.field"; nested primitive rules use "Class.field.key" paths.
        private static readonly Dictionary<string, ParamRule> s_rules = new Dictionary<string, ParamRule>(StringComparer.Ordinal)
        {
            ["WaitAction.m_seconds"] = new ParamRule
            {
                Complex = ComplexClamp.Wait,
                Note = "min clamped to 0..3600, max clamped to min..3600 (WaitAction.DrawInspector)"
            },

            // ---------------------------------------------------------- tweens
            ["PlayTweenAnimationAction.m_time"] = new ParamRule
            {
                Min = 0, Max = 3600, Abs = true,
                Note = "Clamp(Abs(time), 0, 3600)"
            },
            ["PlayTweenAnimationAction.m_easeType"] = new ParamRule
            {
                ExcludedEnumValues = new long[] { 0, 35, 36, 37, 38 },
                Note = "notUsed, punch, once, clamp, pingPong are not offered"
            },
            ["PlayTweenAnimationAction.m_startValueType"] = new ParamRule
            {
                Note = "ignored (drawn disabled as Current) for the RotateAround* tween types"
            },
            ["PlayTweenAnimationAction.m_endValueType"] = new ParamRule
            {
                Note = "ignored (drawn disabled as Offset) for the RotateAround* tween types"
            },

            ["SetGravityAction.m_value"] = new ParamRule
            {
                Min = -1000, Max = 1000,
                Note = "each axis clamped to -1000..1000"
            },

            ["ModifyPlayerAction.m_movementSpeed"] =
                R(0, 100, "clamped 0..100; used when m_playerActionType is MovementSpeedMultiplier"),
            ["ModifyPlayerAction.m_gravity"] = new ParamRule
            {
                Min = -1000, Max = 1000,
                Note = "each axis clamped to -1000..1000; used when m_playerActionType is Gravity"
            },

            ["PlaySoundAction.m_volume"] = R(0, 1, "slider 0..1"),
            ["PlaySoundAction.m_clip"] =
                new ParamRule { Note = "AudioClip asset (list_assets type AudioClip)" },

            ["SpawnPrefabAction.m_prefabs"] = new ParamRule
            {
                WrapperProperty = "Prefabs",
                Note = "array of Prefab assets of the mod (written through the Prefabs property)"
            },
            ["SpawnPrefabAction.m_parentToTarget"] =
                new ParamRule { Note = "shown only while at least one target flag is set" },
            ["SpawnPrefabAction.m_targetPositionOffset"] =
                new ParamRule { Note = "shown only while at least one target flag is set" },
            ["SpawnPrefabAction.m_targetRotationOffset"] =
                new ParamRule { Note = "shown only while at least one target flag is set" },
            ["SpawnPrefabAction.m_position"] = new ParamRule { Note = "used when m_spawnAtPosition is true" },
            ["SpawnPrefabAction.m_rotation"] = new ParamRule { Note = "used when m_spawnAtPosition is true" },

            ["ChangeVelocityAction.m_localTarget"] = new ParamRule
            {
                Note = "used when m_space is Local; labels in the editor follow the call site's Source/Receiver names"
            },
            ["ChangeVelocityAction.m_customDir"] =
                new ParamRule { Note = "used when m_velocityDir is Custom" },

            ["ShowMessageAction.m_duration"] = R(0.5, 1200, "clamped 0.5..1200"),
            ["ShowMessageAction.m_messageTarget"] =
                new ParamRule { Note = "the target toggles are shown only while this includes Target" },

            ["GiveMinigameItemAction.m_item"] = new ParamRule
            {
                WrapperProperty = "ItemPrefab",
                Note = "Prefab asset whose root object has an Item component (written through the ItemPrefab property)"
            },

            ["StunPlayerAction.m_stunDuration"] = R(0, 1000, "clamped 0..1000"),
            ["DropMinigameItemAction.m_itemSlot"] = new ParamRule
            {
                ExcludedEnumValues = new long[] { 0 },
                Note = "DefaultForItemType is not offered; used when m_dropAllItems is false"
            },

            ["MatchTransformAction.m_transformToMatch"] = new ParamRule
            {
                WrapperProperty = "TransformToMatch",
                Note = "object reference (Transform), written through the TransformToMatch property"
            },

            ["SetPlayerVisualAction.m_prefab"] = new ParamRule
            {
                WrapperProperty = "Prefab",
                Note = "Prefab asset of the mod, or null for the default character"
            },
            ["SetPlayerVisualAction.m_recolorPrefabUsingPlayerColor"] =
                new ParamRule { Note = "editable only while a prefab is set" },
            ["SetPlayerVisualAction.m_verticalLookTargetChildIndex"] = new ParamRule
            {
                Note = "-1 (None) or a child index of the prefab's root object; not equal to m_movementRotationTargetChildIndex"
            },
            ["SetPlayerVisualAction.m_movementRotationTargetChildIndex"] = new ParamRule
            {
                Note = "-1 (None) or a child index of the prefab's root object; not equal to m_verticalLookTargetChildIndex"
            },

            ["HealPlayerAction.m_value"] = R(1, 30, "slider 1..30"),
            ["DamagePlayerAction.m_damageInstance"] = new ParamRule
            {
                Subfields = new[] { "damage", "ragdoll", "ragdollVel", "hitAnim", "removeKeys", "blood", "bloodVel", "bloodAmount", "sound", "volume" },
                Note = "object with the drawn fields only (partial updates allowed): damage 1..30, ragdoll, ragdollVel 0..20, hitAnim, removeKeys, blood, bloodVel 0..20, bloodAmount 0..4, sound, volume 0..1"
            },
            ["DamagePlayerAction.m_damageInstance.damage"] = R(1, 30),
            ["DamagePlayerAction.m_damageInstance.ragdollVel"] = R(0, 20),
            ["DamagePlayerAction.m_damageInstance.bloodVel"] = R(0, 20),
            ["DamagePlayerAction.m_damageInstance.bloodAmount"] = R(0, 4),
            ["DamagePlayerAction.m_damageInstance.volume"] = R(0, 1),

            ["GiveKeysAction.m_value"] = new ParamRule
            {
                Min = 1, Max = 200, Abs = true,
                Note = "Clamp(Abs(value), 1, 200)"
            },
            ["DropKeysAction.m_keys"] = new ParamRule
            {
                Min = 1, Max = 200, Abs = true,
                Note = "Clamp(Abs(keys), 1, 200)"
            },
            ["GiveTrophyAction.m_trophiesToGive"] = R(1, 20, "slider 1..20"),
            ["RemoveTrophyAction.m_trophiesToRemove"] = R(1, 20, "slider 1..20"),

            ["GiveItemAction.m_item"] =
                new ParamRule { Refusal = "obsolete field (only read when upgrading version-0 data); set m_items instead" },
            ["GiveItemAction.m_items"] = new ParamRule
            {
                Note = "flags; the plugin first runs the action's own version upgrade, as the editor does when it draws the action"
            },

            ["SpawnKeysAction.m_keys"] = R(1, 40, "clamped 1..40"),

            ["MoveSpaceAction.m_spaces"] = new ParamRule
            {
                WrapperProperty = "Spaces",
                Note = "array of board space objects (BoardNode), written through the Spaces property"
            },

            ["SetConnectionActiveAction.m_connectionMappings"] = new ParamRule
            {
                Refusal = "connection mappings are built by the Action Editor from the targets' board connections; the plugin cannot set them (edit them in the Action Editor)"
            },

            // ---------------------------------------------------------- popup action
            ["BoardPopupAction.m_speakerImageReference"] = new ParamRule
            {
                WrapperProperty = "SpeakerImage",
                Note = "Texture asset (written through the SpeakerImage property)"
            },
            ["BoardPopupAction.m_choiceCount"] = new ParamRule
            {
                Min = 0, Max = 4,
                Note = "slider 0..4; raising it adds empty choices to m_choices, as the inspector does"
            },
            ["BoardPopupAction.m_choices"] = new ParamRule
            {
                Subfields = new[] { "m_buttonText", "m_costType", "m_costAmount", "m_itemCostType", "m_choiceIconReference" },
                Note = "array patch: element i updates choice i (at most m_choiceCount elements; given keys only): m_buttonText, m_costType, m_costAmount (Health 1..29, other costs 1..1000), m_itemCostType, m_choiceIconReference (Texture). Edit a choice's actions with path [{action, choice}]"
            },
            ["BoardPopupAction.m_showCloseButton"] = new ParamRule
            {
                Note = "editable only while at least one shown choice has no cost (otherwise the close button is forced on)"
            },
            ["BoardPopupAction.m_isTimed"] =
                new ParamRule { Refusal = "not shown in the Action Editor" },
            ["BoardPopupAction.m_timedDuration"] =
                new ParamRule { Refusal = "not shown in the Action Editor" },

            // ---------------------------------------------------------- triggers
            ["TimerTrigger.m_interval"] = new ParamRule
            {
                Complex = ComplexClamp.Timer,
                Note = "min clamped to >= 0.1 (TimerTrigger.DrawInspector)"
            },
            ["HitTrigger.m_hitType"] =
                new ParamRule { Note = "flags CollisionEnter, CollisionStay, CollisionExit" },
            ["WeaponHitTrigger.m_hitType"] = new ParamRule { Note = "flags Melee, Projectile" },
            ["BoardSpaceTrigger.m_hitType"] = new ParamRule
            {
                Refusal = "not shown in the editor (board space triggers have no parameters in the inspector)"
            },
        };

        /// <summary>
        /// Shorthand for a plain range rule: sets only Min, Max and Note, leaving Abs false and
        /// every other rule property unset.
        /// </summary>
        private static ParamRule R(double? min, double? max, string note = null)
        {
            return new ParamRule { Min = min, Max = max, Note = note };
        }

        public static ParamRule Get(string cls, string field)
        {
            ParamRule r;
            // The key is built the same way as the table's keys, with an ordinal, case-sensitive
            // comparison, so "waitaction.m_seconds" finds nothing; a field without an entry yields
            // null, which ApplyClamp and CheckEnum both treat as "no constraint".
            return s_rules.TryGetValue(cls + "." + field, out r) ? r : null;
        }

        /// <summary>
        /// Exposes the live key collection of the static table rather than a copy.
        /// </summary>
        public static IEnumerable<string> Keys { get { return s_rules.Keys; } }

        // Clamp a primitive value object to a rule. Returns true when the value changed.
        public static bool ApplyClamp(ParamRule r, PValue v)
        {
            // A rule with neither bound nor Abs, such as the Wait and Timer rules that only carry
            // a Complex kind, clamps nothing here; complex values are clamped in
            // ComplexValues.Merge instead.
            if (r == null || (r.Min == null && r.Max == null && !r.Abs))
            {
                return false;
            }
            // The value is tested against three concrete shapes in turn; any other PValue,
            // including PComplex, falls through to the final false.
            var num = v as PNumber;
            if (num != null)
            {
                // The original is kept so the result can report whether ClampD changed it; e.g. a
                // ShowMessageAction.m_duration of 0.2 becomes 0.5 and returns true.
                double n = num.Value;
                num.Value = ClampD(r, num.Value);
                return num.Value != n;
            }
            var integer = v as PInteger;
            if (integer != null)
            {
                decimal before = integer.Value;
                // Abs is applied before the range test, so for GiveKeysAction.m_value a value of
                // -5 becomes 5 and then passes the 1..200 check unchanged.
                decimal x = r.Abs ? Math.Abs(integer.Value) : integer.Value;
                if (r.Min != null && x < (decimal)r.Min.Value)
                {
                    // The bound is rounded up so the stored value stays whole; with a Min of 0.5
                    // an integer 0 becomes 1, not 0.5.
                    x = (decimal)Math.Ceiling(r.Min.Value);
                }
                if (r.Max != null && x > (decimal)r.Max.Value)
                {
                    // Rounded down for the same reason, so a fractional Max never lets a
                    // non-integer through.
                    x = (decimal)Math.Floor(r.Max.Value);
                }
                integer.Value = x;
                return x != before;
            }
            var floats = v as PFloats;
            if (floats != null)
            {
                bool changed = false;
                // Every component is clamped against the same rule, which is how the "each axis
                // clamped to -1000..1000" rules for gravity vectors are enforced.
                for (int i = 0; i < floats.Values.Length; i++)
                {
                    float before = floats.Values[i];
                    // The result goes back through double and is cast to float; changed stays true
                    // once any component moved.
                    floats.Values[i] = (float)ClampD(r, floats.Values[i]);
                    changed |= floats.Values[i] != before;
                }
                return changed;
            }
            return false;
        }

        /// <summary>
        /// Order matters: absolute value first, then the lower bound, then the upper bound, so with
        /// Abs and 0..3600 an input of -5000 becomes 5000 and then 3600.
        /// </summary>
        private static double ClampD(ParamRule r, double v)
        {
            if (r.Abs)
            {
                v = Math.Abs(v);
            }
            if (r.Min != null && v < r.Min.Value)
            {
                v = r.Min.Value;
            }
            if (r.Max != null && v > r.Max.Value)
            {
                v = r.Max.Value;
            }
            return v;
        }

        // Refusal message when an enum value is one the editor does not offer for the field.
        public static string CheckEnum(ParamRule r, long value, string valueName)
        {
            // Returns null when the value is allowed or when the rule lists no exclusions;
            // otherwise the message, built from the caller's display name. Example:
            // PlayTweenAnimationAction.m_easeType with value 35 is refused.
            return r != null && r.ExcludedEnumValues != null && Array.IndexOf(r.ExcludedEnumValues, value) >= 0
                ? valueName + " is not offered by the Action Editor here"
                : null;
        }

        // Clamp for a choice's cost amount; returns the value to store and whether the
        // given value was adjusted.
        public static decimal ClampChoiceCost(string costType, decimal amount, out bool clamped)
        {
            decimal after;
            // Costs are compared as exact strings; "Health" is limited to 1..29, e.g. 0 becomes 1
            // and 40 becomes 29.
            if (costType == "Health")
            {
                after = Math.Min(29, Math.Max(1, amount));
            }
            else if (costType != "None")
            {
                // Every other cost type, including a null costType since null is not "None", is
                // limited to 1..1000, so 5000 becomes 1000.
                after = Math.Min(1000, Math.Max(1, amount));
            }
            else
            {
                // a None cost is not clamped
                after = amount;
            }
            // The clamped flag lets the caller report the adjustment while still storing the
            // returned value.
            clamped = after != amount;
            return after;
        }
    }

    /// <summary>
    /// A parsed patch for a constant-or-random value: each null member means the key was absent and
    /// the current value is kept by ComplexValues.Merge.
    /// </summary>
    public sealed class PComplex : PValue
    {
        public string ValueType;
        public double? Min;
        public double? Max;
    }

    /// <summary>
    /// The full, resolved form of a constant-or-random value that Merge reads as the current state
    /// and returns as the result.
    /// </summary>
    public sealed class ComplexValue
    {
        public string ValueType;
        public double Min;
        public double Max;
    }

    // An Action Editor value that is either a constant or random-between-two-values.
    // JSON form is {"valueType": "Constant"|"RandomBetweenTwoValues", "min": <number>, "max": <number>}
    // — partial updates are allowed (absent keys keep their current values), and a bare
    // number is shorthand for a Constant of that value.
    public static class ComplexValues
    {
        /// <summary>
        /// The array index matches the integer form accepted for "valueType": 0 is Constant and 1
        /// is RandomBetweenTwoValues.
        /// </summary>
        public static readonly string[] Types = { "Constant", "RandomBetweenTwoValues" };

        // `integer` rejects JSON floats and values beyond the 32-bit range.
        public static PComplex Parse(JToken t, string path, bool integer)
        {
            // The expected form differs only in wording for integer fields; it is repeated in each
            // error so the caller sees the accepted shapes.
            string form = integer
                ? "an integer (= Constant) or {valueType: Constant|RandomBetweenTwoValues, min, max} (integers; keys optional)"
                : "a number (= Constant) or {valueType: Constant|RandomBetweenTwoValues, min, max} (keys optional)";
            if (t == null || t.Type == JTokenType.Null)
            {
                throw RpcException.InvalidParams("'" + path + "': expected " + form);
            }
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                // A bare number sets only Min and ValueType; Max stays null, so Merge keeps the
                // field's current max. For example, 3 over a current {Random, 1, 5} gives
                // {Constant, 3, 5}.
                return new PComplex { ValueType = "Constant", Min = Num(t, path, integer) };
            }
            var o = t as JObject;
            if (o == null)
            {
                throw RpcException.InvalidParams("'" + path + "': expected " + form);
            }
            // An empty object yields a patch with all members null, which Merge turns into the
            // current value followed only by the clamp.
            var p = new PComplex();
            foreach (var prop in o.Properties())
            {
                switch (prop.Name)
                {
                    case "valueType":
                        // accept 0/1 or the enum's name, case-insensitively
                        if (prop.Value.Type == JTokenType.Integer)
                        {
                            // Only 0 and 1 are taken as integers; any other integer leaves sv null
                            // below, matches no type name, and is refused.
                            long i = (long)prop.Value;
                            if (i == 0 || i == 1)
                            {
                                p.ValueType = Types[i];
                                break;
                            }
                        }
                        string sv = prop.Value.Type == JTokenType.String ? ((string)prop.Value).Trim() : null;
                        // The match ignores case and surrounding spaces, and the canonical
                        // spelling from Types is stored, so " constant " becomes "Constant".
                        p.ValueType = Types.FirstOrDefault(x => string.Equals(x, sv, StringComparison.OrdinalIgnoreCase))
                            ?? throw RpcException.InvalidParams("'" + path + ".valueType' must be Constant or RandomBetweenTwoValues");
                        break;
                    case "min":
                        p.Min = Num(prop.Value, path + ".min", integer);
                        break;
                    case "max":
                        p.Max = Num(prop.Value, path + ".max", integer);
                        break;
                    default:
                        // Any key other than valueType, min or max is refused rather than ignored.
                        throw RpcException.InvalidParams("'" + path + "': unknown key '" + prop.Name + "'; expected " + form);
                }
            }
            return p;
        }

        private static double Num(JToken t, string path, bool integer)
        {
            // Numeric strings such as "3" are refused; only JSON integer and float tokens are
            // accepted.
            if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)
            {
                throw RpcException.InvalidParams("'" + path + "' must be a number");
            }
            double n = (double)t;
            // Values are limited to what a 32-bit float can hold, so 1e39 is refused even though a
            // double could represent it.
            if (double.IsNaN(n) || double.IsInfinity(n) || Math.Abs(n) > float.MaxValue)
            {
                throw RpcException.InvalidParams("'" + path + "' must be a finite 32-bit number");
            }
            // In integer mode a whole number is still required even if written as a float token,
            // and it must fit in an int; 2.5 and 3e9 are both refused.
            if (integer && (Math.Floor(n) != n || n < int.MinValue || n > int.MaxValue))
            {
                throw RpcException.InvalidParams("'" + path + "' must be a 32-bit integer");
            }
            return n;
        }

        // Merge a patch into the field's current value, then apply the field's
        // inspector clamp. Keys that were actually clamped (before != after) are
        // reported with their key path.
        public static ComplexValue Merge(ComplexValue current, PComplex patch, ComplexClamp clamp, string path, List<string> clamped)
        {
            // Each key falls back to the current value when the patch leaves it null, so partial
            // patches only change what they name.
            var v = new ComplexValue
            {
                ValueType = patch.ValueType ?? current.ValueType,
                Min = patch.Min ?? current.Min,
                Max = patch.Max ?? current.Max
            };
            // Values after merging but before clamping are kept, so only a clamp, not the patch
            // itself, is reported as clamped.
            double beforeMin = v.Min, beforeMax = v.Max;
            switch (clamp)
            {
                case ComplexClamp.Wait:
                    // WaitAction.DrawInspector
                    v.Min = Math.Min(3600, Math.Max(0, v.Min));
                    // Max is clamped after Min and uses the new Min as its floor; with min 3 and
                    // max 2 the max becomes 3, and with min 5000 both become 3600.
                    v.Max = Math.Min(3600, Math.Max(v.Min, v.Max));
                    break;
                case ComplexClamp.Timer:
                    // TimerTrigger.DrawInspector
                    v.Min = Math.Max(0.1, v.Min);
                    // Only the lower bound is enforced for timers; min 0 becomes 0.1 and max is
                    // left as given.
                    break;
            }
            // The clamped list must not be null; entries are added before the range check below,
            // so they remain in the list even if that check throws.
            if (v.Min != beforeMin)
            {
                clamped.Add(path + ".min");
            }
            if (v.Max != beforeMax)
            {
                clamped.Add(path + ".max");
            }
            // The inverted-range check runs after clamping, so a Timer patch with min 0.05 and max
            // 0.08 fails once min rises to 0.1; a Constant may keep min greater than max.
            if (v.ValueType == "RandomBetweenTwoValues" && v.Min > v.Max)
            {
                // an inverted random range is refused
                throw RpcException.InvalidParams("'" + path + "': min (" + v.Min.ToString(CultureInfo.InvariantCulture)
                    + ") must not be greater than max (" + v.Max.ToString(CultureInfo.InvariantCulture)
                    + ") for RandomBetweenTwoValues (the editor clamps them on edit)");
            }
            // A new object is returned; the current value passed in is not modified.
            return v;
        }
    }
}
