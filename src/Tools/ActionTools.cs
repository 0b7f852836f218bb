/*
 * Exposes the mod editor's action and trigger model as JSON through three read-only tools: the
 * trigger graph of one object or of player settings, the catalogue of action types, and the
 * catalogue of trigger types. Each tool parses its parameters on the calling thread, then runs its
 * builder through ctx.OnMainThread, where editor and mod lookups happen. Every builder first
 * requires an editor and a loaded mod. get_action_graph, and list_action_types when given an
 * address, also require edit mode. Entry and SlotEntry produce one shared entry shape, and
 * ListActionTypes reuses Entry to describe the addressed trigger.
 */
using System;
using System.Linq;
using ModSystem.Logic;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Action/trigger models, discovered at runtime from ModLogicTrigger/ModAction types
    /// — never hard-coded. Reading a slot with no trigger never synthesizes one.
    /// </summary>
    internal static class ActionTools
    {
        /// <summary>
        /// Parameter parsing sits outside the OnMainThread lambdas, so a rejected address throws
        /// before any main-thread work is queued.
        /// </summary>
        public static void Register(ToolRegistry registry)
        {
            registry.Register(ToolDefinition.Read("get_action_graph", ctx =>
            {
                // playerSettings lists every player-setting trigger; guid+component lists that
                // component's triggers. Neither given → error.
                var scope = ParseScopeOnly(ctx);
                return ctx.OnMainThread(() => GetActionGraph(scope));
            }));

            registry.Register(ToolDefinition.Read("list_action_types", ctx =>
            {
                // With an address the list is trigger-accurate: each action's target flags are
                // filtered by the trigger's call site; without one it's the plain
                // "what exists + why not" list.
                TriggerAddress addr = null;
                // Any one of these five keys switches to the addressed form. With none of them,
                // addr stays null and the unfiltered list is built.
                if (ctx.Params["guid"] != null || ctx.Params["trigger"] != null
                    || ctx.Params["scope"] != null || ctx.Params["component"] != null
                    || ctx.Params["path"] != null)
                    addr = TriggerAddress.Parse(ctx.Params, EditorAccess.NormalizeGuid, true);
                return ctx.OnMainThread(() => ListActionTypes(addr));
            }));

            registry.Register(ToolDefinition.Read("list_trigger_types", ctx =>
                ctx.OnMainThread(ListTriggerTypes)));
        }

        /// <summary>
        /// Only guid with an optional component, or the playerSettings scope, is accepted. trigger
        /// or path would pick out a single trigger, which conflicts with listing them all.
        /// </summary>
        private static TriggerAddress ParseScopeOnly(ToolContext ctx)
        {
            if (ctx.Params["trigger"] != null || ctx.Params["path"] != null)
                throw RpcException.InvalidParams(
                    "get_action_graph takes guid (+ component) or scope \"playerSettings\"; it lists all triggers");
            return TriggerAddress.Parse(ctx.Params, EditorAccess.NormalizeGuid, false);
        }

        // --- JSON builders ------------------------------------------------------------

        private static JArray GetActionGraph(TriggerAddress scope)
        {
            var editor = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(editor);
            PlaytestAccess.RequireEditMode(editor, "get_action_graph");

            var conv = new ValueConverter(mod, false, 12);
            var result = new JArray();

            // The player-settings branch builds one address per known setting trigger and resolves
            // each one, rather than walking components.
            if (scope.IsPlayerSettings)
            {
                // A player-setting address never carries an authored path.
                foreach (string name in CallSites.PlayerSettingTriggers)
                {
                    var a = new TriggerAddress { Scope = "playerSettings", Trigger = name };
                    SlotName.TryParse(name, out a.Slot);
                    var r = ActionModel.Resolve(editor, mod, a, false);
                    result.Add(Entry(conv, r));
                }
                return result;
            }

            Transform t;
            var view = EditorAccess.FindByGuid(editor, scope.Guid, out t);
            if (view == null) throw RpcException.NotFound("no object with guid " + scope.Guid);

            // With no component filter, found starts true, so an object with no mod components
            // yields an empty array, not NotFound. With a filter, at least one matching component
            // is required.
            bool found = scope.Component == null; // no component given → all triggers
            foreach (var c in EditorAccess.ModComponents(view.gameObject))
            {
                if (!ActionModel.MatchesComponent(c, scope.Component)) continue;
                found = true;
                // Each fixed slot is listed as it stands. An empty slot comes out with a null
                // triggerType and no actions.
                foreach (var slot in ActionModel.Slots(c))
                    result.Add(SlotEntry(conv, slot)); // listing never authors a trigger
            }
            if (!found)
                throw RpcException.NotFound("object " + scope.Guid + " has no component matching '"
                                            + scope.Component + "'");
            return result;
        }

        /// <summary>One top-level fixed slot. No <c>path</c> key at all on this shape
        /// (it means "a nested action", and here there are none).</summary>
        internal static JObject SlotEntry(ValueConverter conv, TriggerSlot slot)
        {
            // Components are identified by both their reflected name and their own GUID, which can
            // differ from the object GUID used for lookup.
            var entry = new JObject
            {
                ["component"] = slot.Reflected.name,
                ["componentGuid"] = EditorAccess.GuidOf(slot.Component),
                ["triggerName"] = slot.Name,
            };
            AddTrigger(conv, entry, slot.Trigger);
            string why = ActionModel.WhySlotHidden(slot);
            entry["callSite"] = ActionModel.SiteFor(slot).ToJson();
            // editable and reason come from the same WhySlotHidden result, so reason appears
            // exactly when editable is false.
            entry["editable"] = why == null; // bool, never null
            if (why != null) entry["reason"] = why;
            return entry;
        }

        /// <summary>Any resolved trigger as one entry. Top-level fixed slots delegate to
        /// SlotEntry so the two reads can never disagree; nested, Event and family triggers
        /// take the address-bearing shape.</summary>
        internal static JObject Entry(ValueConverter conv, ResolvedTrigger r)
        {
            // Only nested entries, and entries with no slot such as player-setting triggers, reach
            // the code below.
            if (r.Slot != null && !r.IsNested) return SlotEntry(conv, r.Slot);

            var entry = new JObject();
            // Player-setting entries keep the component keys with explicit nulls, so consumers see
            // the same key set as component entries.
            if (r.Address.IsPlayerSettings)
            {
                entry["scope"] = "playerSettings";
                entry["component"] = null;
                entry["componentGuid"] = null;
            }
            else
            {
                // This branch reads r.Slot, so a component-scoped resolved trigger must carry a
                // slot by the time it gets here.
                entry["component"] = r.Slot.Reflected.name;
                entry["componentGuid"] = EditorAccess.GuidOf(r.Slot.Component);
            }
            entry["triggerName"] = r.Address.Trigger;
            // Each path step becomes an {action, choice} object in the order stored on the
            // address, giving the route from the top-level trigger down to the nested one.
            if (r.IsNested)
                entry["path"] = new JArray(r.Address.Path.Select(s => new JObject
                {
                    ["action"] = s.Action, ["choice"] = s.Choice
                }));
            AddTrigger(conv, entry, r.Trigger);
            entry["callSite"] = r.Site.ToJson();
            entry["editable"] = r.NotEditable == null;
            if (r.NotEditable != null) entry["reason"] = r.NotEditable;
            return entry;
        }

        private static void AddTrigger(ValueConverter conv, JObject entry, ModLogicTrigger trigger)
        {
            // A missing trigger yields a null triggerType and an empty actions array. triggerClass
            // and triggerParameters are simply absent.
            if (trigger == null)
            {
                entry["triggerType"] = null;
                entry["actions"] = new JArray();
                return;
            }
            // Only four keys are copied from the converter's output; anything else it emits is
            // dropped from the entry.
            var t = (JObject)conv.Trigger(trigger, 0);
            entry["triggerType"] = t["triggerType"];
            entry["triggerClass"] = t["triggerClass"];
            entry["triggerParameters"] = t["triggerParameters"];
            entry["actions"] = t["actions"];
        }

        /// <summary>With an address: the addressed trigger's entry plus, for each action with
        /// targets, its target flags with the call site's overrides applied.</summary>
        private static JObject ListActionTypes(TriggerAddress addr)
        {
            var editor = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(editor);
            // With a trigger address the caller is building an action graph, which is an
            // authoring operation. The plain "what exists" list works during play too.
            if (addr != null) PlaytestAccess.RequireEditMode(editor, "list_action_types with a trigger address");
            // Without an address, resolved and site stay null. The call-site fields are then
            // omitted, and WhyNotUsable judges the action without a site.
            var resolved = addr != null ? ActionModel.Resolve(editor, mod, addr, false) : null;
            var site = resolved?.Site;

            var conv = new ValueConverter(mod, false, 12);
            var types = new JArray();
            foreach (var t in ActionModel.ActionTypes())
            {
                // A default instance supplies the default parameter values and target flags, so
                // every discovered action class needs a public parameterless constructor.
                var action = (ModAction)Activator.CreateInstance(t.ClassType);
                var entry = new JObject
                {
                    ["type"] = t.EnumName,
                    ["value"] = t.EnumValue,
                    ["className"] = t.ClassType.Name,
                    ["uiName"] = t.UiName,
                    ["category"] = ActionModel.CategoryName(t.Meta.Category),
                    ["modTypes"] = new JArray(PaletteGates.ModTypeNames((int)t.Meta.ModTypes)),
                    ["helpText"] = t.Meta.HelpText,
                    ["boardSpaceOnly"] = (t.Meta.UsageFlags & ActionUsageFlags.BoardSpace) != 0,
                };

                var parameters = new JArray();
                foreach (var f in ActionParams.Fields(t.ClassType))
                    parameters.Add(ActionParams.Describe(t.ClassType, f, action, conv));
                entry["parameters"] = parameters;

                if (action is TargetAction ta)
                {
                    var hideAction = ActionModel.HideFlags(ta);
                    entry["supportsTargets"] = true;
                    entry["defaultTargetFlags"] = TargetBits.Format((int)ta.TargetFlags);
                    // Only indexes 0 to 2 are examined, and indexes past the end of hideAction
                    // count as not hidden. Example: hideAction [false, true] lists only Names[1].
                    entry["hiddenTargetFlags"] = new JArray(Enumerable.Range(0, 3)
                        .Where(i => i < hideAction.Length && hideAction[i])
                        .Select(i => TargetBits.Names[i]));
                    entry["targetType"] = ActionModel.AcceptedTargetType(ta).Name;
                    if (site != null)
                    {
                        // The action's own hide flags are merged with the call site's HideSource.
                        // availableTargetFlags is the complement of the merged result.
                        var hidden = TargetFlagRules.Hidden(hideAction, site.HideSource);
                        entry["availableTargetFlags"] = new JArray(Enumerable.Range(0, 3)
                            .Where(i => !hidden[i]).Select(i => TargetBits.Names[i]));
                        // Locked means at most one of the three flags remains. Example: hidden
                        // [true, true, false] leaves only Names[2] and sets targetFlagsLocked to
                        // true.
                        entry["targetFlagsLocked"] = hidden.Count(b => b) >= 2;
                        // A non-zero site default overrides the action's own default, and 0 falls
                        // back to ta.TargetFlags. Example: DefaultTargets 0 with TargetFlags 2
                        // formats 2.
                        entry["appendTargetFlags"] = TargetBits.Format(
                            site.DefaultTargets != 0 ? site.DefaultTargets : (int)ta.TargetFlags);
                    }
                }
                else
                {
                    entry["supportsTargets"] = false;
                    entry["defaultTargetFlags"] = null;
                }

                // Notes are looked up by class name and added only when one exists for that class.
                string note = TargetActionNotes.RowNote(t.ClassType.Name);
                if (note != null) entry["note"] = note;
                string why = ActionModel.WhyNotUsable(t, mod, site);
                // usableHere and reason come from the same check, mirroring editable and reason in
                // the trigger entries.
                entry["usableHere"] = why == null;
                if (why != null) entry["reason"] = why;
                types.Add(entry);
            }

            var info = new JObject { ["modType"] = mod.ModType.ToString() };
            if (resolved != null)
                info["trigger"] = Entry(conv, resolved);
            info["actionTypes"] = types;
            // playMode is set only when the editor is outside edit mode, and is never written as
            // false.
            if (editor.State != EditorState.EditMode) info["playMode"] = true;
            return info;
        }

        private static JObject ListTriggerTypes()
        {
            var editor = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(editor);
            string modType = mod.ModType.ToString();
            var conv = new ValueConverter(mod, false, 12);
            var types = new JArray();
            // Every enum value is visited, so the output follows the enum's declaration order,
            // minus values with no trigger class.
            foreach (ModTriggerType t in Enum.GetValues(typeof(ModTriggerType)))
            {
                var cls = ModLogicTrigger.GetTriggerClassType(t);
                if (cls == null) continue; // types without a trigger class are skipped
                // The instance supplies default parameter values, the same way the action
                // catalogue does.
                var instance = Activator.CreateInstance(cls);
                var parameters = new JArray();
                foreach (var f in ActionParams.Fields(cls))
                    parameters.Add(ActionParams.Describe(cls, f, instance, conv));

                // The offer check takes the enum name and the mod type as strings, so availability
                // can differ between mod types.
                var why = LogicTriggerTypes.WhyNotOffered(t.ToString(), modType);
                types.Add(new JObject
                {
                    ["type"] = t.ToString(),
                    ["value"] = (int)t,
                    ["className"] = cls.Name,
                    ["parameters"] = parameters,
                    ["sourceTargetAvailable"] = t == ModTriggerType.SelectionPhase_Goal
                                                || t == ModTriggerType.LandOnTile,
                    ["addable"] = why == null,
                });
                // reason is attached after the add, to the entry just appended at the end of the
                // array.
                if (why != null) types[types.Count - 1]["reason"] = why;
            }
            var info = new JObject { ["modType"] = modType, ["triggerTypes"] = types };
            if (editor.State != EditorState.EditMode) info["playMode"] = true;
            return info;
        }
    }
}
