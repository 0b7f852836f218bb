namespace PummelPartyMcp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One shared slot for frame-by-frame waiting callbacks (postcondition polls, automatic
    /// scene reloads). Callbacks run in registration order and are dropped once they return
    /// true (finished) or throw.
    /// </summary>
    public sealed class FramePoller
    {
        private readonly IPluginLog m_log;
        private readonly List<Func<bool>> m_active = new List<Func<bool>>();

        /// <param name="log">Failures are contained per callback and written to the log.</param>
        public FramePoller(IPluginLog log)
        {
            // A null log is replaced here, so Tick never needs to check for null.
            m_log = log ?? NullPluginLog.Instance;
        }

        /// <summary>Waiting callback count.</summary>
        public int Count => m_active.Count;

        /// <summary>
        /// Registers one callback: it runs on every frame until it returns true (finished).
        /// </summary>
        public void Add(Func<bool> tick)
        {
            m_active.Add(tick ?? throw new ArgumentNullException(nameof(tick)));
        }

        /// <summary>Clears all waiting callbacks without running them (plugin unload).</summary>
        public int Clear()
        {
            int n = m_active.Count;
            m_active.Clear();
            return n;
        }

        /// <summary>Runs every waiting callback once.</summary>
        public void Tick()
        {
            if (m_active.Count == 0)
            {
                return;
            }

            // The snapshot lets a callback call Add or Clear during Tick. Callbacks added
            // meanwhile first run on the next Tick.
            Func<bool>[] snapshot = m_active.ToArray();
            foreach (Func<bool> tick in snapshot)
            {
                bool finished;
                try
                {
                    finished = tick();
                }
                catch (Exception exception)
                {
                    m_log.Error("frame poller callback threw " + exception.GetType().Name
                                + ": " + exception.Message);
                    // A throwing callback counts as finished, so it is dropped instead of failing
                    // again on every frame.
                    finished = true;
                }

                if (finished)
                {
                    // Remove drops the first entry equal to this delegate.
                    m_active.Remove(tick);
                }
            }
        }
    }
}
