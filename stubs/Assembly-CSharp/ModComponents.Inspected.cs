// Stand-in for the game (Assembly-CSharp): the inspected properties of the mod components that have custom inspectors,
// as the inspector rules name them (state only; the game's runtime behaviour is not rebuilt).
using ModSystem.Logic;
using UnityEngine;

public partial class ModItem
{
    public ModItemItemType ItemType { get; set; }
    public WeaponInfo WeaponInfo { get; set; }
    public float ItemHoldAnimation { get; set; }
    public ModItemItemBeaconColor ItemBeaconColor { get; set; }
    public Color CustomItemBeaconColor { get; set; } = Color.white;
    public bool CanBeDropped { get; set; }
    public bool DisappearWhenDropped { get; set; }
    public bool AutoDropAfterTime { get; set; }
    public float DropAfterTime { get; set; }
    public bool UniqueDropPrefab { get; set; }
    public bool DropOnDeath { get; set; }
    public float PickupSoundType { get; set; }
    public bool UniquePickup { get; set; }
    public int ItemPickupPriority { get; set; }
    public float WeaponType { get; set; }
    public float Cooldown { get; set; }
    public bool HasLimitedUses { get; set; }
    public int DropAfterUses { get; set; }
    public ModLogicTrigger OnPickupTrigger { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnDropTrigger { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnUseTrigger { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnWhileHeldTrigger { get; set; } = new ModLogicTrigger();
    public float SecondsBetweenHeldAction { get; set; }
    public Vector3 HeldPositionOffset { get; set; }
    public Vector3 HeldRotationOffset { get; set; }
    public int ItemSlot { get; set; }
}

public partial class ModDestructible
{
    public ModLogicTrigger OnHitActions { get; set; } = new ModLogicTrigger();
}

public partial class ModAudioSource
{
    public float audioSourceType { get; set; }
    public bool useDopplerEffect { get; set; }
    public ModAudioSourceRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; }
    public float maxDistance { get; set; }
}

public partial class ModBoardSpace
{
    public ModBoardSpaceBaseNodeType baseNodeType { get; set; }
    public float nodeEventType { get; set; }
    public float nodeEventAction { get; set; }
    public bool hasInteraction { get; set; }
    public float nodeConnections { get; set; }
    public bool CustomGoalSpawn { get; set; }
    public bool BlockGoalSpawn { get; set; }
    public float SpawnRotation { get; set; }
    public float SpawnDistance { get; set; }
    public bool ConsumeStepOnPass { get; set; }
    public bool StopRocket { get; set; }
    public bool DisabledOnStart { get; set; }
    public float ModCustomBoardSpace { get; set; }
}

public partial class ModBoardSpaceEvent
{
    public ModLogicTrigger OnEnterTrigger { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnPassTrigger { get; set; } = new ModLogicTrigger();
}

public partial class ModNavMeshAgent
{
    public int agentTypeID { get; set; }
    public float baseOffset { get; set; }
    public float speed { get; set; }
    public float angularSpeed { get; set; }
    public float acceleration { get; set; }
    public float stoppingDistance { get; set; }
    public bool autoBraking { get; set; }
    public float radius { get; set; }
    public float height { get; set; }
    public int quality { get; set; }
    public int priority { get; set; }
    public bool autoTraverseOffMeshLink { get; set; }
    public bool autoRepath { get; set; }
    public int areaMask { get; set; }
}

public partial class ModParticleSystem
{
    public float duration { get; set; }
    public bool looping { get; set; }
    public bool prewarm { get; set; }
    public ParticleSystem.MinMaxCurve startDelay { get; set; }
    public ParticleSystem.MinMaxCurve startLifetime { get; set; }
    public ParticleSystem.MinMaxCurve startSpeed { get; set; }
    public bool startSize3D { get; set; }
    public float startSize { get; set; }
    public float startSizeX { get; set; }
    public float startSizeY { get; set; }
    public float startSizeZ { get; set; }
    public bool startRotation3D { get; set; }
    public float startRotationX { get; set; }
    public float startRotationY { get; set; }
    public float startRotationZ { get; set; }
    public bool flipRotation { get; set; }
    public ParticleSystem.MinMaxGradient startColor { get; set; }
    public float gravityModifier { get; set; }
    public ModParticleSystemSimulationSpace simulationSpace { get; set; }
    public float simulationSpeed { get; set; }
    public bool useUnscaledTime { get; set; }
    public float scalingMode { get; set; }
    public bool playOnAwake { get; set; }
    public float emitterVelocityMode { get; set; }
    public int maxParticles { get; set; }
    public bool autoRandomSeed { get; set; }
    public int randomSeed { get; set; }
    public float stopAction { get; set; }
    public float cullingMode { get; set; }
    public float ringBufferMode { get; set; }
    public bool emissionEnabled { get; set; }
    public ParticleSystem.MinMaxCurve rateOverTime { get; set; }
    public float rateOverDistance { get; set; }
    public float emissionBursts { get; set; }
    public bool shapeEnabled { get; set; }
    public ModParticleSystemShapeType shapeType { get; set; }
    public float angle { get; set; }
    public float radius { get; set; }
    public float radiusThickness { get; set; }
    public float boxThickness { get; set; }
    public float arc { get; set; }
    public float arcMode { get; set; }
    public float arcSpread { get; set; }
    public float arcSpeed { get; set; }
    public float length { get; set; }
    public float donutRadius { get; set; }
    public Vector3 position { get; set; }
    public Vector3 rotation { get; set; }
    public Vector3 scale { get; set; }
    public bool alignToDirection { get; set; }
    public bool randomizeDirection { get; set; }
    public float sphericalDirectionAmount { get; set; }
    public float randomPositionAmount { get; set; }
    public bool velocityOverLifeTimeEnabled { get; set; }
    public float x { get; set; }
    public float y { get; set; }
    public float z { get; set; }
    public float space { get; set; }
    public float orbitalX { get; set; }
    public float orbitalY { get; set; }
    public float orbitalZ { get; set; }
    public float orbitalOffsetX { get; set; }
    public float orbitalOffsetY { get; set; }
    public float orbitalOffsetZ { get; set; }
    public float radial { get; set; }
    public float speedModifier { get; set; }
    public bool limitVelocityOverLifetimeEnabled { get; set; }
    public float velocityOverLifeTimeSpace { get; set; }
    public bool separateAxes { get; set; }
    public float speed { get; set; }
    public float speedX { get; set; }
    public float speedY { get; set; }
    public float speedZ { get; set; }
    public float dampen { get; set; }
    public float drag { get; set; }
    public bool multiplyBySize { get; set; }
    public bool multiplyByVelocity { get; set; }
    public bool inheritVelocityEnabled { get; set; }
    public float inheritVelocityMode { get; set; }
    public float multiplier { get; set; }
    public bool lifetimeByEmitterSpeedEnabled { get; set; }
    public float lifetimeByEmitterSpeedMultiplier { get; set; }
    public float lifetimeByEmitterSpeedRange { get; set; }
    public bool forceOverLifetimeEnabled { get; set; }
    public ParticleSystem.MinMaxCurve forceOverLifetimeX { get; set; }
    public ParticleSystem.MinMaxCurve forceOverLifetimeY { get; set; }
    public ParticleSystem.MinMaxCurve forceOverLifetimeZ { get; set; }
    public float forceOverLifetimeSpace { get; set; }
    public float forceOverLifetimeRandomize { get; set; }
    public bool colorOverLifetimeEnabled { get; set; }
    public ParticleSystem.MinMaxGradient colorOverLifetimeColor { get; set; }
    public bool colorBySpeedEnabled { get; set; }
    public ParticleSystem.MinMaxGradient colorBySpeedColor { get; set; }
    public PummelProp Prop { get; set; }
    public float Alignment { get; set; }
    public float colorBySpeedRange { get; set; }
    public bool sizeOverLifetimeEnabled { get; set; }
    public bool sizeOverLifetimeSeparateAxes { get; set; }
    public ParticleSystem.MinMaxCurve sizeOverLifetimeSize { get; set; }
    public float sizeOverLifetimeX { get; set; }
    public float sizeOverLifetimeY { get; set; }
    public float sizeOverLifetimeZ { get; set; }
    public bool sizeBySpeedEnabled { get; set; }
    public bool sizeBySpeedSeparateAxes { get; set; }
    public float sizeBySpeedSize { get; set; }
    public float sizeBySpeedSizeX { get; set; }
    public float sizeBySpeedSizeY { get; set; }
    public float sizeBySpeedSizeZ { get; set; }
    public float sizeBySpeedRange { get; set; }
    public bool rotationOverLifetimeEnabled { get; set; }
    public bool rotationOverLifetimeSeparateAxes { get; set; }
    public float rotationOverLifetimeX { get; set; }
    public float rotationOverLifetimeY { get; set; }
    public float rotationOverLifetimeZ { get; set; }
    public bool rotationBySpeedEnabled { get; set; }
    public bool rotationBySpeedSeparateAxes { get; set; }
    public float rotationBySpeedX { get; set; }
    public float rotationBySpeedY { get; set; }
    public float rotationBySpeedZ { get; set; }
    public float rotationBySpeedRange { get; set; }
    public bool externalForcesEnabled { get; set; }
    public float externalForcesMultiplier { get; set; }
    public float externalForcesInfluenceFilter { get; set; }
    public float externalForcesLayerMask { get; set; }
    public bool noiseEnabled { get; set; }
    public bool noiseSeparateAxes { get; set; }
    public float noiseStrength { get; set; }
    public float noiseStrengthX { get; set; }
    public float noiseStrengthY { get; set; }
    public float noiseStrengthZ { get; set; }
    public float noiseFrequency { get; set; }
    public float noiseScrollSpeed { get; set; }
    public float noiseDamping { get; set; }
    public int noiseOctaves { get; set; }
    public float noiseOctaveMultiplier { get; set; }
    public float noiseOctaveScale { get; set; }
    public float noiseQuality { get; set; }
    public bool noiseRemapEnabled { get; set; }
    public ParticleSystem.MinMaxCurve noiseRemapCurve { get; set; }
    public float noiseRemapCurveX { get; set; }
    public float noiseRemapCurveY { get; set; }
    public float noiseRemapCurveZ { get; set; }
    public float noisePositionAmount { get; set; }
    public float noiseRotationAmount { get; set; }
    public float noiseSizeAmount { get; set; }
    public bool textureSheetAnimationEnabled { get; set; }
    public float animationMode { get; set; }
    public int numTilesX { get; set; }
    public int numTilesY { get; set; }
    public float sheetAnimation { get; set; }
    public ModParticleSystemTimeMode timeMode { get; set; }
    public float frameOverTime { get; set; }
    public float startFrame { get; set; }
    public int cycleCount { get; set; }
    public float uvChannelMask { get; set; }
    public ModParticleSystemRowMode rowMode { get; set; }
    public int rowIndex { get; set; }
    public float speedRange { get; set; }
    public float fps { get; set; }
    public bool rendererEnabled { get; set; }
    public ModParticleSystemRenderMode renderMode { get; set; }
    public float cameraVelocityScale { get; set; }
    public float velocityScale { get; set; }
    public float lengthScale { get; set; }
    public bool freeformStretching { get; set; }
    public bool rotateWithStretchDirection { get; set; }
    public float normalDirection { get; set; }
    public Material material { get; set; }
    public float sortMode { get; set; }
    public float sortingFudge { get; set; }
    public float minParticleSize { get; set; }
    public float maxParticleSize { get; set; }
    public bool flip { get; set; }
    public bool allowRoll { get; set; }
    public float pivot { get; set; }
    public float maskInteraction { get; set; }
    public float shadowCastingMode { get; set; }
    public float shadowBias { get; set; }
    public float motionVectorGenerationMode { get; set; }
}

public partial class ModPlayerSpawn
{
    public bool SharedSpawn { get; set; }
    public ModPlayerSpawnSpawnUsageType SpawnUsageType { get; set; }
    public int AllowedPlayers { get; set; }
    public ModPlayerSpawnSpawnShape SpawnShape { get; set; }
    public int PlayerCountMask { get; set; }
    public float SpawnDistribution { get; set; }
    public float LineLength { get; set; }
    public float Radius { get; set; }
    public bool Advanced { get; set; }
}

public partial class ModPrefabInstance
{
    public float PrefabGUID { get; set; }
}

public partial class ModProp
{
    public float shadowCastingMode { get; set; }
    public Material[] customMaterials { get; set; } = new Material[0];
}

public partial class ModSimpleAnimator
{
    public bool UseLocalPosition { get; set; }
    public bool UseLocalRotation { get; set; }
    public bool UseLateUpdate { get; set; }
    public float TimeOffset { get; set; }
    public float Animations { get; set; }
}

public partial class ModSpawner
{
    public float Delay { get; set; }
    public ModSpawnerType Type { get; set; }
}

public partial class ModText
{
    public ModTextFont Font { get; set; }
    public ModTextHorizontalAlignment HorizontalAlignment { get; set; }
    public Vector3 Size { get; set; }
    public ModTextFontStyles FontStyles { get; set; }
    public bool Outline { get; set; }
    public float OutlineThickness { get; set; }
    public Color OutlineColor { get; set; } = Color.white;
    public bool Shadow { get; set; }
    public Color ShadowColor { get; set; } = Color.white;
    public float ShadowOffsetX { get; set; }
    public float ShadowOffsetY { get; set; }
    public float ShadowSoftness { get; set; }
}

public partial class ModTrigger
{
    public ModTriggerTriggerShape TriggerShape { get; set; }
    public Vector3 Size { get; set; }
    public Vector3 Center { get; set; }
    public float Radius { get; set; }
    public float Height { get; set; }
    public bool TriggerOnHit { get; set; }
    public bool TriggerOnEnter { get; set; }
    public bool TriggerOnExit { get; set; }
    public bool TriggerOnStay { get; set; }
    public ModLogicTrigger OnHitActions { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnEnterActions { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnExitActions { get; set; } = new ModLogicTrigger();
    public ModLogicTrigger OnStayActions { get; set; } = new ModLogicTrigger();
    public float StayTriggerInterval { get; set; }
    public bool DisableAfterTriggered { get; set; }
    public bool OneUsePerPlayer { get; set; }
}

public partial class ModWater
{
    public float Width { get; set; }
    public float Height { get; set; }
    public float CellSize { get; set; }
    public Color DeepColor { get; set; } = Color.white;
    public Color ShallowColor { get; set; } = Color.white;
    public Color FrothColor { get; set; } = Color.white;
    public float WaveHeight { get; set; }
    public float WaveSpeed { get; set; }
}

public partial class ModFireWeapon
{
    public float FireTime { get; set; }
    public float BeamCooldown { get; set; }
    public WeaponInfo WeaponInfo { get; set; }
    public ModLogicTrigger WeaponHitTrigger { get; set; } = new ModLogicTrigger();
}

public enum ModItemItemType
{
    Pickup,
    Carried,
    Weapon,
    Worn,
}

public enum ModItemItemBeaconColor
{
    Default,
    Custom,
}

public enum ModAudioSourceRolloffMode
{
    Default,
    Custom,
}

public enum ModBoardSpaceBaseNodeType
{
    Custom,
    Start,
    Pathing,
    MapEvent,
    Trophy,
    Weapon,
}

public enum ModParticleSystemSimulationSpace
{
    Default,
    Custom,
}

public enum ModParticleSystemShapeType
{
    Box,
    BoxShell,
    BoxEdge,
    Cone,
    ConeVolume,
    Donut,
    Sphere,
    Hemisphere,
}

public enum ModParticleSystemTimeMode
{
    Lifetime,
    Speed,
}

public enum ModParticleSystemRowMode
{
    Default,
    Custom,
}

public enum ModParticleSystemRenderMode
{
    Mesh,
    Stretch,
}

public enum ModPlayerSpawnSpawnUsageType
{
    Default,
    InitialSpawn,
}

public enum ModPlayerSpawnSpawnShape
{
    Line,
    Circle,
}

public enum ModSpawnerType
{
    AlwaysSpawn,
    SpawnOnDestruction,
}

public enum ModTextFont
{
    Default,
    COUNT,
}

public enum ModTextHorizontalAlignment
{
    Left,
    Center,
    Right,
    Justified,
}

[System.Flags]
public enum ModTextFontStyles
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikethrough = 8,
}

public enum ModTriggerTriggerShape
{
    CustomCollider,
    Box,
    Sphere,
    Capsule,
}
