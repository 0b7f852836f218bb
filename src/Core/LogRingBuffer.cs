/*
 * Keeps the most recent log lines in a fixed array and lets callers page through them with a
 * since-ID cursor. Each entry gets an ID that counts up from 1. Add truncates the text outside the
 * lock, then takes the lock only to assign the ID and overwrite slot (Id - 1) mod capacity. Query
 * reads under the same lock, so a page never sees a half-stored entry, and its NextId is meant to
 * be passed back as sinceId on the next call.
 */
using System;
using System.Collections.Generic;

namespace PummelPartyMcp.Core
{
    public sealed class LogEntry
    {
        public long Id;
        public DateTime TimeUtc;
        public string Level;
        public string Message;
        public string Stack;
    }

    public sealed class LogQueryResult
    {
        public List<LogEntry> Entries;
        public long NextId;
        public bool Dropped;
    }

    /// <summary>
    /// Thread-safe ring buffer of log entries with monotonically increasing IDs.
    /// </summary>
    public sealed class LogRingBuffer
    {
        /// <summary>
        /// Longer messages are cut to this many characters, and then the "...[truncated]" marker is
        /// appended.
        /// </summary>
        public const int MaxMessageLength = 8000;
        public const int MaxStackLength = 4000;

        private readonly object m_lock = new object();
        private readonly LogEntry[] m_buffer;
        /// <summary>
        /// ID of the newest entry, or 0 before the first Add; it is never reset, so every slot
        /// index is derived from an ID by modulo.
        /// </summary>
        private long m_lastId;
        /// <summary>
        /// Number of live entries, which stops growing at capacity; together with m_lastId it gives
        /// the oldest ID still stored.
        /// </summary>
        private int m_count;

        public LogRingBuffer(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            m_buffer = new LogEntry[capacity];
        }

        public int Capacity
        {
            get { return m_buffer.Length; }
        }

        public void Add(string level, string message, string stack)
        {
            var entry = new LogEntry
            {
                TimeUtc = DateTime.UtcNow,
                Level = level,
                Message = Truncate(message, MaxMessageLength),
                Stack = string.IsNullOrEmpty(stack) ? null : Truncate(stack, MaxStackLength)
            };

            lock (m_lock)
            {
                entry.Id = ++m_lastId;
                // Example: with capacity 3, ID 4 lands in slot 0 and replaces ID 1.
                m_buffer[(entry.Id - 1) % m_buffer.Length] = entry;
                if (m_count < m_buffer.Length)
                {
                    m_count++;
                }
            }
        }

        /// <summary>
        /// Returns up to <paramref name="max"/> entries oldest-first.
        /// Without <paramref name="sinceId"/>: the most recent <paramref name="max"/> entries.
        /// With <paramref name="sinceId"/>: entries with Id > sinceId; if entries between them
        /// were dropped, continues from the oldest available one and sets Dropped = true.
        /// </summary>
        public LogQueryResult Query(int max, long? sinceId)
        {
            var result = new List<LogEntry>();
            lock (m_lock)
            {
                // With capacity 3, m_lastId 10 and m_count 3, the oldest live ID is 8; an empty
                // buffer gives 1, so the loop below reads nothing.
                long oldestId = m_lastId - m_count + 1;
                long startId;
                bool dropped = false;
                if (sinceId.HasValue)
                {
                    startId = Math.Max(sinceId.Value + 1, oldestId);
                    // With the numbers above, sinceId 5 starts at 8 and sets Dropped because IDs 6
                    // and 7 were overwritten; an empty buffer never reports a drop.
                    dropped = sinceId.Value + 1 < oldestId && m_count > 0;
                }
                else
                {
                    // Without a cursor the page is the tail: with m_lastId 10 and max 2, it starts
                    // at 9.
                    startId = Math.Max(oldestId, m_lastId - max + 1);
                }

                for (long id = startId; id <= m_lastId && result.Count < max; id++)
                {
                    result.Add(m_buffer[(id - 1) % m_buffer.Length]);
                }

                long next;
                if (result.Count > 0)
                {
                    next = result[result.Count - 1].Id;
                }
                else if (sinceId.HasValue)
                {
                    // When there is nothing new the cursor stays put, but a sinceId past the
                    // newest ID is pulled back, e.g. sinceId 50 with m_lastId 10 gives 10.
                    next = Math.Min(sinceId.Value, m_lastId);
                }
                else
                {
                    next = m_lastId;
                }

                return new LogQueryResult
                {
                    Entries = result,
                    NextId = next,
                    Dropped = dropped
                };
            }
        }

        private static string Truncate(string s, int max)
        {
            if (s == null)
            {
                return string.Empty;
            }
            // Null becomes an empty string, so stored messages are never null.
            return s.Length <= max ? s : s.Substring(0, max) + "...[truncated]";
        }
    }
}
