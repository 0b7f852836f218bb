// Stand-in for the game's Mod Editor (Assembly-CSharp): the editor's scene (hierarchy and prefab roots, saved as
// Data/MainScene.scene), object creation, duplicate, delete, selection and undo managers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>What the editor's create menu builds.</summary>
public enum ObjectType
{
    Empty,
    NewPrefabInstance,
    Cube,
    Sphere,
    Plane,
    Prop,
    ParticleSystem,
    Text,
    LineRenderer,
    PlayerSpawn,
    Item,
    Trigger,
    Logic,
    FireWeapon,
    BoardSpace,
    DirectionalLight,
    PointLight,
    SpotLight,
    AudioSource,
}

public partial class EditorSystem
{
    /// <summary>The mod's scene objects.</summary>
    public Transform m_hierarchyRoot;

    /// <summary>The prefabs' prototype objects, one root object per prefab.</summary>
    public Transform m_prefabsRoot;

    private EditorUndo m_heirarchyUndoManager;
    private Dictionary<PummelPrefab, EditorUndo> m_undoManagerList = new Dictionary<PummelPrefab, EditorUndo>();
    private EditorSelectionManager m_selectionManager;
    private ToolbarWidget m_toolbarWidget = new ToolbarWidget();
    private SceneViewWidget m_sceneViewWidget;

    public SceneViewWidget SceneViewWidget
    {
        get
        {
            if (m_sceneViewWidget == null)
            {
                var go = new GameObject("SceneView");
                go.transform.SetParent(transform, false);
                m_sceneViewWidget = go.AddComponent<SceneViewWidget>();
            }
            return m_sceneViewWidget;
        }
    }

    public EditorSelectionManager GetSelectionManager()
    {
        if (m_selectionManager == null)
        {
            m_selectionManager = new EditorSelectionManager(this);
        }
        return m_selectionManager;
    }

    /// <summary>The undo manager edits go to: the open prefab's, else the scene's.</summary>
    public EditorUndo GetUndoManager()
    {
        PummelPrefab prefab = CurrentPrefab;
        if (prefab != null)
        {
            EditorUndo undo;
            if (!m_undoManagerList.TryGetValue(prefab, out undo))
            {
                undo = new EditorUndo(GetSelectionManager());
                m_undoManagerList[prefab] = undo;
            }
            return undo;
        }
        if (m_heirarchyUndoManager == null)
        {
            m_heirarchyUndoManager = new EditorUndo(GetSelectionManager());
        }
        return m_heirarchyUndoManager;
    }

    partial void AwakeObjects()
    {
        ResetScene();
    }

    /// <summary>Once a frame the editor records a change of the selected objects as an undo step.</summary>
    partial void UpdateObjects()
    {
        if (CurrentMod != null && !IsLoading)
        {
            GetUndoManager().CheckForChanges();
        }
    }

