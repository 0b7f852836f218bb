/*
 * Supports prefab save and inspection workflows. DryRun serializes a prefab's transform tree into
 * memory with ModHierarchySerializer, and Prepare passes it to PrefabWriteGuard as a callback. The
 * other helpers list the mod's saved prefabs, find their scene instances by reference, render
 * those instances and the prefab tree as JSON, and scan a component tree for GUID references. The
 * reference scan collects every local GUID before it reads any component.
 */
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    /// <summary>Reads for prefab workflows: dry-run serialization through the vanilla writer, saved prefab listing,
    /// scene instances, the prefab tree and the object references inside it.</summary>
    internal static class PrefabAccess
    {
        public static byte[] DryRun(Transform t)
        {
            // Transform is a Unity object, so a destroyed transform also fails this check.
            if (t == null) throw new InvalidOperationException("the prefab object is missing (destroyed)");
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                ModHierarchySerializer.SaveTransform(bw, t, false, false);
                // Flushing before ToArray makes sure any bytes still buffered in the writer end up
                // in the returned array.
                bw.Flush();
                return ms.ToArray();
            }
        }

        public static byte[] DryRun(PummelPrefab p)
        {
            GameObject root = p.PrefabObject;
            // A prefab without an object is passed on as null, so it hits DryRun's missing-object
            // exception.
            return DryRun(root == null ? null : root.transform);
        }

        /// <summary>The mod's prefab assets that are not excluded from saving, in asset order.</summary>
        public static List<PummelPrefab> SavedPrefabs(PummelMod mod)
        {
            List<PummelPrefab> list = new List<PummelPrefab>();
            if (mod?.Assets?.assets == null) return list;
            foreach (ModAsset a in mod.Assets.assets)
            {
                PummelPrefab p = a as PummelPrefab;
                if (p != null && !p.HideAndDontSave) list.Add(p);
            }
            return list;
        }

        public static PrefabFileJob Prepare(PummelPrefab p, string assetsFull)
        {
            // The dry run is passed as a lambda rather than precomputed, so serialization happens
            // only if PrefabWriteGuard invokes it.
            return PrefabWriteGuard.Prepare(p.name, p.filePath, assetsFull, () => DryRun(p));
        }

        public static List<ModPrefabInstance> SceneInstances(EditorSystem ed, PummelPrefab prefab)
        {
            List<ModPrefabInstance> list = new List<ModPrefabInstance>();
            if (ed.m_hierarchyRoot == null) return list;
            // Passing true includes inactive objects, so disabled instances are still found.
            ModPrefabInstance[] all = ed.m_hierarchyRoot.GetComponentsInChildren<ModPrefabInstance>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].PrefabReference == prefab) list.Add(all[i]);
            return list;
        }

        public static JArray InstancesJson(IEnumerable<ModPrefabInstance> instances, int max = 200)
        {
            JArray arr = new JArray();
            foreach (ModPrefabInstance i in instances)
            {
                // The cap is checked before each add, so at most max entries are returned, and max
                // 0 returns an empty array.
                if (arr.Count >= max) break;
                ModTransform mt = i.GetComponent<ModTransform>();
                arr.Add(new JObject
                {
                    ["guid"] = mt == null ? null : EditorAccess.GuidOf(mt),
                    ["name"] = i.gameObject.name
                });
            }
            return arr;
        }

        /// <summary>Null when the prefab has no object or no ModTransform on it.</summary>
        public static JObject TreeOf(PummelPrefab p)
        {
            GameObject root = p.PrefabObject;
            ModTransform mt = root == null ? null : root.GetComponent<ModTransform>();
            // The node tree is built with a depth limit of 64.
            return mt == null ? null : Tools.HierarchyTools.NodeFor(mt, 64);
        }

        /// <summary>Every object (GUID) reference in the component tree, with where it was found. A component that cannot be
        /// read sets the incomplete flag instead of throwing.</summary>
        public static List<SubtreeReference> SubtreeReferences(PummelMod mod, Transform root, out bool incomplete)
        {
            incomplete = false;
            List<SubtreeReference> found = new List<SubtreeReference>();
            ValueConverter refs = new ValueConverter(mod, false, ValueConverter.DefaultMaxDepth);
            HashSet<string> localGuids = new HashSet<string>();
            ModBehaviour[] all = root.GetComponentsInChildren<ModBehaviour>(true);
            // Every GUID in the subtree is gathered before any component is read, so
            // FindObjectRefs gets the full local set on every call.
            for (int i = 0; i < all.Length; i++) localGuids.Add(EditorAccess.GuidOf(all[i]));
            for (int i = 0; i < all.Length; i++)
            {
                ModReflectedType t = ModReflectionSystem.GetType(all[i].GetType());
                // Components the reflection system does not know are skipped without marking the
                // result incomplete.
                if (t == null) continue;
                try
                {
                    JObject props = ComponentReader.Read(all[i], t, refs);
                    string where = all[i].gameObject.name + " / " + t.name;
                    PrefabSourceRules.FindObjectRefs(props["properties"], string.Empty, where, localGuids, found, ref incomplete);
                }
                catch (Exception) { incomplete = true; }
            }
            return found;
        }
    }
}
