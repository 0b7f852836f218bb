// Stand-in for the game (Assembly-CSharp): the editable mod components (their state, the engine renderers they drive, inspected properties and the private fields the plug-in reads).
using ModSystem.Logic;
using UnityEngine;

public partial class ModBehaviour
{
    /// <summary>The guid as the reflection system's "guid" property reads it.</summary>
    internal SerializableGuid Guid => guid;
}

public partial class ModTransform
{
    private void Awake()
    {
        m_component = transform;
    }
}

public enum ModLightType
{
    Spot,
    Directional,
    Point,
    Area,
}

public enum ModLightShadows
{
    None,
    Hard,
    Soft,
}

public partial class ModLight : ModBehaviour
{
    public ModLightType type { get; set; } = ModLightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public float spotAngle { get; set; } = 30f;
    public ModLightShadows shadows { get; set; }
}

public partial class ModNote : ModBehaviour
{
    public string Text { get; set; } = "";
}

public enum MoverDirectionType
{
    Forward,
    Up,
    Right,
    Custom,
}

public partial class ModMover : ModBehaviour
{
    public MoverDirectionType DirectionType { get; set; }
    public Vector3 Direction { get; set; } = new Vector3(0f, 0f, 1f);
    public float Speed { get; set; } = 1f;
    public MoverDirectionType RotationAxisType { get; set; } = MoverDirectionType.Up;
    public Vector3 RotationAxis { get; set; } = new Vector3(0f, 1f, 0f);
    public float RotationSpeed { get; set; }
}

public partial class ModMeshRenderer : ModBehaviour
{
    private Material[] m_tempMats;

    private void Awake()
    {
        m_component = gameObject.AddComponent<Renderer>();
    }

    public PummelMesh mesh { get; set; }
    public Material[] materials
    {
        get { return m_tempMats ?? new Material[0]; }
        set { m_tempMats = value; }
    }
    public bool castShadows { get; set; } = true;
}

public partial class ModMeshCollider : ModBehaviour
{
    public bool convex { get; set; }
    public PummelMesh mesh { get; set; }

    /// <summary>True when a mesh renderer on the object provides the collider's mesh.</summary>
    public bool HasLinkedRenderer()
    {
        return GetComponent<ModMeshRenderer>() != null;
    }
}

public partial class ModLineRenderer : ModBehaviour
{
    private Material[] tempMats;

    private void Awake()
    {
        m_component = gameObject.AddComponent<Renderer>();
    }

    public Vector3[] positions { get; set; } = new Vector3[0];
    public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
    public Gradient colorGradient { get; set; } = new Gradient();
    public bool loop { get; set; }
    public Material[] Materials
    {
        get { return tempMats ?? new Material[0]; }
        set { tempMats = value; }
    }
}

public partial class ModSkinnedMeshRenderer : ModBehaviour
{
    private Material[] tempMats;

    private void Awake()
    {
        m_component = gameObject.AddComponent<Renderer>();
    }

    public Material[] materials
    {
        get { return tempMats ?? new Material[0]; }
        set { tempMats = value; }
    }
}

public partial class ModParticleSystem : ModBehaviour
{
    [System.NonSerialized]
    private Component m_particleSystemRenderer;

    private void Awake()
    {
        m_particleSystemRenderer = gameObject.AddComponent<Renderer>();
    }
}

public enum PropCollisionType
{
    None,
    Box,
    Mesh,
}

public partial class ModProp : ModBehaviour
{
    public PummelProp prop { get; set; }
    public Color tintColor { get; set; } = Color.white;
    public PropCollisionType collisionType { get; set; } = PropCollisionType.Box;
}

public partial class ModText : ModBehaviour
{
    public string Text { get; set; } = "Text";
    public Color Color { get; set; } = Color.white;
    public float FontSize { get; set; } = 36f;
}

public partial class ModAudioSource : ModBehaviour
{
    public PummelAudioClip audioClip { get; set; }
    public bool playOnAwake { get; set; } = true;
    public bool loop { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float stereoPanning { get; set; }
    public float spatialBlend { get; set; }
}

public partial class ModSimpleAnimator : ModBehaviour
{
}

public partial class ModPlayerSpawn : ModBehaviour
{
}

public partial class ModItem : ModBehaviour
{
    private PummelPrefab m_itemPummelPrefab;
    private SerializableGuid m_itemPummelPrefabGuid;
    private PummelPrefab m_droppedItemPummelPrefab;
    private SerializableGuid m_droppedItemPummelPrefabGuid;

    public PummelPrefab ItemPrefab
    {
        get { return m_itemPummelPrefab; }
        set { m_itemPummelPrefab = value; m_itemPummelPrefabGuid = value != null ? value.guid : SerializableGuid.Empty; }
    }

    public SerializableGuid ItemPrefabGUID => m_itemPummelPrefabGuid;

    public PummelPrefab DroppedItemPrefab
    {
        get { return m_droppedItemPummelPrefab; }
        set { m_droppedItemPummelPrefab = value; m_droppedItemPummelPrefabGuid = value != null ? value.guid : SerializableGuid.Empty; }
    }

    public SerializableGuid DroppedItemPrefabGUID => m_droppedItemPummelPrefabGuid;
}

public partial class ModTrigger : ModBehaviour
{
}

public partial class ModDestructible : ModBehaviour
{
}

public enum WeaponHitType
{
    Bullet,
    Explosion,
    Beam,
}

public partial class WeaponInfo
{
    public WeaponHitType weaponHitType;
}

public partial class WeaponComponent
{
    public WeaponInfo WeaponInfo = new WeaponInfo();
}

public partial class ModFireWeapon : ModBehaviour
{
    public WeaponComponent weaponComp = new WeaponComponent();
}

public enum SpawnerLocationType
{
    Self,
    OnTargets,
}

public partial class ModSpawner : ModBehaviour
{
    private SerializableGuid[] m_prefabGUIDs = new SerializableGuid[0];
    private PummelPrefab[] m_prefabs = new PummelPrefab[0];

    public PummelPrefab[] Prefabs
    {
        get { return m_prefabs; }
        set
        {
            m_prefabs = value ?? new PummelPrefab[0];
            m_prefabGUIDs = System.Array.ConvertAll(m_prefabs, p => p != null ? p.guid : SerializableGuid.Empty);
        }
    }

    public SerializableGuid[] PrefabGUIDs => m_prefabGUIDs;
    public float Interval1 { get; set; } = 1f;
    public SpawnerLocationType LocationType { get; set; }
    public Transform[] SpawnPoints { get; set; } = new Transform[0];
    public int SpawnCount { get; set; } = 1;
}

public partial class ModNavMeshAgent : ModBehaviour
{
}

public partial class ModWater : ModBehaviour
{
}

public partial class ModScriptReference : ModBehaviour
{
    public byte[] scriptValues { get; set; } = new byte[0];
}

public partial class ModBoardSpace : ModBehaviour
{
}

public partial class ModBoardSpaceEvent : ModBehaviour
{
}