    /// <summary>The objects of the mod's saved scene in the empty scene; a file that cannot be read leaves it empty.</summary>
    partial void LoadObjects(PummelMod mod)
    {
        string path = ScenePath(mod);
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                Transform loaded = ModHierarchySerializer.LoadTransform(reader, m_hierarchyRoot).transform;
                while (loaded.childCount > 0)
                {
                    loaded.GetChild(0).SetParent(m_hierarchyRoot, false);
                }
                loaded.SetParent(null, false);
                Object.Destroy(loaded.gameObject);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Could not load the scene '" + path + "': " + e.Message);
            for (int i = m_hierarchyRoot.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(m_hierarchyRoot.GetChild(i).gameObject);
            }
        }
    }

    partial void UnloadObjects(PummelMod mod)
    {
        ResetScene();
    }

    partial void SaveObjects(PummelMod mod)
    {
        using (var writer = new BinaryWriter(File.Create(ScenePath(mod))))
        {
            ModHierarchySerializer.SaveTransform(writer, m_hierarchyRoot, false, false);
        }
        MarkUndoSaved();
    }

    private static string ScenePath(PummelMod mod)
    {
        return mod.DataFile("MainScene.scene");
    }

    /// <summary>An empty scene: new roots, no selection, new undo managers.</summary>
    private void ResetScene()
    {
        GetSelectionManager().DeselectAllObjectsAndGizmos();
        if (m_hierarchyRoot != null)
        {
            Object.Destroy(m_hierarchyRoot.gameObject);
        }
        if (m_prefabsRoot != null)
        {
            Object.Destroy(m_prefabsRoot.gameObject);
        }
        if (EditorUndo.DeletedRoot != null)
        {
            Object.Destroy(EditorUndo.DeletedRoot);
        }
        m_hierarchyRoot = new GameObject("Hierarchy").transform;
        m_prefabsRoot = new GameObject("Prefabs").transform;
        EditorUndo.DeletedRoot = new GameObject("Deleted");
        EditorUndo.DeletedRoot.SetActive(false);
        m_heirarchyUndoManager = new EditorUndo(GetSelectionManager());
        m_undoManagerList.Clear();
    }

    /// <summary>After a save every undo manager's current stack is the clean state.</summary>
    private void MarkUndoSaved()
    {
        if (m_heirarchyUndoManager != null)
        {
            m_heirarchyUndoManager.MarkSaved();
        }
        foreach (EditorUndo undo in m_undoManagerList.Values)
        {
            undo.MarkSaved();
        }
    }

    /// <summary>True when the editor hides this object's children (they are generated by a component).</summary>
    public static bool ShouldHideChildGameObjects(Transform t)
    {
        return t != null
            && (t.GetComponent<ModPrefabInstance>() != null
                || t.GetComponent<ModBoardSpace>() != null
                || t.GetComponent<ModItem>() != null
                || t.GetComponent<ModText>() != null);
    }

    /// <summary>Creates an object of the given type under parent, as the create menu does, and selects it.</summary>
    public GameObject AddGameObject(ObjectType type, Transform parent)
    {
        var go = new GameObject(DefaultName(type));
        go.transform.SetParent(parent, false);
        go.AddComponent<ModTransform>();
        switch (type)
        {
            case ObjectType.Cube:
            case ObjectType.Sphere:
            case ObjectType.Plane:
                go.AddComponent<ModMeshRenderer>();
                go.AddComponent<ModMeshCollider>();
                break;
            case ObjectType.Prop:
                go.AddComponent<ModProp>();
                break;
            case ObjectType.ParticleSystem:
                go.AddComponent<ModParticleSystem>();
                break;
            case ObjectType.Text:
                go.AddComponent<ModText>();
                break;
            case ObjectType.LineRenderer:
                go.AddComponent<ModLineRenderer>();
                break;
            case ObjectType.PlayerSpawn:
                go.AddComponent<ModPlayerSpawn>();
                break;
            case ObjectType.Item:
                go.AddComponent<ModItem>();
                break;
            case ObjectType.Trigger:
                go.AddComponent<ModTrigger>();
                break;
            case ObjectType.Logic:
                go.AddComponent<ModLogic>();
                break;
            case ObjectType.FireWeapon:
                go.AddComponent<ModFireWeapon>();
                break;
            case ObjectType.BoardSpace:
                go.AddComponent<ModBoardSpace>();
                break;
            case ObjectType.NewPrefabInstance:
                go.AddComponent<ModPrefabInstance>();
                break;
            case ObjectType.DirectionalLight:
                go.AddComponent<ModLight>().type = ModLightType.Directional;
                break;
            case ObjectType.PointLight:
                go.AddComponent<ModLight>().type = ModLightType.Point;
                break;
            case ObjectType.SpotLight:
                go.AddComponent<ModLight>().type = ModLightType.Spot;
                break;
            case ObjectType.AudioSource:
                go.AddComponent<ModAudioSource>();
                break;
        }
        GetSelectionManager().SetSelectedObject(go);
        return go;
    }

    private static string DefaultName(ObjectType type)
    {
        switch (type)
        {
            case ObjectType.Empty: return "GameObject";
            case ObjectType.NewPrefabInstance: return "Prefab Instance";
            case ObjectType.ParticleSystem: return "Particle System";
            case ObjectType.LineRenderer: return "Line Renderer";
            case ObjectType.PlayerSpawn: return "Player Spawn";
            case ObjectType.FireWeapon: return "Weapon Source";
            case ObjectType.BoardSpace: return "Board Space";
            case ObjectType.DirectionalLight: return "Directional Light";
            case ObjectType.PointLight: return "Point Light";
            case ObjectType.SpotLight: return "Spot Light";
            case ObjectType.AudioSource: return "Audio Source";
            default: return type.ToString();
        }
    }

    /// <summary>Clones the selected objects next to the originals (fresh guids), records the undo step and selects the clones.</summary>
    public void Duplicate()
    {
        EditorSelectionManager selection = GetSelectionManager();
        var clones = new List<GameObject>();
        foreach (GameObject go in selection.SelectedObjects)
        {
            GameObject clone = ModHierarchySerializer.Clone(go, go.transform.parent);
            clone.transform.SetSiblingIndex(go.transform.GetSiblingIndex() + 1);
            clones.Add(clone);
        }
        if (clones.Count == 0)
        {
            return;
        }
        GetUndoManager().PushUndoEventToStack(new DuplicateGameObject(clones.ToArray()));
        selection.SetSelectedObjects(clones);
    }

    /// <summary>Moves the selected objects under the deleted root and records the undo step.</summary>
    public void Delete()
    {
        EditorSelectionManager selection = GetSelectionManager();
        var objects = new List<GameObject>();
        foreach (GameObject go in selection.SelectedObjects)
        {
            if (Deleteable(go))
            {
                objects.Add(go);
            }
        }
        if (objects.Count == 0)
        {
            return;
        }
        if (EditorUndo.DeletedRoot == null)
        {
            EditorUndo.DeletedRoot = new GameObject("Deleted");
            EditorUndo.DeletedRoot.SetActive(false);
        }
        GetUndoManager().PushUndoEventToStack(new DeleteGameObject(objects.ToArray()));
        foreach (GameObject go in objects)
        {
            go.transform.SetParent(EditorUndo.DeletedRoot.transform, false);
        }
        selection.DeselectAllObjectsAndGizmos();
    }

    /// <summary>The open prefab's root object cannot be deleted.</summary>
    public bool Deleteable(GameObject go)
    {
        PummelPrefab prefab = CurrentPrefab;
        return go != null && (prefab == null || prefab.PrefabObject != go);
    }
}

