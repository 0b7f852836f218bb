namespace PummelPartyMcp.Core
{
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Count and top entry of one of the game's undo stacks (the editor's scene stack or
    /// one stack per loaded prefab), used for dirty tracking.
    /// </summary>
    public struct UndoStackState
    {
        public int Count;
        /// <summary>
        /// SameAs compares this with object ==, which is reference identity, so a different top
        /// entry with equal content still counts as a change.
        /// </summary>
        public object Top;
        public UndoStackState(int count, object top)
        {
            Count = count;
            Top = top;
        }

        /// <summary>Both facts match.</summary>
        public bool SameAs(UndoStackState other) => Count == other.Count && Top == other.Top;
    }

    /// <summary>Mutable snapshot of every relevant stack, filled by the plugin reader.</summary>
    public sealed class UndoSignature
    {
        public UndoStackState Hierarchy;
        public readonly Dictionary<object, UndoStackState> Prefabs =
            new Dictionary<object, UndoStackState>(ReferenceKeyComparer.Instance);
        public void Clear() { Hierarchy = default; Prefabs.Clear(); }
    }

    /// <summary>
    /// Reference key comparer (manager instances may define value equality, which would
    /// merge two same-state stacks into one key). Core does not depend on UnityEngine.
    /// </summary>
    public sealed class ReferenceKeyComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceKeyComparer Instance = new ReferenceKeyComparer();
        public bool Equals(object x, object y) => ReferenceEquals(x, y);
        /// <summary>
        /// Identity hash, matching ReferenceEquals above; an overridden GetHashCode on the key is
        /// never used.
        /// </summary>
        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Pure dirty state machine. The plugin feeds it observations (stack signatures, save
    /// and plugin-edit events, the active mod); it starts no Unity calls. Tracking is keyed
    /// on the mod object by reference, so a different mod object starts over without
    /// inherited state.
    /// A baseline is adopted only from a fresh signature (no stack above count 1): a
    /// signature that already has stack content was edited before the first observation
    /// and leaves the dirty state unknown until a save.
    /// Only count and top are compared.
    /// </summary>
    public sealed class EditTracker
    {
        private readonly Dictionary<object, UndoStackState> m_lastPrefabs =
            new Dictionary<object, UndoStackState>(ReferenceKeyComparer.Instance);
        private object m_mod;
        private bool m_pendingBaseline;
        private bool m_haveBaseline;
        private bool m_dirty;
        private UndoStackState m_lastHierarchy;

        public string DirtyReason { get; private set; }
        public object CurrentMod => m_mod;
        public bool HasBaseline => m_haveBaseline;

        /// <summary>
        /// One observation. <paramref name="loaded"/> false while the editor scene is not
        /// available (adoption waits until it is). An observation for another mod object
        /// resets tracking: no inherited edit state, no false clean.
        /// </summary>
        public void Observe(object mod, bool loaded, UndoSignature signature)
        {
            // Reference comparison. A different mod object discards all state. Switching to null
            // leaves nothing pending, so a null mod is never tracked.
            if (mod != m_mod)
            {
                m_mod = mod;
                m_haveBaseline = false;
                m_pendingBaseline = mod != null;
                m_dirty = false;
                DirtyReason = null;
                m_lastPrefabs.Clear();
                m_lastHierarchy = default;
            }

            if (mod is null || signature is null)
            {
                return;
            }

            if (m_pendingBaseline)
            {
                // Adoption stays pending and is retried on the next loaded observation.
                if (!loaded)
                {
                    return;
                }

                // Pending is cleared before the freshness test. A first signature that is not
                // fresh gets no second chance here, so only MarkSaved can give a baseline then.
                m_pendingBaseline = false;
                if (!IsFresh(signature))
                {
                    // Edited before the first observation: no baseline until save.
                    m_haveBaseline = false;
                    return;
                }

                m_haveBaseline = true;
                m_dirty = false;
                DirtyReason = null;
                Remember(signature);
                return;
            }

            if (!m_haveBaseline)
            {
                return;
            }

            if (Changed(m_lastHierarchy, signature.Hierarchy))
            {
                MarkDirty("scene undo stack changed");
            }

            foreach (KeyValuePair<object, UndoStackState> kv in signature.Prefabs)
            {
                if (m_lastPrefabs.TryGetValue(kv.Key, out UndoStackState before))
                {
                    if (Changed(before, kv.Value))
                    {
                        MarkDirty("prefab undo stack changed");
                    }
                }
                else if (kv.Value.Count > 1)
                {
                    // New stack that already holds content beyond the fresh count 1.
                    MarkDirty("prefab undo stack changed");
                }
            }

            // One removal is enough; MarkDirty keeps only the first reason anyway.
            foreach (object key in m_lastPrefabs.Keys)
            {
                if (!signature.Prefabs.ContainsKey(key))
                {
                    // Losing a stack after the baseline is a change.
                    MarkDirty("prefab undo stack removed");
                    break;
                }
            }

            // Remembered even when already dirty, so the next observation diffs against this one
            // rather than against the baseline.
            Remember(signature);
        }

        private static bool IsFresh(UndoSignature s)
        {
            // Fresh means every stack has a count of 0 or 1, which matches the 0↔1 switch that
            // Changed ignores.
            if (s.Hierarchy.Count > 1)
            {
                return false;
            }

            foreach (UndoStackState st in s.Prefabs.Values)
            {
                if (st.Count > 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Count or top changed; a switch between count 0 and count 1 is no edit.</summary>
        public static bool Changed(UndoStackState last, UndoStackState cur)
        {
            if (last.SameAs(cur))
            {
                return false;
            }

            // The top is ignored here. For example, {0, null} to {1, X} is no edit, while {1, X}
            // to {1, Y} is.
            if (last.Count == 0 && cur.Count == 1)
            {
                return false;
            }

            if (last.Count == 1 && cur.Count == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>Marks an edit made by a plugin tool on the tracked mod as dirty.</summary>
        public void MarkPluginEdit(object mod, string what)
        {
            // Edits for a mod other than the tracked one, or while no mod is tracked, are dropped.
            if (mod != null && mod == m_mod)
            {
                MarkDirty("plugin: " + what);
            }
        }

        /// <summary>Convenience for callers that already know their own written result.</summary>
        public void MarkPluginEditIfChanged(object mod, string what, bool changed)
        {
            if (changed)
            {
                MarkPluginEdit(mod, what);
            }
        }

        /// <summary>
        /// A save succeeded for this mod: clear dirty and, when a signature is given, take
        /// it as the new baseline.
        /// </summary>
        public void MarkSaved(object mod, UndoSignature signature)
        {
            if (mod is null)
            {
                return;
            }

            // A save for another mod adopts that mod as the tracked one, with none of the
            // previous mod's baseline or stacks.
            if (mod != m_mod)
            {
                m_mod = mod;
                m_haveBaseline = false;
                m_lastPrefabs.Clear();
                m_lastHierarchy = default;
            }

            m_pendingBaseline = false;
            m_dirty = false;
            DirtyReason = null;

            // Without a signature, HasBaseline keeps its previous value, so a mod with no baseline
            // stays unknown after the save.
            if (signature != null)
            {
                m_haveBaseline = true;
                Remember(signature);
            }
        }

        /// <summary>
        /// Presave check. null when the dirty state is unknown for the given mod;
        /// true/false otherwise.
        /// </summary>
        public bool? HasUnsavedEdits(object mod)
        {
            // The result is unknown rather than false, so an untracked mod is never reported as
            // clean.
            if (mod is null || mod != m_mod || !m_haveBaseline)
            {
                return null;
            }

            return m_dirty;
        }

        private void MarkDirty(string reason)
        {
            // The first reason wins until a save or a mod switch clears it.
            if (!m_dirty)
            {
                m_dirty = true;
                DirtyReason = reason;
            }
        }

        private void Remember(UndoSignature s)
        {
            m_lastHierarchy = s.Hierarchy;
            // Cleared first, so stacks that are missing from s are forgotten.
            m_lastPrefabs.Clear();
            foreach (KeyValuePair<object, UndoStackState> kv in s.Prefabs)
            {
                m_lastPrefabs[kv.Key] = kv.Value;
            }
        }
    }
}
