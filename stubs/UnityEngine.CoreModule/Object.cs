// Stand-in for the Unity engine (UnityEngine.CoreModule): the object model that the plug-in and the game stand-in use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object: a name, an instance id and a place in the registry of live
    /// objects. A destroyed object compares equal to null, as in the engine.
    /// </summary>
    public partial class Object
    {
        private static readonly object s_lock = new object();
        private static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;

        private string m_name = "";
        private int m_instanceId;
        internal bool m_destroyed;

        public Object()
        {
            lock (s_lock)
            {
                m_instanceId = ++s_nextId;
                s_live.Add(this);
            }
        }

        public string name
        {
            get
            {
                var c = this as Component;
                if (c != null && c.m_gameObject != null)
                {
                    return c.m_gameObject.m_name;
                }
                return m_name;
            }
            set
            {
                var c = this as Component;
                if (c != null && c.m_gameObject != null)
                {
                    c.m_gameObject.m_name = value;
                    return;
                }
                m_name = value;
            }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (other != null && o == null)
            {
                return false;
            }
            return this == o;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        internal static List<Object> LiveObjects()
        {
            lock (s_lock)
            {
                return new List<Object>(s_live);
            }
        }

        internal void Unregister()
        {
            m_destroyed = true;
            lock (s_lock)
            {
                s_live.Remove(this);
            }
        }

        /// <summary>Live objects of a type; objects on inactive GameObjects are left out.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return LiveObjects().Where(o => type.IsInstanceOfType(o) && !o.m_destroyed && IsInActiveScene(o)).ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectsOfType(type).FirstOrDefault();
        }

        private static bool IsInActiveScene(Object o)
        {
            var go = o as GameObject;
            if (go != null)
            {
                return go.activeInHierarchy;
            }
            var c = o as Component;
            if (c != null)
            {
                return c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
            }
            return true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Scene loads in the stand-in destroy nothing, so every object survives them.
        }

        /// <summary>Destroys the object now: OnDisable/OnDestroy, out of the registry and off its parent.</summary>
        public static void Destroy(Object obj)
        {
            // Unlike Unity, which defers destruction to the end of the frame, this stub destroys
            // at once, so the object is gone before the call returns.
            DestroyImmediate(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            // The delay t is ignored here and the object is destroyed at once, unlike Unity, which
            // waits t seconds.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            var go = obj as GameObject;
            if (go != null)
            {
                go.DestroyTree();
                return;
            }
            var t = obj as Transform;
            if (t != null)
            {
                // Destroying a Transform does nothing here and reports nothing, while Unity
                // refuses it with a logged error.
                return;
            }
            var c = obj as Component;
            if (c != null)
            {
                c.DestroyComponent();
                return;
            }
            obj.OnDestroyObject();
            obj.Unregister();
        }

        internal virtual void OnDestroyObject()
        {
            var so = this as ScriptableObject;
            if (so != null)
            {
                EngineLoop.SendMessage(so, "OnDisable");
                EngineLoop.SendMessage(so, "OnDestroy");
            }
        }
    }
}
