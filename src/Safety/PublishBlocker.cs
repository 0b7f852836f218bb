using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PummelPartyMcp.Core;
using PummelPartyMcp.Hooks;

namespace PummelPartyMcp.Safety
{
    // A method to block: resolved method (or the reason it could not be resolved), its display name and layer,
    // and whether the block is incomplete without it.
    public sealed class BlockTarget
    {
        public string Name;
        public string Layer;
        public bool Required;
        public MethodBase Method;
        public string Problem;
    }

    // Hard Workshop-publish block. Each target method gets a Harmony prefix that returns false, so the original
    // never runs; blocked calls return a safe default and are logged at a limited rate.
    public static class PublishBlocker
    {
        /// <summary>
        /// Remove undoes patches only under this ID, so Apply must get a Harmony instance with this
        /// ID for the block to be removable.
        /// </summary>
        public const string HarmonyId = "com.pummelpartymcp.plugin.publishblock";

        public const string UserMessage =
            "Workshop publishing is blocked while the Mod Editor is open with the pummel-party-mcp plugin enabled.";

        public const string HowToPublish =
            "To publish, set [General] PluginEnabled = false in BepInEx\\config\\com.pummelpartymcp.plugin.cfg and restart the game.";

        public static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// HasBlockingPrefix compares registered prefixes against these exact MethodInfo objects.
        /// </summary>
        private static readonly MethodInfo s_prefixVoid =
            typeof(PublishBlocker).GetMethod(nameof(PrefixVoid), BindingFlags.Public | BindingFlags.Static);

        private static readonly MethodInfo s_prefixResult =
            typeof(PublishBlocker).GetMethod(nameof(PrefixWithResult), BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// One safe result per return type, built once and reused on every blocked call.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> s_safeResults = new ConcurrentDictionary<Type, object>();
        /// <summary>
        /// Keyed by Describe output, which uses short type names, so same-named methods on
        /// same-named types share one counter.
        /// </summary>
        private static readonly Dictionary<string, RateState> s_rate = new Dictionary<string, RateState>(StringComparer.Ordinal);
        private static readonly object s_rateLock = new object();

        private static IPluginLog s_log = NullPluginLog.Instance;
        private static Action<string> s_extraSink;

        // Millisecond clock used for the log rate limit; replaceable inside the assembly.
        internal static Func<long> ClockMs = () => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;

        public static void Configure(IPluginLog log, Action<string> extraSink)
        {
            s_log = log ?? NullPluginLog.Instance;
            s_extraSink = extraSink;
        }

        // Patches every target once. A required target that cannot be resolved, or any target whose patch fails,
        // leaves the block incomplete; an optional target that cannot be resolved is logged and skipped.
        public static PublishBlockStatus Apply(Harmony harmony, IEnumerable<BlockTarget> targets)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            var missing = new List<string>();
            // A method listed twice is patched and counted once.
            var applied = new HashSet<MethodBase>();
            var patched = 0;
            var complete = true;
            foreach (var target in targets ?? Enumerable.Empty<BlockTarget>())
            {
                if (target == null) continue;
                var described = target.Name ?? (target.Method != null ? Describe(target.Method) : "?");
                if (target.Method == null)
                {
                    var problem = target.Problem ?? "not found";
                    if (target.Required)
                    {
                        complete = false;
                        missing.Add(described + ": " + problem);
                        s_log.Error("Publish block: required target " + described + " could not be resolved (" + problem +
                                    "). Write tools are disabled.");
                    }
                    else s_log.Warning("Publish block: optional target " + described + " could not be resolved (" + problem + ").");
                    continue;
                }
                if (!applied.Add(target.Method)) continue;
                try
                {
                    PatchOne(harmony, target.Method);
                    ++patched;
                    s_log.Debug("Publish block: patched [" + target.Layer + "] " + described);
                }
                catch (Exception exc)
                {
                    complete = false;
                    // Reports the inner exception when reflection wrapped it, so the log names the
                    // real cause.
                    var real = exc is TargetInvocationException && exc.InnerException != null ? exc.InnerException : exc;
                    missing.Add(described + ": patch failed (" + real.GetType().Name + ": " + real.Message + ")");
                    s_log.Error("Publish block: patching " + described + " failed: " + real.GetType().Name + ": " + real.Message +
                                ". Write tools are disabled.");
                }
            }
            // Active needs at least one patch; complete also needs no failures, so an empty target
            // list is neither.
            return new PublishBlockStatus(patched > 0, complete && patched > 0, patched, missing);
        }

