using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// screenshot: the whole game frame as a PNG. An optional <c>camera</c> moves the editor
    /// camera before the capture. Captures are queued and run one at a time, so the camera
    /// requested by one call is never seen by another call's capture.
    /// </summary>
    internal static class ScreenshotTool
    {
        /// <summary>
        /// True while a frame handler from Watch is registered, so at most one drains the queue.
        /// ResetSession clears it so the next Watch can register again.
        /// </summary>
        private static bool s_watching;
        private static CaptureQueue s_queue;
        private static volatile bool s_stopping;

        /// <summary>Stop gate: checked before the camera is applied and before the capture.</summary>
        internal static void StartSession() { s_stopping = false; }
        /// <summary>
        /// Fails only entries still waiting. A capture already started sees s_stopping in the
        /// coroutine and refuses there. Returns the count reported by FailWaiting, or 0 before
        /// Register.
        /// </summary>
        internal static int BeginStop(Func<Exception> error)
        {
            s_stopping = true;
            return s_queue != null ? s_queue.FailWaiting(error) : 0;
        }
        internal static int ResetSession(Func<Exception> error)
        {
            s_watching = false;
            return s_queue != null ? s_queue.FailAll(error) : 0;
        }

        private sealed class ShotRequest
        {
            public int MaxWidth;
            public CameraRequest Camera;
            /// <summary>
            /// Volatile because StartCapture sets it on the main thread, while the catch below
            /// reads it on the calling thread after a timeout.
            /// </summary>
            public volatile bool Moved;
        }

        public static void Register(ToolRegistry registry, MonoBehaviour host, FramePoller poller,
                                    IPluginLog log)
        {
            // Declared first so the lambda can capture the variable before the constructor
            // returns.
            CaptureQueue queue = null;
            queue = new CaptureQueue(
                entry => StartCapture(host, queue, entry),
                log);
            s_queue = queue;

            registry.Register(ToolDefinition.Read("screenshot", ctx =>
            {
                ShotRequest req = new ShotRequest
                {
                    MaxWidth = ctx.GetInt("maxWidth", 1280, 64, 7680),
                    Camera = CameraRules.Parse(ctx.Params["camera"])
                };
                try
                {
                    return ctx.OnMainThreadDeferred(completion =>
                    {
                        queue.Enqueue(new CaptureQueue.Entry(completion, req));
                        // Called after Enqueue so queue.Idle is false and the handler is
                        // registered.
                        Watch(queue, poller);
                    });
                }
                catch (RpcException caught) when (req.Moved && caught.Code == "TIMEOUT")
                {
                    // the camera did move, so "no screenshot" alone is misleading.
                    throw new RpcException("TIMEOUT",
                        "the camera was moved but the capture did not finish " +
                        "(the game's frames stalled?); call screenshot again");
                }
            }));
        }

        /// <summary>Frame handler that drains queued captures until the queue is idle.</summary>
        private static void Watch(CaptureQueue queue, FramePoller poller)
        {
            if (s_watching || queue.Idle)
                return;
            s_watching = true;
            poller.Add(() =>
            {
                // Starts true so that if FrameTick throws, s_watching is still cleared and a later
                // Watch can register a new handler.
                bool idle = true;
                try
                {
                    queue.FrameTick();
                    return (idle = queue.Idle);
                }
                finally { if (idle) s_watching = false; }
            });
        }

        private static bool StartCapture(MonoBehaviour host, CaptureQueue queue,
                                         CaptureQueue.Entry entry)
        {
            ShotRequest req = (ShotRequest)entry.State;
            // The entry fails here before the camera is touched, so a stopping session never moves
            // the camera.
            if (s_stopping)
            {
                entry.Completion.SetException(SessionGate.EditorClosed());
                return false;
            }
            JObject applied = null;
            if (req.Camera != null)
            {
                // A null result means the camera was not applied; no coroutine is started for this
                // entry.
                applied = EditorCameraAccess.Apply(req.Camera, entry.Completion.TryCommit);
                if (applied == null)
                    return false;
                // Lets the TIMEOUT handler report that the camera changed even though no image
                // came back.
                req.Moved = true;
            }
            // The entry is released from the coroutine's finally, not here, so the next capture
            // cannot start while this one is pending.
            host.StartCoroutine(Capture(req.MaxWidth, entry.Completion, applied,
                () => queue.Release(entry)));
            return true;
        }

        /// <summary>Captures the back buffer, scales it down to maxWidth when wider (height keeps
        /// the frame's aspect) and encodes it as PNG. The previous active render target is restored
        /// and all buffers are released in the finally.</summary>
        private static JObject CaptureNow(int maxWidth)
        {
            Texture2D full = null;
            Texture2D scaled = null;
            RenderTexture temp = null;
            // Saved before anything changes the active target, so the finally can restore it.
            RenderTexture priorTarget = RenderTexture.active;
            try
            {
                full = ScreenCapture.CaptureScreenshotAsTexture();
                if (full == null)
                    throw RpcException.Internal("ScreenCapture returned no texture");
                Texture2D shot = full;
                if (full.width > maxWidth)
                {
                    int sw = maxWidth;
                    // Example: 1920x1080 with maxWidth 1280 gives 1080*1280/1920 = 720. Math.Max
                    // keeps the height at least 1 for extremely wide frames.
                    int sh = Math.Max(1,
                        (int)Math.Round((double)full.height * maxWidth / full.width));
                    temp = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(full, temp);
                    // ReadPixels reads from the active render target, so the scaled copy must be
                    // active first.
                    RenderTexture.active = temp;
                    scaled = new Texture2D(sw, sh, TextureFormat.RGB24, false);
                    scaled.ReadPixels(new Rect(0, 0, sw, sh), 0, 0, false);
                    scaled.Apply(false);
                    shot = scaled;
                }
                byte[] png = shot.EncodeToPNG();
                return new JObject
                {
                    ["pngBase64"] = Convert.ToBase64String(png),
                    ["width"] = shot.width,
                    ["height"] = shot.height
                };
            }
            finally
            {
                // restore the previous target even on failure
                RenderTexture.active = priorTarget;
                if (temp != null)
                    RenderTexture.ReleaseTemporary(temp);
                if (scaled != null)
                    UnityEngine.Object.Destroy(scaled);
                if (full != null)
                    UnityEngine.Object.Destroy(full);
            }
        }

        /// <summary>After a camera move, waits two frames so the new position is rendered, then
        /// waits for the end of the frame and captures. The queue entry is released whenever the
        /// coroutine ends or is stopped.</summary>
        private static IEnumerator Capture(int maxWidth, IWorkCompletion completion, JObject appliedCamera,
                                           Action release)
        {
            try
            {
                if (appliedCamera != null)
                {
                    // Two frames pass so the moved camera has rendered before the capture.
                    yield return null;
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                // A cancelled request gets no result. The finally still releases the entry.
                if (completion.IsCancelled)
                    yield break;
                // server stopping or editor gone: refuse the image rather than capture
                if (s_stopping || EditorAccess.EditorOrNull() == null)
                {
                    completion.SetException(SessionGate.EditorClosed());
                    yield break;
                }
                try
                {
                    JObject shot = CaptureNow(maxWidth);
                    if (appliedCamera != null)
                        shot["camera"] = appliedCamera;
                    completion.SetResult(shot);
                }
                catch (Exception caught)
                {
                    completion.SetException(caught);
                }
            }
            finally
            {
                release();
            }
        }
    }
}
