/*
 * Infers the timing of a playtest from the PlayState changes passed to Observe, which ignores
 * repeated states. It stamps when play started, when PlayMode was first reached, and when the
 * editor returned to Editing. MarkPluginStart, if called before the state leaves Editing or
 * Closed, makes that next start count as started by the plugin. PlaySeconds derives the elapsed
 * play time from the stamps.
 */
using System;

namespace PummelPartyMcp.Core
{
    /// <summary>Playtest lifecycle inferred from the editor's play-state sequence.</summary>
    public sealed class PlaytestClock
    {
        public PlayState LastState { get { return m_last; } }
        public DateTime? StartedAt { get; private set; }
        public DateTime? PlayModeSince { get; private set; }
        public DateTime? EndedAt { get; private set; }
        public bool StartedByPlugin { get; private set; }

        private PlayState m_last;
        private bool m_pluginStartPending;

        public void MarkPluginStart() { m_pluginStartPending = true; }
        public void CancelPluginStart() { m_pluginStartPending = false; }

        public void Observe(PlayState state, DateTime nowUtc)
        {
            if (state == m_last)
            {
                return;
            }
            if (state == PlayState.Closed)
            {
                // Closing clears every stamp, and it also clears a pending plugin start.
                EndedAt = PlayModeSince = StartedAt = null;
                StartedByPlugin = m_pluginStartPending = false;
            }
            else if (state != PlayState.Editing &&
                     (m_last == PlayState.Editing || m_last == PlayState.Closed))
            {
                // A start is any move from Editing or Closed into a state other than Editing; the
                // pending plugin flag is consumed here.
                StartedAt = nowUtc;
                PlayModeSince = null;
                EndedAt = null;
                StartedByPlugin = m_pluginStartPending;
                m_pluginStartPending = false;
            }
            if (state == PlayState.PlayMode && !PlayModeSince.HasValue)
            {
                PlayModeSince = nowUtc;
            }
            // The end is stamped only on a return to Editing from a state other than Closed, and
            // only after a start was seen.
            if (state == PlayState.Editing && m_last != PlayState.Closed && StartedAt != null)
            {
                EndedAt = nowUtc;
            }
            m_last = state;
        }

        public double? PlaySeconds(DateTime nowUtc)
        {
            if (PlayModeSince == null)
            {
                return null;
            }
            // Until the end is stamped, the time runs to nowUtc. Example: PlayModeSince 10:00:00
            // and EndedAt 10:01:05.27 give 65.3.
            var seconds = ((EndedAt ?? nowUtc) - PlayModeSince.Value).TotalSeconds;
            return seconds < 0 ? 0 : Math.Round(seconds, 1);
        }
    }
}
