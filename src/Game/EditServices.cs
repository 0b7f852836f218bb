using System;
using PummelPartyMcp.Core;
using PummelPartyMcp.Hooks;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    /// Game-side edit services: the unsaved-edit tracker, the playtest clock and the playtest feed,
    /// refreshed once per frame.
    internal sealed class EditServices
    {
        public FramePoller Poller { get; }
        public IPluginLog Log { get; }

        public EditTracker Tracker { get; } = new EditTracker();
        public PlaytestClock Playtest { get; } = new PlaytestClock();
        public PlaytestFeed Feed { get; }

        private readonly PlaytestWatch m_watch;
        // Scratch instance reused by the frame refresh to avoid per-frame allocations.
        private readonly UndoSignature m_scratch = new UndoSignature();

        public EditServices(FramePoller poller, IPluginLog log)
        {
            Poller = poller;
            // A null log is replaced, so no member needs a null check.
            Log = log ?? NullPluginLog.Instance;
            Feed = new PlaytestFeed(PlaytestFeed.DefaultCapacity, PlaytestStateReader.StateName);
            // This is a static hook target: the most recently constructed instance receives the
            // recorded logic.
            PlaytestLogicRecorder.Feed = Feed;
            m_watch = new PlaytestWatch(Feed, Log);
        }

        public void Observe()
        {
            // Runs every frame. Any failure is swallowed with one warning per key, so the game
            // loop never sees an exception.
            try
            {
                EditorSystem ed = EditorAccess.EditorOrNull();
                DateTime now = DateTime.UtcNow;
                PlayState state = PlaytestAccess.StateOf(ed);
                // The playtest clock and watch are updated even when ed is null, before the mod
                // checks.
                Playtest.Observe(state, now);
                m_watch.Frame(ed, state, now);
                // A missing editor or mod is still reported to the tracker, with no readiness and
                // no signature.
                if (ed == null || ed.CurrentMod == null) { Tracker.Observe(null, false, null); return; }
                bool ready = ed.CurrentMod.IsLoaded && !ed.IsLoading;
                // A failed Fill passes null, meaning the undo state is unreadable this frame. On
                // success the same scratch instance is passed every frame.
                Tracker.Observe(ed.CurrentMod, ready, UndoAccess.Fill(ed, m_scratch) ? m_scratch : null);
            }
            catch (Exception e)
            {
                GameReflection.WarnOnce("edittracker.observe", "edit tracker: cannot read the editor's undo state: " + e.Message);
            }
        }

        /// Called after a save: refresh first, then adopt the current undo signature as the saved one.
        public void OnSaved()
        {
            EditorSystem ed = EditorAccess.EditorOrNull();
            PummelMod mod = ed == null ? null : ed.CurrentMod;
            if (ed == null || mod == null) return;
            // Refresh first so that edits made up to the save are recorded before the signature is
            // adopted as saved.
            Observe();
            Tracker.MarkSaved(mod, UndoAccess.Signature(ed));
        }

        public void MarkEdit(PummelMod mod, string what)
        {
            Observe();                               // a pending own-save is settled with its own signature first
            Tracker.MarkPluginEdit(mod, what);
        }

        public void MarkEditIfChanged(PummelMod mod, string what, bool changed)
        {
            Observe();
            Tracker.MarkPluginEditIfChanged(mod, what, changed);
        }

        // ---------------------------------------------------------- HasUnsavedEdits predicate

        /// Null when no mod is open. Uses the save-aware tracker when the save hook is installed and the
        /// tracker has an answer, else the editor's own dirty flag.
        public bool? HasUnsavedEdits(EditorSystem ed)
        {
            PummelMod mod = ed == null ? null : ed.CurrentMod;
            if (mod == null) return null;
            Observe();
            // The tracker is consulted only while the save hook is installed. Otherwise, or when
            // it has no answer, the editor's dirty flag decides.
            bool? tracked = SaveWatch.Installed ? Tracker.HasUnsavedEdits(mod) : null;
            if (!tracked.HasValue) return EditorAccess.IsDirty(ed);
            return tracked;
        }

        public string Source(EditorSystem ed)
        {
            PummelMod mod = ed == null ? null : ed.CurrentMod;
            // Uses the same conditions as HasUnsavedEdits to name the source, but without
            // refreshing first.
            return mod == null || !SaveWatch.Installed || !Tracker.HasUnsavedEdits(mod).HasValue ? "editorFlag" : "tracker";
        }
    }

    /// Game-side guard host: captures the editor's state and resets carried-over Workshop item ids.
    internal sealed class GameEditorGuardHost : IEditorGuardHost
    {
        private readonly IPluginLog m_log;
        public GameEditorGuardHost(IPluginLog log) { m_log = log ?? NullPluginLog.Instance; }

        public EditorSnapshot Capture()
        {
            EditorSnapshot s = new EditorSnapshot();
            EditorSystem ed = EditorAccess.EditorOrNull();
            // No editor: every flag keeps its default.
            if (ed == null) return s;
            s.EditorOpen = true;
            s.IsLoading = ed.IsLoading;
            EditorState state = ed.State;
            s.IsEditing = state == EditorState.EditMode;
            s.StateName = state.ToString();
            PummelMod cur = ed.CurrentMod;
            if (cur != null)
            {
                s.ModOpen = true;
                s.ModLoaded = cur.IsLoaded;
                s.ModName = EditorAccess.ModName(cur);
                // A missing metadata member is reported, not silently shown as a nameless mod.
                if (s.ModName == null && GameReflection.FindField(typeof(PummelMod), "m_metaData") == null)
                    s.ModNameError = GameReflection.MissingMessage(typeof(PummelMod), "m_metaData");
                s.FolderName = EditorAccess.ModFolderName(cur);
            }
            return s;
        }

        public void EnforceDefaultWorkshopId()
        {
            PummelMod mod = EditorAccess.EditorOrNull() != null ? EditorAccess.EditorOrNull().CurrentMod : null;
            if (mod != null) EnforceDefaultWorkshopId(mod, m_log);
        }

        /// Resets a non-default Workshop item id (for example one copied from a published mod) to the
        /// default in memory, so the next save does not target that item. Returns true when it changed.
        public static bool EnforceDefaultWorkshopId(PummelMod mod, IPluginLog log)
        {
            ModWorkshopItem item = mod.workshopItem;
            // No item, or an id already at the default, changes nothing, so repeated calls log
            // only once per real reset.
            if (item == null || item.publishedFileId == ModWorkshopItem.DefaultWorkshopID) return false;
            ulong was = item.publishedFileId;
            item.publishedFileId = ModWorkshopItem.DefaultWorkshopID;
            // InvariantCulture keeps the old id as plain digits regardless of locale.
            string msg = "Test mod '" + EditorAccess.ModFolderName(mod) + "' carried Workshop item id "
                + was.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                + "(copied from a published mod?). Reset to " + ModWorkshopItem.DefaultWorkshopID
                + " in memory; the next save writes " + ModWorkshopItem.DefaultWorkshopID + ".";
            // The message is written to both the plugin log and the Unity log.
            log.Warning(msg);
            Debug.LogWarning("[PummelPartyMcp] " + msg);
            return true;
        }
    }
}
