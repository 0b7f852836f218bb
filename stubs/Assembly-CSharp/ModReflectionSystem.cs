// Stand-in for the game (Assembly-CSharp): the registry of editable mod component types and their inspected properties.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>The kinds of value the editor's reflection knows (component properties and assets).</summary>
public enum ModReflectionType
{
    UNKNOWN,
    BOOL,
    CHAR,
    SHORT,
    USHORT,
    INT,
    UINT,
    LONG,
    ULONG,
    FLOAT,
    DOUBLE,
    STRING,
    ENUM,
    VECTOR2,
    VECTOR3,
    VECTOR4,
    QUATERNION,
    COLOR,
    ANIMATIONCURVE,
    GRADIENT,
    MINMAXCURVE,
    MINMAXGRADIENT,
    BURST,
    SERIALIZABLEGUID,
    BOARDNODECONNECTION,
    SIMPLEANIMATIONLAYER,
    SIMPLEANIMATION,
    LIST,
    GAMEOBJECT,
    COMPONENT,
    VOID,
    Prop,
    Prefab,
    Texture,
    Material,
    Mesh,
    Audio,
    Shader,
    ActionList,
    Trigger,
}

/// <summary>Which mod types may use a component.</summary>
[Flags]
public enum ModTypeFlags
{
    None = 0,
    Minigame = 1,
    Map = 2,
    Item = 4,
    BoardSpace = 8,
    All = Minigame | Map | Item | BoardSpace,
}

/// <summary>One inspected property of a mod component type.</summary>
public partial class ReflectedProperty
{
    public string name;
    public Type systemType;
    public bool hideInInspector;
    public ModReflectionType reflectionType;
    public bool isArray;
    public Type elementType;
    public PropertyInfo propertyInfo;

    public object GetValue(object component)
    {
        return propertyInfo.GetValue(component, null);
    }

    public void SetValue(object component, object value)
    {
        propertyInfo.SetValue(component, value, null);
    }
}

/// <summary>One editable mod component type.</summary>
public partial class ModReflectedType
{
    public string name;
    public string uiName;
    public string folder;
    public Type systemType;
    public bool addable;
    public bool supportsChildren = true;
    public bool disallowMultipleComponent;
    public bool baseClassDisallowMultipleComponents;
    public bool hasInspector;
    public ModTypeFlags modTypeFlags;
    public ReflectedProperty[] properties;
    public Dictionary<string, ReflectedProperty> propertyMap = new Dictionary<string, ReflectedProperty>();
}

/// <summary>Marks a component property the inspector does not show.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ModHideInInspectorAttribute : Attribute
{
}

public static partial class ModReflectionSystem
{
    private static readonly List<ModReflectedType> s_types = new List<ModReflectedType>();
    private static readonly Dictionary<Type, ModReflectedType> s_byType = new Dictionary<Type, ModReflectedType>();