        private static void PatchOne(Harmony harmony, MethodBase method)
        {
            var targetMethod = method as MethodInfo;
            // Anything that is not a MethodInfo, such as a constructor, gets the void prefix.
            var isVoid = targetMethod == null || targetMethod.ReturnType == typeof(void);
            if (!isVoid)
            {
                // The safe result must be constructible here, or every blocked call would fail.
                SafeResult(targetMethod.ReturnType);
            }
            // A false return from the prefix skips the original method.
            var prefix = new HarmonyMethod(isVoid ? s_prefixVoid : s_prefixResult) { priority = 0 };
            harmony.Patch(method, prefix: prefix, postfix: null, transpiler: null, finalizer: null);
            // A patch that returned without registering the prefix counts as a failure, so the
            // block is not reported complete.
            if (!HasBlockingPrefix(method, harmony.Id))
            {
                throw new InvalidOperationException("Harmony did not register the prefix");
            }
        }

        // Removes every patch owned by HarmonyId.
        public static PatchRemoval.Result Remove()
        {
            return PatchRemoval.Remove(HarmonyId);
        }

        public static bool HasBlockingPrefix(MethodBase method, string harmonyId)
        {
            var info = Harmony.GetPatchInfo(method);
            // Only this owner's prefix using one of the two blocking methods counts; other patches
            // on the method do not.
            return info != null && info.Prefixes.Any(p => p.owner == harmonyId && (p.PatchMethod == s_prefixVoid || p.PatchMethod == s_prefixResult));
        }

        // Blocks void entry points before any side effect.
        public static bool PrefixVoid(MethodBase __originalMethod)
        {
            OnBlocked(__originalMethod);
            return false;
        }

        // Blocks entry points with a result; __result gets a safe value of the declared return type.
        public static bool PrefixWithResult(MethodBase __originalMethod, ref object __result)
        {
            try
            {
                var retType = (__originalMethod as MethodInfo)?.ReturnType;
                // A method not shown as a MethodInfo gets null as its result.
                __result = retType != null ? SafeResult(retType) : null;
            }
            catch
            {
                // An exception here must never let the original method run.
            }
            OnBlocked(__originalMethod);
            return false;
        }

        // The value a blocked method returns: a public static readonly "Invalid" field of the type itself,
        // else the default for other value types, null for references.
        public static object SafeResult(Type type)
        {
            return s_safeResults.GetOrAdd(type, t =>
            {
                // Reference types and void yield null.
                if (!t.IsValueType || t == typeof(void)) return null;
                var invalid = t.GetField("Invalid", BindingFlags.Static | BindingFlags.Public);
                // The field must be static, readonly and of the type itself; a const or a writable
                // field is ignored.
                if (invalid != null && invalid.FieldType == t && invalid.IsInitOnly) return invalid.GetValue(null);
                return Activator.CreateInstance(t);
            });
        }

        public static string Describe(MethodBase m)
        {
            if (m == null) return "?";
            var parameterTypes = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray());
            return m.DeclaringType?.Name + "." + m.Name + "(" + parameterTypes + ")";
        }

        // Total blocked calls seen for a described method (including ones not logged because of the rate limit).
        public static long BlockedCallCount(string describedName)
        {
            lock (s_rateLock)
            {
                return s_rate.TryGetValue(describedName, out var state) ? state.Total : 0;
            }
        }

