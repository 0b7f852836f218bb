// Stand-in for the game's mod hierarchy reader (Assembly-CSharp): builds the objects of a .pfab or the saved scene written by SaveTransform.
// References are set once the whole tree is read: to objects of the tree, or to the assets of the mod.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

public static partial class ModHierarchySerializer
{
    /// <summary>Reads the header and the object tree under parent; throws on data it cannot read.</summary>
    public static GameObject LoadTransform(BinaryReader reader, Transform parent)
    {
        if (reader.ReadString() != Identifier || reader.ReadUInt16() != MajorVersion)
        {
            throw new InvalidDataException("not a " + Identifier + " " + MajorVersion + ".x hierarchy");
        }
        reader.ReadUInt16();
        var pending = new List<Action<Func<SerializableGuid, object>>>();
        GameObject root = ReadObject(reader, parent, pending);
        var tree = new Dictionary<SerializableGuid, ModBehaviour>();
        foreach (ModBehaviour mb in root.GetComponentsInChildren<ModBehaviour>(true))
        {
            tree[mb.guid] = mb;
        }
        foreach (Action<Func<SerializableGuid, object>> resolve in pending)
        {
            resolve(guid => Find(tree, guid));
        }
        // A prefab instance shows a copy of its prefab, as when it is placed.
        foreach (ModPrefabInstance instance in root.GetComponentsInChildren<ModPrefabInstance>(true))
        {
            instance.ForceUpdate(instance.PrefabReference);
        }
        return root;
    }

    /// <summary>A mod component of the tree, else an asset of the mod or a built-in one.</summary>
    private static object Find(Dictionary<SerializableGuid, ModBehaviour> tree, SerializableGuid guid)
    {
        ModBehaviour mb;
        if (tree.TryGetValue(guid, out mb))
        {
            return mb;
        }
        return guid.Equals(SerializableGuid.Empty) ? null : EditorSystem.Instance.GetAssetWithGuid(guid);
    }

    private static GameObject ReadObject(BinaryReader reader, Transform parent, List<Action<Func<SerializableGuid, object>>> pending)
    {
        var go = new GameObject(reader.ReadString());
        bool active = reader.ReadBoolean();
        go.SetActive(false);
        Transform t = go.transform;
        t.SetParent(parent, false);
        t.localPosition = ReadVector(reader);
        t.localEulerAngles = ReadVector(reader);
        t.localScale = ReadVector(reader);
        int components = reader.ReadInt32();
        var read = new List<Component>();
        for (int i = 0; i < components; i++)
        {
            Type type = typeof(ModBehaviour).Assembly.GetType(reader.ReadString(), true);
            // Each saved component is its own; one that the object has already (added with another) is taken first.
            var mb = (ModBehaviour)(Array.Find(go.GetComponents(type), c => c.GetType() == type && !read.Contains(c)) ?? go.AddComponent(type));
            read.Add(mb);
            mb.guid = new SerializableGuid(Guid.Parse(reader.ReadString()));
            mb.enabled = reader.ReadBoolean();
            foreach (FieldInfo f in StateFields(type))
            {
                if (reader.ReadString() != f.Name)
                {
                    throw new InvalidDataException("the fields of " + type.Name + " do not match the file");
                }
                object value = ReadValue(reader, f.FieldType, pending);
                if (value != null || !f.FieldType.IsValueType)
                {
                    Set(value, v => f.SetValue(mb, v), pending);
                }
            }
        }
        int children = reader.ReadInt32();
        for (int i = 0; i < children; i++)
        {
            ReadObject(reader, t, pending);
        }
        go.SetActive(active);
        return go;
    }

    private static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>A reference read from the file: the guid it is found by and the type of the referenced value.</summary>
    private sealed class Reference
    {
        public SerializableGuid Guid;
        public Type Type;

        public object Resolve(Func<SerializableGuid, object> find)
        {
            object found = find(Guid);
            if (found is ModBehaviour mb)
            {
                return Type == typeof(GameObject) ? mb.gameObject : Type.IsInstanceOfType(mb) ? mb : (object)mb.GetComponent(Type);
            }
            return found is ModAsset asset && !Type.IsInstanceOfType(asset) ? asset.unityObjectAddressable : found;
        }
    }

    /// <summary>Sets a value now, or a reference once the tree is read.</summary>
    private static void Set(object value, Action<object> set, List<Action<Func<SerializableGuid, object>>> pending)
    {
        var reference = value as Reference;
        if (reference == null)
        {
            set(value);
        }
        else
        {
            pending.Add(find => set(reference.Resolve(find)));
        }
    }

    private static object ReadValue(BinaryReader reader, Type expected, List<Action<Func<SerializableGuid, object>>> pending)
    {
        switch (reader.ReadByte())
        {
            case 0:
                return null;
            case 1:
                return reader.ReadString();
            case 2:
                return reader.ReadBoolean();
            case 3:
                long e = reader.ReadInt64();
                return expected.IsEnum ? Enum.ToObject(expected, e) : (object)e;
            case 4:
                string text = reader.ReadString();
                return expected.IsPrimitive || expected == typeof(decimal)
                    ? Convert.ChangeType(text, expected, CultureInfo.InvariantCulture) : text;
            case 5:
                return new SerializableGuid(Guid.Parse(reader.ReadString()));
            case 6:
                if (!reader.ReadBoolean())
                {
                    reader.ReadInt32();
                    return null;
                }
                return new Reference { Guid = new SerializableGuid(Guid.Parse(reader.ReadString())), Type = FindType(reader.ReadString()) };
            case 7:
            {
                int count = reader.ReadInt32();
                Type element = expected.IsArray ? expected.GetElementType()
                    : expected.IsGenericType ? expected.GetGenericArguments()[0] : typeof(object);
                var items = new object[count];
                for (int i = 0; i < count; i++)
                {
                    items[i] = ReadValue(reader, element, pending);
                }
                if (expected.IsArray)
                {
                    Array array = Array.CreateInstance(element, count);
                    for (int i = 0; i < count; i++)
                    {
                        int index = i;
                        if (items[i] != null) Set(items[i], v => array.SetValue(v, index), pending);
                    }
                    return array;
                }
                var list = (IList)Activator.CreateInstance(expected);
                foreach (object item in items)
                {
                    int index = list.Add(item is Reference ? null : item);
                    if (item is Reference) Set(item, v => list[index] = v, pending);
                }
                return list;
            }
            case 8:
            {
                Type type = FindType(reader.ReadString());
                object obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
                foreach (FieldInfo f in ValueFields(type))
                {
                    object value = ReadValue(reader, f.FieldType, pending);
                    if (value != null || !f.FieldType.IsValueType)
                    {
                        Set(value, v => f.SetValue(obj, v), pending);
                    }
                }
                if (obj is IGuidReference guidReference)
                {
                    pending.Add(guidReference.Resolve);
                }
                return obj;
            }
            default:
                throw new InvalidDataException("unknown value tag");
        }
    }

    private static Type FindType(string fullName)
    {
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = a.GetType(fullName);
            if (t != null) return t;
        }
        throw new InvalidDataException("unknown type " + fullName);
    }
}

/// <summary>A reference kept by its guid only (ModSystem.Logic.ModAssetReference), found again once the tree is read.</summary>
internal interface IGuidReference
{
    void Resolve(Func<SerializableGuid, object> find);
}