/// <summary>The editor's toolbar: the playtest player-count choice and flags.</summary>
public partial class ToolbarWidget
{
    private int m_playerCountChoice = 2;
    private bool m_aiOnly;
    private float m_backgroundModLoadTimer;
    private string[] m_playerCount =
    {
        "2 Players", "3 Players", "4 Players", "5 Players", "6 Players", "7 Players", "8 Players",
        "2v2 Teams", "2v2v2 Teams", "2v2v2v2 Teams", "3v3 Teams", "4v4 Teams",
    };
}

/// <summary>The scene view with its orbiting editor camera.</summary>
public partial class SceneViewWidget : MonoBehaviour
{
    private EditorCamera m_editorCamera;

    public EditorCamera CurEditorCamera
    {
        get
        {
            if (m_editorCamera == null)
            {
                var go = new GameObject("EditorCamera");
                go.transform.SetParent(transform, false);
                Camera camera = go.AddComponent<Camera>();
                m_editorCamera = go.AddComponent<EditorCamera>();
                m_editorCamera.m_camera = camera;
            }
            return m_editorCamera;
        }
    }
}

/// <summary>The scene view's camera: it looks from its target position along its pitch and yaw.</summary>
public partial class EditorCamera : MonoBehaviour
{
    public Camera m_camera;
    private Vector3 m_targetPosition;
    private Vector3 m_targetVelocity;
    private float m_zRotation;
    private float m_yRotation;

    public void SetRotation(Vector3 euler)
    {
        m_zRotation = euler.x;
        m_yRotation = euler.y;
        transform.rotation = Quaternion.Euler(m_zRotation, m_yRotation, 0f);
    }

    public void SetTargetPosition(Vector3 position)
    {
        m_targetPosition = position;
        m_targetVelocity = Vector3.zero;
        transform.position = position;
    }

    /// <summary>Frames the object: the camera moves back from it along its view direction.</summary>
    public void Focus(GameObject target, Camera camera, bool instant)
    {
        SetTargetPosition(target.transform.position - 2f * transform.forward);
    }
}
