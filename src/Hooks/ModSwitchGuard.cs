using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;

using PummelPartyMcp.Core;

namespace PummelPartyMcp.Hooks
{
    /// <summary>
    /// Watches the game saving the open mod (SaveCurrentMod) and counts the saves. The target is passed
    /// in; when it is missing nothing is installed.
    /// </summary>
    public static class SaveWatch
    {
        public const string HarmonyId = "com.pummelpartymcp.plugin.savewatch";
        public static bool Installed { get; private set; }
        private static int s_saveCount;
        /// <summary>
        /// Postfix bumps the count with Interlocked. Reading it through Volatile lets other threads
        /// see the latest value.
        /// </summary>
        public static int SaveCount => Volatile.Read(ref s_saveCount);
        public static Action OnSaved;

        public static string Install(Harmony harmony, MethodBase target)
        {
            // Cleared first, so a failed or repeated install leaves this false until the patch
            // succeeds.
            Installed = false;
            if (harmony == null || target == null) return "SaveCurrentMod not found";
            try
            {
                MethodInfo post = typeof(SaveWatch).GetMethod("Postfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(post));
                Installed = true;
                return null;
            }
            catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
        }

        public static PatchRemoval.Result Uninstall()
        {
            Installed = false;
            OnSaved = null;
            return PatchRemoval.Remove(HarmonyId);
        }

        private static void Postfix()
        {
            Interlocked.Increment(ref s_saveCount);
            // The ?. reads the field once, so Uninstall clearing it between check and call cannot
            // cause a null call.
            try { OnSaved?.Invoke(); } catch { /* never disturb the game's save */ }
        }
    }

    /// <summary>
    /// Opening, creating, closing or deleting a mod replaces the open mod, which a screenshot capture
    /// writes into. While a capture holds the guard, every such mod switch is refused.
    ///
    /// The guarded methods are found elsewhere and passed in.
    /// </summary>
    public static class ModSwitchGuard
    {
        public const string HarmonyId = "com.pummelpartymcp.plugin.modswitchguard";

        /// <summary>
        /// A guard someone armed and never released must not silence the mod browser for ever.
        /// </summary>
        public static readonly TimeSpan MaxHold = TimeSpan.FromSeconds(8);

        private static readonly object s_lock = new object();
        private static long s_holdUntilMs;
        private static bool s_warned;
        private static int s_refused;

        /// <summary>
        /// Spare sink handed by the plugin for the refusal log line, in addition to the plugin's log.
        /// null means the plugin's log only.
        /// </summary>
        public static Action<string> ExtraSink;

        /// <summary>How this is timed — a Stopwatch by default.</summary>
        public static Func<long> ClockMs = DefaultClock();
        /// <summary>
        /// A Stopwatch is monotonic, so wall-clock changes neither stretch nor cut the hold.
        /// ClockMs can be replaced as a whole.
        /// </summary>
        private static Func<long> DefaultClock()
        {
            var sw = Stopwatch.StartNew();
            return () => sw.ElapsedMilliseconds;
        }

        public static bool Installed { get; private set; }

        /// <summary>How many refusals have been answered since the process started.</summary>
        public static int RefusedCount { get { lock (s_lock) { return s_refused; } } }

        /// <summary>
        /// s_holdUntilMs == 0 means disarmed. Any other value is the deadline on the ClockMs scale.
        /// </summary>
        public static bool IsHolding { get { lock (s_lock) { return s_holdUntilMs != 0 && ClockMs() < s_holdUntilMs; } } }

        public const string RefusalMessage =
            "Opening, creating, closing or deleting a mod was refused for a moment: "
          + "capture_preview_image is writing a screenshot into the open mod. Try again in a second.";

        /// <summary>
        /// The logger for the refusal line — this class is static, so the plugin hands it in.
        /// Defaults to the silent logger.
        /// </summary>
        public static IPluginLog Log = NullPluginLog.Instance;

        public static string Install(Harmony harmony, IList<MethodBase> refuse, MethodBase close,
                                     MethodBase release)
        {
            Installed = false;
            if (harmony == null || refuse == null || refuse.Count == 0) return "no targets";
            var problems = new List<string>();
            for (int i = 0; i < refuse.Count; i++) Patch(harmony, refuse[i], "Prefix", "guard target #" + (i + 1), problems);
            // Any problem leaves Installed false. Patches already applied by the loop above are
            // not rolled back here.
            Patch(harmony, close, "ClosePrefix", "the close-mod target (SetCurrentMod)", problems);

            // The guard is also released when the mod editor shuts down, instead of running out MaxHold.
            Patch(harmony, release, "ReleasePrefix", "the editor shutdown target (OnDisable)", problems);
            if (problems.Count > 0) return string.Join("; ", problems.ToArray());
            Installed = true;
            return null;
        }

        public static PatchRemoval.Result Uninstall()
        {
            Installed = false;
            Disarm();
            return PatchRemoval.Remove(HarmonyId);
        }

        /// <summary>Start holding mod switches. Called on the Unity main thread, immediately before a capture.</summary>
        public static void Arm()
        {
            lock (s_lock)
            {
                // Math.Max keeps the deadline nonzero, because 0 means disarmed. With the clock at
                // 500 ms, the deadline is 8500 ms.
                s_holdUntilMs = Math.Max(1, ClockMs() + (long)MaxHold.TotalMilliseconds);
                // Re-arming resets the warning, so the first refusal of every guard window is
                // logged.
                s_warned = false;
            }
        }

        public static void Disarm() { lock (s_lock) { s_holdUntilMs = 0; } }

        private static bool ClosePrefix(object[] __args)
        {
            // Only the close path (no mod passed) is guarded; SetCurrentMod carrying a mod passes.
            try { if (__args != null && __args.Length > 0 && __args[0] != null) return true; }
            catch { return true; }

            // A null or absent first argument, i.e. a close, goes through the same hold check as
            // the other switches.
            return Prefix();
        }

        private static void ReleasePrefix()
        {
            try { Disarm(); }
            catch { /* the release must never disturb the editor's shutdown */ }
        }

        private static bool Prefix()
        {
            try
            {
                bool warn;
                lock (s_lock)
                {
                    if (s_holdUntilMs == 0) return true;
                    // An expired deadline is cleared at its first check, so later calls take the
                    // disarmed path.
                    if (ClockMs() >= s_holdUntilMs)
                    {
                        s_holdUntilMs = 0;
                        return true;
                    }

                    // Counted under the lock. RefusedCount includes every refusal, not only the
                    // logged first one.
                    s_refused++;
                    warn = !s_warned;
                    s_warned = true;
                }

                // Once per guard window — a capture holds the guard for the whole of its wait, and one
                // log line answers the operator's "why did nothing happen".
                if (warn)
                {
                    Log.Warning(RefusalMessage);

                    try { ExtraSink?.Invoke("[PummelPartyMcp] " + RefusalMessage); }
                    catch { /* logging must never disturb the game */ }
                }

                return false;                       // skip the open/close/create itself
            }
            catch { return true; }                  // never let a guard failure wedge the browser
        }

        private static void Patch(Harmony harmony, MethodBase target, string prefix,
                                  string what, List<string> problems)
        {
            if (target == null) { problems.Add(what + " was not found"); return; }

            try
            {
                // The prefix argument names a private static method of this class by string.
                // Renaming one of those methods means changing the string passed in Install.
                MethodInfo prefixMethod = typeof(ModSwitchGuard).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, prefix: new HarmonyMethod(prefixMethod));
            }
            catch (Exception e) { problems.Add(target.Name + ": " + e.GetType().Name + ": " + e.Message); }
        }
    }
}
