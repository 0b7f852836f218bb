using System;
using System.Collections.Generic;
using System.Linq;

namespace PummelPartyMcp.Game;

/// <summary>
/// Maps game-mod components to trigger slots, resolves trigger addresses (including nested popup
/// choices), and caches the action palette.
/// </summary>
internal static class ActionModel
{
    private const System.Reflection.BindingFlags Inst = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

    private static List<ActionTypeInfo> s_types;
    /// <summary>
    /// Yields one slot per trigger element; a non-array trigger property yields a single slot with
    /// the default Index even when its value is null.
    /// </summary>
    public static List<TriggerSlot> Slots(ModBehaviour mb)
    {
        var list = new List<TriggerSlot>();
        var t = ModReflectionSystem.GetType(mb.GetType());
        // A component type with no reflected metadata has no slots.
        if (t == null) return list;
        foreach (var p in t.properties ?? new ReflectedProperty[0])
        {
            var et = p.isArray ? p.elementType : p.systemType;
            if (et == null || !typeof(ModSystem.Logic.ModLogicTrigger).IsAssignableFrom(et)) continue;
            var val = p.GetValue(mb);
            // An array property whose value is null produces no slots at all.
            if (val is ModSystem.Logic.ModLogicTrigger[] arr)
            {
                for (var j = 0; j < arr.Length; j++) list.Add(new TriggerSlot { Component = mb, Reflected = t, Property = p, Index = j, Trigger = arr[j] });
            }
            else if (!p.isArray) list.Add(new TriggerSlot { Component = mb, Reflected = t, Property = p, Trigger = val as ModSystem.Logic.ModLogicTrigger });
        }
        return list;
    }

    /// <summary>Whether a '&lt;Component&gt;' component string names this component (class/display name or guid).</summary>
    public static bool MatchesComponent(ModBehaviour mb, string filter)
    {
        // A null filter matches every component.
        if (filter == null) return true;
        var t = ModReflectionSystem.GetType(mb.GetType());
        // The parsed guid is compared in its standard string form, so only guids that GuidOf
        // returns in that same form can match.
        return string.Equals(filter, t?.name, StringComparison.OrdinalIgnoreCase) || string.Equals(filter, t?.uiName, StringComparison.OrdinalIgnoreCase)
            || (Guid.TryParse(filter, out var g) && g.ToString() == EditorAccess.GuidOf(mb));
    }

    /// <summary>Reflection restricted to identified trigger properties — the UI only ever shows those.</summary>
    public static Core.CallSite SiteFor(TriggerSlot slot) => Core.CallSites.ForSlot(slot.Reflected.name, slot.Property.name, slot.Trigger?.TriggerType.ToString());

    public static string WhySlotHidden(TriggerSlot slot)
    {
        var c = slot.Component;
        // A prefab instance's inspector is stripped down to Transform + Prefab Instance: the game's own
        // mod inspector hides the ModPrefabInstance itself and everything declared on its prefab, so
        // the triggers here are not editable at all (the in-game editor truly offers nothing on them).
        if (c.GetComponent<ModPrefabInstance>() != null && c is not ModPrefabInstance && c is not ModTransform)
            return "the inspector shows only Transform and Prefab Instance on a prefab instance; edit the prefab instead";
        // The callback gives CallSites the live value of a named field; unlisted names, or
        // components of another type, give null.
        return Core.CallSites.WhySlotHidden(slot.Reflected.name, slot.Property.name, name => name switch
        {
            "TriggerOnHit" => (c as ModTrigger)?.TriggerOnHit,
            "TriggerOnEnter" => (c as ModTrigger)?.TriggerOnEnter,
            "TriggerOnExit" => (c as ModTrigger)?.TriggerOnExit,
            "TriggerOnStay" => (c as ModTrigger)?.TriggerOnStay,
            "TriggerShape" => (c as ModTrigger)?.TriggerShape.ToString(),
            "ItemType" => (c as ModItem)?.ItemType.ToString(),
            _ => null,
        });
   }

