/*
 * Registers the read-only list_assets tool. The tool collects the loaded mod's assets, and
 * optionally the workshop's built-in assets, as rows. AssetListing.Query then filters and pages
 * those rows. The handler only parses arguments and then runs ListAssets on the Unity main thread.
 * Each asset becomes an AssetEntry holding a JSON row plus the name and type fields used for
 * matching. Assets whose location is "runtime" are skipped in both pools.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// ── Read / inspection tools ──────────────────────────────────────
    /// </summary>
    internal static class AssetTools
    {
        public static void Register(ToolRegistry registry)
        {
            // ── Assets ───────────────────────────────────────────────
            registry.Register(ToolDefinition.Read("list_assets",
                ctx =>
                {
                    string typeFilter = ctx.GetString("type", false);
                    bool includeBuiltIn = ctx.GetBool("includeBuiltIn", false);  // stock is OFF by default
                    string search = ctx.GetString("search", false);
                    // Limit is clamped to the range 1..AssetListing.MaxLimit and defaults to
                    // DefaultLimit. Offset is clamped to zero or more, so a negative request
                    // starts at the first row.
                    int limit = ctx.GetInt("limit", AssetListing.DefaultLimit, 1, AssetListing.MaxLimit);
                    int offset = ctx.GetInt("offset", 0, 0, int.MaxValue);
                    string locFilter = ctx.GetString("location", false);  // "project" | "linked" | "internal"

                    // Snapshot the mod's asset pool ON the Unity main thread.
                    return ctx.OnMainThread(() => ListAssets(typeFilter, includeBuiltIn, search, limit, offset, locFilter));
                }));
        }

        // ── Editor-backed list ────────────────────────────────────────
        private static JObject ListAssets(
            string typeFilter, bool includeBuiltIn, string search,
            int limit, int offset, string locFilter)
        {
            EditorSystem editor = EditorAccess.RequireEditor();
            PummelMod mod = EditorAccess.RequireLoadedMod(editor);

            var rows = new List<AssetEntry>();
            // The root gets a trailing separator so the prefix test in RelativeTo only matches
            // whole directory names. It is null when the mod has no usable root directory, which
            // turns off relative paths and file sizes for mod assets.
            string modRoot = SafeFullPath(mod.m_modRootDirectory);

            if (mod.Assets?.assets != null)
            {
                foreach (var asset in mod.Assets.assets)
                {
                    if (asset == null) continue;
                    if (ValueConverter.LocationName(asset) == "runtime") continue;
                    AddRow(rows, asset, modRoot);
                }
            }

            // The built-in pool is also scanned when the location filter is "internal", even if
            // includeBuiltIn is false. A missing workshop asset list fails the call instead of
            // returning fewer rows.
            if (includeBuiltIn || locFilter == "internal")
            {
                WorkshopController wc = WorkshopController.Instance;
                if (wc == null || wc.Assets == null)
                    throw RpcException.Internal("WorkshopController asset list is not available");
                foreach (var asset in wc.Assets.assets)
                {
                    if (asset == null) continue;
                    if (ValueConverter.LocationName(asset) == "runtime") continue;
                    // A null root means built-in assets never get a relativePath, link flag or
                    // size.
                    AddRow(rows, asset, null);
                }
            }

            var result = AssetListing.Query(rows, typeFilter, search, limit, offset, locFilter);
            // The result is flagged whenever the editor is not in edit mode.
            if (editor.State != EditorState.EditMode) result["playMode"] = true;
            return result;
        }

        /// <summary>
        /// Builds the JSON row for one asset and appends it to rows together with the fields
        /// AssetListing.Query matches on.
        /// </summary>
        private static void AddRow(List<AssetEntry> rows, ModAsset a, string modRoot)
        {
            string frameworkType = ValueConverter.AssetTypeName(a);
            string concreteType = a.GetType().Name;
            var row = new JObject
            {
                ["guid"] = a.guid.ToString(),
                ["name"] = a.name,
                ["type"] = frameworkType,
                ["className"] = concreteType,
                ["location"] = ValueConverter.LocationName(a),
            };

            if (a is ModAssetExternal ext && modRoot != null && !string.IsNullOrEmpty(ext.filePath))
            {
                string rel = RelativeTo(modRoot, ext.filePath);
                // A file outside the mod root gets no relativePath or link flag, but its size is
                // still read below.
                if (rel != null)
                {
                    row["relativePath"] = rel;
                    AssetAccess.AddLinkFlag(row, modRoot, ext);
                }
                try
                {
                    var fi = new System.IO.FileInfo(ext.filePath);
                    if (fi.Exists) row["sizeBytes"] = fi.Length;
                }
                catch (Exception) { } // best-effort — missing/unreadable file just omits the field.
            }

            // Only touch .unityObject for a confirmed audio clip.
            if (a is PummelAudioClip pac)
            {
                try
                {
                    var clip = pac.unityObject as UnityEngine.AudioClip;
                    // Length is rounded to milliseconds; for example, 2.34567 seconds becomes
                    // 2.346.
                    if (clip != null) row["lengthSeconds"] = Math.Round(clip.length, 3);
                }
                catch (Exception) { }  // best-effort
            }

            rows.Add(new AssetEntry
            {
                Guid = a.guid.ToString(), Name = a.name, Type = frameworkType,
                TypeAliases = new[] { concreteType, a.assetTypeString ?? string.Empty },
                Row = row
            });
        }

        private static string SafeFullPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                // Trailing slashes are removed before one separator is added back. For example,
                // "C:\Mods\Foo\\" becomes "C:\Mods\Foo" plus the platform separator.
                string full = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
                return full + System.IO.Path.DirectorySeparatorChar;
            }
            catch (Exception) { return null; }
        }

        private static string RelativeTo(string rootWithSep, string file)
        {
            string full;
            try { full = System.IO.Path.GetFullPath(file); }
            catch (Exception) { return null; }
            // The prefix test ignores case, and the result uses forward slashes. For example, root
            // "C:\Mods\Foo\" with file "c:\mods\foo\sfx\hit.wav" gives "sfx/hit.wav".
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)) return null;
            return full.Substring(rootWithSep.Length).Replace('\\', '/');
        }
    }
}
