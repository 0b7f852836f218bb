using System;
using System.Collections.Generic;
using PummelPartyMcp.Core;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    /// Game half of the shared inspector-rule engine's value shapes.
    internal static class InspectorRuleHost
    {
        /// <summary>
        /// Reduces a value to the shapes the shared rules compare: bool, string, string[], double,
        /// or InspectorRules.Unknown. Null becomes false.
        /// </summary>
        public static object Normalize(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = v as string;
            if (s != null) return s;
            // A curve is judged only by its mode name, given as a one-element array.
            if (v is ParticleSystem.MinMaxCurve) return new[] { ((ParticleSystem.MinMaxCurve)v).mode.ToString() };
            // Unity objects are judged with Unity's own '==': a destroyed object counts as empty.
            UnityEngine.Object uo = v as UnityEngine.Object; if ((object)uo != null) return uo != null;
            // Any ModAsset counts as set.
            if (v is ModAsset) return true;
            Type t = v.GetType();
            if (t.IsEnum) return EnumNames(t, v);
            // char is excluded so it is not read as a number; decimal is not primitive and falls
            // through to Unknown. An int 3 becomes 3.0.
            if (v is IConvertible && !(v is char) && t.IsPrimitive)
                return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            Array arr = v as Array;
            if (arr != null)
            {
                // Unity-object elements judged with Unity's own '==' (destroyed = empty).
                if (!typeof(UnityEngine.Object).IsAssignableFrom(t.GetElementType()) && !typeof(ModAsset).IsAssignableFrom(t.GetElementType())) return arr.Length > 0;
                foreach (object e in arr) { UnityEngine.Object u = e as UnityEngine.Object; if ((object)u != null ? u != null : e != null) return true; }
                return false;
            }
            // Anything else, such as structs and lists, is Unknown to the rules.
            return InspectorRules.Unknown;
        }

        private static string[] EnumNames(Type t, object v)
        {
            // Flags enums list only the single-bit members present in the value. With A=1, B=2,
            // AB=3, a value of 3 gives ["A","B"]. Zero and composite members are never listed, so
            // 0 gives an empty array.
            if (t.IsDefined(typeof(FlagsAttribute), false))
            {
                long raw = Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
                List<string> flags = new List<string>();
                foreach (object e in Enum.GetValues(t))
                {
                    long bits = Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture);
                    if (bits != 0 && (bits & (bits - 1)) == 0 && (raw & bits) == bits) { flags.Add(Enum.GetName(t, e)); }
                }
                return flags.ToArray();
            }
            // An undefined value falls back to its numeric text.
            return new[] { Enum.GetName(t, v) ?? v.ToString() };
        }

        /// Rule context for a component: pending values are normalized up front, live and derived values
        /// are read on demand.
        public static IRuleContext Context(ModBehaviour comp, ModReflectedType rt, System.Collections.Generic.IDictionary<string, object> pendingBuilt)
        {
            var normalized = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal);
            // Pending values are normalized once here; live values are normalized on each query.
            foreach (System.Collections.Generic.KeyValuePair<string, object> e in pendingBuilt) normalized[e.Key] = Normalize(e.Value);
            return new InspectorRules.AfterCallContext(normalized, q => Live(comp, rt, q), q => Derived(comp, q));
        }

        public static IRuleContext Context(ModBehaviour comp, ModReflectedType rt)
        {
            return Context(comp, rt, new System.Collections.Generic.Dictionary<string, object>());
        }

        private static object Live(ModBehaviour comp, ModReflectedType rt, string name)
        {
            ReflectedProperty p;
            // An unknown name or an unreadable property gives Unknown rather than an exception.
            if (!rt.propertyMap.TryGetValue(name, out p) || !CanRead(comp, name)) return InspectorRules.Unknown;
            return Normalize(p.GetValue(comp));
        }

        private static bool CanRead(ModBehaviour comp, string property)
        {
            if (ComponentReader.WrapperNotReady(comp)) return false;
            // Particle properties that need a renderer are unreadable while it is missing.
            return !(comp is ModParticleSystem) || !ComponentReader.ParticleSetterNeedsRenderer(property) || !ComponentReader.ParticleRendererMissing(comp);
        }

        /// Derived values the rules need that are not plain properties; null = unknown.
        private static bool? Derived(ModBehaviour comp, string name)
        {
            switch (name)
            {
                case "NoLinkedRenderer":
                    ModMeshCollider mc = comp as ModMeshCollider;
                    // Null for anything but a mesh collider, and also while the wrapper is not
                    // ready.
                    return mc == null || ComponentReader.WrapperNotReady(comp) ? (bool?)null : !mc.HasLinkedRenderer();
                // Unknown while the weapon has no weapon info yet.
                case "WeaponHitTypeIsBeam":
                    ModFireWeapon fw = comp as ModFireWeapon;
                    return fw != null && fw.weaponComp != null && fw.weaponComp.WeaponInfo != null
                        ? (bool?)(fw.weaponComp.WeaponInfo.weaponHitType == WeaponHitType.Beam) : (bool?)null;
                default:
                    return null;
            }
        }

        /// Refusal text for a property whose inspector never draws a control.
        public static string NeverDrawn(ModReflectedType rt, ReflectedProperty p)
        {
            return rt.hasInspector
                ? InspectorRules.NeverDrawnRefusal(rt.name, rt.uiName, p.name)
                : InspectorRules.GenericNotDrawnRefusal(p.reflectionType.ToString(), ValueConverter.FriendlyTypeName(p.systemType), p.name);
        }

        /// The one-line agent-facing summary for a property.
        public static string Hint(ModReflectedType rt, ReflectedProperty p, out bool neverShown)
        {
            neverShown = false;
            if (!rt.hasInspector)
            {
                // The generic inspector draws nothing for some property types — the same judgment
                // NeverDrawn refuses with, stated ahead of time.
                if (InspectorRules.GenericNotDrawnRefusal(p.reflectionType.ToString(), "", p.name) != null)
                {
                    neverShown = true;
                    return "the generic inspector draws no control for this type";
                }
                return null;
            }
            PropertyRule rule = InspectorRules.Find(rt.name, p.name);
            // A property with no rule gets no hint and counts as shown.
            if (rule == null) return null;
            neverShown = rule.NeverDrawn;
            return InspectorRules.Summary(rule);
        }
    }
}