    /// <summary>Turn a trigger address into the live trigger plus its accepted <see cref="Core.CallSite"/>.</summary>
    public static ResolvedTrigger Resolve(EditorSystem ed, PummelMod mod, Core.TriggerAddress a, bool forWrite)
    {
        var r = new ResolvedTrigger { Address = a };
        if (a.IsPlayerSettings)
        {
            if (mod is not MinigameMod mm) throw Core.RpcException.InvalidParams($"player-settings triggers exist only in Minigame mods (this is a {mod.ModType} mod)");
            var s = mm.MinigameSettings?.SimpleModPlayerSettings ?? throw new Core.RpcException("INVALID_STATE", "the minigame's player settings are not loaded");
            var site = Core.CallSites.ForPlayerSetting(a.Slot.Property);
            var f = typeof(SimpleModPlayerSettings).GetField(a.Slot.Property, Inst);
            if (site == null || f == null || !typeof(ModSystem.Logic.ModLogicTrigger).IsAssignableFrom(f.FieldType))
                throw Core.RpcException.NotFound($"no player-settings trigger '{a.Slot.Property}' in the editor (one of {string.Join(", ", Core.CallSites.PlayerSettingTriggers)})");
            r.Settings = s; r.SettingsField = f; r.Trigger = (ModSystem.Logic.ModLogicTrigger)f.GetValue(s); r.Site = site; r.ReferenceOwner = ed.m_hierarchyRoot;
        }
        else
        {
            // `??` binds tighter than `?:`, so the not-found throw only guards the FindByGuid
            // branch.
            var go = forWrite ? EditContext.RequireEditable(ed, a.Guid, "object") : EditorAccess.FindByGuid(ed, a.Guid, out _) ?? throw Core.RpcException.NotFound($"no object with guid {a.Guid}");
            r.Object = go;
            var comps = EditorAccess.ModComponents(go.gameObject).Where(c => MatchesComponent(c, a.Component)).ToList();
            if (comps.Count == 0) throw Core.RpcException.NotFound($"'{go.name}' has no component matching '{a.Component}'");
            var all = comps.SelectMany(Slots).ToList();
            var matches = all.Where(s => s.Property.name == a.Slot.Property && s.Index == a.Slot.Index).ToList();
            // An exact-case property match wins; the case-insensitive pass runs only when nothing
            // matched exactly.
            if (matches.Count == 0) matches = all.Where(s => string.Equals(s.Property.name, a.Slot.Property, StringComparison.OrdinalIgnoreCase) && s.Index == a.Slot.Index).ToList();
            if (matches.Count == 0)
            {
                var names = all.Count == 0 ? "none" : string.Join(", ", all.Select(s => $"{ModReflectionSystem.GetType(s.Component.GetType()).name}.{s.Name}").ToArray());
                throw Core.RpcException.NotFound($"'{go.name}' has no trigger '{a.Trigger}'{(a.Component != null ? $" on {a.Component}" : "")} (triggers: {names})");
            }
            // With no component filter, the same trigger name can come from several components;
            // the caller must disambiguate by guid.
            if (matches.Count > 1) throw Core.RpcException.InvalidParams($"trigger '{a.Trigger}' exists on several components of '{go.name}'; pass 'component' ({string.Join(", ", matches.Select(s => EditorAccess.GuidOf(s.Component)).ToArray())})");
            var slot = matches[0];
            r.Slot = slot; r.Trigger = slot.Trigger; r.Site = SiteFor(slot); r.ReferenceOwner = slot.Component;
            r.NotEditable = WhySlotHidden(slot);
        }
        // Checked before descending, so the loop below always starts from a non-null trigger.
        if (r.Trigger == null) throw new Core.RpcException("INVALID_STATE", $"trigger '{a.Describe()}' is empty (null) in the model");
        // Descend into nested action lists: each step names an action that is a Display Popup (BoardPopup)
        // action, then the choice whose On Select trigger holds the next step.
		for (var s = 0; s < a.Path.Count; s++)
        {
            // Each step replaces r.Trigger and r.Site, and Popups collects popups outermost first;
            // an empty Path leaves the top-level trigger.
            var step = a.Path[s];
            var actions = r.Trigger.Actions ?? Array.Empty<ModSystem.Logic.ModAction>();
            if (step.Action >= actions.Length) throw Core.RpcException.NotFound($"'path[{s}].action': index {step.Action} is out of range (the list has {actions.Length} actions)");
            var popup = actions[step.Action] as ModSystem.Logic.BoardPopupAction;
            if (popup == null) throw Core.RpcException.InvalidParams($"'path[{s}].action': action {step.Action} is {actions[step.Action]?.Type.ToString() ?? "null"}, not a Display Popup (BoardPopup) action; only popup choices contain nested action lists");
            // The choice must exist both in the rendered set and in m_choices (GetChoice could be null).
            var count = PopupChoiceCount(popup);
            var choices = PopupChoices(popup);
            // Both limits apply: the count the popup renders and the length of the stored list.
            if (step.Choice >= count || step.Choice >= choices.Count) throw Core.RpcException.NotFound($"'path[{s}].choice': choice {step.Choice} does not exist (the popup shows {count} choice{(count == 1 ? "" : "s")}; raise m_choiceCount with set_action first)");
            var choice = choices[step.Choice];
            if (choice?.OnSelectTrigger == null) throw new Core.RpcException("INVALID_STATE", $"popup choice {step.Choice} has no On Select trigger");
            // Inside a choice, the usage site is the popup choice, not the component's trigger
            // property.
            r.Popups.Add(popup); r.Trigger = choice.OnSelectTrigger; r.Site = Core.CallSites.PopupChoice(step.Choice);
        }
        return r;
    }

