using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using PummelPartyMcp.Hooks;
using PummelPartyMcp.Safety;
using PummelPartyMcp.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityLogType = UnityEngine.LogType;

namespace PummelPartyMcp
{
    /// <summary>
    /// Entry point of the mod. The plugin is dormant until the Mod Editor is
    /// entered (an EditorSystem instance exists) and disarms again, restoring
    /// everything, once the editor is gone.
    ///
    /// An armed session wraps one Mod Editor session: the Workshop publish
    /// block, the RPC server with its token, the game log tap, the save watch,
    /// the mod-switch guard and the playtest hooks.
    /// </summary>
    [BepInPlugin("com.pummelpartymcp.plugin", "PummelPartyMcp", "1.0.0")]
    public sealed class PummelPartyMcpPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// How long an RPC call waits for its main-thread job; this value is handed to RpcHandler.
        /// </summary>
        private static readonly TimeSpan MainThreadTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// These per-frame limits are handed to the dispatcher's Drain: 16 items and 8 ms.
        /// </summary>
        private const int MaxWorkItemsPerFrame = 16;
        private const double MaxWorkMillisecondsPerFrame = 8;

        private static string ReadGameVersion()
        {
            // A read failure gives a null game version, and the startup log and the version gate
            // then see null.
            try { return Application.version; } catch (Exception) { return null; }
        }

        private PluginConfig m_config;
        private bool m_enabledAtStart;             // the [General] PluginEnabled snapshot: kill switch, never changed
        private IPluginLog m_log;
        private PluginRuntimeInfo m_info;
        /// <summary>
        /// Shutdown unsubscribes sceneLoaded only when this is set.
        /// </summary>
        private bool m_sceneHooked;
        private bool m_shutDown;                   // the bridge was closed for good (plugin switched off or destroyed)
        private readonly EditorLifecycle m_lifecycle = new EditorLifecycle();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        /// <summary>
        /// Based on a Stopwatch, so the lifecycle's timing does not jump when the system clock
        /// changes.
        /// </summary>
        private TimeSpan Now { get { return m_clock.Elapsed; } }

        // the session: built fresh on every arm, torn down on every disarm
        private LogRingBuffer m_logRing;
        private FramePoller m_poller;
        private EditServices m_edit;
        private ToolRegistry m_registry;
        private PublishBlockMonitor m_monitor;
        private MainThreadDispatcher m_dispatcher;
        private RpcHttpServer m_server;
        private volatile ToolAccess m_access;      // what the tools may do; written on the main and listener threads
        private volatile string m_blockMissing;    // the publish-block methods that did not install (diagnostics)
        private int m_cancelledAtDisarm;           // calls the disarm itself cancelled (main thread only)
        private bool m_logHooked;

        /// <summary>
        /// This is the scan cache for EditorPresent. Arm clears m_scanned so its checks start
        /// fresh.
        /// </summary>
        private bool m_scanned;
        private TimeSpan m_lastScanAt;
        private bool m_lastScanResult;

        // --- engine lifecycle ---

