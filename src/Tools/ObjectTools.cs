/*
 * Registers a read-only get_object tool that normalizes the requested guid, then builds a JSON
 * snapshot of one mod object on the main thread. The snapshot requires an editor, a loaded mod and
 * edit mode. It finds the object and its hierarchy root by guid, then reports the GameObject's
 * state, its local transform and each mod component, all converted by one shared ValueConverter.
 */
using System;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Tools that inspect a single scene object (read-only, direct field reads).
    /// </summary>
    internal static class ObjectTools
    {
        public static void Register(ToolRegistry registry)
        {
            registry.Register(ToolDefinition.Read("get_object",
                ctx =>
                {
                    // The guid is normalized before the main-thread hop, and this normalized form
                    // is both looked up and echoed back in the result.
                    var guid = EditorAccess.NormalizeGuid(ctx.GetString("guid", true), "guid");
                    return ctx.OnMainThread(() => GetObject(guid));
                }));
        }

        private static JObject GetObject(string guid)
        {
            var editor = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(editor);
            PlaytestAccess.RequireEditMode(editor, "get_object");

            Transform root;
            var item = EditorAccess.FindByGuid(editor, guid, out root);
            if (item == null)
            {
                throw RpcException.NotFound("no object with guid " + guid);
            }

            var t = item.transform;
            var go = t.gameObject;
            // parentGuid is null when the object has no parent, sits directly under its root, or
            // its parent has no ModTransform.
            var parentItem = t.parent != null && t.parent != root ? t.parent.GetComponent<ModTransform>() : null;
            // One converter serves the transform values and every component, so all are converted
            // with the same mod and depth settings.
            var converter = new ValueConverter(mod, true, ValueConverter.DefaultMaxDepth);

            var components = new JArray();
            foreach (var behaviour in EditorAccess.ModComponents(go))
            {
                var type = ModReflectionSystem.GetType(behaviour.GetType());
                components.Add(ComponentReader.Read(behaviour, type, converter));
            }

            // context is "scene" only when the found root is the editor's hierarchy root,
            // otherwise "prefabs"; childCount is forced to 0 when HidesChildren reports true.
            return new JObject
            {
                ["guid"] = guid,
                ["name"] = go.name,
                ["active"] = go.activeSelf,
                ["activeInHierarchy"] = go.activeInHierarchy,
                ["layer"] = go.layer,
                ["tag"] = go.tag,
                ["path"] = EditorAccess.PathOf(t, root),
                ["context"] = root == editor.m_hierarchyRoot ? "scene" : "prefabs",
                ["parentGuid"] = parentItem != null ? (JToken)EditorAccess.GuidOf(parentItem) : null,
                ["childCount"] = EditorAccess.HidesChildren(t) ? 0 : t.childCount,
                ["transform"] = new JObject
                {
                    ["localPosition"] = converter.Convert(t.localPosition, 0),
                    ["localEulerAngles"] = converter.Convert(t.localEulerAngles, 0),
                    ["localScale"] = converter.Convert(t.localScale, 0),
                },
                ["components"] = components,
            };
        }
    }
}