    /// <summary>
    /// Unboxes directly, so the field must hold an int.
    /// </summary>
    public static int PopupChoiceCount(ModSystem.Logic.BoardPopupAction popup) => (int)GameReflection.GetField(popup, "m_choiceCount");
    /// <summary>
    /// A null m_choices reads as an empty list.
    /// </summary>
    public static List<ModSystem.Logic.InteractionPopupChoice> PopupChoices(ModSystem.Logic.BoardPopupAction popup) => (List<ModSystem.Logic.InteractionPopupChoice>)GameReflection.GetField(popup, "m_choices") ?? new List<ModSystem.Logic.InteractionPopupChoice>();

    /// <summary>Puts a new trigger into a logic component's trigger array (a copy of the array is written back).</summary>
    public static void ReplaceLogicTrigger(ResolvedTrigger r, ModSystem.Logic.ModLogicTrigger replacement)
    {
        // Valid only for slots on a ModLogic component; Slot.Index must be within the Triggers
        // array.
        var logic = (ModLogic)r.Slot.Component;
        // A fresh array goes through the Triggers setter instead of changing an element of the
        // existing array in place.
        var triggers = (ModSystem.Logic.ModLogicTrigger[])logic.Triggers.Clone();
        triggers[r.Slot.Index] = replacement;
        logic.Triggers = triggers;
        // Keeps the resolved trigger and its slot pointing at the same object.
        r.Trigger = replacement; r.Slot.Trigger = replacement;
    }

    /// <summary>Which of the target/position tabs an action shows = which it stores values for. The game's
    /// GetHideFlags is an instance method on the action, so it is asked of this very action.</summary>
    public static bool[] HideFlags(ModSystem.Logic.TargetAction action)
    {
        var m = typeof(ModSystem.Logic.TargetAction).GetMethod("GetHideFlags", Inst)
            ?? throw Core.RpcException.Internal(GameReflection.MissingMessage(typeof(ModSystem.Logic.TargetAction), "GetHideFlags"));
        // A null result is read as three false flags.
        return (bool[])m.Invoke(action, null) ?? new[] { false, false, false };
    }

    /// <summary>A target action's accepted type as it is stored (BoardObject, GraphNode, GameObject,
    /// SpiralNode, or array forms thereof) — values of any other type are not honored by the game.</summary>
    public static Type AcceptedTargetType(ModSystem.Logic.TargetAction action)
    {
        var m = typeof(ModSystem.Logic.TargetAction).GetMethod("GetAcceptedTargetType", Inst)
            ?? throw Core.RpcException.Internal(GameReflection.MissingMessage(typeof(ModSystem.Logic.TargetAction), "GetAcceptedTargetType"));
        var t = (Type)m.Invoke(action, null);
        // Array types reduce to their element type, so BoardObject[] yields BoardObject; a null
        // result falls back to Component.
        return (t != null && t.IsArray) ? t.GetElementType() : (t ?? typeof(UnityEngine.Component));
    }

