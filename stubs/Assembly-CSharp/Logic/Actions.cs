// Stand-in for the game's mod logic model (Assembly-CSharp, ModSystem.Logic): a handful of concrete actions.
// Each declares its own Execute(ModEvent) (the playtest hooks patch every one of them).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModSystem.Logic
{
    /// <summary>Waits before the next action (plain parameters only).</summary>
    [Serializable]
    public partial class WaitAction : ModAction
    {
        [SerializeField]
        private ModComplexValue<float> m_seconds = new ModComplexValue<float>(1f);

        public WaitAction() : base(ModActionType.Wait)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
        }
    }

    [Flags]
    public enum MessageTarget
    {
        Everyone = 1,
        Target = 2,
    }

    [Serializable]
    public partial class ShowMessageAction : TargetAction
    {
        [SerializeField]
        private string m_message = "Message";

        [SerializeField]
        private float m_duration = 3f;

        [SerializeField]
        private MessageTarget m_messageTarget = MessageTarget.Everyone;

        public ShowMessageAction() : base(ModActionType.ShowMessage)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            Debug.Log("[Message] " + m_message);
        }
    }

    public enum HealthOperation
    {
        Set = 0,
        Add,
        Subtract,
        Multiply,
        Divide,
    }

    [Serializable]
    public partial class ChangeHealthAction : TargetAction
    {
        [SerializeField]
        private HealthOperation m_operation = HealthOperation.Subtract;

        [SerializeField]
        private int m_value = 1;

        public ChangeHealthAction() : base(ModActionType.ChangeHealth)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            foreach (object t in ResolveTargets(e))
            {
                if (t is SimpleModPlayer p) p.ChangeHealth(m_operation, m_value, e.Source as SimpleModPlayer);
            }
        }
    }

    [Serializable]
    public partial class KillAction : TargetAction
    {
        public KillAction() : base(ModActionType.Kill)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            foreach (object t in ResolveTargets(e))
            {
                if (t is SimpleModPlayer p) p.Kill(e.Source as SimpleModPlayer);
                else if (t is Component c && c != null) c.gameObject.SetActive(false);
            }
        }
    }

    [Serializable]
    public partial class AddScoreAction : TargetAction
    {
        [SerializeField]
        private int m_value = 1;

        public AddScoreAction() : base(ModActionType.AddScore)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            foreach (object t in ResolveTargets(e))
            {
                if (t is SimpleModPlayer p) p.AddScore(m_value);
            }
        }
    }

    /// <summary>Shows or hides objects; its explicit targets are GameObjects.</summary>
    [Serializable]
    public partial class SetObjectActiveAction : TargetAction
    {
        [SerializeField]
        private bool m_active;

        public SetObjectActiveAction() : base(ModActionType.SetObjectActive)
        {
            m_targetFlags = ModActionTargets.Advanced;
        }

        protected override bool[] GetHideFlags()
        {
            return new[] { true, false, false };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            foreach (object t in ResolveTargets(e))
            {
                if (t is Component c && c != null && !(t is CharacterBase)) c.gameObject.SetActive(m_active);
            }
        }
    }

    [Serializable]
    public partial class SpawnPrefabAction : TargetAction
    {
        [SerializeField]
        private ModAssetReference<PummelPrefab>[] m_prefabs = new ModAssetReference<PummelPrefab>[0];

        [SerializeField]
        private bool m_spawnAtPosition = true;

        [SerializeField]
        private Vector3 m_position;

        public SpawnPrefabAction() : base(ModActionType.SpawnPrefab)
        {
        }

        public PummelPrefab[] Prefabs
        {
            get
            {
                var list = new PummelPrefab[m_prefabs.Length];
                for (int i = 0; i < list.Length; i++) list[i] = m_prefabs[i]?.Asset;
                return list;
            }
            set
            {
                PummelPrefab[] v = value ?? new PummelPrefab[0];
                m_prefabs = new ModAssetReference<PummelPrefab>[v.Length];
                for (int i = 0; i < v.Length; i++) m_prefabs[i] = new ModAssetReference<PummelPrefab>(v[i]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            foreach (PummelPrefab p in Prefabs)
            {
                if (p == null || p.PrefabObject == null) continue;
                var go = new GameObject(p.name);
                go.transform.position = m_position;
            }
        }
    }

    [Flags]
    public enum GiveItemFlags
    {
        None = 0,
        Dice = 1,
        Keys = 2,
        Trophy = 4,
    }

    [Serializable]
    public partial class GiveItemAction : TargetAction
    {
        [SerializeField]
        private Items m_item;

        [SerializeField]
        private GiveItemFlags m_items;

        public GiveItemAction() : base(ModActionType.GiveItem)
        {
            m_version = 1;
        }

        /// <summary>Moves version-0 data (a single m_item) to the m_items flags.</summary>
        private void UpdateVersion()
        {
            if (m_version >= 1) return;
            if (m_item == Items.Dice) m_items |= GiveItemFlags.Dice;
            if (m_item == Items.Keys) m_items |= GiveItemFlags.Keys;
            if (m_item == Items.Trophy) m_items |= GiveItemFlags.Trophy;
            m_item = Items.None;
            m_version = 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
        }
    }

    [Serializable]
    public partial class SetPlayerVisualAction : TargetAction
    {
        [SerializeField]
        private ModAssetReference<PummelPrefab> m_prefab = new ModAssetReference<PummelPrefab>();

        [SerializeField]
        private bool m_recolorPrefabUsingPlayerColor;

        [SerializeField]
        private int m_verticalLookTargetChildIndex = -1;

        [SerializeField]
        private int m_movementRotationTargetChildIndex = -1;

        public SetPlayerVisualAction() : base(ModActionType.SetPlayerVisual)
        {
            m_version = 1;
        }

        public PummelPrefab Prefab
        {
            get { return m_prefab?.Asset; }
            set
            {
                m_prefab = new ModAssetReference<PummelPrefab>(value);
                if (value == null)
                {
                    m_verticalLookTargetChildIndex = -1;
                    m_movementRotationTargetChildIndex = -1;
                    m_recolorPrefabUsingPlayerColor = false;
                }
            }
        }

        private void UpdateVersion()
        {
            if (m_version < 1) m_version = 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
        }
    }

    public enum InteractionCostType
    {
        None = 0,
        Health,
        Keys,
        Item,
    }

    /// <summary>One choice of a popup: its label, its cost and the trigger run when it is picked.</summary>
    [Serializable]
    public partial class InteractionPopupChoice
    {
        [SerializeField]
        private string m_buttonText = "Choice";

        [SerializeField]
        private InteractionCostType m_costType;

        [SerializeField]
        private int m_costAmount;

        [SerializeField]
        private Items m_itemCostType;

        [SerializeField]
        private ModAssetReference<Texture2D> m_choiceIconReference = new ModAssetReference<Texture2D>();

        [SerializeField]
        private ModLogicTrigger m_onSelectTrigger = new ModLogicTrigger();

        public ModLogicTrigger OnSelectTrigger
        {
            get { return m_onSelectTrigger; }
        }

        public string ChoiceLabel
        {
            get { return m_buttonText; }
            set { m_buttonText = value; }
        }

        public InteractionCostType CostType
        {
            get { return m_costType; }
            set { m_costType = value; }
        }

        public int CostAmount
        {
            get { return m_costAmount; }
            set { m_costAmount = value; }
        }

        public Items ItemCostType
        {
            get { return m_itemCostType; }
            set { m_itemCostType = value; }
        }

        public Texture2D ChoiceIcon
        {
            get { return m_choiceIconReference?.Asset; }
            set { m_choiceIconReference = new ModAssetReference<Texture2D>(value); }
        }
    }

    /// <summary>Display Popup: shows choices; the picked choice's On Select trigger runs next.</summary>
    [Serializable]
    public partial class BoardPopupAction : ModAction
    {
        [SerializeField]
        private string m_message = "Choose";

        [SerializeField]
        private int m_choiceCount = 2;

        [SerializeField]
        private List<InteractionPopupChoice> m_choices = new List<InteractionPopupChoice> { new InteractionPopupChoice(), new InteractionPopupChoice() };

        [SerializeField]
        private bool m_showCloseButton = true;

        [SerializeField]
        private bool m_isTimed;

        [SerializeField]
        private float m_timedDuration = 10f;

        [SerializeField]
        private ModAssetReference<Texture2D> m_speakerImageReference = new ModAssetReference<Texture2D>();

        public BoardPopupAction() : base(ModActionType.BoardPopup)
        {
        }

        public Texture2D SpeakerImage
        {
            get { return m_speakerImageReference?.Asset; }
            set { m_speakerImageReference = new ModAssetReference<Texture2D>(value); }
        }

        /// <summary>The On Select triggers of the stored choices.</summary>
        public IEnumerable<ModLogicTrigger> ChoiceTriggers
        {
            get
            {
                foreach (InteractionPopupChoice c in m_choices)
                {
                    if (c?.OnSelectTrigger != null) yield return c.OnSelectTrigger;
                }
            }
        }

        private bool HasACostlessChoice()
        {
            for (int i = 0; i < m_choiceCount && i < m_choices.Count; i++)
            {
                if (m_choices[i] == null || m_choices[i].CostType == InteractionCostType.None) return true;
            }
            return false;
        }

        /// <summary>With no one to pick, the first shown choice is taken and its trigger runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ModEvent e)
        {
            if (m_choiceCount <= 0 || m_choices.Count == 0 || m_choices[0] == null) return;
            var choice = new ModEvent(ModEventType.PopupChoice, e.Source, e.Receiver, e.Seed);
            m_choices[0].OnSelectTrigger?.RunActionsLocal(choice);
        }
    }
}
