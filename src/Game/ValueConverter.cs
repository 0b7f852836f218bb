/*
 * Turns arbitrary game values into Newtonsoft JSON tokens. Convert dispatches on runtime type:
 * scalars and Unity math and particle structs are written directly, while assets, asset
 * references, triggers and actions get their own shapes. Other serializable classes and structs
 * fall back to a reflection walk over their serialized fields. Recursion through lists, fields,
 * triggers and actions carries a depth counter capped by the instance's maximum, and an identity
 * set of the reference objects on the current path turns loops into cycle markers. GUID lookups
 * use a table built lazily from the workshop controller's and the mod's asset lists and kept for
 * the converter's lifetime, while per-type field lists are cached statically for all instances.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ModSystem.Logic;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    /// <summary>
    /// Generic reflection-driven value -> JToken conversion for action parameter blittables,
    /// assets, object refs, trigger/action trees.
    /// </summary>
    internal sealed class ValueConverter
    {
        /// <summary>
        /// Depth budget, counted from the depth passed to Convert; once it is reached, non-scalar
        /// values become a {"truncated": typeName} marker instead of being expanded.
        /// </summary>
        public const int DefaultMaxDepth = 8;
        /// <summary>
        /// Lists longer than this emit their first 512 items followed by a {"truncatedItems": n}
        /// entry; for 600 items, n is 88.
        /// </summary>
        public const int MaxArrayItems = 512;

        /// <summary>
        /// Per-type field lists computed by SerializedFieldsOf, shared by every converter instance
        /// and thread for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> s_serializedFields =
            new ConcurrentDictionary<Type, FieldInfo[]>();

        // Fields that are already emitted as top-level properties of an action or trigger.
        private static readonly HashSet<string> s_actionCoreFields = new HashSet<string> { "m_type", "m_version", "m_targetFlags", "m_targets" };
        /// <summary>
        /// Excluded from triggerParameters because Trigger writes the trigger type and the actions
        /// array itself.
        /// </summary>
        private static readonly HashSet<string> s_triggerCoreFields = new HashSet<string> { "m_type", "m_actions" };

        /// <summary>
        /// Only consulted when building the GUID lookup table; when it is null, only the workshop
        /// controller's assets are indexed.
        /// </summary>
        private readonly PummelMod m_mod;
        private readonly int m_maxDepth;
        /// <summary>
        /// When set, Trigger emits only the trigger type and action count and never descends into
        /// parameters or actions.
        /// </summary>
        private readonly bool m_summarizeTriggers;
        /// <summary>
        /// Identity set of the reference objects on the current recursion path. Entries are removed
        /// when their list or object finishes, so an object reached twice through separate branches
        /// is emitted twice, and only a real loop yields a cycle marker.
        /// </summary>
        private readonly HashSet<object> m_visiting = new HashSet<object>(ReferenceComparer.Instance);

        public ValueConverter(PummelMod mod, bool summarizeTriggers, int maxDepth = DefaultMaxDepth)
        {
            m_mod = mod;
            m_summarizeTriggers = summarizeTriggers;
            m_maxDepth = maxDepth;
        }

        /// <summary>
        /// The dispatch order matters: null and Unity objects first, then scalars and known
        /// structs, then asset references, then the depth cap, then containers and serializable
        /// types, with everything else reported as unsupported. depth is the nesting level of
        /// value, and children are converted at depth + 1.
        /// </summary>
        public JToken Convert(object value, int depth = 0)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }

            if (value is UnityEngine.Object unityObject)
            {
                // Unity's overloaded ==: a destroyed object reads as null.
                return unityObject == null ? JValue.CreateNull() : UnityObjectRef(unityObject);
            }

            switch (value)
            {
                case string s: return new JValue(s);
                case bool b: return new JValue(b);
                case char c: return new JValue(c.ToString());
                case float f: return Number(f);
                case double d: return Number(d);
                case decimal dec: return new JValue(dec);
                case byte _:
                case sbyte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                    // Every integral type up to long widens to Int64, so JSON gets one integer
                    // kind; ulong is kept apart below because values above long.MaxValue would
                    // overflow this conversion.
                    return new JValue(System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case ulong u: return new JValue(u);
                // Enums become their names; a flags value with several bits set gives the
                // comma-separated list of names.
                case Enum e: return new JValue(e.ToString());
                case SerializableGuid sg: return new JValue(sg.ToString());
                case Guid g: return new JValue(g.ToString());
                case Vector2 v2: return new JObject { ["x"] = Number(v2.x), ["y"] = Number(v2.y) };
                case Vector3 v3: return Vec3(v3);
                case Vector4 v4: return new JObject { ["x"] = Number(v4.x), ["y"] = Number(v4.y), ["z"] = Number(v4.z), ["w"] = Number(v4.w) };
                case Vector2Int v2i: return new JObject { ["x"] = v2i.x, ["y"] = v2i.y };
                case Vector3Int v3i: return new JObject { ["x"] = v3i.x, ["y"] = v3i.y, ["z"] = v3i.z };
                case Quaternion q: return new JObject { ["x"] = Number(q.x), ["y"] = Number(q.y), ["z"] = Number(q.z), ["w"] = Number(q.w) };
                case Color col: return ColorJson(col);
                // Color32 channels stay integers from 0 to 255, unlike Color, whose channels are
                // floats.
                case Color32 c32: return new JObject { ["r"] = c32.r, ["g"] = c32.g, ["b"] = c32.b, ["a"] = c32.a };
                case Rect r: return new JObject { ["x"] = Number(r.x), ["y"] = Number(r.y), ["width"] = Number(r.width), ["height"] = Number(r.height) };
                case Bounds bounds: return new JObject { ["center"] = Vec3(bounds.center), ["size"] = Vec3(bounds.size) };
                // The mask is written as its raw integer bitmask, not as layer names.
                case LayerMask lm: return new JValue(lm.value);
                case AnimationCurve curve: return CurveJson(curve);
                case Gradient gradient: return GradientJson(gradient);
                case ParticleSystem.MinMaxCurve mmc: return MinMaxCurveJson(mmc);
                case ParticleSystem.MinMaxGradient mmg: return MinMaxGradientJson(mmg);
                case ParticleSystem.Burst burst:
                    return new JObject
                    {
                        ["time"] = Number(burst.time),
                        ["count"] = MinMaxCurveJson(burst.count),
                        ["cycleCount"] = burst.cycleCount,
                        ["repeatInterval"] = Number(burst.repeatInterval),
                        ["probability"] = Number(burst.probability),
                    };
                case ModAsset asset:
                    // A bare asset has no GUID fields, so AssetOrGuid gets an empty field list.
                    return AssetOrGuid(asset, false);
                case ModLogicTrigger trigger:
                    return Trigger(trigger, depth);
                case ModAction action:
                    // Index -1 marks an action outside an ordered list, so no "index" key is
                    // written.
                    return Action(action, -1, depth);
                case Delegate del:
                    return Unsupported(del.GetType());
            }

            Type type = value.GetType();

            // Before the generic expansion, because ModAssetReference<T> is Serializable and would otherwise hit it.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ModAssetReference<>))
            {
                return AssetReferenceJson(value);
            }

            // The cap sits after the scalar and asset-reference cases, so those still appear in
            // full at any depth. With a cap of 8, a list reached at depth 7 is expanded, but its
            // element objects at depth 8 become truncated markers while numbers and strings inside
            // it are still written.
            if (depth >= m_maxDepth)
            {
                return new JObject { ["truncated"] = FriendlyTypeName(type) };
            }

            // Dictionaries are tested before IList and reported as unsupported rather than
            // expanded.
            if (value is IDictionary)
            {
                return Unsupported(type);
            }

            if (value is IList list)
            {
                return ListJson(list, depth);
            }

            // Primitives were already handled by the switch, so this covers serializable classes
            // and non-primitive structs.
            if (type.IsSerializable && (type.IsClass || (type.IsValueType && !type.IsPrimitive)))
            {
                return SerializedFields(value, depth, null);
            }

            return Unsupported(type);
        }

        // -- triggers and actions -------------------------------------------------------

        public JToken Trigger(ModLogicTrigger trigger, int depth)
        {
            if (trigger == null)
            {
                return JValue.CreateNull();
            }

            if (depth >= m_maxDepth)
            {
                return new JObject { ["truncated"] = FriendlyTypeName(trigger.GetType()) };
            }

            ModAction[] actions = trigger.Actions;

            // Summary form: only the trigger type and the action count, with a null action array
            // counted as zero.
            if (m_summarizeTriggers)
            {
                return new JObject
                {
                    ["triggerType"] = trigger.TriggerType.ToString(),
                    ["actionCount"] = actions != null ? actions.Length : 0,
                };
            }

            // Trigger parameters are serialized alongside the actions.
            var result = new JObject
            {
                ["triggerType"] = trigger.TriggerType.ToString(),
                ["triggerClass"] = trigger.GetType().Name,
                ["triggerParameters"] = SerializedFields(trigger, depth, s_triggerCoreFields),
            };

            // Each action keeps its array position as "index" and is converted one level deeper
            // than the trigger, so its parameter fields are converted at depth + 2.
            var actionArray = new JArray();
            if (actions != null)
            {
                for (int i = 0; i < actions.Length; i++)
                {
                    actionArray.Add(Action(actions[i], i, depth + 1));
                }
            }

            result["actions"] = actionArray;
            return result;
        }

        /// <summary>
        /// Every action object carries the same keys in the same order: index when index is
        /// non-negative, then type, className, version, targetFlags, targets and parameters.
        /// </summary>
        public JToken Action(ModAction action, int index, int depth)
        {
            if (action == null)
            {
                var nullAction = new JObject { ["type"] = null };
                if (index >= 0)
                {
                    // AddFirst puts "index" ahead of "type", matching the key order of non-null
                    // actions.
                    nullAction.AddFirst(new JProperty("index", index));
                }

                return nullAction;
            }

            var result = new JObject();
            if (index >= 0)
            {
                result["index"] = index;
            }

            result["type"] = action.Type.ToString();
            result["className"] = action.GetType().Name;

            // m_version is looked up on the ModAction base type; when FindField returns null, the
            // "version" key is simply absent.
            FieldInfo versionField = GameReflection.FindField(typeof(ModAction), "m_version");
            if (versionField != null)
            {
                result["version"] = Convert(versionField.GetValue(action), depth + 1);
            }

            if (action is TargetAction targetAction)
            {
                result["targetFlags"] = targetAction.TargetFlags.ToString();
                var targets = new JArray();
                ModAssetReference<Component>[] refs = targetAction.TargetReferences;
                if (refs != null)
                {
                    foreach (ModAssetReference<Component> r in refs)
                    {
                        // Null entries stay as JSON nulls, so array positions still match the
                        // reference array.
                        targets.Add(r == null ? JValue.CreateNull() : AssetReferenceJson(r));
                    }
                }

                result["targets"] = targets;
            }
            else
            {
                // Non-target actions still get both keys, a null flags value and an empty array,
                // so every action object has the same shape.
                result["targetFlags"] = null;
                result["targets"] = new JArray();
            }

            // Passes the action's own depth; SerializedFields converts each field at depth + 1.
            result["parameters"] = SerializedFields(action, depth, s_actionCoreFields);
            return result;
        }

        // -- unity references -----------------------------------------------------------

        public JObject UnityObjectRef(UnityEngine.Object uo)
        {
            // The result always has guid, name and assetType. For an object that no registered
            // asset wraps, guid is null, "registered": false is added and location is omitted.
            var obj = new JObject();

            // GetAssetWithObject may throw for objects it does not know, so a miss means "unregistered", not "error".
            ModAsset asset = null;
            WorkshopController controller = WorkshopController.Instance;
            if (controller != null)
            {
                try
                {
                    asset = controller.GetAssetWithObject(uo);
                }
                catch (Exception)
                {
                    asset = null;
                }
            }

            obj["guid"] = asset?.guid.ToString();
            // The asset's own name wins when it is set; otherwise the Unity object's name is used.
            obj["name"] = asset != null && !string.IsNullOrEmpty(asset.name) ? asset.name : uo.name;
            // Only external assets report their asset class name; internal or unregistered objects
            // report their Unity runtime type.
            obj["assetType"] = asset is ModAssetExternal ? AssetTypeName(asset) : uo.GetType().Name;

            if (asset != null)
            {
                obj["location"] = LocationName(asset);
            }

            // Link to the scene object when it carries a ModTransform.
            GameObject go = uo is Component component ? component.gameObject : uo as GameObject;
            if (go != null)
            {
                ModTransform transform = go.GetComponent<ModTransform>();
                if (transform != null)
                {
                    obj["objectGuid"] = EditorAccess.GuidOf(transform);
                    obj["objectName"] = go.name;
                }
            }

            if (asset == null)
            {
                obj["registered"] = false;
            }

            return obj;
        }

        public JObject AssetRef(ModAsset asset)
        {
            // Requires a non-null asset, since guid and location are read from it directly.
            return new JObject
            {
                ["guid"] = asset.guid.ToString(),
                ["name"] = asset.name,
                ["assetType"] = AssetTypeName(asset),
                ["location"] = LocationName(asset),
            };
        }

        public JToken GuidRef(SerializableGuid guid)
        {
            // The empty GUID means "no reference" and maps to null rather than to a missing-asset
            // object.
            if (guid.Equals(SerializableGuid.Empty))
            {
                return JValue.CreateNull();
            }

            return GuidKeyRef(guid.ToString());
        }

        private JToken GuidKeyRef(string key)
        {
            if (LookupAsset(key, out ModAsset asset))
            {
                return AssetRef(asset);
            }

            // An unresolved key is still reported, flagged as missing, so the caller keeps the
            // GUID.
            return new JObject { ["guid"] = key, ["missing"] = true };
        }

        /// <param name="asset">Resolved asset object (written by value ops) or null.</param>
        /// <param name="hasGuidFields">Whether the reference also carries guid + curGuid fields.</param>
        /// <param name="guidFields">The curGuid and guid fields, in that order (by value).
        ///     Empty GUIDs fall through the precedence below, so pass them through unconditionally.</param>
        public JToken AssetOrGuid(ModAsset asset, bool hasGuidFields, params SerializableGuid[] guidFields)
        {
            // The decision itself lives in the core rules.
            object asm = asset;
            // An asset with an empty GUID is treated as having none, so it is never looked up.
            string assetGuid = asset == null || asset.guid.Equals(SerializableGuid.Empty) ? null : asset.guid.ToString();
            ModAsset byGuid = null;
            bool found = assetGuid != null && LookupAsset(assetGuid, out byGuid);
            string[] fieldStrings = new string[guidFields != null ? guidFields.Length : 0];
            for (int i = 0; i < fieldStrings.Length; i++)
            {
                // Empty GUIDs become null strings, which is how the rules see an unset field.
                fieldStrings[i] = guidFields[i].Equals(SerializableGuid.Empty) ? null : guidFields[i].ToString();
            }

            AssetRefDecision decision = AssetRefRules.Decide(
                asm != null, assetGuid, found && object.ReferenceEquals(byGuid, asm), found, hasGuidFields, fieldStrings);
            switch (decision.Shape)
            {
                case AssetRefShape.Asset:
                    return AssetRef(asset);
                case AssetRefShape.ByGuid:
                    return GuidKeyRef(decision.Guid);
                // Any other shape produces null.
                default:
                    return JValue.CreateNull();
            }
        }

        private JToken AssetReferenceJson(object reference)
        {
            Type type = reference.GetType();
            // A live cached Unity object wins outright; otherwise the cached asset, if any, and
            // both GUID fields go to AssetOrGuid.
            object cached = GameReflection.RequireField(type, "m_asset").GetValue(reference);

            if (cached is UnityEngine.Object uo && uo != null)
            {
                return UnityObjectRef(uo);
            }

            // A field holding anything other than a SerializableGuid is treated as empty.
            SerializableGuid staticGuid = GameReflection.RequireField(type, "m_curAssetGUID").GetValue(reference) is SerializableGuid sg ? sg : SerializableGuid.Empty;
            SerializableGuid dynamicGuid = GameReflection.RequireField(type, "m_assetGUID").GetValue(reference) is SerializableGuid dg ? dg : SerializableGuid.Empty;

            // The order is curGuid then guid, as AssetOrGuid's parameter documentation requires.
            return AssetOrGuid(cached as ModAsset, true, staticGuid, dynamicGuid);
        }

        // -- assets by guid -------------------------------------------------------------

        private Dictionary<string, ModAsset> m_assetsByGuid;

        /// <summary>
        /// The table is built once per converter, on the first lookup, so assets registered
        /// afterwards are not found until a new converter is created. GUID keys are compared
        /// ordinally, as exact strings.
        /// </summary>
        private bool LookupAsset(string guid, out ModAsset asset)
        {
            if (m_assetsByGuid == null)
            {
                // The built-in dictionary is private, so rebuild it from the public lists.
                m_assetsByGuid = new Dictionary<string, ModAsset>(StringComparer.Ordinal);
                WorkshopController controller = WorkshopController.Instance;
                if (controller != null && controller.Assets != null)
                {
                    AddAll(controller.Assets.assets);
                }

                if (m_mod?.Assets != null)
                {
                    // Mod assets are added after the controller's, so when both lists hold the
                    // same GUID, the mod's asset replaces the controller's entry.
                    AddAll(m_mod.Assets.assets);
                }
            }

            return m_assetsByGuid.TryGetValue(guid, out asset);
        }

        private void AddAll(List<ModAsset> assets)
        {
            if (assets == null)
            {
                return;
            }

            foreach (ModAsset asset in assets)
            {
                if (asset != null)
                {
                    // Null assets are skipped, and a repeated GUID overwrites the earlier entry.
                    m_assetsByGuid[asset.guid.ToString()] = asset;
                }
            }
        }

        // -- asset metadata -------------------------------------------------------------

        public static string LocationName(ModAsset asset)
        {
            // Requires a non-null asset. Any location that equals none of the three known location
            // GUIDs reports "unknown".
            SerializableGuid loc = asset.assetLocation;
            if (loc.Equals(AssetLocationGuid.Internal))
            {
                return "internal";
            }

            if (loc.Equals(AssetLocationGuid.External))
            {
                return "external";
            }

            if (loc.Equals(AssetLocationGuid.Runtime))
            {
                return "runtime";
            }

            return "unknown";
        }

        public static string AssetTypeName(ModAsset asset)
        {
            if (asset is ModAssetExternal)
            {
                // A class named exactly "Pummel" has length 6 and is returned unchanged.
                string className = asset.GetType().Name;
                // PummelModel -> Model, PummelSoundCollection -> SoundCollection.
                return className.StartsWith("Pummel", StringComparison.Ordinal) && className.Length > 6 ? className.Substring(6) : className;
            }

            // Uses the last segment of a dotted type string: "Foo.Bar.Baz" gives "Baz", and a
            // string with no dot is used whole.
            if (!string.IsNullOrEmpty(asset.assetTypeString))
            {
                int dot = asset.assetTypeString.LastIndexOf('.');
                return dot >= 0 ? asset.assetTypeString.Substring(dot + 1) : asset.assetTypeString;
            }

            // Last resort: the asset's AssetType, or the asset's own class name when AssetType is
            // null.
            Type type = asset.AssetType;
            return type != null ? type.Name : asset.GetType().Name;
        }

        // -- containers and serialized structs ------------------------------------------

        private JToken ListJson(IList list, int depth)
        {
            // A boxed struct list is a fresh copy that cannot form a loop, so only reference-type
            // lists enter the visiting set.
            bool cycleCheck = !list.GetType().IsValueType;
            if (cycleCheck && !m_visiting.Add(list))
            {
                // A loop back to a list already on the path yields {"cycle": true}, whereas the
                // object form in SerializedFields carries the type name instead.
                return new JObject { ["cycle"] = true };
            }

            try
            {
                var array = new JArray();
                int count = list.Count;
                // Count is read once before the loop, and at most MaxArrayItems elements are
                // converted.
                for (int i = 0; i < count && i < MaxArrayItems; i++)
                {
                    array.Add(Convert(list[i], depth + 1));
                }

                if (count > MaxArrayItems)
                {
                    array.Add(new JObject { ["truncatedItems"] = count - MaxArrayItems });
                }

                return array;
            }
            finally
            {
                // Removal on every exit keeps the set limited to the current path; removing a
                // struct list that was never added has no effect.
                m_visiting.Remove(list);
            }
        }

        /// <summary>
        /// Writes one property per field from SerializedFieldsOf, skipping names in exclude. A
        /// field whose read or conversion throws becomes {"error": message}, so one bad field does
        /// not abort the whole object.
        /// </summary>
        public JObject SerializedFields(object value, int depth, HashSet<string> exclude)
        {
            Type type = value.GetType();
            bool cycleCheck = !type.IsValueType;
            if (cycleCheck && !m_visiting.Add(value))
            {
                return new JObject { ["cycle"] = FriendlyTypeName(type) };
            }

            try
            {
                var obj = new JObject();
                foreach (FieldInfo field in SerializedFieldsOf(type))
                {
                    if (exclude != null && exclude.Contains(field.Name))
                    {
                        continue;
                    }

                    // Derived field shadowing a base field of the same name:
                    // later declarations get a Declaring.Name qualifier, deterministically.
                    string key = obj.ContainsKey(field.Name) ? field.DeclaringType.Name + "." + field.Name : field.Name;

                    JToken token;
                    try
                    {
                        token = Convert(field.GetValue(value), depth + 1);
                    }
                    catch (Exception e)
                    {
                        token = new JObject { ["error"] = e.Message };
                    }

                    obj[key] = token;
                }

                return obj;
            }
            finally
            {
                if (cycleCheck)
                {
                    m_visiting.Remove(value);
                }
            }
        }

        /// <summary>All serializable instance fields across the hierarchy, base class first.</summary>
        public static FieldInfo[] SerializedFieldsOf(Type type)
        {
            // The list for each type is computed once and then reused. The hierarchy walk stops
            // before object or ValueType, and reversing it puts base-class fields first.
            return s_serializedFields.GetOrAdd(type, t =>
            {
                var chain = new List<Type>();
                for (Type current = t; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
                {
                    chain.Add(current);
                }

                chain.Reverse();

                var result = new List<FieldInfo>();
                foreach (Type level in chain)
                {
                    // DeclaredOnly | Instance: no inherited duplicates and no statics.
                    foreach (FieldInfo field in level.GetFields(
                        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Fields marked [NonSerialized] are dropped.
                        if (field.IsNotSerialized)
                        {
                            continue;
                        }

                        // Readonly fields are kept only when marked [SerializeField].
                        if (field.IsInitOnly && !field.IsDefined(typeof(SerializeField), false))
                        {
                            continue;
                        }

                        // Delegate-typed fields, including the backing fields of events, are
                        // dropped.
                        if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                        {
                            continue;
                        }

                        // Non-public fields need [SerializeField] or [SerializeReference] to be
                        // kept, matching Unity's own rule for which fields it serializes.
                        if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false) && !field.IsDefined(typeof(SerializeReference), false))
                        {
                            continue;
                        }

                        result.Add(field);
                    }
                }

                return result.ToArray();
            });
        }

        /// <summary>
        /// Produces readable names: a generic type drops its backtick arity and lists its arguments
        /// recursively, so List&lt;int[]&gt; becomes "List&lt;Int32[]&gt;", and a null type gives
        /// "null".
        /// </summary>
        public static string FriendlyTypeName(Type t)
        {
            if (t == null)
            {
                return "null";
            }

            if (t.IsArray)
            {
                return FriendlyTypeName(t.GetElementType()) + "[]";
            }

            if (t.IsGenericType)
            {
                string baseName = t.Name;
                int tick = baseName.IndexOf('`');
                if (tick >= 0)
                {
                    baseName = baseName.Substring(0, tick);
                }

                return baseName + "<" + string.Join(",", t.GetGenericArguments().Select(FriendlyTypeName).ToArray()) + ">";
            }

            return t.Name;
        }

        // -- primitives -----------------------------------------------------------------

        private static JObject Unsupported(Type t)
        {
            return new JObject { ["unsupported"] = FriendlyTypeName(t) };
        }

        private static JToken Number(float f)
        {
            // NaN and the infinities have no JSON number form, so they are written as
            // invariant-culture strings; other values stay numeric.
            return float.IsNaN(f) || float.IsInfinity(f) ? (JToken)new JValue(f.ToString(CultureInfo.InvariantCulture)) : new JValue(f);
        }

        private static JToken Number(double d)
        {
            // Same rule as the float overload, applied to doubles.
            return double.IsNaN(d) || double.IsInfinity(d) ? (JToken)new JValue(d.ToString(CultureInfo.InvariantCulture)) : new JValue(d);
        }

        private static JObject Vec3(Vector3 v)
        {
            return new JObject { ["x"] = Number(v.x), ["y"] = Number(v.y), ["z"] = Number(v.z) };
        }

        private static JObject ColorJson(Color c)
        {
            return new JObject { ["r"] = Number(c.r), ["g"] = Number(c.g), ["b"] = Number(c.b), ["a"] = Number(c.a) };
        }

        private static JToken CurveJson(AnimationCurve curve)
        {
            if (curve == null)
            {
                return JValue.CreateNull();
            }

            var keys = new JArray();
            foreach (Keyframe k in curve.keys)
            {
                keys.Add(new JObject { ["time"] = Number(k.time), ["value"] = Number(k.value), ["inTangent"] = Number(k.inTangent), ["outTangent"] = Number(k.outTangent) });
            }

            // Each keyframe carries its time, value and both tangents, and the wrap modes are
            // written as enum names.
            return new JObject { ["keys"] = keys, ["preWrapMode"] = curve.preWrapMode.ToString(), ["postWrapMode"] = curve.postWrapMode.ToString() };
        }

        private static JToken GradientJson(Gradient g)
        {
            if (g == null)
            {
                return JValue.CreateNull();
            }

            var colors = new JArray();
            foreach (GradientColorKey key in g.colorKeys)
            {
                colors.Add(new JObject { ["color"] = ColorJson(key.color), ["time"] = Number(key.time) });
            }

            var alphas = new JArray();
            foreach (GradientAlphaKey key in g.alphaKeys)
            {
                alphas.Add(new JObject { ["alpha"] = Number(key.alpha), ["time"] = Number(key.time) });
            }

            // Color keys and alpha keys are kept as separate arrays, as Gradient stores them.
            return new JObject { ["mode"] = g.mode.ToString(), ["colorKeys"] = colors, ["alphaKeys"] = alphas };
        }

        private static JObject MinMaxCurveJson(ParticleSystem.MinMaxCurve c)
        {
            // Only the values that the current mode uses are written alongside the mode's name.
            var obj = new JObject { ["mode"] = c.mode.ToString() };
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    obj["constant"] = Number(c.constant);
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    obj["constantMin"] = Number(c.constantMin);
                    obj["constantMax"] = Number(c.constantMax);
                    break;
                case ParticleSystemCurveMode.Curve:
                    obj["curveMultiplier"] = Number(c.curveMultiplier);
                    obj["curve"] = CurveJson(c.curve);
                    break;
                case ParticleSystemCurveMode.TwoCurves:
                    obj["curveMultiplier"] = Number(c.curveMultiplier);
                    obj["curveMin"] = CurveJson(c.curveMin);
                    obj["curveMax"] = CurveJson(c.curveMax);
                    break;
            }

            return obj;
        }

        private static JObject MinMaxGradientJson(ParticleSystem.MinMaxGradient g)
        {
            var obj = new JObject { ["mode"] = g.mode.ToString() };
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    obj["color"] = ColorJson(g.color);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    obj["colorMin"] = ColorJson(g.colorMin);
                    obj["colorMax"] = ColorJson(g.colorMax);
                    break;
                case ParticleSystemGradientMode.Gradient:
                // RandomColor mode reads the same single gradient as Gradient mode.
                case ParticleSystemGradientMode.RandomColor:
                    obj["gradient"] = GradientJson(g.gradient);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    obj["gradientMin"] = GradientJson(g.gradientMin);
                    obj["gradientMax"] = GradientJson(g.gradientMax);
                    break;
            }

            return obj;
        }

        /// <summary>
        /// Identity comparison for m_visiting, so types that override Equals, such as Unity objects
        /// or value-equal collections, are never mistaken for one another.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y)
            {
                return object.ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // Object-identity hash, ignoring any GetHashCode override, to stay consistent with
                // the reference equality above.
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