    static ModReflectionSystem()
    {
        Register(typeof(ModTransform), "Transform", "", false, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModLight), "Light", "Rendering", true, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModMeshRenderer), "Mesh Renderer", "Rendering", true, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModMeshCollider), "Mesh Collider", "Physics", true, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModLineRenderer), "Line Renderer", "Rendering", true, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModSkinnedMeshRenderer), "Skinned Mesh Renderer", "Rendering", false, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModParticleSystem), "Particle System", "Effects", true, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModProp), "Prop", "Rendering", true, ModTypeFlags.All, disallowMultiple: true, supportsChildren: false);
        Register(typeof(ModText), "Text", "Rendering", true, ModTypeFlags.All, disallowMultiple: true, supportsChildren: false);
        Register(typeof(ModAudioSource), "Audio Source", "Audio", true, ModTypeFlags.All);
        Register(typeof(ModNote), "Note", "Misc", true, ModTypeFlags.All);
        Register(typeof(ModMover), "Mover", "Movement", true, ModTypeFlags.Minigame | ModTypeFlags.Map, disallowMultiple: true);
        Register(typeof(ModSimpleAnimator), "Simple Animator", "Movement", true, ModTypeFlags.Minigame | ModTypeFlags.Map, disallowMultiple: true);
        Register(typeof(ModPlayerSpawn), "Player Spawn", "Minigame", true, ModTypeFlags.Minigame, disallowMultiple: true);
        Register(typeof(ModItem), "Item", "Minigame", true, ModTypeFlags.Minigame | ModTypeFlags.Item, disallowMultiple: true, supportsChildren: false);
        Register(typeof(ModTrigger), "Trigger", "Minigame", true, ModTypeFlags.Minigame, disallowMultiple: true);
        Register(typeof(ModDestructible), "Destructible", "Minigame", true, ModTypeFlags.Minigame, disallowMultiple: true);
        Register(typeof(ModFireWeapon), "Weapon Source", "Minigame", true, ModTypeFlags.Minigame, disallowMultiple: true);
        Register(typeof(ModSpawner), "Spawner", "Minigame", true, ModTypeFlags.Minigame, disallowMultiple: true);
        Register(typeof(ModNavMeshAgent), "Nav Mesh Agent", "Movement", true, ModTypeFlags.Minigame, disallowMultiple: true);
        Register(typeof(ModWater), "Water", "Rendering", true, ModTypeFlags.All, disallowMultiple: true);
        Register(typeof(ModLogic), "Logic", "Logic", true, ModTypeFlags.All);
        Register(typeof(ModScriptReference), "Script Reference", "Logic", false, ModTypeFlags.All);
        Register(typeof(ModBoardSpace), "Board Space", "Board", false, ModTypeFlags.Map, disallowMultiple: true, supportsChildren: false);
        Register(typeof(ModBoardSpaceEvent), "Board Space Event", "Board", true, ModTypeFlags.BoardSpace, disallowMultiple: true);
        Register(typeof(ModPrefabInstance), "Prefab Instance", "", true, ModTypeFlags.All, disallowMultiple: true, supportsChildren: false);
    }

    public static int TypeCount => s_types.Count;

    public static ModReflectedType GetType(int index)
    {
        return s_types[index];
    }

    /// <summary>The registered type, or null for a type the editor does not edit.</summary>
    public static ModReflectedType GetType(Type type)
    {
        ModReflectedType rt;
        return type != null && s_byType.TryGetValue(type, out rt) ? rt : null;
    }

    private static void Register(Type type, string uiName, string folder, bool addable, ModTypeFlags flags,
        bool disallowMultiple = false, bool supportsChildren = true)
    {
        var rt = new ModReflectedType
        {
            name = type.Name,
            uiName = uiName,
            folder = folder,
            systemType = type,
            addable = addable,
            supportsChildren = supportsChildren,
            disallowMultipleComponent = disallowMultiple,
            hasInspector = Array.IndexOf(s_customInspectors, type.Name) >= 0,
            modTypeFlags = flags,
        };
        var props = new List<ReflectedProperty>
        {
            new ReflectedProperty
            {
                name = "guid",
                systemType = typeof(SerializableGuid),
                reflectionType = ModReflectionType.SERIALIZABLEGUID,
                propertyInfo = typeof(ModBehaviour).GetProperty("Guid", BindingFlags.Instance | BindingFlags.NonPublic),
            },
        };
        foreach (PropertyInfo p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            if (!p.CanRead || p.GetIndexParameters().Length > 0)
            {
                continue;
            }
            props.Add(new ReflectedProperty
            {
                name = p.Name,
                systemType = p.PropertyType,
                hideInInspector = p.IsDefined(typeof(ModHideInInspectorAttribute), true),
                reflectionType = ReflectionTypeOf(p.PropertyType),
                isArray = p.PropertyType.IsArray,
                elementType = p.PropertyType.IsArray ? p.PropertyType.GetElementType() : null,
                propertyInfo = p,
            });
        }
        rt.properties = props.ToArray();
        foreach (ReflectedProperty p in rt.properties)
        {
            rt.propertyMap[p.name] = p;
        }
        s_types.Add(rt);
        s_byType[type] = rt;
    }

    private static readonly string[] s_customInspectors =
    {
        "ModAudioSource", "ModBoardSpace", "ModBoardSpaceEvent", "ModDestructible", "ModFireWeapon", "ModItem",
        "ModLight", "ModLogic", "ModMeshCollider", "ModMover", "ModNavMeshAgent", "ModNote", "ModParticleSystem",
        "ModPlayerSpawn", "ModPrefabInstance", "ModProp", "ModSimpleAnimator", "ModSpawner", "ModText",
        "ModTrigger", "ModWater",
    };

    private static ModReflectionType ReflectionTypeOf(Type t)
    {
        if (t == typeof(bool)) return ModReflectionType.BOOL;
        if (t == typeof(char)) return ModReflectionType.CHAR;
        if (t == typeof(short)) return ModReflectionType.SHORT;
        if (t == typeof(ushort)) return ModReflectionType.USHORT;
        if (t == typeof(int)) return ModReflectionType.INT;
        if (t == typeof(uint)) return ModReflectionType.UINT;
        if (t == typeof(long)) return ModReflectionType.LONG;
        if (t == typeof(ulong)) return ModReflectionType.ULONG;
        if (t == typeof(float)) return ModReflectionType.FLOAT;
        if (t == typeof(double)) return ModReflectionType.DOUBLE;
        if (t == typeof(string)) return ModReflectionType.STRING;
        if (t.IsEnum) return ModReflectionType.ENUM;
        if (t == typeof(Vector2)) return ModReflectionType.VECTOR2;
        if (t == typeof(Vector3)) return ModReflectionType.VECTOR3;
        if (t == typeof(Vector4)) return ModReflectionType.VECTOR4;
        if (t == typeof(Quaternion)) return ModReflectionType.QUATERNION;
        if (t == typeof(Color)) return ModReflectionType.COLOR;
        if (t == typeof(AnimationCurve)) return ModReflectionType.ANIMATIONCURVE;
        if (t == typeof(Gradient)) return ModReflectionType.GRADIENT;
        if (t == typeof(ParticleSystem.MinMaxCurve)) return ModReflectionType.MINMAXCURVE;
        if (t == typeof(ParticleSystem.MinMaxGradient)) return ModReflectionType.MINMAXGRADIENT;
        if (t == typeof(ParticleSystem.Burst) || t == typeof(ParticleSystem.Burst[])) return ModReflectionType.BURST;
        if (t == typeof(SerializableGuid)) return ModReflectionType.SERIALIZABLEGUID;
        if (t == typeof(ModSystem.Logic.ModLogicTrigger) || typeof(System.Collections.Generic.IEnumerable<ModSystem.Logic.ModLogicTrigger>).IsAssignableFrom(t)) return ModReflectionType.Trigger;
        if (typeof(System.Collections.Generic.IEnumerable<ModSystem.Logic.ModAction>).IsAssignableFrom(t)) return ModReflectionType.ActionList;
        if (t == typeof(PummelPrefab)) return ModReflectionType.Prefab;
        if (typeof(ModAsset).IsAssignableFrom(t)) return ModReflectionType.Prop;
        if (t == typeof(GameObject)) return ModReflectionType.GAMEOBJECT;
        if (typeof(Component).IsAssignableFrom(t)) return ModReflectionType.COMPONENT;
        if (t.IsArray || typeof(System.Collections.IList).IsAssignableFrom(t)) return ModReflectionType.LIST;
        return ModReflectionType.UNKNOWN;
    }
}
