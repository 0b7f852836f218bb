// Stand-in for the game's Logic component and the minigame's player settings (Assembly-CSharp): the mod's
// own triggers live here and fire in play.
using System;
using ModSystem.Logic;
using UnityEngine;

/// <summary>The Logic component: a list of triggers, each with its actions.</summary>
public partial class ModLogic : ModBehaviour, IEventReceiver
{
    [SerializeField]
    private ModLogicTrigger[] m_triggers = new ModLogicTrigger[0];

    public ModLogicTrigger[] Triggers
    {
        get { return m_triggers; }
        set { m_triggers = value ?? new ModLogicTrigger[0]; }
    }
}

/// <summary>The player settings of a simple minigame, with the triggers every player runs.</summary>
[Serializable]
public partial class SimpleModPlayerSettings
{
    public bool useHealth = true;
    public int health = 3;
    public bool respawnEnabled;
    public float respawnTime = 3f;
    public float respawnInvulnerableTime = 1f;

    public HitTrigger hitTrigger = new HitTrigger();
    public ModLogicTrigger weaponHitTrigger = new WeaponHitTrigger();
    public ModLogicTrigger tickTrigger = new ModLogicTrigger();
    public ModLogicTrigger onDeathTrigger = new ModLogicTrigger();
    public ModLogicTrigger onRespawnTrigger = new ModLogicTrigger();
    public ModLogicTrigger onFirstSpawnTrigger = new ModLogicTrigger();
    public ModLogicTrigger onRoundEndTrigger = new ModLogicTrigger();
}
