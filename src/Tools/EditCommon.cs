/*
 * Shared helpers for the world-editing tools. Run builds an EditPipeline over the host and the
 * invocation's completion, and if the pipeline does not finish on Start it adds the pipeline's
 * Tick to the poller so the edit keeps advancing on later polls. The Opt* and Guid readers return
 * null for an absent or JSON-null parameter and throw invalid-params RPC errors for malformed
 * input. The result helpers build object nodes and add edit-status fields. Setter and InvokeSetter
 * find writable public properties by reflection and turn setter failures into RPC errors.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Shared machinery for the world-editing tools: executing an edit through the
    /// frame-spread <see cref="EditPipeline"/> (with undo bookkeeping), and Json
    /// Object Model parameter/result helpers.
    /// </summary>
    internal static class EditCommon
    {
        public static readonly TimeSpan EditTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// OptVector3 passes this descriptor to ValueParser, so a vector parameter is parsed and
        /// checked as a Vector3.
        /// </summary>
        public static readonly ValueTypeDesc Vector3Desc = ValueTypeDesc.Simple(ValueKind.Vector3, "Vector3");

        /// <summary>
        /// Runs <paramref name="apply"/> through the frame-spread <see cref="EditPipeline"/>,
        /// handing the pipeline's tick to the poller when it does not finish on start.
        /// </summary>
        public static void Run(EditServices services, WriteInvocation inv, EditHost host, bool selectFirst, Func<EditOutcome> apply)
        {
            var pipeline = new EditPipeline(host, inv.Completion, selectFirst, apply, null);
            // A true result from Start means the edit completed inside this call, and nothing is
            // left to schedule. Otherwise the poller drives Tick until the pipeline reports
            // through inv.Completion.
            if (!pipeline.Start())
                services.Poller.Add(pipeline.Tick);
        }

        public static string Guid(ToolContext ctx, string name, bool required = true)
        {
            string value = ctx.GetString(name, required);
            // An absent optional guid stays null instead of being normalized, so callers can tell
            // "not given" from a bad value.
            return value == null ? null : EditorAccess.NormalizeGuid(value, name);
        }

        public static float[] OptVector3(ToolContext ctx, string name)
        {
            JToken p = ctx.Params[name];
            // A missing key and an explicit JSON null are both treated as "not given".
            if (p == null || p.Type == JTokenType.Null) return null;
            // The cast relies on ValueParser returning PFloats for a Vector3 descriptor. The
            // caller receives the raw float array.
            return ((PFloats)ValueParser.Parse(p, Vector3Desc, name)).Values;
        }

        public static bool? OptBool(ToolContext ctx, string name)
        {
            JToken p = ctx.Params[name];
            if (p == null || p.Type == JTokenType.Null) return null;
            // No coercion is done, so the string "true" or the number 1 is rejected.
            if (p.Type != JTokenType.Boolean)
                throw RpcException.InvalidParams("'" + name + "' must be a boolean");
            return (bool)p;
        }

        /// <summary>A 1-256 character object name without control characters, or null.</summary>
        public static string OptObjectName(ToolContext ctx, string name)
        {
            string v = ctx.GetString(name, false);
            if (v == null) return null;
            // The length is counted in UTF-16 code units: 256 passes and 257 fails. An empty
            // string is rejected even though leaving the parameter out is allowed.
            if (v.Length == 0 || v.Length > 256)
                throw RpcException.InvalidParams("'" + name + "' must be 1-256 characters");
            // a newline in a name corrupts the "type/guid name" clipboard
            foreach (char c in v)
            {
                if (char.IsControl(c))
                    throw RpcException.InvalidParams("'" + name + "' must not contain control characters (newlines, tabs, ...)");
            }
            return v;
        }

        public static JToken Nullable(int? v)
        {
            // The value is widened to long for the JValue. A missing value becomes an explicit
            // JSON null, so the key is still present.
            return v.HasValue ? new JValue((long)v.Value) : JValue.CreateNull();
        }

        public static string ParentGuid(EditorSystem ed, Transform t)
        {
            Transform parent = t.parent;
            // A child of the hierarchy root or the prefabs root counts as top level and reports a
            // null parent. A parent that has no ModTransform also gives null.
            if (parent == null || parent == ed.m_hierarchyRoot || parent == ed.m_prefabsRoot) return null;
            ModTransform mt = parent.GetComponent<ModTransform>();
            return mt != null ? EditorAccess.GuidOf(mt) : null;
        }

        /// <summary>The wire-shape copy of an object's local transform, for the undo snapshot.</summary>
        public static JObject TransformJson(PummelMod mod, Transform t)
        {
            var conv = new ValueConverter(mod, true, ValueConverter.DefaultMaxDepth);
            return new JObject
            {
                ["localPosition"] = conv.Convert(t.localPosition),
                ["localEulerAngles"] = conv.Convert(t.localEulerAngles),
                ["localScale"] = conv.Convert(t.localScale)
            };
        }

        /// <summary>
        /// One object-tree node for a tool result: the shared hierarchy shape plus
        /// parentGuid and siblingIndex.
        /// </summary>
        public static JObject ObjectNode(EditorSystem ed, PummelMod mod, ModTransform mt)
        {
            JObject node = HierarchyTools.NodeFor(mt, HierarchyTools.MaxDepthLimit);
            node["parentGuid"] = ParentGuid(ed, mt.transform);
            // NodeFor has already walked the subtree, but parentGuid, siblingIndex and transform
            // are added only to this top node, not to its descendants.
            node["siblingIndex"] = mt.transform.GetSiblingIndex();
            node["transform"] = TransformJson(mod, mt.transform);
            return node;
        }

        public static JObject WithEditFields(JObject result, EditorSystem ed, EditReport report, bool undoable)
        {
            result["changed"] = report.Changed;
            result["undoable"] = undoable;
            // UndoPending means the change is applied but the editor has not yet pushed its undo
            // step. The note tells the caller when that will happen.
            if (report.UndoPending)
            {
                result["undoPending"] = true;
                result["note"] = "the editor records the undo step when the left mouse button is released or the selection changes";
            }
            // When UndoStackLength gives no value, Nullable writes JSON null.
            result["undoStackLength"] = Nullable(EditorAccess.UndoStackLength(ed));
            return result;
        }

        public static bool Undoable(EditReport r)
        {
            // For example, Changed=false with UndoRecorded=true gives false, because there is
            // nothing to undo.
            return r.Changed && (r.UndoRecorded || r.UndoPending);
        }

        public static bool SnapshotChanged(EditHost host)
        {
            // The baseline bytes the host captured are compared with a fresh snapshot of the
            // target. Identical bytes mean the edit changed nothing.
            byte[] before = host.BaselineData();
            byte[] after = UndoAccess.Snapshot(host.Target);
            return !UndoAccess.SameBytes(before, after);
        }

        /// <summary>The most-derived public instance property setter by name, or null.</summary>
        public static PropertyInfo Setter(Type componentType, string name)
        {
            // DeclaredOnly limits the first lookup to properties that componentType declares
            // itself. If none matches, properties declared on ModBehaviour are tried.
            PropertyInfo pi = componentType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                ?? typeof(ModBehaviour).GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            // A public set accessor is required, so read-only and non-public-set properties give
            // null.
            return pi != null && pi.CanWrite && pi.GetSetMethod(false) != null ? pi : null;
        }

        public static void InvokeSetter(PropertyInfo pi, object target, object value, string label)
        {
            try { pi.SetValue(target, value, null); }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps an exception thrown inside the setter in a
                // TargetInvocationException. The inner exception's type and message are reported
                // as INTERNAL.
                Exception e = ex.InnerException ?? ex;
                throw new RpcException("INTERNAL",
                    "setting " + label + " threw " + e.GetType().Name + ": " + e.Message);
            }
            catch (ArgumentException ex)
            {
                // SetValue itself throws ArgumentException, for example when the value's type does
                // not fit the property. That case is treated as bad caller input.
                throw RpcException.InvalidParams("setting " + label + " failed: " + ex.Message);
            }
        }
    }
}
