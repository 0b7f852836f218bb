using System.Collections.Generic;
using System.IO;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// A saved asset as far as manifest assembly is concerned: its name and the file it was parsed from
    /// (empty when it was never read from disk, eg registered in memory).
    /// </summary>
    public sealed class SavedAssetFile
    {
        public string Name;
        public string FilePath;
        /// <summary>Whether the <em>asset</em> file itself is rewritten this save, in addition to its .pmeta.</summary>
        public bool RewritesFile;
    }

    /// <summary>
    /// The complete, closed set of files a save may overwrite. Kept in one place so every reader uses the same list
    /// as the save path.
    /// </summary>
    public static class ModSaveTargets
    {
        /// <summary>Listed only when the caller asks for the preview.</summary>
        public const string PreviewFile = "Preview.jpg";

        /// <summary>Lists the data files under the mod's Data folder, the preview when requested, and each asset's
        /// .pmeta (plus the asset file itself when it is rewritten).</summary>
        public static List<string> Build(string modRoot, IEnumerable<SavedAssetFile> assets, bool includePreview)
        {
            string dataDir = Path.Combine(modRoot, "Data");
            var files = new List<string>();
            // The list has a fixed order: the DataFiles entries first, then the preview, then
            // per-asset entries in the order assets yields them. Duplicate asset paths are not
            // removed.
            foreach (string name in DataFiles) files.Add(Path.Combine(dataDir, name));
            if (includePreview) files.Add(Path.Combine(dataDir, PreviewFile));

            foreach (SavedAssetFile asset in assets)
            {
                // An asset without a file path would have its .pmeta written outside the mod.
                // Refuse up front, before any file is touched, instead of saving and then failing.
                if (string.IsNullOrEmpty(asset.FilePath))
                    throw new RpcException("INVALID_STATE", "the asset '" + asset.Name + "' has no file path; saving would write its .pmeta outside the mod, so nothing was saved");
                // The .pmeta path is the asset path with ".pmeta" appended, eg "Boards/Foo.asset"
                // becomes "Boards/Foo.asset.pmeta".
                files.Add(asset.FilePath + ".pmeta");
                if (asset.RewritesFile) files.Add(asset.FilePath);
            }
            return files;
        }

        /// <summary>Files under the Data folder written every save.</summary>
        public static readonly string[] DataFiles = new[]
        {
            "Meta.json", "WorkshopItem.json", "Lighting.json", "PostProcessing.data",
            "MainScene.scene", "MinigameDefinitionData.json", "MapDetails.json", "ItemDetails.json", "ModSettings.json"
        };
    }
}
