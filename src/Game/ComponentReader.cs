/*
 * Builds a JSON description of one mod component: header fields (type, UI name, guid, enabled)
 * plus one entry per reflected property, holding its friendly type name, any inspector hint, and
 * exactly one of a value, an "unavailable" reason or an error. Read picks a source for each value
 * in a fixed order: the component guid, a refusal for an unready wrapper, a per-type override
 * keyed "TypeName.property", a refusal for particle renderer properties without a renderer, and
 * finally the reflected getter. The readiness checks are internal so that property writes apply
 * the same rules. The wrapper scan result is cached once per type.
 */
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    // Reads a component's properties as JSON, converting the values with ValueConverter. Only reads.
    internal static class ComponentReader
    {
        /// <summary>
        /// A replacement reader for one property, called with the component and converter; its
        /// result is stored as the entry's "value".
        /// </summary>
        private delegate JToken Override(ModBehaviour component, ValueConverter converter);

        // Checks shared with property writes: the particle renderer's properties (and Prop) need the renderer, and wrapper
        // components need their native component.
        internal static bool ParticleSetterNeedsRenderer(string property) => s_particleRendererProps.Contains(property) || property == "Prop";
        /// <summary>
        /// True only when the type scan finds a writable non-public Component property and
        /// m_component is still null.
        /// </summary>
        internal static bool WrapperNotReady(ModBehaviour component) => UsesComponentWrapper(component.GetType()) && component.m_component == null;
        /// <summary>
        /// Reads the field by reflection, so a field holding a destroyed Unity object counts as
        /// missing just like null.
        /// </summary>
        internal static bool ParticleRendererMissing(ModBehaviour component) => IsUnityNull(Field(component, "m_particleSystemRenderer"));

        /// <summary>
        /// Reading never forces lazy setup: unready wrappers and missing particle renderers are
        /// reported as "unavailable" instead of calling getters that would create them.
        /// </summary>
        public static JObject Read(ModBehaviour component, ModReflectedType reflected, ValueConverter converter)
        {
                JObject result = new JObject
                {
                        ["type"] = reflected.name,
                        ["uiName"] = reflected.uiName,
                        ["guid"] = EditorAccess.GuidOf(component),
                        ["enabled"] = component.enabled,
                };
                JObject properties = new JObject();
                // Decided once per component, so when it is set every property except guid gets
                // this reason rather than a value.
                string unavailable = WrapperNotReady(component)
                        ? "underlying Unity component not initialised; reading would run SetupComponents()"
                        : null;
                string typeName = component.GetType().Name;
                // A null property list yields an empty "properties" object, not an error.
                foreach (ReflectedProperty prop in reflected.properties ?? new ReflectedProperty[0])
                {
                        JObject entry = new JObject { ["type"] = ValueConverter.FriendlyTypeName(prop.systemType) };
                        if (prop.hideInInspector) entry["hiddenInInspector"] = true;
                        // The hidden flag only has an effect when a hint is returned; a hidden
                        // property without a hint gets no "shown" key.
                        string hint = InspectorRuleHost.Hint(reflected, prop, out bool hidden);
                        if (hint != null)
                        {
                                if (hidden) entry["shown"] = false;
                                entry["inspector"] = hint;
                        }
                        try
                        {
                                // guid comes first, so it is reported even when the wrapper is
                                // unready, and overrides are tried before the particle renderer
                                // check, so an override always decides its own availability.
                                if (prop.name == "guid") entry["value"] = converter.Convert(component.guid, 0);
                                else if (unavailable != null) entry["unavailable"] = unavailable;
                                else if (s_overrides.TryGetValue(typeName + "." + prop.name, out Override read)) entry["value"] = read(component, converter);
                                else if (typeName == "ModParticleSystem" && s_particleRendererProps.Contains(prop.name) && ParticleRendererMissing(component))
                                        entry["unavailable"] = "particle system renderer not initialised; reading would add one";
                                else entry["value"] = converter.Convert(prop.GetValue(component), 0);
                        }
                        catch (Exception ex)
                        {
                                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                                // Keeps each entry to either a value or an error, never both.
                                entry.Remove("value");
                                // The loop above unwraps nested TargetInvocationExceptions from
                                // reflected getters, so the message is the getter's own exception.
                                entry["error"] = ex.Message;
                        }
                        // Entries are keyed by property name, so a repeated name keeps only the
                        // last entry.
                        properties[prop.name] = entry;
                }
                result["properties"] = properties;
                return result;
        }

        // ModBehaviour stores most references as a SerializableGuid plus a lazily resolved asset/object field; reading the raw
        // serialised value is what the mod itself serialises and never triggers resolution.
        private static readonly Dictionary<string, Override> s_overrides = new Dictionary<string, Override>(System.StringComparer.Ordinal)
        {
                ["ModItem.ItemPrefab"] = (c, conv) => AssetFieldOrGuid(c, conv, "m_itemPummelPrefab", "m_itemPummelPrefabGuid"),
                ["ModItem.ItemPrefabGUID"] = (c, conv) => conv.Convert(Field(c, "m_itemPummelPrefabGuid"), 0),
                ["ModItem.DroppedItemPrefab"] = (c, conv) => AssetFieldOrGuid(c, conv, "m_droppedItemPummelPrefab", "m_droppedItemPummelPrefabGuid"),
                ["ModItem.DroppedItemPrefabGUID"] = (c, conv) => conv.Convert(Field(c, "m_droppedItemPummelPrefabGuid"), 0),
                ["ModPrefabInstance.PrefabReference"] = (c, conv) => AssetFieldOrGuid(c, conv, "m_prefabReference", "m_prefabReferenceGuid"),
                ["ModPrefabInstance.PrefabGUID"] = (c, conv) => conv.Convert(Field(c, "m_prefabReferenceGuid"), 0),
                ["ModSpawner.Prefabs"] = (c, conv) => GuidArrayRefs(c, conv, "m_prefabGUIDs"),
                ["ModSpawner.PrefabGUIDs"] = (c, conv) => conv.Convert(Field(c, "m_prefabGUIDs"), 0),
                // The renderer accessors memoise into m_tempMats/tempMats; the sharedMaterials fallback keeps a get accurate
                // even when the cache was never populated.
                ["ModMeshRenderer.materials"] = (c, conv) => MaterialsFieldOrRenderer(c, conv, "m_tempMats"),
                ["ModLineRenderer.Materials"] = (c, conv) => MaterialsFieldOrRenderer(c, conv, "tempMats"),
                ["ModSkinnedMeshRenderer.materials"] = (c, conv) => MaterialsFieldOrRenderer(c, conv, "tempMats"),
                // scriptValues holds binary script data that the plugin does not decode.
                ["ModScriptReference.scriptValues"] = (c, conv) => new JObject { ["unavailable"] = "binary script values are not decoded by the plugin" },
        };

        /// <summary>
        /// ModParticleSystem properties whose reads need m_particleSystemRenderer; matching is
        /// ordinal, so case must agree exactly.
        /// </summary>
        private static readonly HashSet<string> s_particleRendererProps = new HashSet<string>(System.StringComparer.Ordinal)
        {
                "Alignment", "rendererEnabled", "renderMode", "cameraVelocityScale", "velocityScale", "lengthScale", "freeformStretching",
                "rotateWithStretchDirection", "normalDirection", "material", "sortMode", "sortingFudge", "minParticleSize", "maxParticleSize",
                "flip", "allowRoll", "pivot", "maskInteraction", "shadowCastingMode", "shadowBias", "motionVectorGenerationMode",
        };

        // A component whose wrapper declares a settable Unity Component property creates its native instance on first access
        // (SetupComponents), so reads report it as unavailable and touch nothing. Determined once per type by a static scan;
        // the game's type set is fixed.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Type, bool> s_usesComponentWrapper = new System.Collections.Concurrent.ConcurrentDictionary<System.Type, bool>();
        /// <summary>
        /// Walks from the concrete type up to, but not including, ModBehaviour, checking non-public
        /// instance properties declared at each level, and stops at the first writable property
        /// whose type is a Unity Component.
        /// </summary>
        private static bool UsesComponentWrapper(System.Type type)
        {
                return s_usesComponentWrapper.GetOrAdd(type, t =>
                {
                        for (System.Type c = t; c != null && c != typeof(ModBehaviour); c = c.BaseType)
                                foreach (PropertyInfo p in c.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                                        if (typeof(UnityEngine.Component).IsAssignableFrom(p.PropertyType) && p.CanWrite) return true;
                        return false;
                });
        }

        /// <summary>
        /// All override readers go through this one reflection accessor.
        /// </summary>
        private static object Field(ModBehaviour c, string name) => GameReflection.GetField(c, name);

        // The game's "default Unity null" test, type-erased for reflected fields.
        private static bool IsUnityNull(object o) => o == null || (o is UnityEngine.Object uo && uo == null);

        /// <summary>
        /// Passes the cached asset (null unless the field holds a ModAsset) together with the
        /// stored guid; a missing or wrongly typed guid field becomes SerializableGuid.Empty.
        /// </summary>
        private static JToken AssetFieldOrGuid(ModBehaviour c, ValueConverter conv, string assetField, string guidField)
                => conv.AssetOrGuid(Field(c, assetField) as ModAsset, true, new[] { Field(c, guidField) is SerializableGuid g ? g : SerializableGuid.Empty });

        private static JToken GuidArrayRefs(ModBehaviour c, ValueConverter conv, string guidsField)
        {
                // A missing or non-array field gives JSON null rather than an empty array, so "no
                // field" stays distinguishable from "no prefabs".
                if (!(Field(c, guidsField) is SerializableGuid[] arr)) return JValue.CreateNull();
                JArray result = new JArray();
                // Each guid becomes a reference through GuidRef, keeping order and duplicates.
                foreach (SerializableGuid g in arr) result.Add(conv.GuidRef(g));
                return result;
        }

        private static JToken MaterialsFieldOrRenderer(ModBehaviour c, ValueConverter conv, string cacheField)
        {
                // A populated cache wins, even an empty array, and the renderer is not touched.
                if (Field(c, cacheField) is Material[] cached) return conv.Convert(cached, 0);
                UnityEngine.Renderer renderer = c.m_component as UnityEngine.Renderer;
                // Unity's null test, so a destroyed renderer falls through to the unavailable
                // result.
                if (renderer != null) return conv.Convert(renderer.sharedMaterials, 0);
                return new JObject { ["unavailable"] = "renderer not initialised" };
        }

    }
}
