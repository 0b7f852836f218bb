// Stand-in for the game's mod logic model (Assembly-CSharp, ModSystem.Logic): triggers hold a list of
// actions; when a trigger fires, RunActionsLocal runs its actions in order with the event that fired it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModSystem.Logic
{
    /// <summary>Anything an event can come from or go to: players and the mod's components.</summary>
    public interface IEventReceiver
    {
    }

    public enum ModTriggerType
    {
        None = 0,
        Start,
        Hit,
        WeaponHit,
        Timer,
        RoundStart,
        RoundEnd,
        BoardSpace,
        SelectionPhase_Goal,
        LandOnTile,
    }

    public enum ModEventType
    {
        None = 0,
        Start,
        Hit,
        WeaponHit,
        Timer,
        RoundStart,
        RoundEnd,
        Tick,
        Death,
        Respawn,
        FirstSpawn,
        PopupChoice,
    }

    /// <summary>One firing: who caused it, who receives it, and which action is running.</summary>
    public partial class ModEvent
    {
        public ModEventType EventType;
        public int Seed;
        public IEventReceiver Source;
        public IEventReceiver Receiver;
        public int CurrentActionIndex;

        public ModEvent(ModEventType type, IEventReceiver source, IEventReceiver receiver, int seed)
        {
            EventType = type;
            Source = source;
            Receiver = receiver;
            Seed = seed;
        }
    }

    /// <summary>A trigger: its type, its parameters (a subclass's serialized fields) and its actions.</summary>
    [Serializable]
    public partial class ModLogicTrigger
    {
        [SerializeField]
        protected ModTriggerType m_type;

        [SerializeField]
        protected ModAction[] m_actions = new ModAction[0];

        [NonSerialized]
        private IEventReceiver m_owner;

        [NonSerialized]
        private int m_localTriggerIndex;

        public ModLogicTrigger()
        {
        }

        protected ModLogicTrigger(ModTriggerType type)
        {
            m_type = type;
        }

        public ModTriggerType TriggerType
        {
            get { return m_type; }
        }

        public ModAction[] Actions
        {
            get { return m_actions; }
            set { m_actions = value; }
        }

        /// <summary>The trigger's position among its owner's triggers.</summary>
        public int LocalTriggerIndex
        {
            get { return m_localTriggerIndex; }
        }

        /// <summary>Binds the trigger to the component (or player) that owns it, as the game does when play starts.</summary>
        public void Init(IEventReceiver owner, int localIndex)
        {
            m_owner = owner;
            m_localTriggerIndex = localIndex;
        }

        public static Type GetTriggerClassType(ModTriggerType type)
        {
            switch (type)
            {
                case ModTriggerType.Start: return typeof(StartTrigger);
                case ModTriggerType.Hit: return typeof(HitTrigger);
                case ModTriggerType.WeaponHit: return typeof(WeaponHitTrigger);
                case ModTriggerType.Timer: return typeof(TimerTrigger);
                case ModTriggerType.RoundStart: return typeof(RoundStartTrigger);
                case ModTriggerType.RoundEnd: return typeof(RoundEndTrigger);
                case ModTriggerType.BoardSpace: return typeof(BoardSpaceTrigger);
                case ModTriggerType.LandOnTile: return typeof(LandOnTileTrigger);
                default: return null;
            }
        }

        public ModLogicTrigger CreateInstance(ModTriggerType type)
        {
            Type cls = GetTriggerClassType(type);
            return cls == null ? null : (ModLogicTrigger)Activator.CreateInstance(cls);
        }

        /// <summary>Runs the actions in order on this machine.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunActionsLocal(ModEvent e)
        {
            ModAction[] actions = m_actions;
            if (actions == null) return;
            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i] == null) continue;
                e.CurrentActionIndex = i;
                actions[i].Execute(e);
            }
        }
    }

    [Serializable]
    public partial class StartTrigger : ModLogicTrigger
    {
        public StartTrigger() : base(ModTriggerType.Start)
        {
        }
    }

    [Flags]
    public enum HitType
    {
        CollisionEnter = 1,
        CollisionStay = 2,
        CollisionExit = 4,
    }

    [Flags]
    public enum WeaponHitTriggerType
    {
        Melee = 1,
        Projectile = 2,
    }

    [Serializable]
    public partial class HitTrigger : ModLogicTrigger
    {
        [SerializeField]
        private HitType m_hitType = HitType.CollisionEnter;

        public HitTrigger() : base(ModTriggerType.Hit)
        {
        }
    }

    [Serializable]
    public partial class WeaponHitTrigger : ModLogicTrigger
    {
        [SerializeField]
        private WeaponHitTriggerType m_hitType = WeaponHitTriggerType.Melee | WeaponHitTriggerType.Projectile;

        public WeaponHitTrigger() : base(ModTriggerType.WeaponHit)
        {
        }
    }

    [Serializable]
    public partial class TimerTrigger : ModLogicTrigger
    {
        [SerializeField]
        private ModComplexValue<float> m_interval = new ModComplexValue<float>(1f);

        public TimerTrigger() : base(ModTriggerType.Timer)
        {
        }

        /// <summary>Seconds to the next firing (a random pick between min and max when so set).</summary>
        public float NextInterval(System.Random random)
        {
            return Mathf.Max(0.1f, m_interval.Pick(random));
        }
    }

    [Serializable]
    public partial class RoundStartTrigger : ModLogicTrigger
    {
        public RoundStartTrigger() : base(ModTriggerType.RoundStart)
        {
        }
    }

    [Serializable]
    public partial class RoundEndTrigger : ModLogicTrigger
    {
        public RoundEndTrigger() : base(ModTriggerType.RoundEnd)
        {
        }
    }

    [Serializable]
    public partial class BoardSpaceTrigger : ModLogicTrigger
    {
        [SerializeField]
        private HitType m_hitType = HitType.CollisionEnter;

        public BoardSpaceTrigger() : base(ModTriggerType.BoardSpace)
        {
        }
    }

    [Serializable]
    public partial class LandOnTileTrigger : ModLogicTrigger
    {
        public LandOnTileTrigger() : base(ModTriggerType.LandOnTile)
        {
        }
    }
}