        private static void OnBlocked(MethodBase method)
        {
            try
            {
                var name = Describe(method);
                bool emit;
                int suppressed;
                var now = ClockMs();
                lock (s_rateLock)
                {
                    if (!s_rate.TryGetValue(name, out var state))
                    {
                        state = new RateState();
                        s_rate.Add(name, state);
                    }
                    ++state.Total;
                    // The first call for a name always logs; later calls log only once the
                    // interval since the last logged call has passed. With calls at 0, 3, 7 and 12
                    // s: log at 0, suppress 3 and 7, log at 12 noting 2 further calls.
                    emit = !state.EverLogged || (now - state.LastLogMs) >= (long)LogInterval.TotalMilliseconds;
                    if (emit)
                    {
                        suppressed = state.Suppressed;
                        state.Suppressed = 0;
                        state.LastLogMs = now;
                        state.EverLogged = true;
                    }
                    else
                    {
                        suppressed = 0;
                        ++state.Suppressed;
                    }
                }
                // The message is built and written outside the lock, so a slow sink never holds up
                // other blocked calls.
                if (!emit) return;
                var tail = suppressed > 0 ? " (" + suppressed + " further calls in the last " + LogInterval.TotalSeconds.ToString("0") + " s not logged)" : "";
                var message = UserMessage + " Blocked call: " + name + tail + ". Nothing was sent to Steam. " + HowToPublish;
                s_log.Warning(message);
                s_extraSink?.Invoke("[PummelPartyMcp] " + message);
            }
            catch
            {
                // Logging must never turn a safe block into an exception.
            }
        }

        private sealed class RateState
        {
            public bool EverLogged;
            public long LastLogMs;
            public int Suppressed;
            public long Total;
        }
    }

    // Read-only monitor: detects (never repatches) a block prefix removed by something else after the blocker
    // applied, so nothing silently reopens publishing.
    public sealed class PublishBlockMonitor
    {
        private readonly PublishBlockStatus m_installed;
        private readonly List<KeyValuePair<string, MethodBase>> m_required;
        private readonly string m_harmonyId;
        private readonly IPluginLog m_log;
        private readonly object m_lock = new object();
        private readonly HashSet<string> m_reported = new HashSet<string>(StringComparer.Ordinal);
        private PublishBlockStatus m_lost;

        public PublishBlockMonitor(PublishBlockStatus installed, IEnumerable<BlockTarget> targets, string harmonyId, IPluginLog log)
        {
            m_installed = installed ?? PublishBlockStatus.NotApplied;
            m_harmonyId = harmonyId ?? throw new ArgumentNullException(nameof(harmonyId));
            m_log = log ?? NullPluginLog.Instance;
            m_required = new List<KeyValuePair<string, MethodBase>>();
            var seen = new HashSet<MethodBase>();
            foreach (var target in targets ?? Enumerable.Empty<BlockTarget>())
            {
                // Only required targets that resolved are watched, each method once.
                if (target != null && target.Required && target.Method != null && seen.Add(target.Method))
                {
                    m_required.Add(new KeyValuePair<string, MethodBase>(target.Name ?? PublishBlocker.Describe(target.Method), target.Method));
                }
            }
        }

        public int RequiredCount => m_required.Count;

        public bool IsComplete() => Current().Complete;

        public PublishBlockStatus Current()
        {
            // An install that was never complete is returned as is, without checking prefixes.
            if (!m_installed.Complete) return m_installed;
            List<string> lost = null;
            foreach (var target in m_required)
            {
                bool present;
                // Prefixes are checked outside the lock; only the report state is shared.
                try { present = PublishBlocker.HasBlockingPrefix(target.Value, m_harmonyId); }
                catch
                {
                    // Missing blocker state must fail closed, never toward allowing publish.
                    present = false;
                }
                if (!present) (lost ?? (lost = new List<string>())).Add(target.Key);
            }
            lock (m_lock)
            {
                if (lost != null)
                {
                    // Each lost name is logged once; m_reported only grows.
                    var newlyLost = lost.Where(n => m_reported.Add(n)).ToList();
                    if (newlyLost.Count > 0)
                    {
                        m_log.Error("Publish block: the blocking prefix was removed after the Mod Editor opened from " +
                                    string.Join(", ", newlyLost.ToArray()) + " (another plugin unpatched it?). " +
                                    "All write tools are disabled until the Mod Editor is closed and opened again.");
                    }
                    var missingList = m_reported.OrderBy(n => n, StringComparer.Ordinal)
                                                .Select(n => n + ": blocking prefix removed after the Mod Editor opened").ToList();
                    m_lost = new PublishBlockStatus(m_installed.Active, false, m_installed.PatchedCount, missingList);
                }
                // Once a loss is recorded, the lost status is returned on every later call, even
                // if the prefix comes back.
                return m_lost ?? m_installed;
            }
        }
    }
}
