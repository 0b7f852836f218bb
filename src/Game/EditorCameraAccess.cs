/*
 * Moves the mod editor's scene-view camera, either framing an object found by guid or placing it
 * at a requested position with a pitch and yaw. Apply checks for an open editor, a loaded mod and
 * edit mode, resolves the request, and looks up the camera's private fields, all before calling
 * commit. After commit it writes the rotation and position through both the camera's own methods
 * and its transform, then clears the pending velocity. It returns the transform's position and the
 * applied angles.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PummelPartyMcp.Game
{
    /// Positions the editor's scene-view camera.
    internal static class EditorCameraAccess
    {
        /// Only in edit mode with a loaded mod. Either frames a focused object or moves to a position;
        /// nothing changes unless `commit` agrees. Returns the resulting pose, or null when not committed.
        public static JObject Apply(CameraRequest req, Func<bool> commit)
        {
            EditorSystem ed = EditorAccess.RequireEditor();
            EditorAccess.RequireLoadedMod(ed);
            if (ed.State != EditorState.EditMode)
                throw new RpcException("INVALID_STATE",
                    "a playtest is running (editor state " + ed.State + "): the scene-view camera is only available in edit " +
                    "mode; omit 'camera' to capture the current view, or stop_playtest first");
            EditorCamera cam = ed.SceneViewWidget?.CurEditorCamera;
            if (cam == null) throw RpcException.Internal("the editor's scene view has no EditorCamera");

            // The four private fields are required before commit, so a missing field fails the
            // call with an internal error rather than leaving the camera half moved.
            FieldInfo fTarget = GameReflection.RequireField(typeof(EditorCamera), "m_targetPosition");
            FieldInfo fVelocity = GameReflection.RequireField(typeof(EditorCamera), "m_targetVelocity");
            FieldInfo fZ = GameReflection.RequireField(typeof(EditorCamera), "m_zRotation");
            FieldInfo fY = GameReflection.RequireField(typeof(EditorCamera), "m_yRotation");

            GameObject target = null;
            double pitch = 0, yaw = 0;
            Transform cameraTransform;
            if (req.Focus != null)
            {
                string guid = EditorAccess.NormalizeGuid(req.Focus, "camera.focus");
                Transform under;
                ModTransform mt = EditorAccess.FindByGuid(ed, guid, out under);
                if (mt == null) throw RpcException.NotFound("no object with guid " + guid + " in the open mod (get_hierarchy lists them)");
                target = mt.gameObject;
                // CameraRules decides the refusal from three facts: whether the target is active,
                // whether it was found under the prefab root, and whether a prefab is open.
                // FindByGuid searches the context root first, so `under` names the tree that holds
                // the match.
                string focusRefusal = CameraRules.FocusRefusal(target.activeInHierarchy, under == ed.m_prefabsRoot, ed.CurrentPrefab != null);
                if (focusRefusal != null) throw new RpcException("INVALID_STATE", focusRefusal);
                // With a focus the rotation is optional; when absent, pitch and yaw stay 0 here
                // and the camera's existing angles are used further down.
                if (req.HasRotation) { pitch = req.Pitch.Value; yaw = req.Yaw.Value; }
            }
            else
            {
                // Without a focus, CameraRules.Resolve supplies the angles, and the position is
                // read later from req.Position.
                CameraRules.Resolve(req, out pitch, out yaw);
            }

            // A refused commit leaves the camera untouched, because every write to it comes after
            // this line.
            if (!commit()) return null;

            cameraTransform = cam.transform;
            double appliedPitch, appliedYaw;
            if (req.Focus == null || req.HasRotation)
            {
                appliedPitch = pitch; appliedYaw = yaw;
                // Write the transform alongside SetRotation so the pose applies at once.
                cam.SetRotation(new Vector3((float)pitch, (float)yaw, 0));
                cameraTransform.rotation = Quaternion.Euler((float)pitch, (float)yaw, 0);
            }
            else
            {
                // Focus without rotation keeps the camera's existing angles.
                float zf = fZ.GetValue(cam) is float ? (float)fZ.GetValue(cam) : 0f;
                // The stored z rotation is reported as pitch and the y rotation as yaw after
                // NormalizeYaw; a non-float value reports 0.
                object yv = fY.GetValue(cam);
                appliedPitch = zf;
                appliedYaw = yv is float ? CameraRules.NormalizeYaw((float)yv) : 0d;
            }

            if (target == null)
            {
                Vector3 pos = new Vector3((float)req.Position.Value.X, (float)req.Position.Value.Y, (float)req.Position.Value.Z);
                cam.SetTargetPosition(pos);
                cameraTransform.position = pos;
            }
            else
            {
                // Objects with renderers are framed by the camera's own Focus; others get a point just
                // behind them along the view direction.
                Camera cameraComponent = cam.m_camera != null ? cam.m_camera : cam.GetComponent<Camera>();
                if (target.GetComponentsInChildren<Renderer>().Length > 0 && cameraComponent != null)
                    cam.Focus(target, cameraComponent, false);
                else
                    cam.SetTargetPosition(target.transform.position - 2f * cameraTransform.forward);
                // Both branches end by copying the camera's stored target position into the
                // transform, so the reported position is that target.
                cameraTransform.position = (Vector3)fTarget.GetValue(cam);
            }

            // A residual velocity would move the camera on the next frame.
            fVelocity.SetValue(cam, Vector3.zero);

            // The position comes from the transform and is rounded to three decimals, e.g. 1.23456
            // becomes 1.235; the rotation reports the applied or kept angles, not ones read from
            // the transform.
            Vector3 actualPos = cameraTransform.position;
            return new JObject
            {
                ["position"] = new JObject { ["x"] = Math.Round(actualPos.x, 3), ["y"] = Math.Round(actualPos.y, 3), ["z"] = Math.Round(actualPos.z, 3) },
                ["rotation"] = new JObject { ["x"] = Math.Round(appliedPitch, 3), ["y"] = Math.Round(appliedYaw, 3) }
            };
        }
    }
}
