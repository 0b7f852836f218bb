using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Per-call time budgets for the asset, prefab, capture and save commits: every method
    /// has a hard ceiling and an editor-side budget.
    /// </summary>
    public static class CommitBudgets
    {
        /// <summary>How long a waiter may trail the declared deadline before a still-draining
        /// commit is abandoned (<see cref="MainThreadDispatcher.DefaultCommitGrace"/>).</summary>
        public static TimeSpan Grace => MainThreadDispatcher.DefaultCommitGrace;

        /// <summary>Hard ceiling for an asset import.</summary>
        public static readonly TimeSpan ImportTimeout = TimeSpan.FromSeconds(120);

        /// <summary>Editor-side budget handed to <c>import_asset</c>.</summary>
        public static readonly TimeSpan Import = TimeSpan.FromSeconds(90);

        /// <summary>Hard ceiling for the asset edits (<c>set_import_settings</c>,
        /// <c>create_material</c>, <c>set_material</c>, <c>remove_asset</c>) and their
        /// editor-side budgets.</summary>
        public static readonly TimeSpan AssetEditTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Editor-side budgets for the asset edits. Each stays under the 30 s AssetEditTimeout
        /// ceiling, just as Import (90 s) stays under ImportTimeout (120 s).
        /// </summary>
        public static readonly TimeSpan ImportSettings = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan Material = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan Remove = TimeSpan.FromSeconds(10);

        /// <summary>Hard ceiling / editor-side budgets for the prefab methods.</summary>
        public static readonly TimeSpan PrefabTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Each prefab budget (15, 15 and 10 s) stays under the 30 s PrefabTimeout ceiling.
        /// </summary>
        public static readonly TimeSpan CreatePrefab = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan ClosePrefab = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan OpenPrefab = TimeSpan.FromSeconds(10);

        /// <summary>Hard ceiling for <c>capture_preview_image</c>: 12 s is the render wait, the
        /// editor-side budget is that wait + 3 s.</summary>
        public static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Capture = 12 s render wait + 3 s = 15 s. That leaves 10 s of the 25 s CaptureTimeout
        /// ceiling.
        /// </summary>
        public static readonly TimeSpan CaptureWait = TimeSpan.FromSeconds(12);
        public static readonly TimeSpan Capture = CaptureWait + TimeSpan.FromSeconds(3);

        /// <summary>Hard ceiling / editor-side budget for <c>save_mod</c>.</summary>
        public static readonly TimeSpan SaveTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// 12 s editor-side budget, under the 20 s SaveTimeout ceiling.
        /// </summary>
        public static readonly TimeSpan Save = TimeSpan.FromSeconds(12);

        /// <summary>The per-method budgets: the hard ceiling and the editor-side budget.</summary>
        public static readonly (string Method, TimeSpan Timeout, TimeSpan EditorBudget)[] All = {
            ("import_asset", ImportTimeout, Import),
            ("set_import_settings", AssetEditTimeout, ImportSettings),
            ("create_material", AssetEditTimeout, Material),
            ("set_material", AssetEditTimeout, Material),
            ("remove_asset", AssetEditTimeout, Remove),
            ("create_prefab", PrefabTimeout, CreatePrefab),
            ("open_prefab", PrefabTimeout, OpenPrefab),
            ("close_prefab", PrefabTimeout, ClosePrefab),
            ("capture_preview_image", CaptureTimeout, Capture),
            ("save_mod", SaveTimeout, Save)
        };
    }
}
