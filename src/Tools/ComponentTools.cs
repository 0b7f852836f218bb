/*
 * Exposes five editor tools over the mod's component types: one lists them and four add, remove or
 * set properties on a component. Register wires each write tool as a parse step that fills a small
 * argument class, then a run step (Add, Remove or Set) that reads it back through ArgsAs. Each run
 * step validates against ComponentRules or the inspector rules before EditCommon.Run, and Add and
 * Set re-check state inside the run lambda because the object can change in between. Set converts
 * and checks every value before it touches the component, then calls the setters in the given
 * order. Results are built later from the edit report and read back from the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>Generic tools over the mod component surface: list the component types with the rules' verdicts, add or remove a component (the game's paths, undoable), and set inspected properties with the game's rules.</summary>
    internal static class ComponentTools
    {
        /// <summary>
        /// Filled by the add_component parse step and read back in Add; Type may be a class name or
        /// a UI name, resolved by FindType.
        /// </summary>
        private sealed class AddArgs
        {
            public string Guid;
            public string Type;
        }

        /// <summary>
        /// Used by remove_component; Component is either a component guid or a type name, resolved
        /// by FindComponent.
        /// </summary>
        private sealed class ComponentArgs
        {
            public string Guid;
            public string Component;
        }

        /// <summary>
        /// Shared by set_property (one entry) and set_properties (many); Set treats both the same
        /// way.
        /// </summary>
        private sealed class SetArgs
        {
            public string Guid;
            public string Component;
            /// <summary>
            /// A list of pairs rather than a dictionary keeps the caller's order, which is the
            /// order the setters run in. Two names that resolve to the same property are rejected
            /// later in Set.
            /// </summary>
            public List<KeyValuePair<string, JToken>> Values = new List<KeyValuePair<string, JToken>>();
        }

        // One call may set many inspected properties; bounded so a single call cannot hold the game for long.
        public const int MaxPropertiesPerCall = 64;

        /// <summary>
        /// Each write tool has two lambdas: the first parses and checks parameters into an argument
        /// object, and the second does the edit under EditTimeout.
        /// </summary>
        public static void Register(ToolRegistry registry, EditServices services)
        {
            registry.Register(ToolDefinition.Read(
                "list_component_types",
                ctx =>
                {
                    // Optional: without a guid the list is judged with no object context, so only
                    // mod-level and prefab rules apply.
                    string guid = EditCommon.Guid(ctx, "guid", required: false);
                    // Runs on the main thread because it reads editor and reflection state.
                    return ctx.OnMainThread(() => ListTypes(guid));
                }));

            registry.Register(ToolDefinition.Write(
                "add_component",
                WriteGuard.OpenMod(false),
                ctx => new AddArgs
                {
                     Guid = EditCommon.Guid(ctx, "guid", required: true),
                     Type = ctx.GetString("type", required: true),
                 },
                inv => Add(inv, services),
                timeout: EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write(
                "remove_component",
                WriteGuard.OpenMod(false),
                ctx => new ComponentArgs
                {
                    Guid = EditCommon.Guid(ctx, "guid", required: true),
                    Component = ctx.GetString("component", required: true),
                },
                inv => Remove(inv, services),
                timeout: EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write(
                "set_property",
                WriteGuard.OpenMod(false),
                ctx =>
                {
                    SetArgs args = new SetArgs
                    {
                         Guid = EditCommon.Guid(ctx, "guid", required: true),
                         Component = ctx.GetString("component", required: true),
                     };
                    string name = ctx.GetString("property", required: true);
                    // Checks for the key, not for a null value, so an explicit JSON null passes
                    // through and clears a reference.
                    if (!ctx.Params.ContainsKey("value"))
                        throw RpcException.InvalidParams("'value' is required (use null to clear a reference)");
                    args.Values.Add(new KeyValuePair<string, JToken>(name, ctx.Params["value"]));
                    return args;
                },
                inv => Set(inv, services),
                timeout: EditCommon.EditTimeout));

            registry.Register(ToolDefinition.Write(
                "set_properties",
                WriteGuard.OpenMod(false),
                ctx =>
                {
                    SetArgs args = new SetArgs
                    {
                         Guid = EditCommon.Guid(ctx, "guid", required: true),
                         Component = ctx.GetString("component", required: true),
                     };
                    // A missing key or a non-object value (an array or a string) gives null here
                    // and the same error.
                    JObject values = ctx.Params["values"] as JObject;
                    if (values == null || values.Count == 0)
                        throw RpcException.InvalidParams("'values' must be a non-empty object {propertyName: value, ...}");
                    // For example, 65 properties are refused before any lookup; 64 are accepted.
                    if (values.Count > MaxPropertiesPerCall)
                        throw RpcException.InvalidParams($"at most {MaxPropertiesPerCall} properties per call");
                    foreach (JProperty prop in values.Properties())
                        args.Values.Add(new KeyValuePair<string, JToken>(prop.Name, prop.Value));
                    return args;
                },
                inv => Set(inv, services),
                timeout: EditCommon.EditTimeout));
        }

        /// <summary>
        /// Turns the game's reflected type into the plain record that ComponentRules reads.
        /// BaseTypeFullName is null for a type with no base type.
        /// </summary>
        internal static ComponentTypeInfo Info(ModReflectedType t)
        {
            return new ComponentTypeInfo
            {
                 Name = t.name,
                 FullName = t.systemType.ToString(),
                 UiName = t.uiName,
                 Folder = t.folder,
                 BaseTypeFullName = t.systemType.BaseType?.ToString(),
                 Addable = t.addable,
                 ModTypeFlags = (int)t.modTypeFlags,
                 SupportsChildren = t.supportsChildren,
                 DisallowMultiple = t.disallowMultipleComponent,
                 BaseClassDisallowMultiple = t.baseClassDisallowMultipleComponents,
             };
        }

        /// <summary>One object and all its components, as the component rules see them.</summary>
        internal static ObjectFacts Facts(GameObject go)
        {
            ObjectFacts facts = new ObjectFacts
            {
                 HasChildren = go.transform.childCount > 0,
                 IsPrefabInstance = go.GetComponent<ModPrefabInstance>() != null,
             };
            // GetComponents can return null entries, for example when a component's script is
            // missing; the Unity null check skips them.
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null)
                    continue;
                Type type = c.GetType();
                // When the reflection system has no entry for the type, Reflected stays null, and
                // the rules still see the component by its type names.
                ModReflectedType rt = ModReflectionSystem.GetType(type);
                facts.Components.Add(new ComponentFact
                {
                     FullName = type.ToString(),
                     BaseTypeFullName = type.BaseType?.ToString(),
                     Reflected = rt != null ? Info(rt) : null,
                 });
            }
            return facts;
        }

        // Tool arguments accept the class name ("ModLight") or the name the editor shows ("Light"); the UI name must be unambiguous.
        private static ModReflectedType FindType(string query)
        {
            // Counts every UI-name match so that an ambiguous UI name gives null instead of the
            // first hit.
            ModReflectedType byUi = null;
            int uiMatches = 0;
            for (int i = 0; i < ModReflectionSystem.TypeCount; i++)
            {
                ModReflectedType t = ModReflectionSystem.GetType(i);
                // A class-name match returns at once, even if an earlier type matched by UI name.
                if (string.Equals(t.name, query, StringComparison.OrdinalIgnoreCase))
                    return t;
                if (string.Equals(t.uiName, query, StringComparison.OrdinalIgnoreCase))
                {
                    byUi = t;
                    uiMatches++;
                }
            }
            // Example: if two types both show as "Light" and neither is named "Light", uiMatches
            // is 2 and the result is null, which Add reports as an unknown type.
            return uiMatches == 1 ? byUi : null;
        }

        private static ModBehaviour FindComponent(GameObject go, string query)
        {
            List<ModBehaviour> comps = EditorAccess.ModComponents(go);
            // A query that parses as a guid is looked up only by guid and never by type name.
            // Re-formatting it gives one string form, so any accepted input format of the same
            // guid is compared the same way.
            if (Guid.TryParse(query, out Guid asGuid))
            {
                string key = asGuid.ToString();
                ModBehaviour found = comps.FirstOrDefault(c => EditorAccess.GuidOf(c) == key);
                if (found == null)
                    throw RpcException.NotFound($"'{go.name}' has no component with guid {key}");
                return found;
            }
            // Matches by class name or UI name, case-insensitively, among the object's mod
            // components only.
            List<ModBehaviour> byType = comps.Where(c =>
            {
                ModReflectedType rt = ModReflectionSystem.GetType(c.GetType());
                return string.Equals(rt.name, query, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rt.uiName, query, StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (byType.Count == 0)
                throw RpcException.NotFound($"'{go.name}' has no {query} component");
            // Two components of the same type are never chosen between; the error lists their
            // guids so the caller can pick one.
            if (byType.Count > 1)
                throw RpcException.InvalidParams(
                    $"'{go.name}' has {byType.Count} {query} components; pass the component guid instead ({string.Join(", ", byType.Select(EditorAccess.GuidOf).ToArray())})");
            return byType[0];
        }

        private static JArray ListTypes(string guid)
        {
            EditorSystem ed = EditorAccess.RequireEditor();
            PummelMod mod = EditorAccess.RequireLoadedMod(ed);
            // True while a prefab is open for editing; the rules judge addability differently
            // inside a prefab.
            bool editingPrefab = ed.CurrentPrefab != null;
            string modTypeName = mod.ModType.ToString();

            ObjectFacts context = null;
            string contextNote = null;
            if (guid != null)
            {
                ModTransform target = EditorAccess.FindByGuid(ed, guid, out _);
                if (target == null)
                    throw RpcException.NotFound("no object with guid " + guid);
                context = Facts(target.gameObject);
                // The note applies to every type with no other reason, so all entries come back
                // non-addable when the target is outside the editing context.
                if (!EditContext.IsEditable(ed, target.transform))
                    contextNote = $"'{target.name}' is not in the current editing context";
            }

            JArray list = new JArray();
            for (int i = 0; i < ModReflectionSystem.TypeCount; i++)
            {
                ModReflectedType rt = ModReflectionSystem.GetType(i);
                // A rule's own reason takes precedence over the context note through the
                // null-coalescing operator.
                string reason = ComponentRules.WhyNotAddable(Info(rt), context, modTypeName, editingPrefab) ?? contextNote;
                JObject entry = new JObject
                {
                     ["type"] = rt.name,
                     ["uiName"] = rt.uiName,
                     ["category"] = rt.folder,
                     ["addable"] = reason == null,
                 };
                if (reason != null)
                    entry["reason"] = reason;
                // Inverted on purpose: the listing says what is allowed, while the reflected flag
                // says what is disallowed.
                entry["allowsMultiple"] = !rt.disallowMultipleComponent;
                entry["supportsChildren"] = rt.supportsChildren;
                entry["customInspector"] = rt.hasInspector;
                // Turns the bit flags into mod type names for the listing.
                entry["modTypes"] = new JArray(ComponentRules.ModTypeNames((int)rt.modTypeFlags));
                list.Add(entry);
            }
            return list;
        }

        private static void Add(WriteInvocation inv, EditServices services)
        {
            AddArgs args = inv.ArgsAs<AddArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, args.Guid, "object");
            ModReflectedType rt = FindType(args.Type)
                ?? throw RpcException.InvalidParams(
                    $"unknown component type '{args.Type}' (class name like ModLight or UI name like Light; see list_component_types)");
            // Built once and reused by the checks before and inside the run.
            ComponentTypeInfo info = Info(rt);
            string modTypeName = mod.ModType.ToString();
            bool editingPrefab = ed.CurrentPrefab != null;
            // A first check outside the edit, so a plainly invalid add fails before
            // EditCommon.Run.
            string staticReason = ComponentRules.WhyNotAddable(info, Facts(target.gameObject), modTypeName, editingPrefab);
            if (staticReason != null)
                throw RpcException.InvalidParams(staticReason);

            // The probe watches the target object so the edit machinery can tell what changed.
            EditHost changeProbe = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, changeProbe, true, () =>
            {
                GameObject go = target.gameObject;
                // Checked again inside the run because components may have been added or removed
                // since the first check.
                string reason = ComponentRules.WhyNotAddable(info, Facts(go), modTypeName, editingPrefab);
                if (reason != null)
                    throw RpcException.InvalidParams(reason);
                // Refuses while any editor popup is current, before anything is changed.
                EditorPopup popup = EditorPopupManager.CurrentPopup;
                if (popup != null)
                    throw new RpcException("INVALID_STATE", $"an editor dialog was opened ('{popup.GetTitle()}'); nothing was changed");

                // The game's own addability checks; a block here means the plugin's rules missed a case.
                ModEditorComponentAdderRemover.SetupComponentAddabilityCheck(new List<GameObject> { go });
                (bool blocked, string toast) = ModEditorComponentAdderRemover.PerformChecksForComponentAddability(rt);
                if (blocked)
                {
                    services.Log.Warning($"add_component: the editor's rules block {rt.name} on '{go.name}' but the plugin's replica did not: {toast}");
                    throw RpcException.InvalidParams(string.IsNullOrEmpty(toast) ? $"{rt.uiName} cannot be added to '{go.name}'" : toast);
                }

                // Marks the mod as edited under the tool name before the game's add path runs.
                services.MarkEdit(mod, "add_component");
                Component added = ModEditorComponentAdderRemover.AddComponentToGameObject(go, rt.systemType);
                // Both a null result and a component that is not a ModBehaviour are reported as
                // internal errors; mb is bound only in the success case.
                if (added == null || !(added is ModBehaviour mb))
                    throw RpcException.Internal($"Unity did not add {rt.name} to '{go.name}' (see get_log)");

                return new EditOutcome
                {
                     Changed = true,
                     Then = PostEditWait.AwaitPush,
                     BuildResult = report => EditCommon.WithEditFields(
                        new JObject
                        {
                             ["guid"] = args.Guid,
                             ["component"] = mb != null ? ComponentReader.Read(mb, rt, new ValueConverter(mod, true, ValueConverter.DefaultMaxDepth)) : null,
                         },
                        ed,
                        report,
                        EditCommon.Undoable(report)),
                 };
            });
        }

        private static void Remove(WriteInvocation inv, EditServices services)
        {
            ComponentArgs args = inv.ArgsAs<ComponentArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, args.Guid, "object");
            // Throws NotFound or InvalidParams itself, so comp is never null here.
            ModBehaviour comp = FindComponent(target.gameObject, args.Component);
            ModReflectedType rt = ModReflectionSystem.GetType(comp.GetType());
            // The rules are told whether the object is a prefab instance, since that changes which
            // components may be removed.
            string reason = ComponentRules.WhyNotRemovable(Info(rt), target.GetComponent<ModPrefabInstance>() != null);
            if (reason != null)
                throw RpcException.InvalidParams(reason);

            // Captured before the run because the component no longer exists once removed, so its
            // guid and names cannot be read afterwards.
            JObject removed = new JObject
            {
                 ["type"] = rt.name,
                 ["uiName"] = rt.uiName,
                 ["guid"] = EditorAccess.GuidOf(comp),
             };
            EditHost changeProbe = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, changeProbe, true, () =>
            {
                // Unity's overloaded equality makes a destroyed component compare equal to null.
                if (comp == null) // destroyed behind our back between validation and game thread
                    throw RpcException.NotFound("the component was removed meanwhile");
                // Components generating child objects (the Prefab Instance) destroy them with the component.
                int children = rt.supportsChildren ? 0 : target.transform.childCount;
                services.MarkEdit(mod, "remove_component");
                ModEditorComponentAdderRemover.RemoveComponentFromGameObject(comp);
                return new EditOutcome
                {
                         Changed = true,
                         Then = PostEditWait.AwaitPush,
                         BuildResult = report =>
                         {
                             JObject data = new JObject
                             {
                                  ["guid"] = args.Guid,
                                  ["removed"] = removed,
                                  ["childrenDestroyed"] = children,
                              };
                             // The note appears only when a positive count was recorded.
                             if (children > 0)
                                 data["childrenNote"] = "generated child objects of this component type were destroyed; undo restores the component but not those children (they are regenerated where the component does that itself, e.g. Prefab Instance)";
                             return EditCommon.WithEditFields(data, ed, report, EditCommon.Undoable(report));
                         },
                     };
            });
        }

        // Exact name first; a unique case-insensitive name otherwise. Never guesses between two.
        private static ReflectedProperty FindProperty(ModReflectedType rt, string name)
        {
            // The exact lookup goes through the type's property map; the scan below runs only when
            // it misses.
            if (rt.propertyMap.TryGetValue(name, out ReflectedProperty exact))
                return exact;
            // A type with no properties array is treated as having none, so the result is null.
            ReflectedProperty[] ci = (rt.properties ?? new ReflectedProperty[0])
                .Where(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            return ci.Length == 1 ? ci[0] : null;
        }

        /// <summary>
        /// One property after validation: the converted value, the setter to call, and whether an
        /// inspector clamp changed the given value.
        /// </summary>
        private sealed class PreparedValue
        {
            public string Name;
            public PropertyInfo Setter;
            public object Value;
            public bool InspectorClamped;
        }

        private static void Set(WriteInvocation inv, EditServices services)
        {
            SetArgs args = inv.ArgsAs<SetArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, args.Guid, "object");
            ModBehaviour comp = FindComponent(target.gameObject, args.Component);
            ModReflectedType rt = ModReflectionSystem.GetType(comp.GetType());
            // On a prefab instance only Transform and Prefab Instance components are editable
            // here; any other component is refused before values are parsed.
            if (target.GetComponent<ModPrefabInstance>() != null && !(comp is ModTransform) && !(comp is ModPrefabInstance))
                throw RpcException.InvalidParams(
                    $"the inspector shows only Transform and Prefab Instance on a prefab instance; edit the prefab to change {rt.uiName}");

            // Validate and convert every property before joining the game thread: a bad value changes nothing.
            ReferenceResolver refs = new ReferenceResolver(ed, comp);
            List<PreparedValue> prepared = new List<PreparedValue>();
            // Keyed by the resolved property name, so "Color" and "color" that both resolve to one
            // property are caught as given twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, JToken> given in args.Values)
            {
                ReflectedProperty prop = FindProperty(rt, given.Key)
                    ?? throw RpcException.InvalidParams($"{rt.name} has no property '{given.Key}' (see get_object for the property names)");
                if (!seen.Add(prop.name))
                    throw RpcException.InvalidParams($"property '{prop.name}' is given twice");
                // The refusal and never-drawn checks come before parsing, so a property the
                // inspector would not show is rejected whatever its value.
                string refusal = Refusal(rt, prop);
                if (refusal != null)
                    throw RpcException.InvalidParams($"'{prop.name}': {refusal}");
                string drawn = InspectorRuleHost.NeverDrawn(rt, prop);
                if (drawn != null)
                    throw RpcException.InvalidParams($"'{prop.name}': {drawn}");
                // The pipeline is: describe the property type, parse the JSON against it, apply
                // inspector clamps to the parsed value in place, then build the runtime object,
                // resolving references through refs.
                ValueTypeDesc desc = ValueBuilder.Describe(prop.systemType);
                PValue pv = ValueParser.Parse(given.Value, desc, prop.name);
                bool clamped = InspectorClamps.Apply(rt.name, prop.name, pv);
                object value = ValueBuilder.Build(pv, prop.systemType, refs, prop.name);
                // The setter is looked up on the component's runtime type by the resolved name.
                PropertyInfo setter = EditCommon.Setter(comp.GetType(), prop.name)
                    ?? throw RpcException.InvalidParams($"'{prop.name}' has no public setter");
                prepared.Add(new PreparedValue { Name = prop.name, Setter = setter, Value = value, InspectorClamped = clamped });
            }

            // Cross-property validation through the inspector rules, with all given values together; nothing is changed yet.
            if (rt.hasInspector)
            {
                // Duplicate names were already refused above, so ToDictionary cannot meet a
                // repeated key.
                Dictionary<string, object> values = prepared.ToDictionary(pv => pv.Name, pv => pv.Value, StringComparer.Ordinal);
                // The rule context is built from the component, its type and the new values
                // together, so a rule that compares two properties sees the given values.
                IRuleContext rules = InspectorRuleHost.Context(comp, rt, values);
                foreach (PreparedValue pv in prepared)
                {
                    string problem = InspectorRules.Check(rt.name, rt.uiName, pv.Name, InspectorRuleHost.Normalize(pv.Value), rules);
                    if (problem != null)
                        throw RpcException.InvalidParams(problem.StartsWith("'") ? problem : $"'{pv.Name}': {problem}");
                }
            }

            EditHost changeProbe = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, changeProbe, true, () =>
            {
                if (comp == null) // destroyed behind our back between validation and game thread (same gap as add_component)
                    throw RpcException.NotFound("the component was removed meanwhile");
                // Some particle setters need the particle system renderer: refuse with nothing changed until it exists.
                if (comp is ModParticleSystem)
                {
                    // The whole list is checked before any setter runs, so a missing renderer
                    // refuses the call with nothing set.
                    foreach (PreparedValue pv in prepared)
                    {
                        if (ComponentReader.ParticleSetterNeedsRenderer(pv.Name)
                            && GameReflection.GetField(comp, "m_particleSystemRenderer") == null)
                            throw new RpcException("INVALID_STATE", $"'{pv.Name}': the particle system renderer is not initialised yet; nothing was changed");
                    }
                }
                services.Observe();
                List<string> applied = new List<string>();
                // Setters run in the caller's order; applied records each one that succeeded.
                foreach (PreparedValue pv in prepared)
                {
                    try
                    {
                        EditCommon.InvokeSetter(pv.Setter, comp, pv.Value, $"{rt.name}.{pv.Name}");
                    }
                    catch (RpcException e)
                    {
                        // Values set before this one stand; say so and mark the trail.
                        services.MarkEditIfChanged(mod, "set_property", applied.Count > 0);
                        // Example: if a and b were set and c fails, the message ends with "already
                        // set in this call: a, b", and the trail is marked because applied is not
                        // empty.
                        throw new RpcException(e.Code, applied.Count == 0
                            ? e.Message
                            : $"{e.Message}; already set in this call: {string.Join(", ", applied.ToArray())} (one undo reverts them)");
                    }
                    applied.Add(pv.Name);
                }
                // Changed comes from comparing the probe's snapshot, so setting values equal to
                // the current ones reports Changed false and leaves the trail unmarked.
                bool changed = EditCommon.SnapshotChanged(changeProbe);
                services.MarkEditIfChanged(mod, "set_property", changed);
                return new EditOutcome
                {
                     Changed = changed,
                     Then = PostEditWait.AwaitPush,
                     BuildResult = report =>
                     {
                         // Read back when the result is built; if the component has gone by then,
                         // the echo is empty.
                         JObject read = comp != null
                             ? (JObject)ComponentReader.Read(comp, rt, new ValueConverter(mod, true, ValueConverter.DefaultMaxDepth))["properties"]
                             : new JObject();
                         JObject echoed = new JObject();
                         JArray adjusted = new JArray();
                         foreach (PreparedValue pv in prepared)
                         {
                             // The echoed value is what the component reports after its setters
                             // ran, so it can differ from the input, for example after a clamp.
                             echoed[pv.Name] = read[pv.Name]; // echoed as the component reads it back
                             if (pv.InspectorClamped)
                                 adjusted.Add(pv.Name);
                         }
                         // inspectorClamped lists only the properties whose given values
                         // InspectorClamps changed.
                         return EditCommon.WithEditFields(
                            new JObject
                            {
                                 ["guid"] = args.Guid,
                                 ["component"] = new JObject
                                 {
                                     ["type"] = rt.name,
                                     ["guid"] = EditorAccess.GuidOf(comp),
                                 },
                                 ["applied"] = echoed,
                                 ["inspectorClamped"] = adjusted,
                             },
                            ed,
                            report,
                            EditCommon.Undoable(report));
                     },
                 };
            });
        }

        // null when the property is editable through the inspector; otherwise why it is not.
        private static string Refusal(ModReflectedType rt, ReflectedProperty p)
        {
            // The checks run in order, and the first that applies gives the refusal.
            if (p.name == "guid")
                return "the guid is assigned by the editor";
            if (p.hideInInspector)
                return "the property is hidden in the inspector ([ModHideInInspector]); the editor does not let users edit it";
            if (p.reflectionType == ModReflectionType.ActionList || p.reflectionType == ModReflectionType.Trigger)
                return "triggers and action lists (ModLogicTrigger, ModAction) are edited with the action tools (add_action, set_action, remove_action, move_action; add_trigger, set_trigger, remove_trigger), not with set_property";
            if (rt.name == "ModScriptReference" && p.name == "scriptValues")
                return "script values are binary data; they cannot be set by the plugin";
            // The last step asks the value description whether the property type can be built from
            // JSON at all; null means it can.
            return ValueBuilder.Describe(p.systemType).WhyUnsupported();
        }
    }
}
