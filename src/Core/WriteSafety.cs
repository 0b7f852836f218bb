using System;

namespace PummelPartyMcp.Core
{
    public sealed class EditorSnapshot
    {
        public bool EditorOpen;
        public bool IsLoading;
        public bool ModOpen;            // a mod is open in the editor (may be a test mod)
        public bool ModLoaded;
        public string ModName;          // name of that mod; may differ from the folder
        public string ModNameError;
        public string FolderName;
        public bool IsEditing;
        public string StateName;

        // True when the open mod is the disposable test mod: both its name
        // and its folder name must be valid test-mod names.
        public bool OpenModIsTestMod =>
            ModOpen && TestModName.IsValid(ModName) && TestModName.IsValid(FolderName);
        /// <summary>
        /// Example: folder "abc" with name "x" gives "'abc' (name 'x')". A null name, or one equal
        /// to the folder, gives just "'abc'".
        /// </summary>
        public string OpenModLabel => FolderName == ModName || ModName == null
            ? "'" + FolderName + "'"
            : "'" + FolderName + "' (name '" + ModName + "')";
    }

    /// <summary>
    /// The inputs the write guards run on: whether writes are enabled,
    /// whether the publish block is complete, the game-version status, and
    /// the editor guard host. Every input arrives as a function value or an
    /// interface, so real game state and test fixtures can be dropped in alike.
    /// </summary>
    public sealed class WriteSafety
    {
        public Func<bool> WritesEnabled { get; }
        public Func<bool> PublishBlockComplete { get; }
        public Func<GameVersionStatus> GameVersion { get; }
        public IEditorGuardHost Host { get; }

        public WriteSafety(Func<bool> writesEnabled,
            Func<bool> publishBlockComplete, Func<GameVersionStatus> gameVersion,
            IEditorGuardHost host)
        {
            // All four inputs are required. The functions are stored rather than called, so each
            // guard check reads the state at the time of the call, not at construction.
            WritesEnabled = writesEnabled ?? throw new ArgumentNullException(nameof(writesEnabled));
            PublishBlockComplete = publishBlockComplete
                ?? throw new ArgumentNullException(nameof(publishBlockComplete));
            GameVersion = gameVersion ?? throw new ArgumentNullException(nameof(gameVersion));
            Host = host ?? throw new ArgumentNullException(nameof(host));
        }
    }
}
