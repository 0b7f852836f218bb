// Stand-in for the Unity engine (UnityEngine.CoreModule): the object model that the plug-in and the game stand-in use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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

        public HideFlags hideFlags { get; set; }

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
            DestroyImmediate(obj);
        }

        public static void Destroy(Object obj, float t)
        {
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

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                return Instantiate(original);
            }
            GameObject clone = go.CloneTree(parent, worldPositionStays, out var map);
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go != null)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            return clone;
        }

        public static Object Instantiate(Object original)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go != null)
            {
                go.CloneTree(null, true, out var map);
                return map[original];
            }
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A copy of a plain (non-scene) object under a fresh identity.</summary>
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            FieldCopier.CopyFields(this, copy, null);
            return copy;
        }

        internal void Register()
        {
            lock (s_lock)
            {
                m_instanceId = ++s_nextId;
                m_destroyed = false;
                s_live.Add(this);
            }
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    /// <summary>
    /// Copies the serialized state of one object into another as Instantiate does: the fields the
    /// game's own types declare, arrays, lists and serializable classes copied deep, references to
    /// objects of the copied tree pointed at their copies.
    /// </summary>
    internal static class FieldCopier
    {
        private static readonly Assembly s_engine = typeof(Object).Assembly;

        public static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.Assembly == s_engine)
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    f.SetValue(to, Copy(f.GetValue(from), map, 0));
                }
            }
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 16)
            {
                return value;
            }
            var o = value as Object;
            if (!ReferenceEquals(o, null))
            {
                return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string)
            {
                return value;
            }
            var array = value as Array;
            if (array != null)
            {
                if (array.Rank != 1)
                {
                    return array.Clone();
                }
                Array arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(Copy(array.GetValue(i), map, depth + 1), i);
                }
                return arrayCopy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(Copy(item, map, depth + 1));
                }
                return list;
            }
            if (type.Assembly == typeof(object).Assembly || !(type.IsValueType || type.IsSerializable))
            {
                return value;
            }
            object copy = type.IsValueType ? value : Clone(value);
            foreach (FieldInfo f in AllFields(type))
            {
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                {
                    f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1));
                }
            }
            return copy;
        }

        private static readonly MethodInfo s_memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object Clone(object value)
        {
            return s_memberwiseClone.Invoke(value, null);
        }

        private static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsNotSerialized)
                    {
                        yield return f;
                    }
                }
            }
        }
    }
}
