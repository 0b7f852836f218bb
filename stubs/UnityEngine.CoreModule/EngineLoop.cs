// Stand-in for the Unity engine (UnityEngine.CoreModule): the player loop (messages, frames, coroutines), for the hosts that drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's frame loop, driven by the host: Frame() sends Start and Update to live enabled
    /// behaviours on active objects, runs coroutines, then the end-of-frame waits, then advances
    /// Time. Quit() sends OnApplicationQuit and destroys every object.
    /// </summary>
    public static class EngineLoop
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static bool s_endOfFrame;

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            // No FixedUpdate message is sent and no physics step runs here, unlike Unity's player
            // loop, which may call FixedUpdate before Update.
            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour b in live)
            {
                if (Runs(b) && !b.m_started)
                {
                    b.m_started = true;
                    // A Start that returns IEnumerator is only called here, which builds the
                    // iterator without running its body, unlike Unity, which runs such a Start as
                    // a coroutine.
                    SendMessage(b, "Start");
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (Runs(b))
                {
                    SendMessage(b, "Update");
                }
            }
            ResumeCoroutines(false);
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (Runs(b) && b.m_started)
                {
                    SendMessage(b, "LateUpdate");
                }
            }
            s_endOfFrame = true;
            try
            {
                ResumeCoroutines(true);
            }
            finally
            {
                s_endOfFrame = false;
            }
            Time.Advance();
        }

        /// <summary>Ends the application: OnApplicationQuit to every live behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                SendMessage(b, "OnApplicationQuit");
            }
            foreach (Object o in Object.LiveObjects())
            {
                var go = o as GameObject;
                if (go != null && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            foreach (Object o in Object.LiveObjects())
            {
                if (!(o is Component) && !(o is GameObject))
                {
                    Object.DestroyImmediate(o);
                }
            }
            Stop(c => true);
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.LiveObjects())
            {
                var b = o as MonoBehaviour;
                if (b != null && !b.m_destroyed)
                {
                    list.Add(b);
                }
            }
            return list;
        }

        private static bool Runs(MonoBehaviour b)
        {
            return !b.m_destroyed && b.m_awoken && b.m_enabled && b.m_gameObject != null && b.m_gameObject.activeInHierarchy;
        }

        /// <summary>Calls a message method (any access, declared on the type or a base) if it has one; errors are logged.</summary>
        internal static void SendMessage(object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            string key = type.AssemblyQualifiedName + ":" + message;
            lock (s_methods)
            {
                if (s_methods.TryGetValue(key, out MethodInfo cached))
                {
                    return cached;
                }
            }
            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                if (t.Assembly == typeof(EngineLoop).Assembly)
                {
                    break;
                }
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name == message && m.GetParameters().Length == 0 && !m.IsAbstract && !m.ContainsGenericParameters)
                    {
                        found = m;
                        break;
                    }
                }
            }
            lock (s_methods)
            {
                s_methods[key] = found;
            }
            return found;
        }

        /// <summary>A component joined an active object: Awake, then OnEnable while enabled.</summary>
        internal static void Wake(Component c)
        {
            var b = c as MonoBehaviour;
            if (b == null || b.m_destroyed)
            {
                return;
            }
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                SendMessage(b, "Awake");
            }
            if (!b.m_destroyed && b.m_enabled && b.m_gameObject != null && b.m_gameObject.activeInHierarchy)
            {
                SendMessage(b, "OnEnable");
            }
        }

        /// <summary>The object's active-in-hierarchy flag flipped; its whole subtree follows.</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            var all = new List<Component>();
            Collect(go, all);
            foreach (Component c in all)
            {
                if (active)
                {
                    if (c.m_gameObject.activeInHierarchy)
                    {
                        Wake(c);
                    }
                }
                else
                {
                    Disabling(c);
                }
            }
        }

        private static void Collect(GameObject go, List<Component> all)
        {
            all.AddRange(go.m_components);
            foreach (Transform child in go.transform.Children())
            {
                Collect(child.gameObject, all);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            var mb = b as MonoBehaviour;
            if (mb == null || !mb.m_awoken || mb.m_gameObject == null || !mb.m_gameObject.activeInHierarchy)
            {
                return;
            }
            SendMessage(mb, mb.m_enabled ? "OnEnable" : "OnDisable");
        }

        /// <summary>The component stops running: OnDisable if it was enabled, and its coroutines end.</summary>
        internal static void Disabling(Component c)
        {
            var b = c as MonoBehaviour;
            if (b == null || !b.m_awoken)
            {
                return;
            }
            StopAllCoroutines(b);
            if (b.m_enabled)
            {
                SendMessage(b, "OnDisable");
            }
        }

        internal static void Destroying(Component c)
        {
            var b = c as MonoBehaviour;
            if (b == null)
            {
                return;
            }
            StopAllCoroutines(b);
            if (b.m_awoken)
            {
                SendMessage(b, "OnDestroy");
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            lock (s_coroutines)
            {
                s_coroutines.Add(co);
            }
            Step(co);
            return co;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            Stop(c => c.m_owner == owner);
        }

        /// <summary>Ends the matching coroutines; each iterator is disposed, so its finally blocks run.</summary>
        private static void Stop(Predicate<Coroutine> match)
        {
            var stopped = new List<Coroutine>();
            lock (s_coroutines)
            {
                foreach (Coroutine c in s_coroutines)
                {
                    if (!c.m_done && match(c))
                    {
                        c.m_done = true;
                        stopped.Add(c);
                    }
                }
                s_coroutines.RemoveAll(c => c.m_done);
            }
            foreach (Coroutine c in stopped)
            {
                try
                {
                    (c.m_routine as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            List<Coroutine> snapshot;
            lock (s_coroutines)
            {
                snapshot = new List<Coroutine>(s_coroutines);
            }
            foreach (Coroutine co in snapshot)
            {
                if (co.m_done)
                {
                    continue;
                }
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy)
                {
                    Stop(c => c == co);
                    continue;
                }
                bool ready;
                if (co.m_waitChild != null)
                {
                    ready = co.m_waitChild.m_done && !endOfFrame;
                }
                else if (co.m_waitEndOfFrame)
                {
                    ready = endOfFrame && co.m_waitFrame == Time.frameCount;
                }
                else
                {
                    ready = !endOfFrame && co.m_waitFrame <= Time.frameCount && Time.time >= co.m_waitUntil;
                }
                if (ready)
                {
                    Step(co);
                }
            }
            lock (s_coroutines)
            {
                s_coroutines.RemoveAll(c => c.m_done);
            }
        }

        /// <summary>A finished coroutine lets the ones that yielded it go on at once.</summary>
        private static void ResumeWaiting(Coroutine finished)
        {
            List<Coroutine> waiting;
            lock (s_coroutines)
            {
                waiting = s_coroutines.FindAll(c => !c.m_done && c.m_waitChild == finished);
            }
            foreach (Coroutine c in waiting)
            {
                Step(c);
            }
        }

        /// <summary>Runs the coroutine to its next yield and records what it waits for.</summary>
        private static void Step(Coroutine co)
        {
            co.m_waitChild = null;
            co.m_waitEndOfFrame = false;
            co.m_waitUntil = 0f;
            bool more;
            try
            {
                more = co.m_routine.MoveNext();
            }
            catch (Exception e)
            {
                co.m_done = true;
                Debug.LogException(e);
                return;
            }
            if (!more)
            {
                co.m_done = true;
                ResumeWaiting(co);
                return;
            }
            object y = co.m_routine.Current;
            if (y is WaitForEndOfFrame)
            {
                co.m_waitEndOfFrame = true;
                co.m_waitFrame = s_endOfFrame ? Time.frameCount + 1 : Time.frameCount;
            }
            else if (y is Coroutine child)
            {
                co.m_waitChild = child;
            }
            else if (y is IEnumerator nested)
            {
                co.m_waitChild = StartCoroutine(co.m_owner, nested);
            }
            else if (y is WaitForSeconds seconds)
            {
                co.m_waitFrame = Time.frameCount + 1;
                co.m_waitUntil = Time.time + seconds.m_seconds;
            }
            else
            {
                co.m_waitFrame = Time.frameCount + 1;
            }
        }
    }

    /// <summary>What a coroutine may yield.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal bool m_done;
        internal Coroutine m_waitChild;
        internal bool m_waitEndOfFrame;
        internal int m_waitFrame;
        internal float m_waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }
    }

    /// <summary>Resumes the coroutine at the end of the current frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>Resumes the coroutine once the game time has advanced this far.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>The frame clock: one frame is 1/60 s of game time, scaled by timeScale.</summary>
    public static class Time
    {
        private static int s_frameCount;
        private static float s_time;

        public static int frameCount => s_frameCount;

        public static float time => s_time;

        public static float timeScale { get; set; } = 1f;

        /// <summary>
        /// The frame length is fixed at 1/60 s whatever the wall-clock time, unlike Unity, where
        /// deltaTime measures the real time the last frame took.
        /// </summary>
        public static float unscaledDeltaTime => 1f / 60f;

        public static float deltaTime => unscaledDeltaTime * timeScale;

        internal static void Advance()
        {
            s_frameCount++;
            s_time += deltaTime;
        }
    }
}
