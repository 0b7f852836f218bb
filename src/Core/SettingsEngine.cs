/*
 * Plans and describes writes to one section of mod settings. Plan resolves each requested field
 * and parses it for its kind, clamps numbers and centred rects to the editor's limits, and refuses
 * fields the editor would hide or controller values a guard forbids. It then adds implied
 * companion writes and sorts the result into the section's field order. Every refusal throws an
 * RpcException before a plan is returned, so the caller gets a whole plan or nothing. On the read
 * side, SectionListJson, FieldJson and SectionValuesJson render live values through ToJson and
 * ShapeText. PlanContext lets rules see requested values layered over live state, while
 * ReadContext sees live state only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The Mod Settings inspector — get_mod_settings / set_mod_settings. Pure: it plans
    /// against an ISettingsState and the real sections, so the whole contract is testable
    /// with fakes.
    /// </summary>
    public static class SettingsEngine
    {
        /// <summary>
        /// Caps the properties in one values object. A request with 129 fields is refused before
        /// any name is resolved.
        /// </summary>
        public const int MaxFields = 128;

        /// <summary>Plans a set against a section given the USER's values, or throws to
        /// apply nothing.</summary>
        public static SettingsPlan Plan(SettingsSection section, JObject values, ISettingsState state)
        {
            // The section is checked first because the next message reads section.Name.
            if (section == null) throw new ArgumentNullException("section");
            // A null values object and an empty one are both refused, so a plan always carries at
            // least one explicit assignment.
            if (values == null || values.Count == 0)
                throw RpcException.InvalidParams("'values' must contain at least one field of section '" + section.Name + "'");
            if (values.Count > MaxFields)
                throw RpcException.InvalidParams("'values' has more than " + MaxFields + " fields");

            // 1 every name resolves; duplicates and read-only fields refuse
            // 2 every requested value parses (or the whole plan fails)
            // 3 limits clamp; each clamp reports
            // 4 fields the editor hides and guarded values refuse
            // 5 derived writes
            var assigned = new Dictionary<ModSettingField, object>();
            // Both dictionaries are keyed by the resolved field object rather than the JSON key.
            // Two keys that Find maps to the same field therefore collide in the duplicate check
            // below.
            var requested = new Dictionary<ModSettingField, JToken>();
            foreach (var pair in values.Properties())
            {
                // A name that fails to resolve refuses the whole call, with a message built by
                // UnknownFieldMessage.
                var field = section.Find(pair.Name);
                if (field == null) throw RpcException.InvalidParams(UnknownFieldMessage(section, pair.Name));
                if (assigned.ContainsKey(field))
                    throw RpcException.InvalidParams("field '" + field.Name + "' is given twice (names are matched case-insensitively)");
                if (!field.Writable)
                    throw RpcException.InvalidParams("'" + field.Name + "' of section '" + section.Name + "' is read-only: " + field.ReadOnlyReason + "; nothing was changed");
                // Parsing happens inside this loop, so the first unparsable value throws before
                // anything is planned. The error path uses the field's own name, not the key as
                // typed.
                assigned[field] = ParseValue(field, pair.Value, "values." + field.Name, state);
                requested[field] = pair.Value.DeepClone();
            }
            // The context holds the same dictionary, not a copy. Values clamped in the next loop
            // are therefore what the Shown and guard checks see.
            var ctx = new PlanContext(section, state, assigned);
            var plan = new SettingsPlan { Section = section };

            // one pass over the fields in the section's order: limits clamp and every
            // adjustment reports
            foreach (var field in section.Fields.Where(assigned.ContainsKey).ToList())
            {
                // The clamped value replaces the parsed one, so later checks and the final
                // assignment use the clamped number.
                assigned[field] = ApplyLimits(field, assigned[field], requested[field], ctx, state, plan.Clamped);
            }

            // a field the editor does not show in the planned state is refused
            foreach (var field in section.Fields.Where(assigned.ContainsKey))
            {
                // A field with no Shown rule counts as always visible.
                if (field.Shown == null) continue;
                bool? shown = field.Shown.Evaluate(ctx);
                // Only a definite false refuses. An unknown (null) evaluation lets the write
                // through.
                if (shown == false)
                    throw RpcException.InvalidParams("'" + field.Name + "' is only shown by the editor while " + field.Shown.Describe()
                        + InspectorRules.DescribeState(field.Shown, ctx)
                        + "; set the controlling field first (or in the same call); nothing was changed");
            }
            // guarded values: only checked when the controller itself is being set
            foreach (var guard in section.Guards)
            {
                // A guard fires only when its controller is set in this call to a string equal to
                // guard.Value, ignoring case. Example: the controller is assigned "circle" and
                // guard.Value is "Circle", so Require is evaluated.
                var controller = section.Find(guard.Field);
                object ctl;
                if (controller != null && assigned.TryGetValue(controller, out ctl) && ctl is string text
                    && string.Equals(text, guard.Value, StringComparison.OrdinalIgnoreCase))
                {
                    bool? needed = guard.Require.Evaluate(ctx);
                    // Unlike the Shown check, anything but true refuses here, including an unknown
                    // result.
                    if (needed != true)
                        throw RpcException.InvalidParams("'" + controller.Name + "' = " + guard.Value + ": " + guard.Message + "; nothing was changed");
                }
            }

            // Explicit assignments are added with their clamped values before the implied pass,
            // which may replace them.
            foreach (var field in section.Fields.Where(assigned.ContainsKey))
                plan.Assignments.Add(new SettingsAssignment { Field = field, Value = assigned[field] });

            // 5 derived writes, in the section's declared order
            foreach (var rule in section.Implied)
            {
                // A rule whose trigger or target does not resolve is skipped. So is a rule whose
                // trigger is absent from assigned.
                var trigger = section.Find(rule.TriggerField);
                var target = section.Find(rule.Field);
                object triggerValue;
                // assigned also gains the targets of earlier rules (see below), so a later rule
                // can be triggered by an earlier rule's write. The order of section.Implied
                // therefore matters.
                if (trigger == null || target == null || !assigned.TryGetValue(trigger, out triggerValue)) continue;
                string text = triggerValue as string;
                // Only string trigger values listed in TriggerValues match, compared exactly by
                // Array.IndexOf. Enum fields are stored as their canonical names, which keeps this
                // comparison meaningful.
                if (rule.TriggerValues != null && (text == null || Array.IndexOf(rule.TriggerValues, text) < 0)) continue;
                // With OnChangeOnly, re-sending the value the game already holds implies nothing.
                if (rule.OnChangeOnly && ValuesEqual(trigger, triggerValue, state.Current(trigger))) continue;
                // With ExplicitWins, a value the user gave for the target stays. Otherwise the
                // implied value overrides it.
                if (rule.ExplicitWins && assigned.ContainsKey(target)) continue;
                // the companion's value may depend on which state the controller is in
                object implied = rule.ValueByTrigger != null && text != null && rule.ValueByTrigger.TryGetValue(text, out var byTrigger)
                    ? byTrigger : rule.Value;
                if (implied == null) continue;  // no value for this state: leave the target alone

                // Numeric targets get doubles, matching how ParseBase stores Int and Float.
                // Example: an implied int 5 becomes 5.0.
                object coerced = target.Kind == SettingKind.Float || target.Kind == SettingKind.Int
                    ? Convert.ToDouble(implied, CultureInfo.InvariantCulture) : implied;
                // An implied value equal to the live one is dropped, but only if the user did not
                // set the target. If the user did, the implied value must still replace theirs.
                if (!assigned.ContainsKey(target) && ValuesEqual(target, coerced, state.Current(target))) continue;
                // Any earlier entry for the target, explicit or implied, is removed so each field
                // appears once. The last matching rule wins.
                plan.Assignments.RemoveAll(a => ReferenceEquals(a.Field, target));
                plan.Assignments.Add(new SettingsAssignment { Field = target, Value = coerced, Implied = true, Why = rule.Why });
                // Recording the write lets later rules trigger on it.
                assigned[target] = coerced;
            }

            // in the section's field order
            plan.Assignments.Sort((a, b) => section.Fields.IndexOf(a.Field).CompareTo(section.Fields.IndexOf(b.Field)));
            return plan;
        }

        /// <summary>
        /// Builds the refusal for a name Find did not resolve.
        /// </summary>
        static string UnknownFieldMessage(SettingsSection section, string name)
        {
            // a known name the editor hides gets its own message
            if (section.HiddenNames.Any(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase)))
                return "'" + name + "' has no control in the editor's " + section.Title + " window; the plugin only writes what the editor's UI offers (not shown: "
                    + string.Join(", ", section.HiddenNames) + ")";
            // At most 60 writable names are listed. The ", ..." marker below is added when there
            // are more.
            var offered = string.Join(", ", section.Fields.Where(f => f.Writable).Select(f => f.Name).Take(60).ToArray());
            return "unknown field '" + name + "' in section '" + section.Name + "'; writable fields: " + offered
                + (section.Fields.Count(f => f.Writable) > 60 ? ", ..." : "") + " (list_mod_settings shows them all)";
        }

        /// <summary>
        /// Maps a field kind to the type description ValueParser parses against. Kinds not listed
        /// here, such as Preset, return null, and ParseBase handles Preset without calling it.
        /// </summary>
        static ValueTypeDesc DescOf(ModSettingField f)
        {
            switch (f.Kind)
            {
                case SettingKind.Bool: return ValueTypeDesc.Simple(ValueKind.Bool, "bool");
                // Int is described with the full int range. The field's own Min/Max are applied
                // later, in ApplyLimits.
                case SettingKind.Int: return ValueTypeDesc.Integer("int", int.MinValue, int.MaxValue);
                case SettingKind.Float: return ValueTypeDesc.Simple(ValueKind.Float, "float");
                case SettingKind.String: return ValueTypeDesc.Simple(ValueKind.String, "string");
                case SettingKind.Enum:
                case SettingKind.NamedInt: return ValueTypeDesc.Enum(f.Name, f.EnumNames, f.EnumValues, false);
                case SettingKind.Flags: return ValueTypeDesc.Enum(f.Name, f.EnumNames, f.EnumValues, true);
                case SettingKind.Vector2: return ValueTypeDesc.Simple(ValueKind.Vector2, "vector2");
                case SettingKind.Vector3: return ValueTypeDesc.Simple(ValueKind.Vector3, "vector3");
                case SettingKind.Rect: return ValueTypeDesc.Simple(ValueKind.Rect, "rect");
                case SettingKind.Color: return ValueTypeDesc.Simple(ValueKind.Color, "color");
                // An asset reference is described by the first listed asset type, or by "asset"
                // when none are listed.
                case SettingKind.Asset: return ValueTypeDesc.Reference(f.AssetTypes != null && f.AssetTypes.Length > 0 ? f.AssetTypes[0] : "asset");
                default: return null;
            }
        }

        /// <summary>Parses one value token per the field's kind. ValueParser for the
        /// shapes it already understands; the editor's own representations for the rest.</summary>
        public static object ParseValue(ModSettingField f, JToken token, string path, ISettingsState state)
        {
            // A param field wraps its base value in a ParamValue that carries the override flag.
            return f.IsParam ? ParseParam(f, token, path, state) : ParseBase(f, token, path, state);
        }

        static object ParseParam(ModSettingField f, JToken token, string path, ISettingsState state)
        {
            // A param refuses JSON null outright. Clearing is expressed as {override: false}.
            if (token == null || token.Type == JTokenType.Null)
                throw RpcException.InvalidParams("'" + path + "': a parameter needs a value or {override: false} (null is not accepted)");
            var obj = token as JObject;
            // An object counts as the structural form only if it has "value" or "override". Any
            // other object, such as {x, y} for a vector, falls through as a bare value.
            bool structural = obj != null && (obj.ContainsKey("value") || obj.ContainsKey("override"));
            if (structural)
            {
                // In the structural form, any other key is refused. Example: {value: 1, x: 2} is
                // refused.
                foreach (var pair in obj.Properties())
                    if (pair.Name != "value" && pair.Name != "override")
                        throw RpcException.InvalidParams("'" + path + "': unexpected key '" + pair.Name + "'; a parameter is {value?, override?}");
                var pv = new ParamValue();
                var o = obj["override"];
                if (o != null)
                {
                    if (o.Type != JTokenType.Boolean) throw RpcException.InvalidParams("'" + path + ".override': expected a boolean");
                    pv.Override = (bool)o;
                }
                var v = obj["value"];
                if (v != null) pv.Value = ParseBase(f, v, path + ".value", state);
                // Refuses an object whose value parsed to null while no override was given.
                if (pv.Value == null && !pv.Override.HasValue)
                    throw RpcException.InvalidParams("'" + path + "': give value and/or override");
                // a bare {override:false} switches it off and keeps the stored number;
                // a value without override switches it on
                if (pv.Value != null && !pv.Override.HasValue) pv.Override = true;
                return pv;
            }
            // a bare value: switching it on
            return new ParamValue { Value = ParseBase(f, token, path, state), Override = true };
        }

        static object ParseBase(ModSettingField f, JToken token, string path, ISettingsState state)
        {
            // A missing token reaches ValueParser as JSON null rather than a C# null.
            token = token ?? JValue.CreateNull();
            switch (f.Kind)
            {
                case SettingKind.Bool: return ((PBool)ValueParser.Parse(token, DescOf(f), path)).Value;
                // Ints are stored as doubles like floats, so clamping and ValuesEqual treat both
                // kinds alike. Example: 7 becomes 7.0.
                case SettingKind.Int: return (double)((PInteger)ValueParser.Parse(token, DescOf(f), path)).Value;
                // The round trip through float stores exactly what the game's float will hold.
                // Example: 0.1 becomes 0.10000000149011612.
                case SettingKind.Float: return (double)(float)((PNumber)ValueParser.Parse(token, DescOf(f), path)).Value;
                case SettingKind.String: return ((PString)ValueParser.Parse(token, DescOf(f), path)).Value;
                case SettingKind.Enum:
                case SettingKind.NamedInt:
                {
                    // The parsed number is mapped back to its name through the matching EnumNames
                    // index. The plan stores names, not numbers.
                    long v = ((PEnum)ValueParser.Parse(token, DescOf(f), path)).Value;
                    int idx = Array.IndexOf(f.EnumValues, v);
                    string name = f.EnumNames[idx];
                    // the editor may offer only a subset of the underlying enum: an
                    // unoffered value is refused here too
                    var offered = f.OfferedNames;
                    // A null OfferedNames means every name is offered. Otherwise the canonical
                    // name must appear in it.
                    if (offered != null && Array.IndexOf(offered, name) < 0)
                        throw RpcException.InvalidParams("'" + path + "': the editor does not offer " + name
                            + " for " + f.Name + " (offered: " + string.Join(", ", offered) + ")");
                    return name;
                }
                case SettingKind.Flags:
                {
                    // an array of names is joined; an empty string or the single name
                    // "None" is the empty set
                    if (token.Type == JTokenType.Array && token.All(t => t.Type == JTokenType.String))
                        token = new JValue(string.Join(",", token.Select(t => (string)t).ToArray()));
                    if (token.Type == JTokenType.String)
                    {
                        string raw = ((string)token).Trim();
                        // An empty string and "None" (any case) become mask 0, the empty set.
                        if (raw.Length == 0 || string.Equals(raw, "None", StringComparison.OrdinalIgnoreCase))
                            token = new JValue(0L);
                    }
                    // The mask is split back into names. Each enum value sharing any bit with the
                    // mask contributes its name. Example: with values 1 and 2, mask 3 yields both
                    // names. A member whose value is 0 never matches.
                    long mask = ((PEnum)ValueParser.Parse(token, DescOf(f), path)).Value;
                    var names = new List<string>();
                    for (int i = 0; i < f.EnumValues.Length; i++)
                        if ((mask & f.EnumValues[i]) != 0) names.Add(f.EnumNames[i]);
                    return names.ToArray();
                }
                case SettingKind.Vector2:
                case SettingKind.Vector3:
                case SettingKind.Rect:
                case SettingKind.Color:
                {
                    // Vectors, rects and colours are kept as double arrays, one element per
                    // component.
                    var p = (PFloats)ValueParser.Parse(token, DescOf(f), path);
                    return p.Values.Select(x => (double)x).ToArray();
                }
                case SettingKind.Asset:
                {
                    var r = (PRef)ValueParser.Parse(token, DescOf(f), path);
                    // A null guid clears the reference and skips CheckAsset. CheckAsset returns a
                    // reason to refuse, or null to accept.
                    if (r.Guid != null)
                    {
                        string why = state.CheckAsset(f, r.Guid);
                        if (why != null) throw RpcException.InvalidParams("'" + path + "': " + why);
                    }
                    return new AssetValue { Guid = r.Guid };
                }
                case SettingKind.Preset:
                {
                    // Presets bypass ValueParser and accept only a string.
                    if (token.Type != JTokenType.String) throw RpcException.InvalidParams("'" + path + "': expected a preset name (string)");
                    string text = ((string)token).Trim();
                    var names = state.PresetNames(f);
                    // An unreadable or empty preset list is an internal error, not a parameter
                    // error.
                    if (names == null || names.Count == 0)
                        throw RpcException.Internal("the editor's preset list could not be read; nothing was changed");
                    // exact match first, then the first case-insensitive match
                    string pick = names.FirstOrDefault(n => string.Equals(n, text, StringComparison.Ordinal))
                        ?? names.FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                    if (pick == null)
                        throw RpcException.InvalidParams("'" + path + "': '" + Shorten(text)
                            + "' is not a preset of the editor; choose one of: " + string.Join(", ", names.ToArray()));
                    return pick;
                }
                default:
                    // Every other kind, such as AssetList or Trigger, cannot be written.
                    throw RpcException.InvalidParams("'" + path + "': values of this type cannot be written");
            }
        }

        /// <summary>
        /// Example: a 100-character string comes back as its first 60 characters plus "...".
        /// </summary>
        static string Shorten(string s) => s.Length <= 60 ? s : s.Substring(0, 60) + "...";

        // every game limit is a float, so the honest figure is what the float holds
        static double Round(double d) => (float)d;

        /// <summary>Clamps numbers and centred rects to the editor's limits and reports
        /// each clamp.</summary>
        static object ApplyLimits(ModSettingField f, object value, JToken requested,
            PlanContext ctx, ISettingsState state, List<SettingsClamp> report)
        {
            // For a param, only the inner value is clamped. Its override is carried over when it
            // is re-wrapped below.
            var pv = value as ParamValue;
            var inner = pv != null ? pv.Value : value;
            // An override-only param has nothing to clamp.
            if (inner == null) return value;
            object result = inner;
            if (inner is double && (f.Kind == SettingKind.Float || f.Kind == SettingKind.Int))
            {
                double d = (double)inner;
                double? lo = f.Min, hi = f.Max;
                // the game's Range attribute, read live, replaces the declared limits
                if (f.RangeFromAttribute && state.TryGetLimits(f, out var a, out var b)) { lo = a; hi = b; }
                double n = d;
                // A missing bound leaves that side unclamped.
                if (lo.HasValue && n < lo.Value) n = lo.Value;
                if (hi.HasValue && n > hi.Value) n = hi.Value;
                // settle on the float image — a difference the float cannot represent is
                // not reported as a clamp
                n = Round(n);
                // Example: 150 with a maximum of 100 reports Requested 150 and Applied 100. A
                // float value inside the range already went through float in ParseBase, so it
                // comes back unchanged and reports nothing.
                if (Math.Abs(n - d) > 1e-9)
                    report.Add(new SettingsClamp { Field = f.Name, Requested = Num(f, d), Applied = Num(f, n), Min = lo, Max = hi,
                        Reason = "the editor limits this value to this range" });
                result = n;
            }
            else if (inner is double[] rect && f.Kind == SettingKind.Rect && f.Special != SettingSpecial.None)
            {
                // The shape is read through the plan context, so a Circle set in this same call
                // counts. The comparison is exact, which matches the canonical enum name.
                bool circle = f.Special == SettingSpecial.RectCenteredCircleAware
                    && ctx.Get("topDownCameraFollowAllType") as string == "Circle";
                var clamped = CenterClamp(rect, circle);
                // The comparison is against the request rounded to float, so float rounding alone
                // is not reported.
                if (clamped.SequenceEqual(rect.Select(Round)) == false)
                    report.Add(new SettingsClamp { Field = f.Name, Requested = ToJson(f, rect), Applied = ToJson(f, clamped),
                        Min = 0, Max = 2000,
                        Reason = circle ? "size 0..2000, centre within +-(1000 - half size), height = width for the Circle shape"
                                        : "size 0..2000, centre within +-(1000 - half size)" });
                result = clamped;
            }
            return pv != null ? new ParamValue { Value = result, Override = pv.Override } : result;
        }

        /// <summary>
        /// Formats a number for a clamp report: Int as a whole number, anything else as its float
        /// image.
        /// </summary>
        static JToken Num(ModSettingField f, double d) =>
            f.Kind == SettingKind.Int ? new JValue((long)Math.Round(d)) : new JValue(Clean(d));

        /// <summary>Keep-it-on-screen clamp: the size in 0..2000, height = width for a
        /// circle shape, and the centre within +-(1000 - half the size).</summary>
        public static double[] CenterClamp(double[] rect, bool circle)
        {
            // The rect is turned into a centre and a size. The size is clamped first, then the
            // centre is kept within +-(1000 - half size).
            double w = rect[2], h = rect[3];
            double cx = rect[0] + 0.5 * w, cy = rect[1] + 0.5 * h;
            double sx = Math.Min(2000.0, Math.Max(0.0, w));
            // Example: {x 900, y 0, width 400, height 100} gives centre (1100, 50). The x centre
            // is clamped to 800, giving {600, 0, 400, 100}. For a circle, the height takes the
            // clamped width, but cy was computed from the original height.
            double sy = circle ? sx : Math.Min(2000.0, Math.Max(0.0, h));
            cx = Math.Min(1000.0 - sx / 2, Math.Max(-1000.0 + sx / 2, cx));
            cy = Math.Min(1000.0 - sy / 2, Math.Max(-1000.0 + sy / 2, cy));
            // Each output goes through float, matching what the game stores.
            return new[] { Round(cx - 0.5 * sx), Round(cy - 0.5 * sy), Round(sx), Round(sy) };
        }

        /// <summary>Tolerant equality of two setting values.</summary>
        public static bool ValuesEqual(ModSettingField f, object a, object b)
        {
            // Null equals only null.
            if (a == null || b == null) return a == null && b == null;
            if (a is ParamValue va && b is ParamValue vb)
                return ValuesEqual(f, va.Value, vb.Value) && va.Override == vb.Override;
            if (a is string[] sa && b is string[] sb)
                return sa.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(sb.OrderBy(x => x, StringComparer.Ordinal));
            if (a is double[] da && b is double[] db)
                return da.Length == db.Length && da.Zip(db, (x, y) => Math.Abs(x - y) < 1e-6).All(x => x);
            if (a is double xa && b is double xb) return Math.Abs(xa - xb) < 1e-6;
            if (a is AssetValue aa && b is AssetValue ab)
                return string.Equals(aa.Guid, ab.Guid, StringComparison.OrdinalIgnoreCase);
            // Everything else, such as bools and names, uses Equals, so strings compare ordinally
            // and case-sensitively.
            return a.Equals(b);
        }

        // report the value the float actually holds, not the double formatting of a float
        static double Clean(double d) => double.Parse(((float)d).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

        /// <summary>Value --> the UI's own JSON shape (what get_mod_settings shows).</summary>
        public static JToken ToJson(ModSettingField f, object v)
        {
            // Null becomes JSON null.
            if (v == null) return JValue.CreateNull();
            if (v is ParamValue pv)
                return new JObject
                {
                    ["value"] = pv.Value == null ? JValue.CreateNull() : ToJson(f, pv.Value),
                    ["override"] = pv.Override ?? false,
                };
            switch (v)
            {
                case bool b: return new JValue(b);
                case string s: return new JValue(s);
                // Flags are shown as one comma-and-space string, such as "Timer, ObtainPoints".
                case string[] names: return new JValue(string.Join(", ", names));
                case AssetValue av:
                    if (av.Guid == null) return JValue.CreateNull();
                    // The asset's attached Info is preferred. Otherwise only the guid is shown.
                    return av.Info != null ? av.Info : new JObject { ["guid"] = av.Guid };
                case double d:
                    return f.Kind == SettingKind.Int ? new JValue((long)Math.Round(d)) : new JValue(Clean(d));
                case double[] vec:
                {
                    // Keys are chosen by kind, with anything else getting x, y, z. The loop stops
                    // at the shorter of the keys and the values, so a three-element colour yields
                    // r, g, b.
                    var keys = f.Kind == SettingKind.Rect ? new[] { "x", "y", "width", "height" }
                        : f.Kind == SettingKind.Color ? new[] { "r", "g", "b", "a" }
                        : f.Kind == SettingKind.Vector2 ? new[] { "x", "y" } : new[] { "x", "y", "z" };
                    var o = new JObject();
                    for (int i = 0; i < keys.Length && i < vec.Length; i++) o[keys[i]] = new JValue(Clean(vec[i]));
                    return o;
                }
                // An asset list renders each element the same way as a single asset.
                case List<AssetValue> list:
                    return new JArray(list.Select(x => ToJson(f, x)).ToArray());
                default:
                    return new JValue(v.ToString());
            }
        }

        /// <summary>The field's type name.</summary>
        public static string TypeText(ModSettingField f) => SettingsRules.TypeName(f);

        /// <summary>
        /// Describes the input shape a setter accepts for each kind. The default branch covers
        /// Preset and any kind not listed.
        /// </summary>
        public static string ShapeText(ModSettingField f)
        {
            string shape;
            switch (f.Kind)
            {
                case SettingKind.Bool: shape = "true | false"; break;
                case SettingKind.Int: shape = "integer"; break;
                case SettingKind.Float: shape = "number"; break;
                case SettingKind.String: shape = "string"; break;
                case SettingKind.Enum:
                case SettingKind.NamedInt:
                    shape = "one of " + string.Join(" | ", f.OfferedNames ?? new string[0])
                        + " (case-insensitive; the numbers of the values also work)"; break;
                case SettingKind.Flags:
                    shape = "flag names joined by ',' (\"Timer, ObtainPoints\") or an array of names; \"\" = none; names: "
                        + string.Join(", ", f.EnumNames ?? new string[0]); break;
                case SettingKind.Vector2: shape = "{x, y}"; break;
                case SettingKind.Vector3: shape = "{x, y, z}"; break;
                case SettingKind.Rect: shape = "{x, y, width, height}"; break;
                case SettingKind.Color: shape = "{r, g, b, a?} floats 0-1 (a defaults to 1)"; break;
                case SettingKind.Asset: shape = "null, a guid string or {guid}"; break;
                case SettingKind.AssetList: shape = "array of {guid, name, ...} | null"; break;
                case SettingKind.Trigger: shape = "read-only action trigger (get_action_graph scope playerSettings)"; break;
                default: shape = "preset name"; break;
            }
            // A param accepts either the structural form or a bare value, matching ParseParam.
            return f.IsParam ? "{value: " + shape + ", override?: bool} or just the value (= override on)" : shape;
        }

        /// <summary>
        /// Builds one field entry of get_mod_settings, reading live state, presets and limits
        /// through the state.
        /// </summary>
        public static JObject FieldJson(SettingsSection section, ModSettingField f, ISettingsState state, IRuleContext ctx)
        {
            var o = new JObject
            {
                ["name"] = f.Name,
                ["label"] = f.Label,
                ["type"] = TypeText(f),
                ["shape"] = ShapeText(f),
                ["writable"] = f.Writable,
            };
            if (!f.Writable) o["reason"] = f.ReadOnlyReason;
            if (f.NeverShown) o["neverShown"] = true;
            // For a param, the default is always shown as JSON null.
            if (f.HasDefault) o["default"] = ToJson(f, f.IsParam ? null : f.Default);

            object current = null;
            // A live read that throws RpcException shows null instead of failing the whole list.
            // Other exceptions propagate.
            try { current = state.Current(f); } catch (RpcException) { /* live state out of reach: show null */ }
            o["value"] = current == null ? JValue.CreateNull() : ToJson(f, current);

            // whether the editor currently shows the field
            bool? shown = f.Shown != null ? f.Shown.Evaluate(ctx) : null;
            if (f.Shown != null)
            {
                o["shown"] = shown.HasValue ? new JValue(shown.Value) : JValue.CreateNull();
                o["shownWhen"] = f.Shown.Describe();
            }

            // Choices are listed only for writable enum-like fields that have OfferedNames.
            if (f.Writable && (f.Kind == SettingKind.Enum || f.Kind == SettingKind.NamedInt || f.Kind == SettingKind.Flags)
                && f.OfferedNames != null)
                o["choices"] = new JArray(f.OfferedNames);
            if (f.Kind == SettingKind.Preset)
            {
                var presets = state.PresetNames(f);
                // A preset list that cannot be read becomes JSON null.
                o["choices"] = presets != null ? (JToken)new JArray(presets.ToArray()) : JValue.CreateNull();
            }
            if (f.Kind == SettingKind.Asset || f.Kind == SettingKind.AssetList)
                o["assets"] = new JObject
                {
                    ["types"] = new JArray(f.AssetTypes),
                    ["locations"] = f.AssetLocations,
                    ["nullAllowed"] = f.Kind == SettingKind.Asset,
                };

            if (f.HasLimits || f.Special != SettingSpecial.None)
            {
                var limits = new JObject();
                // NaN marks a missing bound so it is left out of the output.
                double lo = f.Min ?? double.NaN, hi = f.Max ?? double.NaN;
                // This is the same live lookup ApplyLimits uses, so the limits shown match the
                // clamps a set applies.
                if (f.RangeFromAttribute && state.TryGetLimits(f, out var a, out var b))
                {
                    lo = a; hi = b;
                    limits["source"] = "the game's Range attribute (read at run time)";
                }
                if (!double.IsNaN(lo)) limits["min"] = Clean(lo);
                if (!double.IsNaN(hi)) limits["max"] = Clean(hi);
                if (f.Special != SettingSpecial.None)
                    limits["rect"] = "width and height 0..2000, centre within +-(1000 - half size)"
                        + (f.Special == SettingSpecial.RectCenteredCircleAware ? "; height = width for Circle" : "");
                limits["applied"] = "values outside are clamped and reported in set_mod_settings.clamped";
                o["limits"] = limits;
            }
            else if (f.IsParam && f.Kind == SettingKind.Float)
                o["limits"] = new JObject { ["note"] = "none (free input in the editor)" };

            if (f.Note != null) o["note"] = f.Note;
            return o;
        }

        /// <summary>A context for READING the section: Get reads the live state (a param
        /// is its value), Derived asks the state.</summary>
        public static IRuleContext ReadOnlyContext(SettingsSection section, ISettingsState state) =>
            new ReadContext(section, state);

        /// <summary>get_mod_settings: the section's live values in the editor's own shapes
        /// plus EVERY field with its type, limits and editor state.</summary>
        public static JObject SectionListJson(SettingsSection section, ISettingsState state)
        {
            // One read context serves every field's Shown evaluation.
            var ctx = ReadOnlyContext(section, state);
            var fields = new JArray();
            foreach (var f in section.Fields) fields.Add(FieldJson(section, f, state, ctx));
            var o = new JObject
            {
                ["name"] = section.Name,
                ["title"] = section.Title,
                ["savedTo"] = section.SavedTo,
                ["note"] = section.Note,
                ["fields"] = fields,
            };
            // what the editor itself hides
            if (section.HiddenNames.Length > 0) o["notShown"] = new JArray(section.HiddenNames);
            // Implied rules are listed by their Why text.
            if (section.Implied.Count > 0)
                o["implied"] = new JArray(section.Implied.Select(i => (object)i.Why).ToArray());
            if (section.Guards.Count > 0)
                o["refused"] = new JArray(section.Guards.Select(g => (object)(g.Field + " = " + g.Value + " unless " + g.Require.Describe())).ToArray());
            // Only the first Preset field's list is shown at section level.
            var preset = section.Fields.FirstOrDefault(f => f.Kind == SettingKind.Preset);
            if (preset != null)
            {
                var names = state.PresetNames(preset);
                o["presets"] = names != null ? (JToken)new JArray(names.ToArray()) : JValue.CreateNull();
            }
            return o;
        }

        /// <summary>The fields' current values in the editor's shapes, skipping fields
        /// omitted from reads.</summary>
        public static JObject SectionValuesJson(SettingsSection section, ISettingsState state)
        {
            var o = new JObject();
            foreach (var f in section.Fields)
            {
                // Fields flagged OmitFromGet are skipped entirely.
                if (f.OmitFromGet) continue;
                object v;
                // Unlike FieldJson, a field whose read throws RpcException is left out rather than
                // shown as null.
                try { v = state.Current(f); } catch (RpcException) { continue; }
                // Null values are omitted, except for Asset fields, where null means no asset is
                // set.
                if (v != null || f.Kind == SettingKind.Asset) o[f.Name] = v == null ? JValue.CreateNull() : ToJson(f, v);
            }
            return o;
        }

        // The context a PLAN makes its decisions in: the user's requested values where they gave
        // one, the live game state everywhere else.
        sealed class PlanContext : IRuleContext
        {
            readonly SettingsSection m_section;
            readonly ISettingsState m_state;
            readonly Dictionary<ModSettingField, object> m_assigned;
            public PlanContext(SettingsSection section, ISettingsState state, Dictionary<ModSettingField, object> assigned)
            {
                m_section = section; m_state = state; m_assigned = assigned;
            }
            public object Get(string property)
            {
                var f = m_section.Find(property);
                // A name the section does not resolve yields the Unknown sentinel rather than
                // null.
                if (f == null) return InspectorRules.Unknown;
                object v;
                if (m_assigned.TryGetValue(f, out v))
                {
                    // a param given only its override reads the saved value
                    var pv = v as ParamValue;
                    // A param given only an override reads its saved number from live state.
                    if (pv != null && pv.Value == null) v = m_state.Current(f);
                }
                else v = m_state.Current(f);
                var p = v as ParamValue;
                // Params are unwrapped so rules compare raw values, not ParamValue objects.
                if (p != null) v = p.Value;
                // A null value becomes Unknown, so rules can tell "no value" apart from a real
                // value.
                return v ?? InspectorRules.Unknown;
            }
            /// <summary>
            /// Derived facts always come from the live state, even while planning.
            /// </summary>
            public bool? Derived(string name) => m_state.Derived(name);
        }

        // The context a READ is judged in: live state everywhere.
        sealed class ReadContext : IRuleContext
        {
            readonly SettingsSection m_section;
            readonly ISettingsState m_state;
            public ReadContext(SettingsSection section, ISettingsState state)
            {
                m_section = section; m_state = state;
            }
            public object Get(string property)
            {
                var f = m_section.Find(property);
                // An unresolved name reads as null and so becomes Unknown, as in PlanContext.
                var v = f == null ? null : m_state.Current(f);
                var p = v as ParamValue;
                if (p != null) v = p.Value;
                return v ?? InspectorRules.Unknown;
            }
            public bool? Derived(string name) => m_state.Derived(name);
        }
    }
}
