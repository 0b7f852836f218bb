/*
 * Runs the read-only self_test on the main thread and returns one JSON report. Run resolves the
 * required reflection members and builds the publish-block patch target list. It audits every
 * custom inspector against its audited property list and adds the game version status. A single ok
 * flag is then computed from all of these checks, and notes tell the operator what to do next. A
 * failure while building the target list is recorded in the report rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using PummelPartyMcp.Safety;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// self_test: verify the reflection contract against the installed game build, including the
    /// publish-block patch targets and the inspector audit, without changing anything.
    /// </summary>
    internal static class SelfTestTool
    {
        public static void Register(ToolRegistry registry, PluginRuntimeInfo info,
                                    Func<GameVersionStatus> gameVersionMain,
                                    Func<PublishBlockStatus> publishBlock)
        {
            // Both status delegates are called on each request inside the main-thread callback, so
            // every report uses the status at that moment.
            registry.Register(ToolDefinition.Read("self_test", ctx => ctx.OnMainThread(
                () => Run(info, gameVersionMain(), publishBlock()))));
        }

        /// <summary>Wire shape for gameVersionCheck.</summary>
        internal static JObject VersionJson(GameVersionStatus v)
        {
            JObject o = new JObject { ["running"] = v.Running, ["tested"] = new JArray(v.Tested),
                ["accepted"] = v.Accepted, ["writesAllowed"] = v.WritesAllowed };
            // readable and forcedUntested are written only when they differ from the usual case,
            // so a normal status has neither key.
            if (!v.Readable)
                o["readable"] = false;
            if (v.ForcedUntested)
                o["forcedUntested"] = true;
            return o;
        }

        private static JObject Run(PluginRuntimeInfo info, GameVersionStatus version,
                                   PublishBlockStatus block)
        {
            System.Reflection.Assembly asm = typeof(EditorSystem).Assembly;

            // Holds the names of required members that did not resolve; it becomes missingMembers,
            // while membersChecked counts all required members.
            List<string> missing = RequiredMembers.ResolveAll(asm);

            // Publish-block surface: every required patch target must resolve.
            JObject publishBlock = new JObject
            {
                ["active"] = block.Active,
                ["complete"] = block.Complete,
                ["patchedCount"] = block.PatchedCount,
                ["missing"] = new JArray(block.Missing.ToArray())
            };
            List<string> unresolvedTargets = new List<string>();
            // If building the target list throws, the exception becomes a single unresolvedTargets
            // entry, which makes ok false, and targetsChecked is left out of publishBlock.
            try
            {
                List<PummelPartyMcp.Safety.BlockTarget> targets = PummelPartyMcp.Safety.PublishBlockTargets.Build(asm);
                // Only required targets without a resolved method are counted. Each entry is the
                // target name, followed by its problem in parentheses when one is set.
                unresolvedTargets = targets
                    .Where(t => t.Required && t.Method == null)
                    .Select(t => t.Name + (t.Problem != null ? " (" + t.Problem + ")" : ""))
                    .ToList();
                publishBlock["targetsChecked"] = targets.Count;
            }
            catch (Exception caught)
            {
                unresolvedTargets.Add("target list could not be built: " + caught.GetType().Name + ": " + caught.Message);
            }
            publishBlock["unresolvedTargets"] = new JArray(unresolvedTargets.ToArray());

            // Inspector audit: every type with a custom inspector needs an audited property list,
            // and every audited custom inspector must still be present in the game.
            List<string> unauditedProperties = new List<string>();
            List<string> presentCustomInspectors = new List<string>();
            // For each reflected type with a custom inspector, every property except guid must be
            // in that type's space-separated audited list. A type with no audited list at all is
            // reported once, and its properties are not listed.
            for (int t = 0; t < ModReflectionSystem.TypeCount; t++)
            {
                ModReflectedType type = ModReflectionSystem.GetType(t);
                if (!type.hasInspector)
                    continue;
                presentCustomInspectors.Add(type.name);
                string audited;
                if (!InspectorRules.AuditedProperties.TryGetValue(type.name, out audited))
                {
                    unauditedProperties.Add(type.name + " (new custom inspector, not audited)");
                    continue;
                }
                // The audited names are split on single spaces and compared ordinally, so matching
                // is case-sensitive.
                HashSet<string> auditedSet = new HashSet<string>(
                    audited.Split(new[] { ' ' }), StringComparer.Ordinal);
                // A null properties array is treated as empty.
                foreach (ReflectedProperty p in type.properties ?? new ReflectedProperty[0])
                {
                    if (p.name == "guid")
                        continue;
                    if (!auditedSet.Contains(p.name))
                        unauditedProperties.Add(type.name + "." + p.name);
                }
            }
            // This is the reverse check: an audited inspector name that no reflected type with an
            // inspector still carries is also reported.
            foreach (string audited in InspectorRules.CustomInspectorComponents)
            {
                if (!presentCustomInspectors.Contains(audited))
                    unauditedProperties.Add(audited + " (audited custom inspector no longer present)");
            }
            JObject inspectorAudit = new JObject
            {
                ["customInspectorComponents"] = presentCustomInspectors.Count,
                ["unauditedProperties"] = new JArray(unauditedProperties.ToArray())
            };

            // ok needs every check clean and a readable version, but it does not need a tested or
            // accepted version, so an untested game can still report ok as true.
            bool ok = missing.Count == 0 && block.Complete && unresolvedTargets.Count == 0
                      && unauditedProperties.Count == 0 && version.Readable;
            List<string> notes = new List<string>();
            if (!version.Readable)
                notes.Add("the game version could not be read; write tools stay refused.");
            else if (!version.IsTested && !version.Accepted)
                notes.Add("game version " + version.Running + " is not in the tested list (" +
                    string.Join(", ", version.Tested) + "): write tools are refused until " +
                    "[Safety] AcceptedGameVersion = " + version.Running +
                    " is set in BepInEx\\config\\com.pummelpartymcp.plugin.cfg." +
                    (ok ? " This self-test is clean, so accepting is reasonable; it does not exercise " +
                        "the editor itself, so verify with a quick edit on a MCP_ mod afterwards." : ""));
            if (!ok)
                notes.Add("do not accept the version while missingMembers, publishBlock or " +
                    "inspectorAudit report problems: the affected tools may misbehave. " +
                    "Report them with the game version.");
            // This caveat is added to every report, whatever the results.
            notes.Add("self_test resolves members by name only (existence, type, signature); it cannot tell " +
                      "whether a member still behaves the same.");

            return new JObject
            {
                ["ok"] = ok,
                ["gameVersion"] = info.GameVersion,
                ["gameVersionCheck"] = VersionJson(version),
                ["membersChecked"] = RequiredMembers.All.Count,
                ["missingMembers"] = new JArray(missing.ToArray()),
                ["publishBlock"] = publishBlock,
                ["inspectorAudit"] = inspectorAudit,
                ["notes"] = new JArray(notes.ToArray())
            };
        }
    }
}
