using System;
using System.Collections.Generic;
using System.Reflection;

using PummelPartyMcp.Core;

namespace PummelPartyMcp.Game
{
    /// <summary>A trigger reachable on a board object.</summary>
    internal sealed class TriggerSlot
    {
        public ModBehaviour Component;
        public ModReflectedType Reflected;
        public ReflectedProperty Property;

        /// <summary>-1 when the property holds the trigger itself; otherwise its position in the list.</summary>
        public int Index = -1;

        public ModSystem.Logic.ModLogicTrigger Trigger;

        /// <summary>
        /// For example "Triggers[2]" for a list item, or the bare property name when Index is -1.
        /// </summary>
        public string Name => Index < 0 ? Property.name : string.Format("{0}[{1}]", Property.name, Index);
        /// <summary>
        /// Only entries in a ModLogic's Triggers list count. A property holding a single trigger
        /// (Index -1) does not.
        /// </summary>
        public bool IsLogicList => Component is ModLogic && Property.name == "Triggers" && Index >= 0;
    }

    /// <summary>
    /// A trigger the bridge can reach — a result of resolving an address.
    /// </summary>
    internal sealed class ResolvedTrigger
    {
        /// <summary>Stable name, taken from the address.</summary>
        public string Name => Address.Describe();

        /// <summary>
        /// Name is derived from Address, so Address must be set before Name is read.
        /// </summary>
        public PummelPartyMcp.Core.TriggerAddress Address;
        public ModTransform Object;
        public TriggerSlot Slot;
        public SimpleModPlayerSettings Settings;
        public FieldInfo SettingsField;

        /// <summary>The trigger itself — the slot's, or the one a popup names.</summary>
        public ModSystem.Logic.ModLogicTrigger Trigger;

        /// <summary>Popup steps from Slot.Trigger down to the addressed one — empty when top-level.</summary>
        public List<ModSystem.Logic.BoardPopupAction> Popups = new List<ModSystem.Logic.BoardPopupAction>();
        /// <summary>
        /// True when at least one popup step separates the addressed trigger from Slot.Trigger.
        /// </summary>
        public bool IsNested => Popups.Count > 0;

        public PummelPartyMcp.Core.CallSite Site;

        public UnityEngine.Component ReferenceOwner;

        /// <summary>null when edits work; otherwise why they do not.</summary>
        public string NotEditable;
    }

    /// <summary>One mod-selectable action, resolved against the loaded game.</summary>
    internal sealed class ActionTypeInfo
    {
        public string EnumName;
        public int EnumValue;
        public Type ClassType;
        public ModActionMeta Meta;
        public string UiName;
    }
}
