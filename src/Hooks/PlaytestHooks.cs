/*
 * Adds postfixes to the game's logic trigger and action runs. While Collecting is set, each
 * trigger run and each action execution is passed to PlaytestLogicRecorder. Install patches
 * ModLogicTrigger.RunActionsLocal(ModEvent) and every concrete Execute(ModEvent) that ModAction or
 * a subclass declares. It counts the successes in TriggerHooks and ActionHooks and returns the
 * problems, which is an empty list when all went well. The patches stay in place between
 * playtests; only the Collecting flag turns recording on and off. Uninstall clears the flag and
 * the counters, then removes whatever HarmonyId owns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PummelPartyMcp.Hooks
{
    internal static class PlaytestHooks
    {
        public const string HarmonyId = "com.pummelpartymcp.plugin.playtesthooks";
        /// <summary>
        /// Volatile, so a postfix on the game's logic thread sees the latest value set elsewhere
        /// without a lock.
        /// </summary>
        public static volatile bool Collecting;
        public static int TriggerHooks { get; private set; }
        public static int ActionHooks { get; private set; }
        /// <summary>
        /// True when at least one hook of either kind is installed.
        /// </summary>
        public static bool LogicEvents { get { return TriggerHooks + ActionHooks > 0; } }

        public static List<string> Install(Harmony harmony)
        {
            var problems = new List<string>();
            // The counters are reset so a repeated Install reports only its own run.
            TriggerHooks = 0;
            ActionHooks = 0;
            if (harmony == null) { problems.Add("no Harmony instance"); return problems; }
            try
            {
                MethodInfo trigger = typeof(ModSystem.Logic.ModLogicTrigger).GetMethod("RunActionsLocal",
                                                                                        BindingFlags.Instance | BindingFlags.Public, null,
                                                                                        new[] { typeof(ModSystem.Logic.ModEvent) }, null);
                MethodInfo triggerPost = typeof(PlaytestHooks).GetMethod("TriggerPostfix",
                                                                         BindingFlags.Static | BindingFlags.NonPublic);
                if (trigger == null) problems.Add("ModLogicTrigger.RunActionsLocal(ModEvent) not found");
                else if (TryPatch(harmony, trigger, triggerPost, problems)) TriggerHooks++;

                MethodInfo actionPost = typeof(PlaytestHooks).GetMethod("ActionPostfix",
                                                                        BindingFlags.Static | BindingFlags.NonPublic);
                int found = 0;
                // Each override is patched on its own. An override that does not call base never
                // runs a postfix that sits only on the base method.
                foreach (MethodInfo target in ActionExecuteMethods(typeof(ModSystem.Logic.ModAction).Assembly))
                {
                    found++;
                    if (TryPatch(harmony, target, actionPost, problems)) ActionHooks++;
                }
                // found counts targets whether or not patching them worked. This message therefore
                // means that no Execute method exists at all, not that patching failed.
                if (found == 0) problems.Add("no ModAction.Execute(ModEvent) found");
            }
            catch (Exception e) { problems.Add(e.GetType().Name + ": " + e.Message); }
            return problems;
        }

        public static PatchRemoval.Result Uninstall()
        {
            Collecting = false;
            TriggerHooks = 0;
            ActionHooks = 0;
            return PatchRemoval.Remove(HarmonyId);
        }

        internal static List<MethodInfo> ActionExecuteMethods(Assembly game)
        {
            var result = new List<MethodInfo>();
            Type baseType = game.GetType("ModSystem.Logic.ModAction", false);
            Type eventType = game.GetType("ModSystem.Logic.ModEvent", false);
            // Returns an empty list when either type is absent, so Install reports that nothing
            // was found.
            if (baseType == null || eventType == null) return result;
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, delegate (Type t) { return t != null; }); }
            foreach (Type t in types)
            {
                // Includes ModAction itself and its subclasses at any depth.
                if (t != baseType && !t.IsSubclassOf(baseType)) continue;
                // DeclaredOnly returns only the Execute a type writes itself, so an inherited one
                // is not added a second time under the subclass.
                MethodInfo m = t.GetMethod("Execute", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public,
                                           null, new[] { eventType }, null);
                // Abstract methods have no body to patch, so they are skipped.
                if (m != null && !m.IsAbstract) result.Add(m);
            }
            return result;
        }

        private static bool TryPatch(Harmony harmony, MethodBase target, MethodInfo postfix, List<string> problems)
        {
            try { harmony.Patch(target, postfix: new HarmonyMethod(postfix)); return true; }
            catch (Exception e) { problems.Add(target.DeclaringType?.Name + "." + target.Name + ": " + e.GetType().Name + ": " + e.Message); return false; }
        }

        /// <summary>
        /// __instance and __0 are Harmony's injected names for the patched object and its first
        /// argument, the ModEvent.
        /// </summary>
        private static void TriggerPostfix(ModSystem.Logic.ModLogicTrigger __instance, ModSystem.Logic.ModEvent __0)
        {
            if (!Collecting) return;
            // An exception from the recorder is swallowed here so it never reaches the game's
            // trigger run.
            try { PummelPartyMcp.Game.PlaytestLogicRecorder.OnTrigger(__instance, __0); }
            catch { }
        }

        private static void ActionPostfix(ModSystem.Logic.ModAction __instance, ModSystem.Logic.ModEvent __0)
        {
            if (!Collecting) return;
            try { PummelPartyMcp.Game.PlaytestLogicRecorder.OnAction(__instance, __0); }
            catch { }
        }
    }
}
