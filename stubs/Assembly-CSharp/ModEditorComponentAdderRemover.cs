// Stand-in for the game's Mod Editor (Assembly-CSharp): the inspector's Add Component / Remove Component paths.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class ModEditorComponentAdderRemover
{
    private static readonly List<GameObject> s_targets = new List<GameObject>();

    public static void SetupComponentAddabilityCheck(List<GameObject> targets)
    {
        s_targets.Clear();
        s_targets.AddRange(targets);
    }

    /// <summary>Blocks a second component of a single-instance type on any of the targets.</summary>
    public static (bool, string) PerformChecksForComponentAddability(ModReflectedType type)
    {
        foreach (GameObject go in s_targets)
        {
            if (go != null && type.disallowMultipleComponent && go.GetComponent(type.systemType) != null)
            {
                return (true, "Gameobjects can only support a single " + type.uiName + " component.");
            }
        }
        return (false, null);
    }

    /// <summary>Adds the component with a fresh guid, as the inspector does.</summary>
    public static Component AddComponentToGameObject(GameObject go, Type type)
    {
        Component added = go.AddComponent(type);
        ModBehaviour mb = added as ModBehaviour;
        if (mb != null)
        {
            mb.guid = SerializableGuid.NewGuid();
        }
        return added;
    }

    public static void RemoveComponentFromGameObject(ModBehaviour component)
    {
        UnityEngine.Object.Destroy(component);
    }
}
