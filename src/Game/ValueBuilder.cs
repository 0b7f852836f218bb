/*
 * Maps CLR member types to ValueTypeDesc descriptions, such as a kind, an integer range, enum
 * names and values, or a reason the type cannot be set, and caches one description per type. Build
 * then turns a parsed wire value into a real instance of the member type, recursing through arrays
 * and delegating curves and gradients to helpers. ReferenceResolver turns guid strings into
 * assets, GameObjects, Transforms or components. It lets ReferenceRules.Decide choose the source
 * and checks that the target lies in the same edit context as the owner. Errors carry a path such
 * as "items[2].curve" so callers can point at the failing part of the value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ModSystem.Logic;
using PummelPartyMcp.Core;
using UnityEngine;
using ParticleSystem = UnityEngine.ParticleSystem;

namespace PummelPartyMcp.Game
{
    // Turns a wire value into a game value: static types describe the shape every
    // declared member can hold, and the builder constructs the member value from a
    // value of that type.
    internal static class ValueBuilder
    {
        /// <summary>
        /// The cache is shared across threads. Under contention GetOrAdd can run DescribeUncached
        /// more than once for a type, but only one result is kept.
        /// </summary>
        static readonly ConcurrentDictionary<Type, ValueTypeDesc> s_descs = new ConcurrentDictionary<Type, ValueTypeDesc>();

        /// <summary>
        /// This is the reason reported for any trigger or action type, so users are sent to the
        /// dedicated tools.
        /// </summary>
        public const string TriggerMessage = "triggers and action lists (ModLogicTrigger, ModAction) are edited with the action tools (add_action, set_action, remove_action, move_action; add_trigger, set_trigger, remove_trigger), not with set_property";

        public static ValueTypeDesc Describe(Type t)
        {
            return s_descs.GetOrAdd(t, DescribeUncached);
        }

        static ValueTypeDesc DescribeUncached(Type t)
        {
            var name = ValueConverter.FriendlyTypeName(t);
            if (t == typeof(bool)) { return ValueTypeDesc.Simple(ValueKind.Bool, name); }
            // Bounds are decimals so every integer type fits exactly, from long.MinValue up to
            // ulong.MaxValue; byte, for example, becomes 0..255.
            if (t == typeof(byte)) { return ValueTypeDesc.Integer(name, decimal.Zero, byte.MaxValue); }
            if (t == typeof(sbyte)) { return ValueTypeDesc.Integer(name, sbyte.MinValue, sbyte.MaxValue); }
            if (t == typeof(short)) { return ValueTypeDesc.Integer(name, short.MinValue, short.MaxValue); }
            if (t == typeof(ushort)) { return ValueTypeDesc.Integer(name, decimal.Zero, ushort.MaxValue); }
            if (t == typeof(int)) { return ValueTypeDesc.Integer(name, int.MinValue, int.MaxValue); }
            if (t == typeof(uint)) { return ValueTypeDesc.Integer(name, decimal.Zero, uint.MaxValue); }
            if (t == typeof(long)) { return ValueTypeDesc.Integer(name, long.MinValue, long.MaxValue); }
            if (t == typeof(ulong)) { return ValueTypeDesc.Integer(name, decimal.Zero, ulong.MaxValue); }
            if (t == typeof(float)) { return ValueTypeDesc.Simple(ValueKind.Float, name); }
            if (t == typeof(double)) { return ValueTypeDesc.Simple(ValueKind.Double, name); }
            if (t == typeof(string)) { return ValueTypeDesc.Simple(ValueKind.String, name); }
            // Names and values form parallel arrays in Enum.GetNames order, so two names sharing
            // one value each get their own entry.
            if (t.IsEnum)
            {
                var names = Enum.GetNames(t);
                var values = new long[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    // Each name is parsed back to its boxed value and widened to long, whatever
                    // the enum's underlying type.
                    values[i] = Convert.ToInt64(Enum.Parse(t, names[i]), CultureInfo.InvariantCulture);
                }
                // Only a FlagsAttribute declared on the enum itself marks it as flags, because
                // inheritance is not searched.
                return ValueTypeDesc.Enum(name, names, values, t.IsDefined(typeof(FlagsAttribute), false));
            }
            if (t == typeof(Vector2)) { return ValueTypeDesc.Simple(ValueKind.Vector2, name); }
            if (t == typeof(Vector3)) { return ValueTypeDesc.Simple(ValueKind.Vector3, name); }
            if (t == typeof(Vector4)) { return ValueTypeDesc.Simple(ValueKind.Vector4, name); }
            if (t == typeof(Quaternion)) { return ValueTypeDesc.Simple(ValueKind.Quaternion, name); }
            if (t == typeof(Color)) { return ValueTypeDesc.Simple(ValueKind.Color, name); }
            if (t == typeof(Color32)) { return ValueTypeDesc.Simple(ValueKind.Color32, name); }
            if (t == typeof(Rect)) { return ValueTypeDesc.Simple(ValueKind.Rect, name); }
            if (t == typeof(LayerMask)) { return ValueTypeDesc.Simple(ValueKind.LayerMask, name); }
            if (t == typeof(AnimationCurve)) { return ValueTypeDesc.Simple(ValueKind.AnimationCurve, name); }
            if (t == typeof(Gradient)) { return ValueTypeDesc.Simple(ValueKind.Gradient, name); }
            if (t == typeof(ParticleSystem.MinMaxCurve)) { return ValueTypeDesc.Simple(ValueKind.MinMaxCurve, name); }
            if (t == typeof(ParticleSystem.MinMaxGradient)) { return ValueTypeDesc.Simple(ValueKind.MinMaxGradient, name); }
            // Guid, trigger and action types are checked before the array and reference tests
            // below, so they are reported unsupported even if they would also match those tests.
            if (t == typeof(SerializableGuid))
            {
                return ValueTypeDesc.Unsupported(name, "guid properties are maintained by the editor; set the matching reference property instead (e.g. ItemPrefab instead of ItemPrefabGUID)");
            }
            if (typeof(ModLogicTrigger).IsAssignableFrom(t) || typeof(ModAction).IsAssignableFrom(t))
            {
                return ValueTypeDesc.Unsupported(name, TriggerMessage);
            }
            if (t.IsArray)
            {
                var elem = t.GetElementType();
                // A byte[] is refused outright. Any other array takes its element's description
                // through the cache, so a nested array recurses once per level, and an unsupported
                // element makes the whole array unsupported with the same reason.
                if (elem == typeof(byte))
                {
                    return ValueTypeDesc.Unsupported(name, "binary data cannot be set by the plugin");
                }
                var elemDesc = Describe(elem);
                if (elemDesc.Kind == ValueKind.Unsupported)
                {
                    return ValueTypeDesc.Unsupported(name, elemDesc.UnsupportedReason);
                }
                return ValueTypeDesc.ArrayOf(elemDesc);
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(t) || typeof(ModAsset).IsAssignableFrom(t))
            {
                return ValueTypeDesc.Reference(name);
            }
            return ValueTypeDesc.Unsupported(name, "values of type " + name + " cannot be set by the plugin yet");
        }

        // The value must match the expected type already.
        public static object Build(PValue v, Type t, ReferenceResolver refs, string path)
        {
            // Arrays are handled before the switch. The value is cast to PArray without a check,
            // and each element is built for the element type with an indexed path such as
            // "tags[3]".
            if (t.IsArray)
            {
                var arr = (PArray)v;
                var elem = t.GetElementType();
                var a = Array.CreateInstance(elem, arr.Items.Count);
                for (var i = 0; i < arr.Items.Count; i++)
                {
                    a.SetValue(Build(arr.Items[i], elem, refs, string.Format("{0}[{1}]", path, i)), i);
                }
                return a;
            }
            switch (v)
            {
                case PBool b: return b.Value;
                case PInteger i:
                    // A LayerMask arrives as an integer and is wrapped in the struct. Other
                    // integer targets go through ChangeType, which needs the value to fit t and
                    // converts with the invariant culture.
                    if (t == typeof(LayerMask)) { return new LayerMask { value = (int)i.Value }; }
                    return Convert.ChangeType(i.Value, t, CultureInfo.InvariantCulture);
                // A float target narrows the number; for example, 0.1 becomes the nearest float.
                // Any other target receives the PNumber value unchanged.
                case PNumber n: return t == typeof(float) ? (float)n.Value : (object)n.Value;
                case PString s: return s.Value;
                // ToObject accepts values that have no name, so a combined flags value such as 3
                // is kept as is.
                case PEnum e: return Enum.ToObject(t, e.Value);
                case PFloats f:
                {
                    // Components are read in constructor order: x,y,z,w for vectors and
                    // quaternions, r,g,b,a for Color, and x,y,width,height for Rect.
                    var c = f.Values;
                    if (t == typeof(Vector2)) { return new Vector2(c[0], c[1]); }
                    if (t == typeof(Vector3)) { return new Vector3(c[0], c[1], c[2]); }
                    if (t == typeof(Vector4)) { return new Vector4(c[0], c[1], c[2], c[3]); }
                    if (t == typeof(Quaternion)) { return new Quaternion(c[0], c[1], c[2], c[3]); }
                    if (t == typeof(Color)) { return new Color(c[0], c[1], c[2], c[3]); }
                    if (t == typeof(Rect)) { return new Rect(c[0], c[1], c[2], c[3]); }
                    // Any other target leaves the switch and reaches the error below.
                    break;
                }
                // Four bytes always become a Color32, whatever t is.
                case PBytes b: return new Color32(b.Values[0], b.Values[1], b.Values[2], b.Values[3]);
                case PRef r: return refs.Resolve(r.Guid, t, path);
                case PCurve c: return Curve(c, path);
                case PMinMaxCurve m: return MinMaxCurve(m, path);
                case PGradient g: return Gradient(g, path);
                case PMinMaxGradient g: return MinMaxGradient(g, path);
            }
            // A wire value that does not fit the target is reported as an internal error naming
            // the path and both type names.
            throw RpcException.Internal("'" + path + "': cannot build a " + t.Name + " from " + (v?.GetType().Name ?? "null"));
        }

        /// <summary>
        /// Keyframes take their time, value and in and out tangents in wire order. Wrap modes are
        /// parsed by name ignoring case, so "loop" gives WrapMode.Loop.
        /// </summary>
        static AnimationCurve Curve(PCurve c, string path)
        {
            var keys = new Keyframe[c.Keys.Count];
            for (var i = 0; i < keys.Length; i++)
            {
                var k = c.Keys[i];
                keys[i] = new Keyframe(k.Time, k.Value, k.InTangent, k.OutTangent);
            }
            return new AnimationCurve(keys)
            {
                preWrapMode = (WrapMode)Enum.Parse(typeof(WrapMode), c.PreWrapMode, true),
                postWrapMode = (WrapMode)Enum.Parse(typeof(WrapMode), c.PostWrapMode, true),
            };
        }

        static ParticleSystem.MinMaxCurve MinMaxCurve(PMinMaxCurve c, string path)
        {
            // Mode names must match exactly, including case. An unknown mode is an invalid-params
            // error, and sub-curves get paths such as ".curveMin".
            switch (c.Mode)
            {
                case "Constant": return new ParticleSystem.MinMaxCurve(c.Constant);
                case "TwoConstants": return new ParticleSystem.MinMaxCurve(c.ConstantMin, c.ConstantMax);
                case "Curve": return new ParticleSystem.MinMaxCurve(c.CurveMultiplier, Curve(c.Curve, path + ".curve"));
                case "TwoCurves": return new ParticleSystem.MinMaxCurve(c.CurveMultiplier, Curve(c.CurveMin, path + ".curveMin"), Curve(c.CurveMax, path + ".curveMax"));
                default: throw RpcException.InvalidParams("'" + path + "': unknown curve mode " + c.Mode);
            }
        }

        static Gradient Gradient(PGradient g, string path)
        {
            var gr = new Gradient();
            // The name is checked against this runtime's GradientMode before parsing, so a mode
            // this Unity version lacks fails with an error on path.mode. The check is
            // case-sensitive.
            if (!Enum.IsDefined(typeof(GradientMode), g.Mode))
            {
                throw RpcException.InvalidParams("'" + path + ".mode': gradient mode '" + g.Mode + "' is not available in this Unity version");
            }
            gr.mode = (GradientMode)Enum.Parse(typeof(GradientMode), g.Mode);
            var colorKeys = new GradientColorKey[g.ColorKeys.Count];
            for (var i = 0; i < colorKeys.Length; i++)
            {
                var k = g.ColorKeys[i];
                // Each colour key is [r,g,b,a,time], and each alpha key below is [alpha,time].
                colorKeys[i] = new GradientColorKey(new Color(k[0], k[1], k[2], k[3]), k[4]);
            }
            var alphaKeys = new GradientAlphaKey[g.AlphaKeys.Count];
            for (var i = 0; i < alphaKeys.Length; i++)
            {
                alphaKeys[i] = new GradientAlphaKey(g.AlphaKeys[i][0], g.AlphaKeys[i][1]);
            }
            // SetKeys replaces the gradient's default keys with exactly the lists built above.
            gr.SetKeys(colorKeys, alphaKeys);
            return gr;
        }

        static ParticleSystem.MinMaxGradient MinMaxGradient(PMinMaxGradient g, string path)
        {
            // This helper reads a colour array as [r,g,b,a].
            Color C(float[] c) { return new Color(c[0], c[1], c[2], c[3]); }
            switch (g.Mode)
            {
                case "Color": return new ParticleSystem.MinMaxGradient(C(g.Color));
                case "TwoColors": return new ParticleSystem.MinMaxGradient(C(g.ColorMin), C(g.ColorMax));
                case "Gradient": return new ParticleSystem.MinMaxGradient(Gradient(g.Gradient, path + ".gradient"));
                case "TwoGradients": return new ParticleSystem.MinMaxGradient(Gradient(g.GradientMin, path + ".gradientMin"), Gradient(g.GradientMax, path + ".gradientMax"));
                // The single-gradient constructor is used and its mode is then switched to
                // RandomColor.
                case "RandomColor": return new ParticleSystem.MinMaxGradient(Gradient(g.Gradient, path + ".gradient")) { mode = ParticleSystemGradientMode.RandomColor };
                default: throw RpcException.InvalidParams("'" + path + "': unknown gradient mode " + g.Mode);
            }
        }
    }

    // Resolves wire guids to the game objects that carry them, with ownership rules:
    // a prefab node only resolves to nodes of the same prefab, a scene node only to
    // scene nodes, and import ids (paths) are always prefab-owned.
    internal sealed class ReferenceResolver
    {
        readonly EditorSystem m_ed;
        /// <summary>
        /// This is null when the resolver has no owner. CheckSameContext then only requires that
        /// the target belongs to the mod.
        /// </summary>
        readonly Transform m_ownerContext;

        public ReferenceResolver(EditorSystem ed, Component owner)
        {
            m_ed = ed;
            m_ownerContext = owner != null ? EditContext.ContextOf(ed, owner.transform) : null;
        }

        public object Resolve(string guid, Type expected, string path)
        {
            // A null guid resolves to a null reference. A malformed guid string makes Guid.Parse
            // throw before any lookup.
            if (guid == null) { return null; }
            var sg = new SerializableGuid(Guid.Parse(guid));
            // When an asset has this guid, the node is taken only if OwnObjectOf confirms it is
            // the asset's own node; otherwise the node is searched for by guid. An asset that
            // fails that check leaves mt null, with no fallback search.
            var asset = m_ed.GetAssetWithGuid(sg);
            // An asset shadowing a node of the mod is still the node itself.
            var mt = asset != null ? OwnObjectOf(asset, guid) : EditorAccess.FindByGuid(m_ed, guid, out _);
            // GameObject and Transform get their own kinds, and every other expected type is
            // reported as Other.
            var kind = expected == typeof(GameObject) ? ExpectedRefKind.GameObject
                : expected == typeof(Transform) ? ExpectedRefKind.Transform : ExpectedRefKind.Other;
            List<ModBehaviour> comps = null;
            // Decide receives the lookup results plus a callback. The callback checks the context
            // before it lists components and stores the list in comps, which the component branch
            // below indexes.
            var decision = ReferenceRules.Decide(guid, asset != null, mt != null ? EditorAccess.GuidOf(mt) : null, mt != null ? mt.name : null, kind, mt != null && expected.IsInstanceOfType(mt.transform), () =>
            {
                CheckSameContext(mt.transform, path);
                comps = EditorAccess.ModComponents(mt.gameObject);
                return comps.Select(mb => new RefComponent
                {
                    TypeName = mb.GetType().Name,
                    Guid = EditorAccess.GuidOf(mb),
                    Matches = ComponentMatches(mb, expected),
                }).ToList();
            }, expected.Name, path);
            // When Decide picks the asset, the asset path handles deletion, type and context
            // checks.
            if (decision.Source == RefSource.Asset) { return FromAsset(asset, expected, path); }
            // ComponentIndex refers to the list produced by the callback, in the order
            // ModComponents returned it.
            var found = comps[decision.ComponentIndex];
            // A component is itself an addressable asset: set the asset reference when
            // that fits (e.g. a ModLogicTrigger asset for an action's target).
            var ownAsset = m_ed.GetAssetWithGuid(found.guid);
            // The component's own asset is used only when its value already fits the expected
            // type; otherwise resolution falls through to the node and its component.
            if (ownAsset != null)
            {
                var av = AssetValue(ownAsset, expected, path);
                if (expected.IsInstanceOfType(av)) { return FromAsset(ownAsset, expected, path); }
            }
            var comp = found.Component;
            // The order of preference is the node's GameObject when GameObject is expected, then
            // the ModBehaviour itself, then the Unity component it wraps.
            object value = expected == typeof(GameObject) ? (object)mt.gameObject
                : expected.IsInstanceOfType(found) ? found : (object)comp;
            if (!expected.IsInstanceOfType(value))
            {
                throw RpcException.InvalidParams("'" + path + "': the " + found.GetType().Name + " of '" + mt.name + "' does not give a " + expected.Name);
            }
            return value;
        }

        static bool ComponentMatches(ModBehaviour mb, Type expected)
        {
            // A ModTransform matches a GameObject request because Resolve then returns the node's
            // GameObject.
            if (expected.IsInstanceOfType(mb) || (expected == typeof(GameObject) && mb is ModTransform)) { return true; }
            var comp = mb.Component;
            return comp != null && expected.IsInstanceOfType(comp);
        }

        // The node this guid decorates in the prefab's own tree (paths decorate their own
        // prefab; an asset shadowing a node of the prefab is still that same object).
        static ModTransform OwnObjectOf(ModAsset asset, string guid)
        {
            // Non-Unity assets and "internal" locations never count as an own node.
            if (!asset.IsUnityObject || ValueConverter.LocationName(asset) == "internal") { return null; }
            var tr = asset.unityObjectAddressable as Transform;
            var mt = tr != null ? tr.GetComponent<ModTransform>() : null;
            // Guids are compared ignoring case, so upper- and lower-case forms of the same guid
            // match.
            return mt != null && string.Equals(EditorAccess.GuidOf(mt), guid, StringComparison.OrdinalIgnoreCase) ? mt : null;
        }

        static object AssetValue(ModAsset asset, Type expected, string path)
        {
            // A non-Unity asset is its own value. A loaded Transform becomes its GameObject when a
            // GameObject is expected.
            if (!asset.IsUnityObject) { return asset; }
            var obj = asset.unityObjectAddressable;
            if (obj == null) { throw RpcException.InvalidParams("'" + path + "': asset '" + asset.name + "' could not be loaded"); }
            return expected == typeof(GameObject) && obj is Transform tr ? (object)tr.gameObject : obj;
        }

        object FromAsset(ModAsset asset, Type expected, string path)
        {
            // A disabled asset is reported as deleted before any loading is tried.
            if (!asset.enabled) { throw RpcException.InvalidParams("'" + path + "': '" + asset.name + "' is deleted (missing)"); }
            var value = AssetValue(asset, expected, path);
            if (!expected.IsInstanceOfType(value))
            {
                throw RpcException.InvalidParams("'" + path + "': '" + asset.name + "' is a " + ValueConverter.AssetTypeName(asset) + " (" + value.GetType().Name + "), expected " + expected.Name);
            }
            // The GameObject comes from a component value or from a GameObject value; other values
            // skip the context check.
            var go = (value as Component)?.gameObject ?? value as GameObject;
            // Resource, Prefab and Scene assets are ownerless; a ModTransform's own context
            // check catches mixing a scene node with prefab ownership.
            if (go != null && go.GetComponent<ModTransform>() != null && ValueConverter.LocationName(asset) != "internal")
            {
                // Only mod nodes outside "internal" locations are checked, so ownerless resources,
                // prefabs and scenes pass.
                CheckSameContext(go.transform, path);
            }
            return value;
        }

        void CheckSameContext(Transform target, string path)
        {
            // A target with no context is not in the mod. Otherwise the contexts must match when
            // there is an owner; for example, an owner in prefab A cannot reference a node in
            // prefab B or in the scene.
            var ctx = EditContext.ContextOf(m_ed, target);
            if (ctx == null) { throw RpcException.InvalidParams("'" + path + "': '" + target.name + "' is not part of the mod (deleted?)"); }
            if (m_ownerContext != null && ctx != m_ownerContext)
            {
                throw RpcException.InvalidParams("'" + path + "': '" + target.name + "' is in a different context (scene objects can only reference scene objects, prefab objects only objects of the same prefab)");
            }
        }
    }
}
