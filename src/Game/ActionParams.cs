/*
 * Turns a JSON name-to-value patch for one mod action or trigger object into a ParamPlan, and
 * builds the per-field JSON schema that describes what such a patch may contain. Describe and Kind
 * classify a field with the same precedence that PrepareField uses to pick a handler: complex
 * values, asset references, reference arrays, the popup choice list, sub-object rules, and finally
 * plain values through BuildPlain. Prepare resolves names, orders the fields, prepares each one
 * into plan.Final and a deferred ParamWrite closure, and then runs CrossChecks over the whole
 * plan. Any validation failure throws an RpcException out of Prepare before the owner has been
 * touched, because nothing is written until the caller runs the closures. plan.Final is shared
 * state within one Prepare call: PrepareChoices reads the planned m_choiceCount from it, and
 * CrossChecks reads every patched field from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;

namespace PummelPartyMcp.Game
{
    // Game-specific layer over the generic parameter codec: builds the
    // schema for one mod action / trigger instance, and turns a
    // name=>value patch into a validated ParamPlan (final clamped values,
    // restricted setters, and the choice-list editing the game does
    // through m_choiceCount rather than a field).
    internal static class ActionParams
    {
        /// <summary>
        /// Includes non-public members, so UpdateVersion, the sub-fields of container fields and
        /// HasACostlessChoice are found even when they are private.
        /// </summary>
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Every serialized field an instance exposes, minus the core fields
        // (m_type, version and targets for actions; m_type and the action
        // list for triggers).
        private static readonly HashSet<string> s_actionCore = new HashSet<string>
            { "m_type", "m_version", "m_targetFlags", "m_targets" };
        /// <summary>
        /// Used instead of s_actionCore when the owner type derives from ModLogicTrigger. For
        /// example, a trigger hides m_actions but still exposes m_targets if it declares that
        /// field.
        /// </summary>
        private static readonly HashSet<string> s_triggerCore = new HashSet<string>
            { "m_type", "m_actions" };

        /// <summary>
        /// This list is both the set of names a patch may use, through Prepare's name resolution,
        /// and the fields a schema can be built for. Order follows SerializedFieldsOf.
        /// </summary>
        public static FieldInfo[] Fields(Type ownerType)
        {
            var core = typeof(ModSystem.Logic.ModLogicTrigger).IsAssignableFrom(ownerType)
                ? s_triggerCore : s_actionCore;
            return ValueConverter.SerializedFieldsOf(ownerType)
                .Where(f => !core.Contains(f.Name)).ToArray();
        }

        /// <summary>
        /// Matches only a closed ModAssetReference&lt;T&gt; itself, not a subclass of it. For
        /// example, ModAssetReference&lt;Texture2D&gt; yields element Texture2D, while a plain
        /// Texture2D field yields false with element null.
        /// </summary>
        public static bool IsAssetRef(Type t, out Type element)
        {
            element = null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ModSystem.Logic.ModAssetReference<>))
            {
                element = t.GetGenericArguments()[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// The int check runs first, so a type assignable to ModComplexValue&lt;int&gt; reports
        /// integer true. A type matching neither form returns false and integer false.
        /// </summary>
        public static bool IsComplex(Type t, out bool integer)
        {
            integer = typeof(ModComplexValue<int>).IsAssignableFrom(t);
            return integer || typeof(ModComplexValue<float>).IsAssignableFrom(t);
        }

        // Schema of one field. `fresh` is a freshly constructed instance of
        // the owner (its serialized default state).
        public static JObject Describe(Type ownerType, FieldInfo f, object fresh, ValueConverter conv)
        {
            string cls = ownerType.Name;
            ParamRule rule = ActionParamRules.Get(cls, f.Name);
            var d = new JObject { ["name"] = f.Name };
            string alias = ParamNames.Alias(f.Name);
            if (alias != null) d["alias"] = alias;
            d["type"] = ValueConverter.FriendlyTypeName(f.FieldType);
            // Kind fills desc only for plain value kinds, so complex, reference and container
            // fields get no enumValues, even though refType may be set.
            string kind = Kind(cls, f, out string refType, out ValueTypeDesc desc);
            d["kind"] = kind;
            if (refType != null) d["referenceType"] = refType;
            if (desc != null && desc.Kind == ValueKind.Enum)
            {
                var values = new JArray();
                // Only names that the rule's CheckEnum accepts (returns null for) are listed, so
                // the schema offers exactly the enum members BuildPlain will later accept.
                for (int i = 0; i < desc.EnumNames.Length; i++)
                    if (ActionParamRules.CheckEnum(rule, desc.EnumValues[i], desc.EnumNames[i]) == null)
                        values.Add(desc.EnumNames[i]);
                d["enumValues"] = values;
                if (desc.IsFlags) d["flags"] = true;
            }
            if (fresh != null)
            {
                // A default that cannot be converted becomes an inline {error} object instead of
                // failing the whole schema. Depth 0 is passed to the converter.
                try { d["default"] = conv.Convert(f.GetValue(fresh), 0); }
                catch (Exception ex) { d["default"] = new JObject { ["error"] = ex.Message }; }
            }
            if (rule != null && rule.Min != null) d["min"] = rule.Min.Value;
            if (rule != null && rule.Max != null) d["max"] = rule.Max.Value;
            // A rule's refusal (natives, unset lists) takes precedence over
            // the schema-level unsupported marker.
            string refusal = rule != null ? rule.Refusal : null;
            if (refusal == null && kind == "unsupported")
                refusal = "values of type " + ValueConverter.FriendlyTypeName(f.FieldType)
                        + " cannot be set by the plugin";
            // A field is writable only when there is neither a rule refusal nor an unsupported
            // kind. With a refusal, the reason text is the one PrepareField would throw.
            d["writable"] = refusal == null;
            if (refusal != null) d["reason"] = refusal;
            if (rule != null && rule.Note != null) d["notes"] = rule.Note;
            return d;
        }

        // Flat parameters are scalars, complex values and asset references.
        // Anything nested the editor offers separately (sub-actions under
        // Type-less rules, per-choice fields under m_choices) is exposed at
        // its parent; other containers are reported by their value kind.
        private static string Kind(string cls, FieldInfo f, out string refType, out ValueTypeDesc desc)
        {
            refType = null;
            desc = null;
            Type t = f.FieldType;
            var rule = ActionParamRules.Get(cls, f.Name);
            // Check order matters: a type is complex before it is a reference, and a reference
            // before a reference array. Subfield rules come only after those three, and only the
            // remaining types reach ValueBuilder.Describe.
            if (IsComplex(t, out bool integer)) return integer ? "complexInt" : "complexFloat";
            if (IsAssetRef(t, out Type refT)) { refType = refT.Name; return "reference"; }
            if (t.IsArray && IsAssetRef(t.GetElementType(), out Type refE))
            { refType = refE.Name; return "referenceArray"; }
            if (rule != null && rule.Subfields != null)
                // m_choices is settable as a whole array of per-choice
                // patches; every other container exposes its fields at the
                // parent and cannot be set directly.
                return cls == "BoardPopupAction" && f.Name == "m_choices" ? "choices" : "object";
            // From here desc is non-null, which is what lets Describe add enumValues and the flags
            // marker.
            desc = ValueBuilder.Describe(t);
            switch (desc.Kind)
            {
                case ValueKind.Bool: return "bool";
                case ValueKind.Integer: return "integer";
                case ValueKind.Float:
                case ValueKind.Double: return "number";
                case ValueKind.String: return "string";
                case ValueKind.Enum: return desc.IsFlags ? "flags" : "enum";
                case ValueKind.Vector2: return "vector2";
                case ValueKind.Vector3: return "vector3";
                case ValueKind.Vector4: return "vector4";
                case ValueKind.Color: return "color";
                case ValueKind.Unsupported: return "unsupported";
                // Any other ValueKind uses its lowercased enum name; for example ValueKind.Array
                // gives "array".
                default: return desc.Kind.ToString().ToLowerInvariant();
            }
        }

        // Patch => plan, applied in two phases by the caller: every value's
        // Build (reference resolution) first, then all Writes together, so
        // a patch is atomic. Order matters for version upgrades and the
        // choice count preceding the choices, so fields are processed in a
        // fixed precedence.
        public static ParamPlan Prepare(object owner, JObject parameters, ReferenceResolver refs, string label)
        {
            var plan = new ParamPlan();
            // An empty or null patch yields an empty plan, so not even the version upgrade write
            // is queued.
            if (parameters == null || parameters.Count == 0) return plan;
            Type ownerType = owner.GetType();
            string cls = ownerType.Name;
            FieldInfo[] fields = Fields(ownerType);
            // Field names used both for alias resolution and for the list of valid names shown in
            // the error message.
            var names = fields.Select(f => f.Name).ToList();
            // Duplicates are detected after alias resolution, so giving a field once by its name
            // and once by its alias counts as given twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Upgrade loaded legacy fields first (GiveItem/SetVisual
            // UpdateVersion, which the game runs on load): the patch then
            // lands on the upgraded values, and legacy-only fields such as
            // GiveItem's m_itemPrefix can be cleared.
            if (owner is ModSystem.Logic.GiveItemAction || owner is ModSystem.Logic.SetPlayerVisualAction)
            {
                // When the type has no UpdateVersion, no upgrade write is queued and the patch
                // proceeds. Otherwise the upgrade is the first entry in plan.Writes.
                MethodInfo upgrade = ownerType.GetMethod("UpdateVersion", Inst);
                if (upgrade != null)
                    plan.Writes.Add(new ParamWrite { Name = "(version upgrade)", Apply = () => upgrade.Invoke(owner, null) });
            }

            var ordered = new List<KeyValuePair<FieldInfo, JToken>>();
            foreach (JProperty p in parameters.Properties())
            {
                // Returns the real field name for either the name itself or its alias, or null
                // when neither matches a patchable field.
                string name = ParamNames.Resolve(p.Name, names);
                if (name == null)
                    throw RpcException.InvalidParams(names.Count == 0
                        ? label + " (" + cls + ") has no parameters"
                        : label + " (" + cls + ") has no parameter '" + p.Name
                          + "' (parameters: " + string.Join(", ", names) + ")");
                if (!seen.Add(name))
                    throw RpcException.InvalidParams("parameter '" + name + "' is given twice");
                // First cannot fail here, because name was resolved from the same field list.
                ordered.Add(new KeyValuePair<FieldInfo, JToken>(fields.First(f => f.Name == name), p.Value));
            }
            // Count before choices.
            ordered.Sort((a, b) => Rank(a.Key.Name).CompareTo(Rank(b.Key.Name)));

            // Rank fixes only count, then everything else, then choices. List.Sort is unstable, so
            // fields of equal rank carry no guaranteed relative order.
            foreach (var kv in ordered)
                PrepareField(owner, cls, kv.Key, kv.Value, refs, plan);

            // Runs after every field is prepared, so plan.Final holds each patched value for the
            // consistency checks.
            CrossChecks(owner, plan);
            return plan;
        }

        /// <summary>
        /// For example, a patch {m_choices, m_title, m_choiceCount} is handled as m_choiceCount
        /// (0), then m_title (1), then m_choices (2).
        /// </summary>
        private static int Rank(string field)
        {
            if (field == "m_choiceCount") return 0;
            if (field == "m_choices") return 2;
            return 1;
        }

        private static void PrepareField(object owner, string cls, FieldInfo f, JToken value,
            ReferenceResolver refs, ParamPlan plan)
        {
            // path prefixes every error message and every plan.Clamped entry for this field.
            string path = f.Name;
            var rule = ActionParamRules.Get(cls, f.Name);
            // A refused field is rejected whatever value is given, including one equal to the
            // current value.
            if (rule != null && rule.Refusal != null)
                throw RpcException.InvalidParams("'" + path + "': " + rule.Refusal);
            Type t = f.FieldType;

            // ComplexFloat / ComplexInt: partial merge with the current
            // instance, valueType-dependent coercion.
            if (IsComplex(t, out bool integer))
            {
                PComplex patch = ComplexValues.Parse(value, path, integer);
                // A null field is merged against a freshly constructed default instance, so a
                // partial patch such as only max still yields a complete value.
                ComplexValue current = ReadComplex(f.GetValue(owner) ?? Activator.CreateInstance(t), integer);
                // Merge applies the rule's complex clamp, or ComplexClamp.None without a rule, and
                // records clamped paths into plan.Clamped.
                ComplexValue merged = ComplexValues.Merge(current, patch,
                    rule != null ? rule.Complex : ComplexClamp.None,
                    path, plan.Clamped);
                plan.Final[f.Name] = merged;
                plan.Writes.Add(new ParamWrite
                {
                    Name = f.Name,
                    Apply = () =>
                    {
                        object inst = f.GetValue(owner);
                        // The field may still be null at write time, so the instance is created
                        // and assigned before WriteComplex fills it.
                        if (inst == null) { inst = Activator.CreateInstance(t); f.SetValue(owner, inst); }
                        WriteComplex(inst, merged, integer);
                    },
                });
                return;
            }

            // ModAssetReference<T>.
            if (IsAssetRef(t, out Type refType))
            {
                // A null Guid in the parsed reference means clear the field; ResolveRegistered
                // passes it through as null.
                PRef r = (PRef)ValueParser.Parse(value, ValueTypeDesc.Reference(refType.Name), path);
                object target = ResolveRegistered(r.Guid, refType, refs, path);
                // For this action's item, the prefab's root GameObject must carry a ModItem
                // component. This is checked now, so a bad prefab fails before any write.
                if (cls == "GiveMinigameItemAction" && f.Name == "m_item" && target is PummelPrefab ipref)
                {
                    UnityEngine.GameObject ipo = ipref.PrefabObject;
                    if (ipo == null || !ipo.TryGetComponent<ModItem>(out _))
                        throw RpcException.InvalidParams("'" + path + "': could not set prefab " + ((ModAsset)ipref).name
                            + ". The prefab must contain an item component on its root gameobject.");
                }
                plan.Final[f.Name] = target;
                // When the rule names a wrapper property, the game's own setter is used instead of
                // writing the field. The Asset property is looked up only without a wrapper, so a
                // missing property fails during preparation rather than during writing.
                var wrapper = Wrapper(owner.GetType(), rule);
                PropertyInfo assetProperty = wrapper == null
                    ? GameReflection.RequireProperty(t, "Asset")
                    : null;
                plan.Writes.Add(new ParamWrite
                {
                    Name = f.Name,
                    Apply = () =>
                    {
                        if (wrapper != null)
                        {
                            Invoke(wrapper, owner, target, path);
                            return;
                        }
                        object inst = f.GetValue(owner);
                        // A null field gets a new reference built through the constructor that
                        // takes the target. An existing reference keeps its instance and only has
                        // its Asset replaced.
                        if (inst == null)
                            f.SetValue(owner, Activator.CreateInstance(t, target));
                        else
                            assetProperty.SetValue(inst, target, null);
                    },
                });
                return;
            }
            if (t.IsArray && IsAssetRef(t.GetElementType(), out Type refElem))
            {
                JArray arr = value as JArray;
                if (arr == null) throw RpcException.InvalidParams("'" + path + "': expected an array of references (guid strings, {\"guid\": ...} or null)");
                // A non-array token is rejected, and so is any array longer than 1024 elements.
                if (arr.Count > 1024) throw RpcException.InvalidParams("'" + path + "': more than " + 1024 + " elements");
                // built holds the resolved assets typed as T. Each element is resolved and
                // registration-checked with an indexed path such as m_icons[2].
                Array built = Array.CreateInstance(refElem, arr.Count);
                for (int i = 0; i < arr.Count; i++)
                {
                    PRef r = (PRef)ValueParser.Parse(arr[i], ValueTypeDesc.Reference(refElem.Name), path + "[" + i + "]");
                    built.SetValue(ResolveRegistered(r.Guid, refElem, refs, path + "[" + i + "]"), i);
                }
                plan.Final[f.Name] = built;
                var wrapper = Wrapper(owner.GetType(), rule);
                plan.Writes.Add(new ParamWrite
                {
                    Name = f.Name,
                    Apply = () =>
                    {
                        if (wrapper != null) { Invoke(wrapper, owner, built, path); return; }
                        Type elem = t.GetElementType();
                        // Without a wrapper, each asset is wrapped in a new ModAssetReference<T>
                        // and the whole array replaces the field; the old array is not edited in
                        // place.
                        Array wrapped = Array.CreateInstance(elem, built.Length);
                        for (int i = 0; i < built.Length; i++)
                            wrapped.SetValue(Activator.CreateInstance(elem, built.GetValue(i)), i);
                        f.SetValue(owner, wrapped);
                    },
                });
                return;
            }

            // The choice lists are edited as whole-list patches rather than
            // flat fields (see BoardPopupAction).
            if (cls == "BoardPopupAction" && f.Name == "m_choices")
            {
                // Reached before the generic Subfields branch below, so m_choices never goes
                // through the sub-object path even though its rule lists subfields.
                PrepareChoices((ModSystem.Logic.BoardPopupAction)owner, value, refs, plan, rule);
                return;
            }

            // Named sub-parameters of a Type-less rule, in any order.
            if (rule != null && rule.Subfields != null)
            {
                // Only keys listed in rule.Subfields are accepted. Each is looked up on the
                // container's own type and built with its rule keyed as "field.sub".
                if (!(value is JObject subPatch))
                    throw RpcException.InvalidParams("'" + path + "': expected an object with any of "
                        + string.Join(", ", rule.Subfields));
                var subs = new List<KeyValuePair<FieldInfo, object>>();
                foreach (JProperty p in subPatch.Properties())
                {
                    if (Array.IndexOf(rule.Subfields, p.Name) < 0)
                        throw RpcException.InvalidParams("'" + path + "." + p.Name
                            + "': not editable in the Action Editor (editable: "
                            + string.Join(", ", rule.Subfields) + ")");
                    FieldInfo sub = t.GetField(p.Name, Inst)
                        ?? throw RpcException.Internal(GameReflection.MissingMessage(t, p.Name));
                    var subRule = ActionParamRules.Get(cls, f.Name + "." + p.Name);
                    object sv = BuildPlain(sub.FieldType, p.Value, subRule, path + "." + p.Name, refs, plan);
                    subs.Add(new KeyValuePair<FieldInfo, object>(sub, sv));
                }
                plan.Final[f.Name] = subs;
                plan.Writes.Add(new ParamWrite
                {
                    Name = f.Name,
                    Apply = () =>
                    {
                        // The container is modified and then assigned back, which also covers
                        // struct-typed containers, where GetValue returns a boxed copy.
                        object inst = f.GetValue(owner) ?? Activator.CreateInstance(t);
                        foreach (var kv in subs) kv.Key.SetValue(inst, kv.Value);
                        f.SetValue(owner, inst);
                    },
                });
                return;
            }

            // Every remaining field goes through BuildPlain, which parses, enum-checks, clamps and
            // converts the value.
            object plain = BuildPlain(t, value, rule, path, refs, plan);
            plan.Final[f.Name] = plain;
            if (cls == "BoardPopupAction" && f.Name == "m_choiceCount")
            {
                // Count versus existing choices is cross-field by nature:
                // growing must keep the per-choice entries 1:1 (EditorPage
                // assigns `m_choices[i] = m_choicesList[i]` for i < count).
                var popup = (ModSystem.Logic.BoardPopupAction)owner;
                plan.Writes.Add(new ParamWrite
                {
                    Name = f.Name,
                    Apply = () =>
                    {
                        // The count is written first. GrowChoices then ensures at least that many
                        // entries exist; lowering the count removes no entries.
                        f.SetValue(popup, plain);
                        GrowChoices(popup, (int)plain);
                    },
                });
                return;
            }
            plan.Writes.Add(new ParamWrite { Name = f.Name, Apply = () => f.SetValue(owner, plain) });
        }

        private static object BuildPlain(Type t, JToken value, ParamRule rule, string path,
            ReferenceResolver refs, ParamPlan plan)
        {
            ValueTypeDesc td = ValueBuilder.Describe(t);
            // References that are not ModAssetReference<T>, and arrays of them, cannot be built
            // here. This applies to top-level fields and to sub-object fields alike.
            if (td.Kind == ValueKind.Reference || (td.Kind == ValueKind.Array && td.Element?.Kind == ValueKind.Reference))
                throw RpcException.InvalidParams("'" + path + "': values of type " + td.TypeName
                    + " cannot be set by the plugin");
            PValue pv = ValueParser.Parse(value, td, path);
            if (pv is PEnum pe)
            {
                // For a value that is not a declared member, such as a combination of flags, the
                // rule sees its invariant numeric string instead of a name.
                int ei = Array.IndexOf(td.EnumValues, pe.Value);
                string refusal = ActionParamRules.CheckEnum(rule, pe.Value,
                    ei >= 0 ? td.EnumNames[ei] : pe.Value.ToString(CultureInfo.InvariantCulture));
                if (refusal != null) throw RpcException.InvalidParams("'" + path + "': " + refusal);
            }
            // If ApplyClamp reports that it clamped the value, the path is recorded in
            // plan.Clamped. Build then turns the parsed value into the runtime type t.
            if (ActionParamRules.ApplyClamp(rule, pv))
                plan.Clamped.Add(path);
            return ValueBuilder.Build(pv, t, refs, path);
        }

        // Resolve a workshop guid and re-verify registration: Resolve of a
        // legacy missing reference returns the workshop mod object, which
        // reads as unregistered. Null passes through (clear the field).
        public static object ResolveRegistered(string guid, Type expected, ReferenceResolver refs, string path)
        {
            // Null means clear, and skips both resolution and the registration check.
            if (guid == null) return null;
            object target = refs.Resolve(guid, expected, path);
            if (target != null)
            {
                WorkshopController ws = WorkshopController.Instance;
                // With no WorkshopController instance, any non-null target is rejected, because
                // registration cannot be confirmed.
                if (ws == null || ws.GetAssetWithObject(target) == null)
                    throw RpcException.InvalidParams("'" + path + "': the resolved " + target.GetType().Name
                        + " is not registered as a mod asset; the reference would be saved as empty");
            }
            return target;
        }

        private static PropertyInfo Wrapper(Type ownerType, ParamRule rule)
        {
            // Returns null when no wrapper is configured. A configured property that is missing,
            // not public or has no setter is reported as an internal error during preparation.
            if (rule == null || rule.WrapperProperty == null) return null;
            PropertyInfo pi = ownerType.GetProperty(rule.WrapperProperty,
                BindingFlags.Instance | BindingFlags.Public);
            if (pi == null || pi.GetSetMethod() == null)
                throw RpcException.Internal(GameReflection.MissingMessage(ownerType, rule.WrapperProperty));
            return pi;
        }

        private static void Invoke(PropertyInfo pi, object owner, object value, string path)
        {
            // The game setters throw for unset targets (m_item on actions
            // with Type None); their message is the best reason available.
            try { pi.SetValue(owner, value, null); }
            catch (TargetInvocationException ex)
            {
                // The reflected setter's own exception is reported; the reflection wrapper is
                // dropped when it holds an inner exception.
                Exception inner = ex.InnerException ?? ex;
                throw RpcException.Internal("setting '" + path + "' (" + pi.Name + ") threw "
                    + inner.GetType().Name + ": " + inner.Message);
            }
        }

        /// <summary>
        /// min and max are widened to double so int and float complex values share one
        /// ComplexValue. valueType is carried as its enum name.
        /// </summary>
        public static ComplexValue ReadComplex(object inst, bool integer)
        {
            Type t = inst.GetType();
            object vt = ComplexField(t, "valueType").GetValue(inst);
            object min = ComplexField(t, "min").GetValue(inst);
            object max = ComplexField(t, "max").GetValue(inst);
            return new ComplexValue
            {
                ValueType = vt.ToString(),
                Min = Convert.ToDouble(min, CultureInfo.InvariantCulture),
                Max = Convert.ToDouble(max, CultureInfo.InvariantCulture),
            };
        }

        private static void WriteComplex(object inst, ComplexValue v, bool integer)
        {
            Type t = inst.GetType();
            FieldInfo vtf = ComplexField(t, "valueType"), minf = ComplexField(t, "min"), maxf = ComplexField(t, "max");
            // The name is parsed back into ComplexValueType. The int casts drop the fraction
            // toward zero, so 2.9 is written as 2.
            vtf.SetValue(inst, Enum.Parse(typeof(ComplexValueType), v.ValueType));
            if (integer) { minf.SetValue(inst, (int)v.Min); maxf.SetValue(inst, (int)v.Max); }
            else { minf.SetValue(inst, (float)v.Min); maxf.SetValue(inst, (float)v.Max); }
        }

        private static FieldInfo ComplexField(Type t, string name)
        {
            // GetField without binding flags finds only public members, so these three fields must
            // be public on the complex type.
            return t.GetField(name) ?? throw RpcException.Internal(GameReflection.MissingMessage(t, name));
        }

        private static void GrowChoices(ModSystem.Logic.BoardPopupAction popup, int count)
        {
            // Only appends default choices until the list reaches count, and never removes any. A
            // count at or below the current length changes nothing.
            var list = ActionModel.PopupChoices(popup);
            while (list.Count < count)
                list.Add(new ModSystem.Logic.InteractionPopupChoice());
        }

        // Whole-list editing of m_choices (element i = choice i; null keeps
        // a choice as is). Each element is a flat patch; its cost is checked
        // after all of its fields are read.
        private static void PrepareChoices(ModSystem.Logic.BoardPopupAction popup, JToken value,
            ReferenceResolver refs, ParamPlan plan, ParamRule rule)
        {
            // rule is used here only for its Subfields list in error messages.
            if (!(value is JArray arr))
                throw RpcException.InvalidParams("'m_choices': expected an array of choice patches ("
                    + string.Join(", ", rule.Subfields) + "); element i updates choice i, null leaves it unchanged");
            // Rank guarantees that a patched m_choiceCount was prepared first, so its planned
            // value wins over the live count. For example, a count of 2 with 3 elements is
            // rejected.
            int count = plan.Final.TryGetValue("m_choiceCount", out object cv)
                ? (int)cv : ActionModel.PopupChoiceCount(popup);
            if (arr.Count > count)
                throw RpcException.InvalidParams("'m_choices': " + arr.Count + " elements, but the popup shows "
                    + count + " choice" + (count == 1 ? "" : "s") + " (set m_choiceCount first, 0..4)");
            var live = ActionModel.PopupChoices(popup);
            var perChoice = new List<Action<ModSystem.Logic.InteractionPopupChoice>>();
            for (int i = 0; i < arr.Count; i++)
            {
                string path = "m_choices[" + i + "]";
                if (arr[i].Type == JTokenType.Null)
                {
                    perChoice.Add(null); // null leaves the choice untouched
                    continue;
                }
                if (!(arr[i] is JObject fields))
                    throw RpcException.InvalidParams("'" + path + "': expected an object or null");
                // current is null for indices beyond the live list; those choices only come into
                // existence when the write grows the list.
                var current = i < live.Count ? live[i] : null;
                // Tracks the cost type this choice will have after the patch, starting from the
                // current one, so the cost clamp uses the final type.
                string desiredType = current?.CostType.ToString() ?? "None";
                var sets = new List<Action<ModSystem.Logic.InteractionPopupChoice>>();
                decimal? costAmount = null;
                foreach (JProperty p in fields.Properties())
                {
                    string sub = path + "." + p.Name;
                    switch (p.Name)
                    {
                        case "m_buttonText":
                        case "buttonText":
                        {
                            string s = (string)BuildPlain(typeof(string), p.Value, null, sub, refs, plan);
                            sets.Add(ch => ch.ChoiceLabel = s);
                            break;
                        }
                        case "m_costType":
                        case "costType":
                        {
                            var ct = (ModSystem.Logic.InteractionCostType)BuildPlain(
                                typeof(ModSystem.Logic.InteractionCostType), p.Value, null, sub, refs, plan);
                            desiredType = ct.ToString();
                            sets.Add(ch => ch.CostType = ct);
                            break;
                        }
                        case "m_costAmount":
                        case "costAmount":
                        {
                            // The amount is only parsed here; it is clamped and queued after all
                            // of this choice's fields are read, because the clamp depends on the
                            // final cost type.
                            var pv = ValueParser.Parse(p.Value, ValueBuilder.Describe(typeof(int)), sub);
                            costAmount = ((PInteger)pv).Value;
                            break;
                        }
                        case "itemCostType":
                        case "m_itemCostType":
                        {
                            var it = (Items)BuildPlain(typeof(Items), p.Value, null, sub, refs, plan);
                            sets.Add(ch => ch.ItemCostType = it);
                            break;
                        }
                        case "m_choiceIconReference":
                        case "choiceIconReference":
                        {
                            var pr = (PRef)ValueParser.Parse(p.Value,
                                ValueTypeDesc.Reference("Texture2D"), sub);
                            var tex = (UnityEngine.Texture2D)ResolveRegistered(pr.Guid,
                                typeof(UnityEngine.Texture2D), refs, sub);
                            sets.Add(ch => ch.ChoiceIcon = tex);
                            break;
                        }
                        default:
                            throw RpcException.InvalidParams("'" + sub + "': not editable through m_choices (editable: "
                                + string.Join(", ", rule.Subfields) + "; edit the choice's actions with path ["
                                + "{action, choice: " + i + "}])");
                    }
                }
                // The amount is the patched value, else the current amount, else 0. For example,
                // changing only costType on a choice with amount 10 re-clamps 10 against the new
                // type.
                decimal amount = costAmount ?? current?.CostAmount ?? 0;
                // Without an amount in the patch and without a type change, the stored amount is
                // left as it is.
                if (costAmount != null || desiredType != (current?.CostType.ToString() ?? "None"))
                {
                    decimal finalAmount = ActionParamRules.ClampChoiceCost(desiredType, amount, out bool clamped);
                    if (clamped) plan.Clamped.Add(path + ".m_costAmount");
                    sets.Add(ch => ch.CostAmount = (int)finalAmount);
                }
                // Setters run in the order the properties appear in the patch object.
                perChoice.Add(ch => { foreach (var s in sets) s(ch); });
            }
            plan.Final["m_choices"] = arr.Count; // informational: list length after writes
            plan.Writes.Add(new ParamWrite
            {
                Name = "m_choices",
                Apply = () =>
                {
                    // The list is grown to cover every patched index before indexing. A null entry
                    // skips its choice, so that choice keeps its current values.
                    GrowChoices(popup, arr.Count);
                    var all = ActionModel.PopupChoices(popup);
                    for (int i = 0; i < perChoice.Count; i++)
                        perChoice[i]?.Invoke(all[i]);
                },
            });
        }

        // Cross-field consistency checks that need the whole plan.
        private static void CrossChecks(object owner, ParamPlan plan)
        {
            // Editor form visibility (EditorPage.OpenPage): with no prefab
            // set, both child indices must stay None; with one set they
            // must be legal children and not the same child.
            if (owner is ModSystem.Logic.SetPlayerVisualAction pv)
            {
                // A patched prefab wins over the live one; a cleared prefab becomes null and
                // counts as no prefab.
                PummelPrefab prefab = plan.Final.TryGetValue("m_prefab", out object pp)
                    ? pp as PummelPrefab : pv.Prefab;
                UnityEngine.GameObject go = prefab?.PrefabObject;
                bool noPrefab = go == null;
                if (noPrefab && plan.Final.ContainsKey("m_recolorPrefabUsingPlayerColor"))
                    throw RpcException.InvalidParams("'m_recolorPrefabUsingPlayerColor': editable only while a prefab is set (m_prefab)");
                int children = go != null ? go.transform.childCount : 0;
                // Effective indices combine patched and live values, so the same-child test below
                // also catches a patch that changes only one index.
                int look = plan.Final.TryGetValue("m_verticalLookTargetChildIndex", out object lv) ? (int)lv
                         : (int)GameReflection.GetField(pv, "m_verticalLookTargetChildIndex");
                int rot = plan.Final.TryGetValue("m_movementRotationTargetChildIndex", out object rv) ? (int)rv
                        : (int)GameReflection.GetField(pv, "m_movementRotationTargetChildIndex");
                foreach (string n in new[] { "m_verticalLookTargetChildIndex", "m_movementRotationTargetChildIndex" })
                {
                    // Only indices present in the patch are range-checked. With 3 root children,
                    // -1 through 2 are accepted.
                    if (!plan.Final.TryGetValue(n, out object v)) continue;
                    int idx = (int)v;
                    if (noPrefab && idx != -1)
                        throw RpcException.InvalidParams("'" + n + "': editable only while a prefab is set (m_prefab); only -1 (None) is allowed");
                    if (idx < -1 || idx >= children)
                        throw RpcException.InvalidParams("'" + n + "': must be -1 (None) or a child index 0.."
                            + (children - 1) + " of the prefab's root object");
                }
                // The check runs only when at least one index is in the patch; -1 (None) may
                // appear on both sides.
                if (look == rot && look != -1 && (plan.Final.ContainsKey("m_verticalLookTargetChildIndex")
                                               || plan.Final.ContainsKey("m_movementRotationTargetChildIndex")))
                    throw RpcException.InvalidParams("'m_verticalLookTargetChildIndex' and 'm_movementRotationTargetChildIndex' cannot be the same child (the editor resets the other to None)");
            }

            // Close-button invariant (EditorPage.OnChoiceValueChanged): a
            // popup with only costly choices forces the close button on.
            if (owner is ModSystem.Logic.BoardPopupAction popup
                && plan.Final.ContainsKey("m_showCloseButton"))
            {
                var method = typeof(ModSystem.Logic.BoardPopupAction).GetMethod("HasACostlessChoice",
                    Inst);
                // HasACostlessChoice is evaluated on the popup as it is now, before any write from
                // this plan runs. While it returns false, any value given for m_showCloseButton is
                // refused.
                if (method != null && !(bool)method.Invoke(popup, null))
                    throw RpcException.InvalidParams("'m_showCloseButton': the editor forces the close button on (checkbox disabled) while every shown choice has a cost");
            }
        }
    }
}