    /// <summary>Every instantiable action type with its registered metadata; UI names live in meta on
    /// some game versions and are made up from the type otherwise (the game's own fallback).</summary>
    public static List<ActionTypeInfo> ActionTypes()
    {
        // Cached after the first non-empty build; an empty result is rebuilt on the next call.
        if (s_types != null) return s_types;
        // The UI name lives in private meta on this version (the public accessor reads a null __instance);
        // read it reflectively and fall back to the game's own derivation (action.Type.ToString()).
        var uiField = GameReflection.FindField(typeof(ModActionMeta), "m_uiName");
        var list = new List<ActionTypeInfo>();
        foreach (var kv in ModActionMeta.GetAllActions())
        {
            // An instance is created to read its Type, so abstract types and types without a
            // parameterless constructor are skipped.
            if (!typeof(ModSystem.Logic.ModAction).IsAssignableFrom(kv.Key) || kv.Key.IsAbstract || kv.Key.GetConstructor(Type.EmptyTypes) == null) continue;
            var instance = (ModSystem.Logic.ModAction)Activator.CreateInstance(kv.Key);
            var uiName = uiField?.GetValue(kv.Value) as string;
            if (string.IsNullOrEmpty(uiName))
            {
                // Meta names are prefixed with the enum value ("12 Set Timer").
                var raw = kv.Value.UIString ?? kv.Key.Name;
                // "12 Set Timer" becomes "Set Timer"; a raw name with no space is used whole.
                var sp = raw.IndexOf(' ');
                uiName = sp >= 0 ? raw.Substring(sp + 1) : raw;
            }
            list.Add(new ActionTypeInfo { ClassType = kv.Key, Meta = kv.Value, EnumName = instance.Type.ToString(), EnumValue = (int)instance.Type, UiName = uiName });
        }
        // The palette is ordered by enum value, not by registration order.
        list.Sort((x, y) => x.EnumValue.CompareTo(y.EnumValue));
        if (list.Count > 0) s_types = list;
        return list;
    }

    /// <summary>Resolve an action type by EnumName ("SpawnPrefab"), class name, or UI name.</summary>
    public static ActionTypeInfo FindActionType(string query)
    {
        // A null query throws; matching order is enum name, then class name, then UI name, and the
        // first hit wins.
        var q = query.Trim();
        return ActionTypes().FirstOrDefault(t => string.Equals(t.EnumName, q, StringComparison.OrdinalIgnoreCase))
               ?? ActionTypes().FirstOrDefault(t => string.Equals(t.ClassType.Name, q, StringComparison.OrdinalIgnoreCase))
               ?? ActionTypes().FirstOrDefault(t => string.Equals(t.UiName, q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The palette entry for an exact action class.</summary>
    public static ActionTypeInfo InfoFor(Type actionClass) => ActionTypes().FirstOrDefault(t => t.ClassType == actionClass);

    /// <summary>Why an action cannot be a child of <paramref name="mod"/> (whose trigger is <paramref name="site"/>),
    /// following <c>HasValidUsage(Type, ModType)</c>: the type's own <c>ModTypes</c> must allow the mod, and
    /// (unless empty, which the game treats as "usable anywhere") the site's usage context must be listed in
    /// its <c>UsageFlags</c>.</summary>
    public static string WhyNotUsable(ActionTypeInfo t, PummelMod mod, Core.CallSite site)
        => Core.PaletteGates.WhyNotUsable(t.UiName, (int)t.Meta.ModTypes, (int)t.Meta.UsageFlags, mod.ModType.ToString(), site?.UsageFlags, site?.Label);

    public static string CategoryName(ActionCategory c) => ModActionMeta.GetCategoryName(c);
}
