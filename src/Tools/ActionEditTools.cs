/*
 * Registers seven write tools that edit a mod's logic: adding, removing, moving and changing
 * actions in a trigger's action list, and adding, removing and changing triggers. Each tool's
 * parser checks its arguments into ActionArgs or TriggerArgs before any editor work happens. The
 * handler then resolves the target trigger once, prepares parameter and target writes in advance,
 * and passes a closure to Run (or to EditCommon.Run directly, for add_trigger). Inside that
 * closure the trigger is resolved again and compared with the first resolution, by reference or by
 * list length, so a list that changed while waiting for the editor is refused with INVALID_STATE
 * before anything is written. Changes are detected with the editor snapshot for object triggers
 * and with a before/after JSON comparison for player-settings triggers, and each result is built
 * after the edit report exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModSystem.Logic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Writes into one slot's logic. The model actions are edited directly, and each tool runs as one operation measured against the
    /// editor snapshot. Player-settings triggers have no undo.
    /// </summary>
    internal static class ActionEditTools
    {
        /// <summary>
        /// Upper bound on the number of keys in one 'parameters' object; OptParameters refuses, for
        /// example, an object with 65 keys.
        /// </summary>
        public const int MaxParameters = 64;

        /// <summary>
        /// Each registration pairs a parser, which runs on the call's params and throws
        /// InvalidParams before any editor access, with a handler that receives the parsed args
        /// through the WriteInvocation. All seven tools use the same guard and timeout.
        /// </summary>
        public static void Register(ToolRegistry registry, EditServices services)
        {
            registry.Register(ToolDefinition.Write("add_action", WriteGuard.OpenMod(false),
                (ToolContext ctx) => {
                    // needIndex is false here, so 'index' is optional for add_action, while value
                    // keys (parameters, targetFlags, targets) are allowed.
                    var a = ParseActionArgs(ctx, false);
                    a.Type = ctx.GetString("type", true);
                    // A missing index stays null and is handed to
                    // ActionListOps.ResolveInsertIndex, which decides between append and insert.
                    a.Index = OptIndex(ctx, "index");
                    return a;
                },
                inv => AddAction(inv, services),
                EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write("remove_action", WriteGuard.OpenMod(false),
                (ToolContext ctx) => ParseActionArgs(ctx, needIndex: true, allowValues: false),
                inv => RemoveAction(inv, services),
                EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write("move_action", WriteGuard.OpenMod(false),
                (ToolContext ctx) => {
                    var a = ParseActionArgs(ctx, needIndex: true, allowValues: false);
                    // The same 0..100000 range applies as for 'index'; whether newIndex exists in
                    // the list is checked later against the live action list.
                    a.NewIndex = OptIndex(ctx, "newIndex") ?? throw RpcException.InvalidParams("'newIndex' is required");
                    return a;
                },
                inv => MoveAction(inv, services),
                EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write("set_action", WriteGuard.OpenMod(false),
                (ToolContext ctx) => {
                    var a = ParseActionArgs(ctx, needIndex: true);
                    // An empty parameters object counts as no change, so a call with only {} and
                    // no targetFlags or targets is refused here rather than running an edit that
                    // does nothing.
                    if (a.Parameters == null || a.Parameters.Count == 0)
                    {
                        if (a.TargetFlags == null && a.Targets == null)
                            throw RpcException.InvalidParams("give at least one of 'parameters', 'targetFlags', 'targets'");
                    }
                    return a;
                },
                inv => SetAction(inv, services),
                EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write("add_trigger", WriteGuard.OpenMod(false),
                (ToolContext ctx) => {
                    // add_trigger never takes a trigger address, because a new trigger is always
                    // appended to a Logic component's Triggers list; any of these keys is refused,
                    // even one whose value is null.
                    if (ctx.Params["trigger"] != null || ctx.Params["scope"] != null || ctx.Params["path"] != null)
                        throw RpcException.InvalidParams("add_trigger takes guid (+ component), type and parameters; triggers can only be added to a Logic component");
                    // 'type' falls back to Start when omitted; 'component' is only needed to
                    // choose among several Logic components on the object.
                    return new TriggerArgs
                    {
                        Guid = EditCommon.Guid(ctx, "guid", true),
                        Component = ctx.GetString("component", false),
                        Type = ctx.GetString("type", false) ?? "Start",
                        Parameters = OptParameters(ctx),
                    };
                },
                inv => AddTrigger(inv, services),
                EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write("remove_trigger", WriteGuard.OpenMod(false),
                (ToolContext ctx) => {
                    // The address must name an existing trigger; keys belonging to other tools are
                    // refused so a mistaken call fails instead of ignoring them.
                    var a = new TriggerArgs { Address = TriggerAddress.Parse(ctx.Params, EditorAccess.NormalizeGuid, requireTrigger: true) };
                    RejectExtra(ctx, "type", "parameters", "index");
                    return a;
                },
                inv => RemoveTrigger(inv, services),
                EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write("set_trigger", WriteGuard.OpenMod(false),
                (ToolContext ctx) => {
                    var a = new TriggerArgs
                    {
                        Address = TriggerAddress.Parse(ctx.Params, EditorAccess.NormalizeGuid, requireTrigger: true),
                        Type = ctx.GetString("type", false),
                        Parameters = OptParameters(ctx),
                    };
                    // An empty parameters object counts as nothing to do, as in set_action.
                    if (a.Type == null && (a.Parameters == null || a.Parameters.Count == 0))
                        throw RpcException.InvalidParams("give 'type' and/or 'parameters'");
                    return a;
                },
                inv => SetTrigger(inv, services),
                EditCommon.EditTimeout));
        }

        // ----- argument parsing ----------------------------------------------------------------------------------------------------------

        private sealed class ActionArgs
        {
            /// <summary>
            /// Parsed trigger address; the handlers resolve it through Begin.
            /// </summary>
            public TriggerAddress Address;
            public string Type;
            /// <summary>
            /// Insert position for add_action (may be null), required existing position for remove,
            /// move and set.
            /// </summary>
            public int? Index;
            /// <summary>
            /// Destination position for move_action only.
            /// </summary>
            public int? NewIndex;
            public JObject Parameters;
            /// <summary>
            /// An explicit JSON null is also stored as not provided, via NullToNone.
            /// </summary>
            public JToken TargetFlags;        // no key = not provided
            public JToken Targets;            // no key = not provided
        }

        private sealed class TriggerArgs
        {
            /// <summary>
            /// Comments give which tools use each field; the unused ones stay null.
            /// </summary>
            public TriggerAddress Address;           // remove/set: the existing trigger
            public string Guid;                      // add: the object
            public string Component;                 // add: the Logic component GUID
            public string Type;                      // set: optional change; add: default Start
            public JObject Parameters;
        }

        /// <summary>
        /// With allowValues false (remove and move), the value keys and 'type' are refused rather
        /// than silently ignored.
        /// </summary>
        private static ActionArgs ParseActionArgs(ToolContext ctx, bool needIndex, bool allowValues = true)
        {
            // requireTrigger makes the trigger part of the address mandatory for every action
            // tool.
            var a = new ActionArgs { Address = TriggerAddress.Parse(ctx.Params, EditorAccess.NormalizeGuid, requireTrigger: true) };
            if (needIndex)
                a.Index = OptIndex(ctx, "index") ?? throw RpcException.InvalidParams("'index' (action index in the list) is required");
            if (allowValues)
            {
                a.Parameters = OptParameters(ctx);
                a.TargetFlags = NullToNone(ctx.Params["targetFlags"]);
                a.Targets = NullToNone(ctx.Params["targets"]);
                // PrepareTargets later casts this token straight to JArray and relies on this
                // check.
                if (a.Targets != null && a.Targets.Type != JTokenType.Array)
                    throw RpcException.InvalidParams("'targets' must be an array of object references (guid strings, {\"guid\": ...} or null)");
            }
            else
            {
                RejectExtra(ctx, "parameters", "targetFlags", "targets", "type");
            }
            return a;
        }

        /// <summary>
        /// Maps an explicit JSON null to absent, so "targetFlags": null leaves the flags unchanged
        /// instead of failing to parse.
        /// </summary>
        private static JToken NullToNone(JToken t)
            => t == null || t.Type == JTokenType.Null ? null : t;

        /// <summary>
        /// The test is against the raw token, so a key sent with a JSON null value is still
        /// refused.
        /// </summary>
        private static void RejectExtra(ToolContext ctx, params string[] names)
        {
            foreach (var n in names)
                if (ctx.Params[n] != null)
                    throw RpcException.InvalidParams("'" + n + "' is not a parameter of " + ctx.Method);
        }

        /// <summary>
        /// GetLong receives the bounds 0 and 100000, so the cast to int cannot overflow; a null
        /// result stays null.
        /// </summary>
        private static int? OptIndex(ToolContext ctx, string name)
        {
            long? x = ctx.GetLong(name, 0, 100000);
            return x == null ? (int?)null : (int)x.Value;
        }

        /// <summary>
        /// Returns null for an absent or null 'parameters', refuses anything that is not an object,
        /// and caps the key count at MaxParameters.
        /// </summary>
        private static JObject OptParameters(ToolContext ctx)
        {
            JToken t = ctx.Params["parameters"];
            if (t == null || t.Type == JTokenType.Null)
                return null;
            var o = t as JObject;
            if (o == null)
                throw RpcException.InvalidParams("'parameters' must be an object {name: value, ...}");
            if (o.Count > MaxParameters)
                throw RpcException.InvalidParams(string.Format("at most {0} parameters per call", MaxParameters));
            return o;
        }

        // ----- editor access and shared ground rules -------------------------------------------------------------------------------------

        private sealed class Ctx
        {
            /// <summary>
            /// Editor and mod captured once in Begin and reused by Fresh and Run.
            /// </summary>
            public EditorSystem Ed;
            public PummelMod Mod;
            public ResolvedTrigger First;     // the model trigger when the tool was called; "still the same slot?" re-resolves
        }

        /// <summary>
        /// Checks that the editor is present and ready for edits, then resolves the address for
        /// writing. A slot that is not editable is refused here, before any parameters are
        /// prepared.
        /// </summary>
        private static Ctx Begin(TriggerAddress address)
        {
            var ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            var mod = ed.CurrentMod;
            // 'forWrite: true' requires the object to be editable in the current editing context.
            ResolvedTrigger r = ActionModel.Resolve(ed, mod, address, forWrite: true);
            if (r.NotEditable != null)
                throw RpcException.InvalidParams("'" + address.Describe() + "': " + r.NotEditable);
            return new Ctx { Ed = ed, Mod = mod, First = r };
        }

        /// <summary>The trigger again, resolved at the time of the write.</summary>
        private static ResolvedTrigger Fresh(Ctx c)
        {
            // Re-resolves by the address stored at Begin. The error text says nothing changed
            // because this runs before any write inside the edit closure.
            ResolvedTrigger r = ActionModel.Resolve(c.Ed, c.Mod, c.First.Address, forWrite: true);
            if (r.NotEditable != null)
                throw RpcException.InvalidParams("'" + r.Name + "': " + r.NotEditable + "; nothing was changed");
            return r;
        }

        /// <summary>
        /// Runs one structural edit. <paramref name="apply"/> gets the fresh model trigger and returns the result's builder, which is
        /// called with the edit report.
        /// </summary>
        private static void Run(WriteInvocation inv, EditServices services, Ctx c, string what,
                                Func<ResolvedTrigger, Func<JObject>> apply)
        {
            // Player-settings triggers have no GameObject and are outside the snapshot, so the
            // host gets no object and the snapshot argument to EditCommon.Run is false for them.
            bool settings = c.First.Address.IsPlayerSettings;
            var host = new EditHost(c.Ed, settings ? null : c.First.Object.gameObject);
            EditCommon.Run(services, inv, host, !settings, () => {
                ResolvedTrigger r = Fresh(c);
                var conv = new ValueConverter(c.Mod, false, 12);
                // The player-settings trigger is serialized before apply runs, so it can be
                // compared with the serialization afterwards.
                JToken playerBefore = settings ? conv.Trigger(r.Trigger, 0) : null;
                services.Observe();
                // apply does the write and returns a builder; the builder is deferred so the
                // result JSON is produced from the state after the edit, together with the edit
                // report.
                Func<JObject> build = apply(r);
                // model-only writes (player settings) are not covered by the snapshot: they report changed when the trigger's value changed
                bool changed = settings
                    ? !JToken.DeepEquals(playerBefore, new ValueConverter(c.Mod, false, 12).Trigger(r.Trigger, 0))
                    : EditCommon.SnapshotChanged(host);
                // The flag computed above decides whether this call is recorded as an edit of the
                // mod.
                services.MarkEditIfChanged(c.Mod, what, changed);
                return new EditOutcome {
                    Changed = changed,
                    Then = settings ? PostEditWait.None : PostEditWait.AwaitPush,
                    BuildResult = report => {
                        JObject res = build();
                        // Player-settings writes are never reported as undoable, whatever the
                        // report says.
                        bool undoable = !settings && EditCommon.Undoable(report);
                        EditCommon.WithEditFields(res, c.Ed, report, undoable);
                        if (settings && report.Changed)
                            res["note"] = "player-settings triggers are not undoable (the editor has no undo for mod settings); save_mod writes them to ModSettings.json";
                        return res;
                    },
                };
            });
        }

        /// <summary>
        /// Writes <paramref name="plan"/> to the model; an exception that escapes after some fields were written is rewritten to say
        /// which fields were applied and that one undo reverts them (player-settings trigger writes have no undo). When nothing was
        /// written the exception passes through; <paramref name="then"/> runs after the writes and counts as an edit.
        /// </summary>
        private static void ApplyInModel(ParamPlan plan, EditServices services, Ctx c, string what, Action then)
        {
            // applied records the name of each write that completed, in order, for the
            // partial-failure message.
            var applied = new List<string>();
            bool thenRan = false;
            try
            {
                foreach (ParamWrite w in plan.Writes)
                {
                    w.Apply();
                    applied.Add(w.Name);
                }
                if (then != null)
                {
                    // Set before calling then, so a then that throws partway is still reported as
                    // possibly partly applied.
                    thenRan = true;
                    then();
                }
            }
            catch (Exception ex)
            {
                // Unwraps nested TargetInvocationException, which reflection-invoked writes
                // produce, so the message names the actual error.
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                // Even a failing call is recorded as an edit once anything was written, since the
                // model no longer matches its earlier state.
                bool undoChanged = applied.Count > 0 || thenRan;
                services.MarkEditIfChanged(c.Mod, what, undoChanged);
                // An RpcException keeps its message and code; any other exception becomes INTERNAL
                // with its type name in the message.
                string message = ex is RpcException re ? re.Message : ex.GetType().Name + ": " + ex.Message;
                string code = ex is RpcException re2 ? re2.Code : "INTERNAL";
                // Nothing written: the error is rethrown with its code and message and nothing
                // else added.
                if (!undoChanged)
                    throw new RpcException(code, message);
                string undoNote = c.First.Address.IsPlayerSettings
                    ? "player-settings triggers have no undo"
                    : "one undo reverts them";
                var parts = new List<string>();
                if (applied.Count > 0)
                    parts.Add("already applied in this call: " + string.Join(", ", applied.ToArray()));
                if (thenRan)
                    parts.Add("the targets may be partly applied");
                // Example: writes A and B succeed and C throws ArgumentException "bad" on an
                // object trigger, giving "ArgumentException: bad; already applied in this call: A,
                // B (one undo reverts them)".
                throw new RpcException(code, message + "; " + string.Join("; ", parts.ToArray()) + " (" + undoNote + ")");
            }
        }

        // ----- JSON shapes ---------------------------------------------------------------------------------------------------------------

        private static JObject AddressJson(ResolvedTrigger r)
        {
            // Builds the address part of a result: scope for player settings, otherwise object
            // GUID, component name and component GUID, plus the path steps when the trigger is
            // nested.
            var o = new JObject();
            if (r.Address.IsPlayerSettings)
            {
                o["scope"] = "playerSettings";
            }
            else
            {
                o["guid"] = r.Address.Guid;
                o["component"] = r.Slot.Reflected.name;
                o["componentGuid"] = EditorAccess.GuidOf(r.Slot.Component);
            }
            o["trigger"] = r.Address.Trigger;
            if (r.IsNested)
                o["path"] = new JArray(r.Address.Path.Select(s => new JObject { ["action"] = s.Action, ["choice"] = s.Choice }));
            return o;
        }

        /// <summary>
        /// A null action array is treated as empty, so counts and index checks never see null.
        /// </summary>
        private static ModAction[] ActionsOf(ResolvedTrigger r) => r.Trigger.Actions ?? new ModAction[0];

        /// <summary>
        /// Checks both the bound and reference identity at the index, so a reordered list or a
        /// replaced action at the same position is refused, not just a shorter list.
        /// </summary>
        private static ModAction RequireSameAction(ResolvedTrigger r, int index, ModAction expected)
        {
            ModAction[] list = ActionsOf(r);
            if (index >= list.Length || !ReferenceEquals(list[index], expected))
                throw new RpcException("INVALID_STATE", "the action list changed while the edit was waiting for the editor; nothing was changed (read get_action_graph again)");
            return expected;
        }

        /// <summary>Reference resolution for parameter refs / targets, rooted at the trigger's reference owner.</summary>
        private static ReferenceResolver Refs(Ctx c, ResolvedTrigger r)
            => new ReferenceResolver(c.Ed, r.ReferenceOwner);

        // ----- targets ------------------------------------------------------------------------------------------------------------------

        /// <summary>Prepared TargetAction edit: explicit flags and/or the replacement target list.</summary>
        private sealed class TargetPlan
        {
            /// <summary>
            /// Null means the flags stay unchanged.
            /// </summary>
            public int? Flags;
            /// <summary>
            /// Null means the target list stays unchanged; an empty array replaces it with no
            /// targets.
            /// </summary>
            public Component[] Targets;
            public bool IsEmpty => Flags == null && Targets == null;
        }

        /// <summary>
        /// Validates and resolves everything without writing to the action, so a bad flag or
        /// reference fails before the edit starts. Both callers pass currentFlags as null, so
        /// current comes from the action itself.
        /// </summary>
        private static TargetPlan PrepareTargets(ModAction action, CallSite site, JToken flagsTok, JToken targetsTok, int? currentFlags, ReferenceResolver refs)
        {
            var plan = new TargetPlan();
            if (flagsTok == null && targetsTok == null)
                return plan;
            // Only a TargetAction accepts flags or targets; sending either for another action type
            // is an error, not a no-op.
            var ta = action as TargetAction;
            if (ta == null)
                throw RpcException.InvalidParams(action.Type + " has no targets ('targetFlags'/'targets' do not apply)");
            // Flags hidden for this action and call site are computed, then Check compares the
            // current and requested flags against them and returns the reason for a refusal.
            bool[] hidden = TargetFlagRules.Hidden(ActionModel.HideFlags(ta), site.HideSource);
            int current = currentFlags ?? (int)ta.TargetFlags;
            int effective = current;
            if (flagsTok != null)
            {
                effective = TargetFlagRules.Parse(flagsTok, "targetFlags");
                string refused = TargetFlagRules.Check(hidden, current, effective);
                if (refused != null)
                    throw RpcException.InvalidParams("'targetFlags': " + refused);
                plan.Flags = effective;
            }
            if (targetsTok != null)
            {
                // The test uses the effective flags: the new ones when given, otherwise the
                // current ones. So targets alone are refused on an action without Advanced, but
                // the same call with targetFlags including Advanced is accepted.
                if ((effective & (int)ModActionTargets.Advanced) == 0)
                    throw RpcException.InvalidParams("'targets': the explicit target list is shown (and used) only while the Advanced target flag is set; pass targetFlags including Advanced");
                Type elementType = ActionModel.AcceptedTargetType(ta);
                var arr = (JArray)targetsTok;
                // Caps the list at the same maximum length as other array values.
                if (arr.Count > ValueParser.MaxArrayLength)
                    throw RpcException.InvalidParams(string.Format("'targets': more than {0} elements", ValueParser.MaxArrayLength));
                var comps = new Component[arr.Count];
                for (int i = 0; i < arr.Count; i++)
                {
                    // Each element is parsed as a reference to the action's accepted target type
                    // and resolved among registered objects, with errors labelled like
                    // "targets[2]".
                    var r = (PRef)ValueParser.Parse(arr[i], ValueTypeDesc.Reference(elementType.Name), "targets[" + i + "]");
                    object target = ActionParams.ResolveRegistered(r.Guid, elementType, refs, "targets[" + i + "]");
                    // Targets are stored as components: a GameObject target is kept as its Transform.
                    comps[i] = target is GameObject go ? go.transform : (Component)target;
                }
                plan.Targets = comps;
            }
            return plan;
        }

        /// <summary>
        /// Writes flags before targets. The cast cannot fail, because PrepareTargets only returns a
        /// non-empty plan for a TargetAction.
        /// </summary>
        private static void ApplyTargets(ModAction action, TargetPlan plan)
        {
            if (plan.IsEmpty)
                return;
            var ta = (TargetAction)action;
            if (plan.Flags != null)
                ta.TargetFlags = (ModActionTargets)plan.Flags.Value;
            if (plan.Targets != null)
                ta.Targets = plan.Targets;
        }

        // ----- tools ---------------------------------------------------------------------------------------------------------------------

        private static JObject ActionJson(PummelMod mod, ModAction action, int index)
        {
            // Serializes one action in the same shape as the read tools, with its list index.
            var conv = new ValueConverter(mod, false, 12);
            return (JObject)conv.Action(action, index, 0);
        }

        // ----- add_action ----------------------------------------------------------------------------------------------------------------

        private static void AddAction(WriteInvocation inv, EditServices services)
        {
            // The new action is built and fully parameterized as a detached instance before Run,
            // so an invalid parameter or target fails without touching the model; inside the
            // closure only the list insertion happens.
            var args = inv.ArgsAs<ActionArgs>();
            Ctx c = Begin(args.Address);
            // The type is looked up by enum name, class name or UI name, then checked for
            // usability in this mod and at this call site.
            ActionTypeInfo info = ActionModel.FindActionType(args.Type)
                ?? throw RpcException.InvalidParams("unknown action type '" + args.Type + "' (a ModActionType name like ChangeHealth, a class name or a UI name; see list_action_types)");
            string why = ActionModel.WhyNotUsable(info, c.Mod, c.First.Site);
            if (why != null)
                throw RpcException.InvalidParams(why);
            // The count seen now is the basis for the stale-list check inside the closure.
            int count = ActionsOf(c.First).Length;
            // Turns the optional index and current count into an insert position and an append
            // flag.
            int index = ActionListOps.ResolveInsertIndex(args.Index, count, out bool append);
            var action = (ModAction)Activator.CreateInstance(info.ClassType);
            // an appended target action starts at the site's default targets
            bool defaultsApplied = false;
            // Site default targets are applied only when appending a target action and the default
            // is non-zero; explicit targetFlags still override them, because ApplyTargets runs
            // afterwards.
            if (append && info.ClassType.IsSubclassOf(typeof(TargetAction)) && c.First.Site.DefaultTargets != 0)
            {
                ((TargetAction)action).TargetFlags = (ModActionTargets)c.First.Site.DefaultTargets;
                defaultsApplied = true;
            }
            ReferenceResolver refs = Refs(c, c.First);
            ParamPlan plan = ActionParams.Prepare(action, args.Parameters, refs, info.UiName);
            TargetPlan targets = PrepareTargets(action, c.First.Site, args.TargetFlags, args.Targets, null, refs);
            // The parameter writes go to the detached instance, so they have no effect on the
            // model until the insertion below.
            plan.ApplyAll();
            ApplyTargets(action, targets);
            Run(inv, services, c, "add_action", r => {
                // There is no existing action to compare by reference here, so the stale check
                // uses the list length captured earlier.
                if (ActionsOf(r).Length != count)
                    throw new RpcException("INVALID_STATE", "the action list changed while the edit was waiting for the editor; nothing was changed (read get_action_graph again)");
                if (append)
                {
                    // The append branch inserts at the captured count, which is the end of the
                    // list.
                    r.Trigger.Actions = ActionListOps.Insert(ActionsOf(r), count, action);
                }
                else
                {
                    r.Trigger.Actions = ActionListOps.Insert(ActionsOf(r), index, action);
                }
                return () => {
                    JObject res = AddressJson(r);
                    res["index"] = index;
                    res["mode"] = append ? "append" : "insert";
                    res["defaultTargetsApplied"] = defaultsApplied;
                    res["action"] = ActionJson(c.Mod, action, index);
                    // Lists the parameters whose values were clamped while being prepared.
                    res["clamped"] = new JArray(plan.Clamped);
                    AddNoTargetWarning(res, action, c.First.Site);
                    res["actionCount"] = ActionsOf(r).Length;
                    return res;
                };
            });
        }

        // ----- remove_action / move_action -----------------------------------------------------------------------------------------------

        private static void RemoveAction(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<ActionArgs>();
            Ctx c = Begin(args.Address);
            // The index is checked against the list as first resolved; the closure then checks
            // that the same action is still at that index.
            ModAction[] list = ActionsOf(c.First);
            int index = args.Index.Value;
            ActionListOps.CheckIndex(index, list.Length, "index");
            ModAction target = list[index];
            // A null slot in the list gives a null type in the result instead of failing.
            string removedType = target?.Type.ToString();
            Run(inv, services, c, "remove_action", r => {
                RequireSameAction(r, index, target);
                // RemoveAt builds the new array, which is then assigned back to the trigger.
                r.Trigger.Actions = ActionListOps.RemoveAt(ActionsOf(r), index);
                return () => {
                    JObject res = AddressJson(r);
                    res["index"] = index;
                    res["removed"] = new JObject { ["type"] = removedType, ["className"] = target?.GetType().Name };
                    res["actionCount"] = ActionsOf(r).Length;
                    return res;
                };
            });
        }

        private static void MoveAction(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<ActionArgs>();
            Ctx c = Begin(args.Address);
            ModAction[] list = ActionsOf(c.First);
            // Both positions must exist in the current list, so in a list of 3 actions newIndex 3
            // is refused, not treated as append.
            int from = args.Index.Value, to = args.NewIndex.Value;
            ActionListOps.CheckIndex(from, list.Length, "index");
            ActionListOps.CheckIndex(to, list.Length, "newIndex");
            ModAction target = list[from];
            Run(inv, services, c, "move_action", r => {
                RequireSameAction(r, from, target);
                // Moving to the same index writes nothing; the result is still returned and the
                // snapshot reports no change.
                if (from != to)
                    r.Trigger.Actions = ActionListOps.Move(ActionsOf(r), from, to);
                return () => {
                    JObject res = AddressJson(r);
                    res["index"] = from;
                    res["newIndex"] = to;
                    // The resulting order of action types is returned so the caller can check the
                    // new positions.
                    res["order"] = new JArray(ActionsOf(r).Select(x => x?.Type.ToString()));
                    return res;
                };
            });
        }

        // ----- set_action ----------------------------------------------------------------------------------------------------------------

        private static void SetAction(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<ActionArgs>();
            Ctx c = Begin(args.Address);
            ModAction[] list = ActionsOf(c.First);
            int index = args.Index.Value;
            ActionListOps.CheckIndex(index, list.Length, "index");
            // A null entry cannot be edited, so it is refused rather than replaced.
            ModAction action = list[index] ?? throw new RpcException("INVALID_STATE", "action " + index + " is null in the model");
            ActionTypeInfo ati = ActionModel.InfoFor(action.GetType());
            ReferenceResolver refs = Refs(c, c.First);
            // Parameters are prepared against the live action but not written until ApplyInModel
            // runs inside the edit. The class name labels errors when no type info exists.
            ParamPlan plan = ActionParams.Prepare(action, args.Parameters, refs, ati?.UiName ?? action.GetType().Name);
            TargetPlan targets = PrepareTargets(action, c.First.Site, args.TargetFlags, args.Targets, null, refs);
            Run(inv, services, c, "set_action", r => {
                RequireSameAction(r, index, action);
                // Target writes run as the follow-up step, after every parameter write, so a
                // failure there is reported as possibly partly applied.
                ApplyInModel(plan, services, c, "set_action", () => ApplyTargets(action, targets));
                return () => {
                    JObject res = AddressJson(r);
                    res["index"] = index;
                    res["action"] = ActionJson(c.Mod, action, index);
                    res["clamped"] = new JArray(plan.Clamped);
                    AddNoTargetWarning(res, action, c.First.Site);
                    return res;
                };
            });
        }

        /// <summary>
        /// Adds a warning to the result when a target action would have no targets.
        /// </summary>
        private static void AddNoTargetWarning(JObject res, ModAction action, CallSite site)
        {
            // Two action types have extra fields, read by reflection, that affect whether no
            // targets is a problem. A missing field gives null and leaves the decision to
            // TargetActionNotes.
            try
            {
                var t = action as TargetAction;
                if (t == null)
                    return;
                bool? spawnAtPosition = null;
                if (action is SpawnPrefabAction)
                {
                    FieldInfo f = GameReflection.FindField(action.GetType(), "m_spawnAtPosition");
                    spawnAtPosition = f != null ? (bool?)(bool)f.GetValue(action) : null;
                }
                int? messageTarget = null;
                if (action is ShowMessageAction)
                {
                    FieldInfo f = GameReflection.FindField(action.GetType(), "m_messageTarget");
                    messageTarget = f != null ? (int?)Convert.ToInt32(f.GetValue(action)) : null;
                }
                // Counts only references whose Asset is set; a null list counts as zero.
                int filled = t.TargetReferences?.Count(x => x != null && x.Asset != null) ?? 0;
                string warn = TargetActionNotes.NoTargetWarning(action.GetType().Name, (int)t.TargetFlags, filled,
                    spawnAtPosition, messageTarget, site?.SourceName, site?.ReceiverName);
                if (warn != null)
                    res["warnings"] = new JArray(warn);
            }
            catch (Exception)
            {
                // the warning is advice; it must never fail an edit that succeeded
            }
        }

        // ----- add_trigger ---------------------------------------------------------------------------------------------------------------

        private static Type TriggerClass(string typeName, string modType, out ModTriggerType tt)
        {
            // Matches case-insensitively on the enum name or the trigger class name, taking the
            // first enum value that matches, and then checks that the trigger type is offered for
            // this mod type.
            tt = (ModTriggerType)0;
            // Callers pass a non-null name: add_trigger defaults to Start, and set_trigger only
            // calls this when 'type' was given.
            string n = typeName.Trim();
            bool found = false;
            foreach (ModTriggerType t in Enum.GetValues(typeof(ModTriggerType)))
            {
                Type c = ModLogicTrigger.GetTriggerClassType(t);
                if (string.Equals(t.ToString(), n, StringComparison.OrdinalIgnoreCase) ||
                    (c != null && string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    tt = t;
                    found = true;
                    break;
                }
            }
            if (!found)
                throw RpcException.InvalidParams("unknown trigger type '" + typeName + "' (see list_trigger_types)");
            string why = LogicTriggerTypes.WhyNotOffered(tt.ToString(), modType);
            if (why != null)
                throw RpcException.InvalidParams(why);
            return ModLogicTrigger.GetTriggerClassType(tt);
        }

        private static void AddTrigger(WriteInvocation inv, EditServices services)
        {
            // Begin is not used because no trigger exists yet; the object is resolved for editing
            // and its Logic components are filtered by the optional component argument.
            var args = inv.ArgsAs<TriggerArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform obj = EditContext.RequireEditable(ed, args.Guid, "object");
            var logics = EditorAccess.ModComponents(obj.gameObject).OfType<ModLogic>().Where(l => ActionModel.MatchesComponent(l, args.Component)).ToList();
            // Exactly one Logic component must remain after filtering; with several, the error
            // lists their GUIDs so the caller can choose one.
            if (logics.Count == 0)
                throw RpcException.NotFound("'" + obj.name + "' has no Logic component" + (args.Component != null ? " matching '" + args.Component + "'" : "") + "; triggers can only be added to a Logic component (add one with add_component type Logic)");
            if (logics.Count > 1)
                throw RpcException.InvalidParams("'" + obj.name + "' has several Logic components; pass 'component' (" + string.Join(", ", logics.Select(EditorAccess.GuidOf).ToArray()) + ")");
            ModLogic logic = logics[0];
            // a prefab instance shows only Transform and Prefab Instance in the inspector
            if (obj.GetComponent<ModPrefabInstance>() != null)
                throw RpcException.InvalidParams("the inspector shows only Transform and Prefab Instance on a prefab instance; edit the prefab instead");
            TriggerClass(args.Type, mod.ModType.ToString(), out ModTriggerType tt);
            // Start is constructed directly; every other type is created through CreateInstance on
            // a StartTrigger.
            var trigger = tt == ModTriggerType.Start
                ? (ModLogicTrigger)new StartTrigger()
                : ((ModLogicTrigger)new StartTrigger()).CreateInstance(tt);
            var refs = new ReferenceResolver(ed, logic);
            ParamPlan plan = ActionParams.Prepare(trigger, args.Parameters, refs, tt + " trigger");
            // Parameters are written into the detached trigger; the model changes only when it is
            // appended inside the edit.
            plan.ApplyAll();
            // The current count is both the new trigger's slot number, e.g. 2 existing triggers
            // give Triggers[2], and the basis for the stale-list check.
            int count = logic.Triggers.Length;
            var address = new TriggerAddress
            {
                Guid = args.Guid,
                Component = EditorAccess.GuidOf(logic),
                Trigger = "Triggers[" + count + "]",
            };
            // The slot is parsed from the same "Triggers[n]" text so the address can be resolved
            // when building the result.
            SlotName.TryParse(address.Trigger, out address.Slot);
            var host = new EditHost(ed, obj.gameObject);
            EditCommon.Run(services, inv, host, true, () => {
                ModLogic current = logic;
                // Unity's overloaded null test makes a destroyed component compare equal to null,
                // so a Logic component removed while waiting is caught here.
                if (current == null)
                    throw RpcException.NotFound("the Logic component was removed meanwhile");
                if (current.Triggers.Length != count)
                    throw new RpcException("INVALID_STATE", "the trigger list changed while the edit was waiting for the editor; nothing was changed");
                services.Observe();
                // A new array is assigned rather than changing the old one in place.
                var next = new List<ModLogicTrigger>(current.Triggers) { trigger };
                current.Triggers = next.ToArray();
                bool changed = EditCommon.SnapshotChanged(host);
                services.MarkEditIfChanged(mod, "add_trigger", changed);
                return new EditOutcome {
                    Changed = changed,
                    Then = PostEditWait.AwaitPush,
                    BuildResult = report => {
                        // Resolved without write access only to render the new trigger for the
                        // result.
                        ResolvedTrigger r = ActionModel.Resolve(ed, mod, address, forWrite: false);
                        JObject res = ActionTools.Entry(new ValueConverter(mod, false, 12), r);
                        res["guid"] = args.Guid;
                        res["clamped"] = new JArray(plan.Clamped);
                        return EditCommon.WithEditFields(res, ed, report, EditCommon.Undoable(report));
                    },
                };
            });
        }

        // ----- remove_trigger ------------------------------------------------------------------------------------------------------------

        private static void RemoveTrigger(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<TriggerArgs>();
            Ctx c = Begin(args.Address);
            // Only triggers in a Logic component's Triggers list can be removed; nested and fixed
            // slots are refused, since their actions are removed with remove_action.
            if (c.First.IsNested || c.First.Slot == null || !c.First.Slot.IsLogicList)
                throw RpcException.InvalidParams("'" + args.Address.Describe() + "' is a fixed trigger slot; only the triggers of a Logic component (Triggers[i]) can be removed (remove its actions with remove_action)");
            ModLogicTrigger target = c.First.Trigger;
            int index = c.First.Slot.Index;
            string type = target.TriggerType.ToString();
            // Type and action count are captured before removal, for the report.
            int actionCount = ActionsOf(c.First).Length;
            Run(inv, services, c, "remove_trigger", r => {
                // The closure requires the very same trigger object at the address, so a list that
                // shifted since Begin is refused.
                if (!ReferenceEquals(r.Trigger, target))
                    throw new RpcException("INVALID_STATE", "the trigger list changed while the edit was waiting for the editor; nothing was changed");
                var logic = (ModLogic)r.Slot.Component;
                var next = new List<ModLogicTrigger>(logic.Triggers);
                next.Remove(target);
                logic.Triggers = next.ToArray();
                return () => {
                    JObject res = AddressJson(r);
                    res["removed"] = new JObject { ["triggerType"] = type, ["actionCount"] = actionCount };
                    res["triggerCount"] = logic.Triggers.Length;
                    // Example: removing Triggers[2] makes the former Triggers[3] the new
                    // Triggers[2].
                    res["indexNote"] = string.Format("the following triggers moved up by one (Triggers[{0}] is now Triggers[{1}], ...)", index + 1, index);
                    return res;
                };
            });
        }

        // ----- set_trigger ---------------------------------------------------------------------------------------------------------------

        private static void SetTrigger(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<TriggerArgs>();
            Ctx c = Begin(args.Address);
            ModLogicTrigger original = c.First.Trigger;
            // Without a type change, subject is the live trigger; with one, it becomes a detached
            // instance of the new type.
            var subject = original;          // the base the parameters are prepared against (a fresh trigger keeps the actions on a type change)
            bool typeChange = false;
            if (args.Type != null)
            {
                // Only triggers in a Logic list can change type; a parameter-only set_trigger
                // still works on fixed and nested slots.
                if (c.First.IsNested || c.First.Slot == null || !c.First.Slot.IsLogicList)
                    throw RpcException.InvalidParams("'" + args.Address.Describe() + "' is a fixed trigger slot; its type cannot be changed (only Logic component triggers have an Event dropdown)");
                TriggerClass(args.Type, c.Mod.ModType.ToString(), out ModTriggerType tt);
                // Passing the current type is not a type change, so only the parameters are
                // edited.
                if (tt != original.TriggerType)
                {
                    subject = original.CreateInstance(tt);
                    subject.Actions = original.Actions;
                    typeChange = true;
                }
            }
            ReferenceResolver refs = Refs(c, c.First);
            ParamPlan plan = ActionParams.Prepare(subject, args.Parameters, refs, subject.TriggerType + " trigger");
            // On a type change the parameters go into the detached new trigger before the edit;
            // otherwise they are written inside the edit through ApplyInModel, which reports
            // partial writes.
            if (typeChange)
                plan.ApplyAll();
            string oldType = original.TriggerType.ToString();
            Run(inv, services, c, "set_trigger", r => {
                if (!ReferenceEquals(r.Trigger, original))
                    throw new RpcException("INVALID_STATE", "the trigger changed while the edit was waiting for the editor; nothing was changed");
                if (typeChange)
                {
                    // The actions are taken again inside the edit, so the replacement carries the
                    // original's actions as they are at write time.
                    subject.Actions = original.Actions;
                    ActionModel.ReplaceLogicTrigger(r, subject);
                }
                else
                {
                    ApplyInModel(plan, services, c, "set_trigger", null);
                }
                return () => {
                    // The result uses the same entry shape as the read tools, plus the object GUID
                    // for non-player-settings triggers.
                    JObject res = ActionTools.Entry(new ValueConverter(c.Mod, false, 12), r);
                    if (!r.Address.IsPlayerSettings)
                        res["guid"] = r.Address.Guid;
                    if (typeChange)
                    {
                        res["previousTriggerType"] = oldType;
                        res["note"] = "changing the type keeps the actions and resets the trigger parameters to the new type's defaults, as the Logic inspector does";
                    }
                    res["clamped"] = new JArray(plan.Clamped);
                    return res;
                };
            });
        }
    }
}
