// Stand-in for the game's mod hierarchy reader (Assembly-CSharp): builds the objects of a .pfab or the saved scene written by SaveTransform.
// References to other objects and assets are stored as identities only, so they load as none.
using System;
using System.Collections;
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
        return ReadObject(reader, parent);
    }

    private static GameObject ReadObject(BinaryReader reader, Transform parent)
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
        for (int i = 0; i < components; i++)
        {
            Type type = typeof(ModBehaviour).Assembly.GetType(reader.ReadString(), true);
            var mb = (ModBehaviour)(go.GetComponent(type) ?? go.AddComponent(type));
            mb.guid = new SerializableGuid(Guid.Parse(reader.ReadString()));
            mb.enabled = reader.ReadBoolean();
            foreach (FieldInfo f in StateFields(type))
            {
                if (reader.ReadString() != f.Name)
                {
                    throw new InvalidDataException("the fields of " + type.Name + " do not match the file");
                }
                object value = ReadValue(reader, f.FieldType);
                if (value != null || !f.FieldType.IsValueType)
                {
                    f.SetValue(mb, value);
                }
            }
        }
        int children = reader.ReadInt32();
        for (int i = 0; i < children; i++)
        {
            ReadObject(reader, t);
        }
        go.SetActive(active);
        return go;
    }

    private static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    private static object ReadValue(BinaryReader reader, Type expected)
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
                reader.ReadInt32();
                return null;
            case 7:
            {
                int count = reader.ReadInt32();
                Type element = expected.IsArray ? expected.GetElementType()
                    : expected.IsGenericType ? expected.GetGenericArguments()[0] : typeof(object);
                var items = new object[count];
                for (int i = 0; i < count; i++)
                {
                    items[i] = ReadValue(reader, element);
                }
                if (expected.IsArray)
                {
                    Array array = Array.CreateInstance(element, count);
                    for (int i = 0; i < count; i++)
                    {
                        if (items[i] != null) array.SetValue(items[i], i);
                    }
                    return array;
                }
                var list = (IList)Activator.CreateInstance(expected);
                foreach (object item in items)
                {
                    list.Add(item);
                }
                return list;
            }
            case 8:
            {
                Type type = FindType(reader.ReadString());
                object obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
                foreach (FieldInfo f in ValueFields(type))
                {
                    object value = ReadValue(reader, f.FieldType);
                    if (value != null || !f.FieldType.IsValueType)
                    {
                        f.SetValue(obj, value);
                    }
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
