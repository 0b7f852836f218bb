/*
 * Stores playtest events in a fixed-size array guarded by one lock and serves them in pages
 * through a since-ID cursor. Add gives each event a rising ID and overwrites the oldest slot once
 * the array is full. Clear empties the slots and the count but keeps m_lastId, so IDs never repeat
 * and existing cursors stay comparable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    public sealed class PlaytestEvent
    {
        public long Id;
        public DateTime TimeUtc;
        public double PlaySeconds;
        public string Type;
        /// <summary>
        /// -1 means the event has no player, and Entry then leaves out both player fields.
        /// </summary>
        public int Player = -1;
        public string PlayerName;
        public JObject Data;
    }

    public sealed class PlaytestEventQueryResult
    {
        public List<PlaytestEvent> Entries;
        public long NextId;
        public bool Dropped;
    }

    /// <summary>Thread-safe bounded event ring.</summary>
    public sealed class PlaytestEventBuffer
    {
        private readonly object m_lock = new object();
        private readonly PlaytestEvent[] m_buffer;
        private long m_lastId;
        private int m_count;

        public PlaytestEventBuffer(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            m_buffer = new PlaytestEvent[capacity];
        }

        public int Capacity { get { return m_buffer.Length; } }
        public int Count { get { lock (m_lock) return m_count; } }
        public long LastId { get { lock (m_lock) return m_lastId; } }

        /// <summary>
        /// Overwrites e.Id with the next ID and returns the same instance.
        /// </summary>
        public PlaytestEvent Add(PlaytestEvent e)
        {
            lock (m_lock)
            {
                e.Id = ++m_lastId;
                // With capacity 4, ID 5 goes to slot 0 and replaces ID 1.
                m_buffer[(e.Id - 1) % m_buffer.Length] = e;
                if (m_count < m_buffer.Length) m_count++;
            }
            return e;
        }

        public void Clear()
        {
            lock (m_lock)
            {
                // m_lastId is left as it was, so the oldest ID becomes m_lastId + 1 and queries
                // return nothing until the next Add.
                Array.Clear(m_buffer, 0, m_buffer.Length);
                m_count = 0;
            }
        }

        public PlaytestEventQueryResult Query(int max, long? sinceId)
        {
            var result = new List<PlaytestEvent>();
            lock (m_lock)
            {
                long oldestId = m_lastId - m_count + 1;
                long startId;
                bool dropped = false;
                if (sinceId.HasValue)
                {
                    startId = Math.Max(sinceId.Value + 1, oldestId);
                    // Example: after Clear with m_lastId 20, sinceId 12 returns no entries and
                    // Dropped is true.
                    dropped = sinceId.Value + 1 < oldestId;
                }
                else
                {
                    // With m_lastId 20, m_count 4 and max 10, startId is max(17, 11) = 17.
                    startId = Math.Max(oldestId, m_lastId - max + 1);
                }
                for (long id = startId; id <= m_lastId && result.Count < max; id++)
                {
                    result.Add(m_buffer[(id - 1) % m_buffer.Length]);
                }
                // With no entries the cursor holds, clamped to m_lastId; without a cursor it
                // points at the newest ID.
                long next = result.Count > 0
                    ? result[result.Count - 1].Id
                    : sinceId.HasValue ? Math.Min(sinceId.Value, m_lastId) : m_lastId;
                return new PlaytestEventQueryResult { Entries = result, NextId = next, Dropped = dropped };
            }
        }
    }
}
