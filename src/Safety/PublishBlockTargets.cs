/*
 * Builds the list of BlockTarget entries the publish blocker must patch. The list covers the
 * game's Workshop publish and delete methods, four named SteamUGC calls, the SteamUGC per-item
 * update methods and the SteamRemoteStorage write methods. Each named entry carries either the
 * resolved MethodInfo or a Problem, so a method that cannot be found still shows up in the report.
 * The game and named SteamUGC entries are Required; the scanned groups are not. Build(game) first
 * finds the Steamworks assembly, then hands off to the overload that takes both assemblies and the
 * lookup problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace PummelPartyMcp.Safety
{
    /// <summary>
    /// What the Steamworks publish firewall must cover.
    /// </summary>
    internal static class PublishBlockTargets
    {
        /// <summary>
        /// Covers static and instance members of any visibility, but only those declared on the
        /// type itself, not inherited ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.DeclaredOnly | BindingFlags.Instance
                                       | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private const string SteamworksAssemblyName = "com.rlabrecque.steamworks.net";

        /// <summary>
        /// <paramref name="game"/> is the game's Assembly-CSharp. The Steamworks types live in
        /// com.rlabrecque.steamworks.net, which is looked up among the loaded assemblies or loaded by name.
        /// </summary>
        public static List<BlockTarget> Build(Assembly game)
        {
            string problem;
            // problem stays null when the assembly is found. Otherwise it becomes the explanation
            // for every Steamworks entry that cannot be resolved.
            Assembly steam = FindSteamworks(out problem);
            return Build(game, steam, problem);
        }

        /// <summary>Seam for the build tests: the assemblies are supplied.</summary>
        public static List<BlockTarget> Build(Assembly game, Assembly steam, string steamProblem)
        {
            var list = new List<BlockTarget>();

            // The game's own Workshop publish and delete entries.
            GameType(list, game, steam, "WorkshopModInstaller", "PublishItem");
            GameType(list, game, steam, "WorkshopModInstaller", "SubmitItemUpdate", "Steamworks.UGCQueryHandle_t");
            GameType(list, game, steam, "WorkshopModInstaller", "BeginUGCItemContentUpdate", "Steamworks.PublishedFileId_t");
            GameType(list, game, steam, "WorkshopModInstaller", "OnCreateItem", "Steamworks.CreateItemResult_t", "System.Boolean");
            GameType(list, game, steam, "WorkshopModInstaller", "OnSteamUpdateUGCQuery", "Steamworks.SteamUGCQueryCompleted_t", "System.Boolean");
            GameType(list, game, steam, "WorkshopModInstaller", "SetUGCPreviewFiles", "Steamworks.UGCQueryHandle_t", "PummelMod");
            GameType(list, game, steam, "WorkshopPopup", "PublishMod", "PummelMod");
            GameType(list, game, steam, "WorkshopPopup", "ResetPublishFileIdAndRetryPublish", "PummelMod");
            GameType(list, game, steam, "WorkshopPopup", "DeleteBlankWorkshopItemOnFailedPublish", "PummelMod");
            GameType(list, game, steam, "WorkshopBrowserItem", "Delete");

            Type ugc = steam == null ? null : steam.GetType("Steamworks.SteamUGC", false);
            // When the SteamUGC type is missing, each of these four entries keeps the assembly
            // problem, or else a "type not found" note.
            Exact(list, game, ugc, steam, steamProblem, "SteamUGC", true,
                "CreateItem", "Steamworks.AppId_t", "Steamworks.EWorkshopFileType");
            Exact(list, game, ugc, steam, steamProblem, "SteamUGC", true,
                "StartItemUpdate", "Steamworks.AppId_t", "Steamworks.PublishedFileId_t");
            Exact(list, game, ugc, steam, steamProblem, "SteamUGC", true,
                "SubmitItemUpdate", "Steamworks.UGCUpdateHandle_t", "System.String");
            Exact(list, game, ugc, steam, steamProblem, "SteamUGC", true,
                "DeleteItem", "Steamworks.PublishedFileId_t");

            // The per-item edits all take a Steamworks.UGCUpdateHandle_t first. The cover is every public
            // static method whose first parameter is that type, except the Get* readers, plus the
            // dependency mutators.
            if (ugc != null)
            {
                Type updateHandle = steam.GetType("Steamworks.UGCUpdateHandle_t", false);
                foreach (MethodInfo m in ugc.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // A method qualifies when its first parameter is UGCUpdateHandle_t and its
                    // name does not start with Get. If the handle type itself is missing, only the
                    // named dependency mutators can match.
                    bool steersOneItem = updateHandle != null && ps.Length > 0
                                      && ps[0].ParameterType == updateHandle
                                      && !m.Name.StartsWith("Get", StringComparison.Ordinal);
                    if (steersOneItem || s_ugcItemMutators.Contains(m.Name))
                        list.Add(new BlockTarget { Name = PublishBlocker.Describe(m), Layer = "SteamUGC", Required = false, Method = m });
                }
            }

            Type remoteStorage = steam == null ? null : steam.GetType("Steamworks.SteamRemoteStorage", false);
            if (remoteStorage == null)
            {
                // One placeholder stands for the whole layer, so the report shows that the layer
                // is not covered at all.
                list.Add(new BlockTarget { Name = "SteamRemoteStorage.*", Layer = "SteamRemoteStorage",
                                            Required = false, Problem = steamProblem ?? "type not found" });
            }
            else
            {
                foreach (MethodInfo m in remoteStorage.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public))
                    if (IsRemoteStorageWrite(m.Name))
                        list.Add(new BlockTarget { Name = PublishBlocker.Describe(m), Layer = "SteamRemoteStorage", Required = false, Method = m });
            }
            return list;
        }

        /// <summary>
        /// The match is ordinal and case-sensitive. "FileWriteAsync" matches by containing
        /// FileWrite, "UpdatePublishedFileTitle" by its prefix and "FileDelete" by the list;
        /// "FileRead" matches none of them.
        /// </summary>
        internal static bool IsRemoteStorageWrite(string name)
        {
            return name.IndexOf("FileWrite", StringComparison.Ordinal) >= 0
                || name.StartsWith("UpdatePublishedFile", StringComparison.Ordinal)
                || s_remoteStorageWrites.Contains(name);
        }

        /// <summary>Mutators on the UGC item handle: the dependency ones.</summary>
        private static readonly string[] s_ugcItemMutators =
        {
            "AddDependency", "RemoveDependency", "AddAppDependency", "RemoveAppDependency",
        };

        /// <summary>
        /// The SteamRemoteStorage writes. The FileWrite* family is covered generically
        /// (<see cref="IsRemoteStorageWrite"/>); what follows writes by other routes — deletes, shares,
        /// sync-platform flags, publishing and the published-file update set.
        /// </summary>
        private static readonly string[] s_remoteStorageWrites =
        {
            "FileDelete", "FileForget", "FileShare", "SetSyncPlatforms",
            "PublishWorkshopFile", "PublishVideo",
            "CreatePublishedFileUpdateRequest", "CommitPublishedFileUpdate", "DeletePublishedFile",
        };

        private static void GameType(List<BlockTarget> list, Assembly game, Assembly steam,
                                     string typeName, string method, params string[] paramTypes)
        {
            Type t = game.GetType(typeName, false);
            // Short trims each name to its last segment. For example, OnCreateItem gives
            // "WorkshopModInstaller.OnCreateItem(CreateItemResult_t, Boolean)".
            string display = typeName + "." + method + "("
                           + string.Join(", ", paramTypes.Select(Short).ToArray()) + ")";
            if (t == null)
            {
                list.Add(new BlockTarget { Name = display, Layer = "game", Required = true, Problem = "type " + typeName + " not found" });
                return;
            }
            list.Add(Resolve(t, method, paramTypes, game, steam, display, "game", true));
        }

        private static void Exact(List<BlockTarget> list, Assembly game, Type t, Assembly steam, string steamProblem,
                                  string layer, bool required, string method, params string[] paramTypes)
        {
            // Unlike GameType, the caller supplies the type and the Required flag here, and the
            // display name uses the layer label.
            string display = layer + "." + method + "(" + string.Join(", ", paramTypes.Select(Short).ToArray()) + ")";
            if (t == null)
            {
                // The assembly-load problem, when there is one, explains the missing type better
                // than a plain not-found note.
                list.Add(new BlockTarget { Name = display, Layer = layer, Required = required,
                                            Problem = steamProblem ?? ("type Steamworks." + layer + " not found") });
                return;
            }
            list.Add(Resolve(t, method, paramTypes, game, steam, display, layer, required));
        }

        private static BlockTarget Resolve(Type t, string method, string[] paramTypes,
                                            Assembly game, Assembly steam,
                                            string display, string layer, bool required)
        {
            // Stops at the first parameter type that cannot be resolved and names it in Problem.
            Type[] ps = new Type[paramTypes.Length];
            for (int i = 0; i < paramTypes.Length; i++)
            {
                ps[i] = ResolveType(paramTypes[i], game, steam);
                if (ps[i] == null)
                    return new BlockTarget { Name = display, Layer = layer, Required = required,
                                              Problem = "parameter type " + paramTypes[i] + " not found" };
            }
            // With no binder and exact parameter types, an overload whose signature differs yields
            // null.
            MethodInfo m = t.GetMethod(method, Any, null, ps, null);
            return m == null
                ? new BlockTarget { Name = display, Layer = layer, Required = required, Problem = "method not found (signature changed?)" }
                : new BlockTarget { Name = display, Layer = layer, Required = required, Method = m };
        }

        private static Type ResolveType(string name, Assembly game, Assembly steam)
        {
            // The type is looked up according to its prefix: System.* through Type.GetType,
            // Steamworks.* only in the Steamworks assembly, and anything else, such as
            // "PummelMod", in the game assembly.
            if (name.StartsWith("System.", StringComparison.Ordinal)) return Type.GetType(name, false);
            if (name.StartsWith("Steamworks.", StringComparison.Ordinal)) return steam == null ? null : steam.GetType(name, false);
            return game.GetType(name, false);
        }

        private static string Short(string typeName)
        {
            // For example, "Steamworks.AppId_t" becomes "AppId_t"; a name without a dot is
            // returned unchanged.
            int d = typeName.LastIndexOf('.');
            return d < 0 ? typeName : typeName.Substring(d + 1);
        }

        /// <summary>The Steamworks.NET assembly: an already loaded one, else loaded by name.</summary>
        private static Assembly FindSteamworks(out string problem)
        {
            problem = null;
            // An assembly already loaded is preferred, matched by simple name ignoring case.
            // Loading by name is only the fallback; if it fails, problem is set and null is
            // returned.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(a.GetName().Name, SteamworksAssemblyName, StringComparison.OrdinalIgnoreCase))
                    return a;
            try { return Assembly.Load(SteamworksAssemblyName); }
            catch (Exception e) { problem = "assembly " + SteamworksAssemblyName + " not loadable: " + e.Message; return null; }
        }
    }
}
