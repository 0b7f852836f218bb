// Stand-in for the game's mod logic model (Assembly-CSharp, ModSystem.Logic): actions, their targets and
// asset references. Each concrete action declares its own Execute(ModEvent), which does the action's plain
// work on the running playtest (players' health and score, objects' active flag, a message in the log).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ComplexValueType
{
    Constant = 0,
    RandomBetweenTwoValues,
}

/// <summary>A number that is either a constant (min) or a random pick between min and max.</summary>
[Serializable]
public partial class ModComplexValue<T>
{
    public ComplexValueType valueType;
    public T min;
    public T max;

    public ModComplexValue()
    {
    }

    public ModComplexValue(T value)
    {
        min = value;
        max = value;
    }

    public float Pick(System.Random random)
    {
        float a = Convert.ToSingle(min);
        if (valueType == ComplexValueType.Constant) return a;
        float b = Convert.ToSingle(max);
        return a + (float)random.NextDouble() * (b - a);
    }
}

/// <summary>The game's item kinds (popup costs).</summary>
public enum Items
{
    None = 0,
    Keys,
    Trophy,
    Dice,
}

namespace ModSystem.Logic
{
    public enum ModActionType
    {
        None = 0,
        Wait,
        ShowMessage,
        ChangeHealth,
        Kill,
        AddScore,
        SetObjectActive,
        SpawnPrefab,
        BoardPopup,
        GiveItem,
        SetPlayerVisual,
        CreateEffect,
        Spectate,
        CreateMinimap,
        DropItem,
        PlaySound,
    }

    [Flags]
    public enum ModActionTargets
    {
        None = 0,
        Source = 1,
        Receiver = 2,
        Advanced = 4,
    }

    [Flags]
    public enum ActionUsageFlags
    {
        None = 0,
        BoardSpace = 2,
    }

    /// <summary>A reference to an asset or a scene object, kept with its guid.</summary>
    [Serializable]
    public partial class ModAssetReference<T> : IGuidReference
    {
        [SerializeField]
        private SerializableGuid m_assetGUID;

        [SerializeField]
        private SerializableGuid m_curAssetGUID;

        [NonSerialized]
        private T m_asset;

        public ModAssetReference()
        {
        }

        public ModAssetReference(T asset)
        {
            Asset = asset;
        }

        public T Asset
        {
            get { return m_asset; }
            set
            {
                m_asset = value;
                m_assetGUID = GuidOf(value);
                m_curAssetGUID = m_assetGUID;
            }
        }

        /// <summary>After a load: the object (as its transform, or GameObject) or asset that the guid names.</summary>
        void IGuidReference.Resolve(Func<SerializableGuid, object> find)
        {
            object found = find(m_assetGUID);
            if (found is ModBehaviour mb)
            {
                found = typeof(T) == typeof(GameObject) ? (object)mb.gameObject : mb.transform;
            }
            else if (found is ModAsset asset && !(asset is T))
            {
                found = asset.unityObjectAddressable;
            }
            m_asset = found is T value ? value : default(T);
        }

        private static SerializableGuid GuidOf(object value)
        {
            if (value is ModAsset asset) return asset.guid;
            if (value is Component c && c != null)
            {
                ModTransform t = c.GetComponent<ModTransform>();
                if (t != null) return t.guid;
            }
            if (value is GameObject go && go != null)
            {
                ModTransform t = go.GetComponent<ModTransform>();
                if (t != null) return t.guid;
            }
            // An engine object that an asset holds (a texture) is kept by the asset's guid.
            ModAsset held = value is UnityEngine.Object o && o != null ? WorkshopController.Instance.GetAssetWithObject(o) : null;
            return held != null ? held.guid : SerializableGuid.Empty;
        }
    }

    [Serializable]
    public abstract partial class ModAction
    {
        [SerializeField]
        protected ModActionType m_type;

        [SerializeField]
        protected short m_version = 1;

        protected ModAction(ModActionType type)
        {
            m_type = type;
        }

        public ModActionType Type
        {
            get { return m_type; }
        }

        public abstract void Execute(ModEvent e);
    }

    /// <summary>An action that acts on targets: the event's source, its receiver, and/or an explicit list (Advanced).</summary>
    [Serializable]
    public abstract partial class TargetAction : ModAction
    {
        [SerializeField]
        protected ModActionTargets m_targetFlags = ModActionTargets.Receiver;

        [SerializeField]
        protected ModAssetReference<Component>[] m_targets = new ModAssetReference<Component>[0];

        protected TargetAction(ModActionType type) : base(type)
        {
        }

        public ModActionTargets TargetFlags
        {
            get { return m_targetFlags; }
            set { m_targetFlags = value; }
        }

        public ModAssetReference<Component>[] TargetReferences
        {
            get { return m_targets; }
        }

        /// <summary>Setting the targets rebuilds the references.</summary>
        public Component[] Targets
        {
            get
            {
                var list = new Component[m_targets.Length];
                for (int i = 0; i < list.Length; i++) list[i] = m_targets[i]?.Asset;
                return list;
            }
            set
            {
                Component[] v = value ?? new Component[0];
                var refs = new ModAssetReference<Component>[v.Length];
                for (int i = 0; i < v.Length; i++) refs[i] = new ModAssetReference<Component>(v[i]);
                m_targets = refs;
            }
        }

        /// <summary>Which of the Source, Receiver, Advanced toggles the inspector hides for this action.</summary>
        protected virtual bool[] GetHideFlags()
        {
            return new bool[3];
        }

        /// <summary>The kind of object the explicit targets must be.</summary>
        protected virtual Type GetAcceptedTargetType()
        {
            return typeof(GameObject[]);
        }

        /// <summary>The targets this firing acts on.</summary>
        protected List<object> ResolveTargets(ModEvent e)
        {
            var list = new List<object>();
            if ((m_targetFlags & ModActionTargets.Source) != 0 && e.Source != null) list.Add(e.Source);
            if ((m_targetFlags & ModActionTargets.Receiver) != 0 && e.Receiver != null) list.Add(e.Receiver);
            if ((m_targetFlags & ModActionTargets.Advanced) != 0)
            {
                foreach (ModAssetReference<Component> r in m_targets)
                {
                    if (r != null && r.Asset != null) list.Add(r.Asset);
                }
            }
            return list;
        }
    }
}