        private void Awake()
        {
            m_config = new PluginConfig(Config);
            m_enabledAtStart = m_config.PluginEnabled;
            // With enabled off, Unity never calls Update, so a dormant plugin costs nothing per
            // frame. Only sceneLoaded or the check below can arm it.
            enabled = false; // stays off until the Mod Editor is entered (and stays off if the kill switch is set)
            if (!m_enabledAtStart)
            {
                Logger.LogInfo("PummelPartyMcp 1.0.0" +
                     " is disabled ([General] PluginEnabled = false): no RPC server, no Workshop publish block.");
                // Returning here leaves m_log, m_info and the scene hook unset. Shutdown tests
                // m_enabledAtStart for the same reason.
                return;
            }

            m_log = new BepInExPluginLog(Logger);
            // From here on, GameReflection warnings go through the plugin log.
            GameReflection.Log = m_log;

            // the bridge object must survive scene changes
            if (transform.parent == null)
                UnityEngine.Object.DontDestroyOnLoad(gameObject);

            m_info = new PluginRuntimeInfo
            {
                GameVersion = ReadGameVersion(),
                UnityVersion = Application.unityVersion,
                SessionId = Guid.NewGuid().ToString("N"),
            };

            Logger.LogInfo(string.Format("{0} {1} (api v{2}); game version {3}, Unity {4}. ",
                "PummelPartyMcp", "1.0.0", 2,
                m_info.GameVersion, m_info.UnityVersion) +
                "Dormant: the plugin starts when the Mod Editor opens and stops when it closes.");

            SceneManager.sceneLoaded += OnSceneLoaded;
            m_sceneHooked = true;

            // An unreadable Instance counts as no editor here, so a read error never arms the
            // plugin.
            if (InstanceExistsOr(false))
            {
                // the plugin can attach after the editor is already up; arm now
                // instead of waiting for the next scene load
                OnSceneLoadedCore(SceneManager.GetActiveScene().name);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try { OnSceneLoadedCore(scene.name); }
            catch (Exception e) { Logger.LogError("scene-loaded handler failed: " + e.GetType().Name + ": " + e.Message); }
        }

        private void OnSceneLoadedCore(string sceneName)
        {
            if (m_shutDown) return;

            // fresh look: the load may have installed or removed the instance
            // since the last cached scan
            var present = m_lifecycle.State == LifecycleState.Dormant
                ? InstanceExistsOr(false)
                : EditorPresent(fresh: true);

            // While Dormant, only Instance counts, and an unreadable Instance reads as absent, so
            // arming needs a readable editor. In any other state a fresh scan decides.
            switch (m_lifecycle.OnSceneLoaded(sceneName, present, Now))
            {
                case LifecycleAction.Arm:
                    Arm("scene " + sceneName);
                    break;
                case LifecycleAction.BeginDisarm:
                    BeginDisarm();
                    break;
            }
        }

        private void Update()
        {
            if (m_shutDown)
                return;

            // If the check throws, action stays None, so the state holds for this frame and the
            // warning is logged once rather than every frame.
            LifecycleAction action = LifecycleAction.None;
            try
            {
                var present = EditorPresent(false);
                // an editor that seems gone while a session is active (or failed)
                // is confirmed with a fresh scan before it counts as closed
                if (!present && m_lifecycle.SeenEditor
                    && (m_lifecycle.State == LifecycleState.Armed
                        || m_lifecycle.State == LifecycleState.ArmedToolsOff))
                {
                    present = EditorPresent(fresh: true);
                }

                // The idle flag is only computed in Disarming. In every other state the lifecycle
                // gets false and WorkIdle is not evaluated.
                action = m_lifecycle.OnFrame(present, Now,
                    m_lifecycle.State == LifecycleState.Disarming && WorkIdle());
            }
            catch (Exception e)
            {
                GameReflection.WarnOnce("lifecycle.frame", "lifecycle check failed: " + e.GetType().Name + ": " + e.Message);
            }

            // BeginDisarm runs before Pump in the same frame, so that frame already drains with
            // the listener stopped and the queues failed.
            if (action == LifecycleAction.BeginDisarm)
                BeginDisarm();

            // Pump keeps running while Disarming and ArmedToolsOff, not only while Armed. The job in
            // progress and the poller watchers need frames to finish, and WorkIdle only turns true
            // once they have.
            if (m_lifecycle.State != LifecycleState.Dormant)
                Pump();

            // FinishDisarm comes after Pump, so this frame's last pumped work is done before the
            // patches are removed.
            if (action == LifecycleAction.FinishDisarm)
                FinishDisarm();
        }

        /// <summary>One edit-models sync and the write queue, on the main thread, every frame while armed.</summary>
        private void Pump()
        {
            // The edit models are synced before the queued calls drain, so the calls of this frame
            // see this frame's state.
            m_edit?.Observe();
            m_dispatcher?.Drain(MaxWorkItemsPerFrame, MaxWorkMillisecondsPerFrame);
            m_poller?.Tick();
            m_registry?.WriteQueue.Pump();
        }

        /// <summary>
        /// True once no poller watcher, queued write or main-thread call is
        /// pending or running: the plugin stays in Disarming until its own work
        /// has stopped.
        /// </summary>
        private bool WorkIdle()
        {
            if (m_poller != null && m_poller.Count > 0) return false;
            if (m_registry != null && (m_registry.WriteQueue.IsBusy || m_registry.WriteQueue.PendingCount > 0)) return false;
            return m_dispatcher == null || (m_dispatcher.PendingCount == 0 && m_dispatcher.RunningCount == 0);
        }

        // --- arm / disarm ---

        /// <summary>EditorSystem.Instance, or onError when it cannot be read.</summary>
        private bool InstanceExistsOr(bool onError)
        {
            try { return ReadInstanceExists(); }
            catch (Exception e)
            {
                GameReflection.WarnOnce("lifecycle.editor",
                    "cannot read EditorSystem.Instance (game version changed?): " + e.GetType().Name + ": " + e.Message);
                return onError;
            }
        }

        /// <summary>
        /// EditorSystem.Instance, or else any EditorSystem object in the scene.
        /// Unless a fresh look is asked for, a scan result is reused for
        /// ScanInterval. A scan that cannot run reports the editor as present,
        /// so trouble there keeps the state instead of disarming it.
        /// </summary>
        private bool EditorPresent(bool fresh)
        {
            if (InstanceExistsOr(false)) return true;
            // A present Instance skips the scan entirely. While Instance is null, the cached
            // result is reused for ScanInterval (0.5 s), so the scan runs at most about twice a
            // second.
            if (!fresh && m_scanned && Now - m_lastScanAt < ScanInterval)
                return m_lastScanResult;
            try
            { m_lastScanResult = ScanForEditors(); }
            catch (Exception e)
            {
                GameReflection.WarnOnce("lifecycle.scan",
                    "cannot look for EditorSystem objects: " + e.GetType().Name + ": " + e.Message);
                // A failed scan reports the editor as present. A broken scan can therefore never
                // close a session by itself; at worst the session stays armed.
                m_lastScanResult = true;
            }
            m_scanned = true;
            m_lastScanAt = Now;
            return m_lastScanResult;
        }

        // NoInlining keeps the EditorSystem reference in its own frame, so a
        // type that cannot be loaded fails here and can be caught by the caller
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadInstanceExists()
        {
            return EditorAccess.EditorOrNull() != null;
        }

        /// <summary>
        /// NoInlining for the same reason as above: an EditorSystem type that cannot load fails
        /// inside this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ScanForEditors()
        {
            return FindObjectsOfType<EditorSystem>().Length > 0;
        }

        /// <summary>
        /// Unlike InstanceExistsOr, this only asks whether Instance can be read. A null Instance
        /// still counts as readable.
        /// </summary>
        private static bool InstanceReadable()
        {
            try { ReadInstanceExists(); return true; }
            catch { return false; }
        }

        private void Arm(string trigger)
        {
            var clock = Stopwatch.StartNew();
            bool armed = false, monitorInstalled = false;
            try
            {
                // the publish guard is up before the game could ever call PublishChanges
                m_monitor = InstallPublishBlock();
                // This is set only after InstallPublishBlock has returned. The catch block
                // installs again only when it never got this far.
                monitorInstalled = true;
                // Access stays Starting until the end of Arm. The gate reads this field on the
                // listener thread for every request, so requests arriving during Arm see Starting.
                m_access = ToolAccess.Starting;
                m_blockMissing = null;
                m_scanned = false; // arm-time presence checks read fresh
                HookLog();

                // configuration can have been edited between sessions
                m_config.RefreshIfChanged();
                // Leftovers are removed before this session installs its own hooks under the same
                // Harmony ids. The publish block id is not in that list, because it was installed
                // just above.
                RemoveLeftoverHooks();

                var blockStatus = m_monitor.Current();
                if (!blockStatus.Complete)
                {
                    m_blockMissing = string.Join("; ", blockStatus.Missing.ToArray());
                    ArmError("the Workshop publish block could not be installed completely (missing: " +
                        m_blockMissing + "). The editor and mod tools are off for this Mod Editor session (only ping, get_status, get_log and self_test answer).");
                }
                var editorReadable = InstanceReadable();
                if (!editorReadable)
                {
                    ArmError("cannot read EditorSystem.Instance (game version changed?). The Workshop publish block is installed, " +
                        "but the editor and mod tools are off for this Mod Editor session (only ping, get_status, get_log and self_test answer).");
                }
                // without the whole publish block (or a readable editor) the
                // editor tools stay off
                var blockComplete = blockStatus.Complete && editorReadable;

                // warns in the log when the game version is unknown
                LogVersionGate();
                // unpaired import journals mean a game crash mid import: restore the old content
                if (blockComplete && m_config.EnableWrites && m_config.ServerEnabled) RecoverImports();

                bool serverStarted;
                string serverNote;
                string hooksNote = "";
                if (!m_config.ServerEnabled)
                {
                    serverNote = "RPC server off ([Server] Enabled = false)";
                    // With the server switched off, serverStarted still mirrors blockComplete, so
                    // the lifecycle counts the session as started whenever the tools could have
                    // run.
                    serverStarted = blockComplete;
                }
                else if (StartServer(blockComplete, out serverNote))
                {
                    serverStarted = blockComplete;
                    // Hooks are installed only with a running server and a complete block.
                    // Otherwise the session has no save watch, no mod-switch guard and no playtest
                    // hooks.
                    if (serverStarted) hooksNote = ", " + InstallHooks();
                }
                else
                {
                    serverStarted = false;
                }

                // The mapping is: incomplete block gives BlockIncomplete; a complete block with an
                // unreadable Instance gives EditorUnreadable; both fine gives Enabled.
                m_access = blockStatus.Complete ? (editorReadable ? ToolAccess.Enabled : ToolAccess.EditorUnreadable) : ToolAccess.BlockIncomplete;
                // A fresh presence check goes to the lifecycle, so an editor that closed during
                // Arm is noticed at once.
                m_lifecycle.Armed(serverStarted, EditorPresent(fresh: true), Now, DateTime.UtcNow);
                armed = true;
                enabled = true;

                Logger.LogInfo(string.Format("Mod Editor opened ({0}): Workshop publish block {1}{2}; {3}; armed in {4} ms.",
                    trigger,
                    blockStatus.Complete ? string.Format("active ({0} methods)", blockStatus.PatchedCount) : "INCOMPLETE",
                    hooksNote, serverNote, clock.ElapsedMilliseconds));
            }
            catch (Exception e)
            {
                // the publish block must not come up silently missing
                if (!monitorInstalled) m_monitor = InstallPublishBlock();
                ArmError("starting for the Mod Editor failed: " + e.GetType().Name + ": " + e.Message +
                    ". The tools are off for this Mod Editor session.");
                // The listener and dispatcher are dropped here, but the publish block stays until
                // the disarm removes it.
                StopSessionServer();
                // Once Armed has run, the lifecycle keeps what Armed recorded. ArmAborted is
                // reported only for failures before that point.
                if (!armed) m_lifecycle.ArmAborted(EditorPresent(fresh: true), Now, DateTime.UtcNow);
                enabled = true; // the plugin still runs: closing the editor must be able to clean up
            }
        }

        private void ArmError(string message)
        {
            Logger.LogError(message);
            // also into Unity's own log
            try { UnityEngine.Debug.LogError("[PummelPartyMcp] " + message); }
            catch { }
        }

        private void HookLog()
        {
            // HookLog may be called on every arm; the event is subscribed only once.
            if (m_logHooked) return;
            // The 2000-entry ring is created once and never replaced, so its lines carry over from
            // one session to the next.
            if (m_logRing == null) m_logRing = new LogRingBuffer(2000);
            // The threaded event can fire on any thread, so OnUnityLog only adds to the ring and
            // swallows its own errors.
            Application.logMessageReceivedThreaded += OnUnityLog;
            m_logHooked = true;
        }

        private void UnhookLog()
        {
            if (!m_logHooked) return;
            Application.logMessageReceivedThreaded -= OnUnityLog;
            m_logHooked = false;
        }

        private void LogVersionGate()
        {
            var status = m_config.CurrentGameVersion(m_info.GameVersion);
            if (status.WritesAllowed)
            {
                if (status.IsTested)
                    Logger.LogInfo("Game version " + m_info.GameVersion + " is in the tested list (" + string.Join(", ", status.Tested) + ").");
                else
                    Logger.LogInfo("Game version " + m_info.GameVersion + " is not in the tested list (" + string.Join(", ", status.Tested) +
                        ") but is accepted by [Safety] AcceptedGameVersion.");
            }
            else
            {
                var refusal = GameVersionGate.Refusal(status);
                Logger.LogWarning(refusal.Message + " (this is a warning: read tools keep working)");
            }
        }

        /// <summary>Restores the content of Workshop imports that were interrupted.</summary>
        private void RecoverImports()
        {
            try
            {
                // A failure inside recovery stops the remaining recoveries but never the arm.
                foreach (var line in ImportJournal.RecoverAll(EditorSystem.ModFolder))
                    Logger.LogWarning("import recovery: " + line);
            }
            catch (Exception e) { Logger.LogWarning("import recovery skipped: " + e.Message); }
        }

        /// <summary>
        /// Removes session patches (save watch, mod-switch guard, playtest hooks)
        /// left from an earlier session; every removal is logged.
        /// </summary>
        private void RemoveLeftoverHooks()
        {
            foreach (var id in new[] { SaveWatch.HarmonyId, ModSwitchGuard.HarmonyId, PlaytestHooks.HarmonyId })
            {
                var result = PatchRemoval.Remove(id);
                // A log line is written only when something was removed or something is still
                // left.
                if (result.Removed > 0 || !result.Clean)
                    Logger.LogWarning("Removed " + result.Removed + " patched methods of " + id + " left from the last Mod Editor session" +
                        (result.Clean ? "." : "; still left: " + string.Join(", ", result.Left.Concat(result.Errors).ToArray()) + "."));
            }
        }

        /// <summary>Installs the Workshop publish block and returns its monitor; a failed install yields an incomplete status.</summary>
        private PublishBlockMonitor InstallPublishBlock()
        {
            try
            {
                PublishBlocker.Configure(m_log, message => UnityEngine.Debug.LogWarning(message));
                var targets = PublishBlockTargets.Build(typeof(EditorSystem).Assembly);
                var harmony = new Harmony(PublishBlocker.HarmonyId);
                var status = PublishBlocker.Apply(harmony, targets);
                return new PublishBlockMonitor(status, targets, PublishBlocker.HarmonyId, m_log);
            }
            catch (Exception e)
            {
                // A failed install still yields a monitor, so Arm always has a status to read.
                // Here it reports the installer error as missing.
                var failed = new PublishBlockStatus(false, false, 0,
                    new[] { "installer failed: " + e.GetType().Name + ": " + e.Message });
                return new PublishBlockMonitor(failed, null, PublishBlocker.HarmonyId, m_log);
            }
        }

        // --- RPC server ---

        private bool StartServer(bool blockComplete, out string text)
        {
            // The token file sits in the BepInEx config folder and is loaded again on every arm.
            // The created flag only changes the log line.
            var tokenPath = Path.Combine(Paths.ConfigPath, "PummelPartyMcp.token");
            string token;
            try
            {
                bool created;
                token = TokenAuth.LoadOrCreate(tokenPath, out created);
                Logger.LogInfo((created ? "Created new token file: " : "Using token file: ") + tokenPath);
            }
            catch (Exception e)
            {
                ArmError("cannot read or create the token file " + tokenPath + ": " + e.Message +
                    ". No RPC server; the tools are off for this Mod Editor session.");
                text = "no RPC server (token file problem)";
                return false;
            }

            var port = m_config.Port;
            try
            {
                EnsureServices();
                // Mod-tool and screenshot session state is reset before the server can deliver the
                // first request.
                ModTools.ResetSession();
                ScreenshotTool.StartSession();
                m_dispatcher = new MainThreadDispatcher();
                // This closure reads m_access and m_blockMissing on every request, on the listener
                // thread; that is why both fields are volatile.
                var handler = new RpcHandler(m_registry, m_dispatcher, m_log, MainThreadTimeout, method => SessionGate.Check(m_access, method, m_blockMissing));
                m_server = new RpcHttpServer(new RpcHttpServerOptions { Port = port, Token = token }, handler.Handle, m_log);
                m_server.Start();

                // The URL shows the port the started server reports, not necessarily the
                // configured value.
                text = string.Format("listening on http://127.0.0.1:{0}/rpc, ", m_server.Port) +
                    (blockComplete ? "writes " + (m_config.EnableWrites ? "enabled" : "disabled") : "only ping, get_status, get_log and self_test answer");
                return true;
            }
            catch (Exception e)
            {
                // a bind failure (or a registration failure) is session-local:
                // the publish block stays and the editor tools stay off
                ArmError(string.Format("failed to start the RPC server on 127.0.0.1:{0} (port in use?): {1}: {2}. ",
                    port, e.GetType().Name, e.Message) +
                    "The tools are off for this Mod Editor session; the Workshop publish block stays until the Mod Editor closes.");
                // This drops a dispatcher created before the failure, so a later arm starts from
                // null.
                StopSessionServer();
                text = "no RPC server (port problem)";
                return false;
            }
        }

        /// <summary>Stops the listener and the dispatcher; the patches stay.</summary>
        private void StopSessionServer()
        {
            try { m_server?.Stop(); } catch (Exception) { }
            m_server = null;
            try { m_dispatcher?.Shutdown(); } catch (Exception) { }
            m_dispatcher = null;
        }

        /// <summary>
        /// The poller, the edit services and the tool registry are created once
        /// and kept for the whole process.
        /// </summary>
        private void EnsureServices()
        {
            // m_registry is assigned last. If a registration throws, it stays null and the next
            // arm builds all the services again.
            if (m_registry != null) return;
            // The closures capture these locals rather than the fields.
            var log = m_log; var info = m_info; var config = m_config;
            var poller = new FramePoller(log);
            var edit = new EditServices(poller, log);
            // Write checks reread the config on every call, so a change to EnableWrites applies
            // without reopening the editor.
            Func<bool> writesEnabled = () => { config.RefreshIfChanged(); return config.EnableWrites; };
            // The peek variant skips the refresh; gameVersion below is the refreshing one.
            Func<GameVersionStatus> gameVersionPeek = () => config.CurrentGameVersion(info.GameVersion);
            Func<GameVersionStatus> gameVersion = () => { config.RefreshIfChanged(); return gameVersionPeek(); };
            // This reads m_monitor at call time. After FinishDisarm nulls it, the status is
            // NotApplied and blockIsComplete is false.
            Func<PublishBlockStatus> blockStatus = () => m_monitor?.Current() ?? PublishBlockStatus.NotApplied;
            Func<bool> blockIsComplete = () => blockStatus().Complete;
            var safety = new WriteSafety(writesEnabled, blockIsComplete, gameVersion, new GameEditorGuardHost(log));
            var registry = new ToolRegistry(safety, new WriteQueue(log));
            StatusTools.Register(registry, info, writesEnabled, blockStatus, gameVersionPeek, gameVersion, edit, m_lifecycle);
            SelfTestTool.Register(registry, info, gameVersion, blockStatus);
            HierarchyTools.Register(registry);
            ObjectTools.Register(registry);
            ActionTools.Register(registry);
            AssetTools.Register(registry);
            AssetImportTools.Register(registry, edit, () => { config.RefreshIfChanged(); return config.AssetLimits; });
            PrefabTools.Register(registry, edit);
            LogTools.Register(registry, m_logRing, info);
            ScreenshotTool.Register(registry, this, poller, log);
            ModTools.Register(registry, poller, log, edit);
            ObjectEditTools.Register(registry, edit);
            ComponentTools.Register(registry, edit);
            SettingsTools.Register(registry, edit);
            ActionEditTools.Register(registry, edit);
            PlaytestTools.Register(registry, edit, info);
            // one round trip for many requests: delegates to the registry
            BatchTool.Register(registry, poller);
            m_poller = poller;
            m_edit = edit;
            m_registry = registry;
        }

        /// <summary>The session's save watch, mod-switch guard and playtest hooks. Failures keep the session running with fewer tools.</summary>
        private string InstallHooks()
        {
            InstallSaveWatch();
            InstallModSwitchGuard();
            InstallPlaytestHooks();
            return string.Format("playtest hooks {0}, save watch {1}, ",
                PlaytestHooks.TriggerHooks + PlaytestHooks.ActionHooks,
                SaveWatch.Installed ? "on" : "OFF") +
                "mod-switch guard " + (ModSwitchGuard.Installed ? "on" : "OFF");
        }

        private void InstallSaveWatch()
        {
            try
            {
                var saveCurrentMod = typeof(EditorSystem).GetMethod("SaveCurrentMod",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null);
                var failure = SaveWatch.Install(new Harmony(SaveWatch.HarmonyId), saveCurrentMod);
                if (failure != null)
                {
                    Logger.LogWarning("Save watch not installed (" + failure + "); unsaved-edit tracking falls back to the editor's dirty flag.");
                    return;
                }
                // m_edit is created once in EnsureServices, so the captured reference is the same
                // in every session.
                var edit = m_edit; // the services of the current session
                SaveWatch.OnSaved = () => edit.OnSaved();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Save watch not installed (" + e.GetType().Name + ": " + e.Message +
                    "); unsaved-edit tracking falls back to the editor's dirty flag.");
            }
        }

        private void InstallModSwitchGuard()
        {
            try
            {
                var openMod = typeof(EditorSystem).GetMethod("OpenMod",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
                var createNewMod = typeof(EditorSystem).GetMethod("CreateNewMod",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(PummelModType), typeof(string) }, null);
                // This overload is picked by name and parameter count alone; the first match wins.
                var createOnLoad = typeof(NewModPopup).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == "CreateNewMod" && m.GetParameters().Length == 1);
                var deleteModResult = typeof(MainMenuWidget).GetMethod("DeleteModResult",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(int) }, null);
                var deleteModResultOnLoad = typeof(LoadModPopup).GetMethod("DeleteModResult",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(int) }, null);
                var setCurrentMod = typeof(EditorSystem).GetMethod("SetCurrentMod",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(PummelMod) }, null);
                var onDisable = typeof(EditorSystem).GetMethod("OnDisable",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                // The guard logs through the plugin log and, via ExtraSink, also into Unity's own
                // log.
                ModSwitchGuard.Log = m_log;
                // the guard's warnings also go to Unity's own log
                ModSwitchGuard.ExtraSink = message => UnityEngine.Debug.LogWarning(message);
                var failure = ModSwitchGuard.Install(new Harmony(ModSwitchGuard.HarmonyId),
                    new MethodBase[] { openMod, createOnLoad, createNewMod, deleteModResult, deleteModResultOnLoad },
                    setCurrentMod, onDisable);
                if (failure != null)
                {
                    Logger.LogWarning("Mod-switch guard not installed (" + failure + "); capture_preview_image is disabled.");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Mod-switch guard not installed (" + e.GetType().Name + ": " + e.Message + "); capture_preview_image is disabled.");
            }
        }

        private void InstallPlaytestHooks()
        {
            try
            {
                var failures = PlaytestHooks.Install(new Harmony(PlaytestHooks.HarmonyId));
                // Problems from a partial install are logged, but the counts in the arm summary
                // still show what did install.
                if (failures.Count > 0)
                    Logger.LogWarning(string.Format("Playtest hooks: {0} trigger and {1} action hooks installed; problems: {2}. ",
                        PlaytestHooks.TriggerHooks, PlaytestHooks.ActionHooks, string.Join("; ", failures.ToArray())) +
                        "get_playtest_events may lack trigger_fired / action_executed entries.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Playtest hooks not installed (" + e.GetType().Name + ": " + e.Message + "); get_playtest_events has no trigger_fired / action_executed entries.");
            }
        }

        // --- disarm ---

        /// <summary>
        /// First half of the disarm: the listener stops, the queued RPC jobs and
        /// the screenshot are failed as "the Mod Editor was closed". The main-
        /// thread job in progress (if any) completes; FinishDisarm restores the
        /// world once the work has stopped.
        /// </summary>
        private void BeginDisarm()
        {
            // Access is set first, so requests already past the listener are refused by the gate
            // while everything else stops.
            m_access = ToolAccess.Stopping;
            int cancelled = 0;

            // the server stops first, so no new request is queued after the
            // pending ones are failed
            try { m_server?.Stop(); }
            catch (Exception e) { Logger.LogWarning("stopping the RPC server: " + e.Message); }
            m_server = null;

            try { m_dispatcher?.Shutdown(SessionGate.EditorClosed); }
            catch (Exception e) { Logger.LogWarning("stopping the dispatcher: " + e.Message); }

            try
            {
                if (m_registry != null) cancelled += m_registry.WriteQueue.FailPending(SessionGate.EditorClosed);
                cancelled += ScreenshotTool.BeginStop(SessionGate.EditorClosed);
            }
            catch (Exception e) { Logger.LogWarning("failing queued calls: " + e.Message); }

            // The count is kept for FinishDisarm, which may run frames later, and added to its own
            // count in the final log line.
            m_cancelledAtDisarm = cancelled;
        }

        /// <summary>
        /// Second half: the write queue, the poller and the screenshot are reset,
        /// a main-thread call that is still running is abandoned, and every
        /// session patch is removed.
        /// </summary>
        private void FinishDisarm()
        {
            var cancelled = m_cancelledAtDisarm;
            try
            {
                if (m_registry != null) cancelled += m_registry.WriteQueue.Reset(SessionGate.EditorClosed, SessionGate.EditorClosedWhileRunning);
                m_poller?.Clear();
                cancelled += ScreenshotTool.ResetSession(SessionGate.EditorClosedWhileRunning);
                // coroutines and mod-switch state of this session end here
                StopAllCoroutines();
                ModTools.ResetSession();
                ModSwitchGuard.Disarm();
                if (m_dispatcher != null)
                    cancelled += m_dispatcher.AbandonRunning(SessionGate.EditorClosedWhileRunning);
            }
            catch (Exception e)
            {
                Logger.LogError("ending the running calls failed: " + e.GetType().Name + ": " + e.Message);
            }
            // This is outside the try, so the dispatcher is dropped even when ending the calls
            // failed.
            m_dispatcher = null;

            // Collection stops before the playtest hooks are removed below.
            PlaytestHooks.Collecting = false;
            try { PlaytestLogicRecorder.Reset(); } catch { }

            var restored = 0;
            var left = new List<string>();
            // Each removal is isolated. A throw becomes one entry in left, and the next removal
            // still runs.
            void Take(string what, Func<PatchRemoval.Result> remove)
            {
                try
                {
                    var result = remove();
                    restored += result.Removed;
                    left.AddRange(result.Left.Select(n => what + " " + n));
                    left.AddRange(result.Errors.Select(n => what + " " + n));
                }
                catch (Exception e) { left.Add(what + ": " + e.GetType().Name + ": " + e.Message); }
            }
            Take("save watch", SaveWatch.Uninstall);
            Take("mod-switch guard", ModSwitchGuard.Uninstall);
            Take("playtest hooks", PlaytestHooks.Uninstall);
            // The publish block is removed last, after the session hooks.
            Take("publish block", PublishBlocker.Remove);
            m_monitor = null;
            // Cleared together with m_monitor, so the gate sees no leftover missing list once the
            // editor is closed.
            m_blockMissing = null;
            if (left.Count > 0)
                Logger.LogError("Mod Editor closed, but " + left.Count + " patches could not be removed (" + string.Join("; ", left.ToArray()) + "). " +
                    "They stay in the game until the next Mod Editor open and close removes them: a leftover " +
                    "playtest hook still runs (and returns at once) in mod minigames, a leftover Workshop block " +
                    "still blocks the main-menu Workshop delete. Restart the game to be sure.");

            var reason = m_lifecycle.DisarmReason ?? "the Mod Editor was closed";
            try { UnhookLog(); } catch { }
            // enabled goes off before Disarmed, so a re-arm below can turn it back on within the
            // same call.
            enabled = false; // the next arm turns this on again
            // A fresh scan here lets an editor that reopened during the disarm arm again at once,
            // without waiting for a scene load.
            var then = m_lifecycle.Disarmed(EditorPresent(fresh: true));
            Logger.LogInfo(string.Format("Dormant again ({0}): server stopped, {1} calls cancelled, {2} patched methods restored ({3} left).",
                reason, cancelled, restored, left.Count));
            if (then == LifecycleAction.Arm) Arm("again, while the plugin was stopping");
        }

        // --- shutdown ---

        private void OnDestroy() { Shutdown("OnDestroy"); }
        private void OnApplicationQuit() { Shutdown("OnApplicationQuit"); }

        private void Shutdown(string reason)
        {
            // Nothing was hooked when the kill switch was set. m_shutDown makes a second call,
            // from OnDestroy after OnApplicationQuit, do nothing.
            if (m_shutDown || !m_enabledAtStart) return;
            m_shutDown = true;
            try
            {
                if (m_sceneHooked)
                {
                    // Unhooked first, so a scene load arriving during shutdown cannot arm again.
                    SceneManager.sceneLoaded -= OnSceneLoaded;
                    m_sceneHooked = false;
                }
                m_access = ToolAccess.Stopping;
                // a port must not outlive the plugin
                StopSessionServer();
                UnhookLog();
                Logger.LogInfo("Stopped (" + reason + ").");
            }
            catch (Exception e)
            {
                Logger.LogError("Error during shutdown: " + e.Message);
            }
        }

        // --- log collection ---

        private void OnUnityLog(string condition, string stackTrace, UnityLogType type)
        {
            // An exception must not escape a log callback, so any failure here drops that line.
            try
            {
                // Stack traces are kept only for Error, Exception and Assert, which keeps ordinary
                // lines small in the ring.
                bool isError = type == UnityLogType.Error || type == UnityLogType.Exception || type == UnityLogType.Assert;
                m_logRing?.Add(LogTools.LevelName(type), condition, isError ? stackTrace : null);
            }
            catch (Exception) { }
        }

        private sealed class BepInExPluginLog : IPluginLog
        {
            private readonly ManualLogSource m_source;

            public BepInExPluginLog(ManualLogSource source)
            {
                m_source = source;
            }

            public void Debug(string message) { m_source.LogDebug(message); }
            public void Info(string message) { m_source.LogInfo(message); }
            public void Warning(string message) { m_source.LogWarning(message); }
            public void Error(string message) { m_source.LogError(message); }
        }
    }
}
