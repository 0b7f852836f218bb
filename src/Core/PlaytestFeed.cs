using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Playtest mode (editor + play mode): the mod's current score, time, round
    /// and status, PLUS a recording of what happened while the mod runs —
    /// "what happened first!". One feed serves
    /// both surfaces: a playtest sessions.jsonl record is the feed's final
    /// <c>get_playtest_report</c>, and an editor-play sessions.jsonl record
    /// carries the final events.jsonl tail.
    /// </summary>
    public sealed class PlaytestFeed
    {
        public const int DefaultCapacity = 500;
        /// <summary>Logic edge-trigger key repeat interval, seconds.</summary>
        public const double LogicKeyIntervalSeconds = 1.0;
        /// <summary>Logic token bucket: burst and refill per second (0 = STM_LazyLogic).</summary>
        public const double LogicBurst = 20;
        public const double LogicPerSecond = 10;
        private const int MaxPlayers = 16;      // same cap as MinigameReader
        private const int RecentActions = 8;    //stm* actions kept for cause tracking

        private readonly PlaytestEventBuffer m_buffer;
        private readonly Func<int, string> m_stateName;
        private PlayState m_state;
        private DateTime? m_playModeSince;
        private long m_playtestSeq;
        private readonly PlayerSnap[] m_prev = new PlayerSnap[MaxPlayers];
        private int m_prevCount;
        private bool m_havePrev;
        private int m_alive = -1;
        private readonly int[] m_deathIds = new int[MaxPlayers];
        private readonly int[] m_deathCounts = new int[MaxPlayers];
        private int m_deathSlots;
        private int m_prevMgState = -1;
        private int m_prevTurnPlayer = -1;
        private readonly ActionNote[] m_recent = new ActionNote[RecentActions];
        private int m_recentNext;
        private readonly Dictionary<long, KeyState> m_keys = new Dictionary<long, KeyState>();
        /// <summary>
        /// The bucket starts full, so the first 20 recorded keys pass without waiting.
        /// </summary>
        private double m_bucket = LogicBurst;
        private double m_bucketSeconds;
        private long m_logicSuppressedTotal;

        public PlaytestFeed(int capacity = DefaultCapacity, Func<int, string> stateName = null)
        {
            m_buffer = new PlaytestEventBuffer(capacity);
            // Without a name function, a state is shown as its numeric id.
            m_stateName = stateName ?? (s => s.ToString());
        }

        public int Capacity { get { return m_buffer.Capacity; } }
        public int EventCount { get { return m_buffer.Count; } }
        public long LastEventId { get { return m_buffer.LastId; } }
        public long PlaytestSeq { get { return m_playtestSeq; } }
        public PlayState State { get { return m_state; } }
        /// <summary>True only in editor play mode: the sole collection gate.</summary>
        public bool Collecting { get { return m_state == PlayState.PlayMode; } }
        /// <summary>Alive players at the last collected tick (-1 = unknown).</summary>
        public int? AlivePlayers { get { return m_alive >= 0 ? (int?)m_alive : null; } }
        public long LogicSuppressed { get { return m_logicSuppressedTotal; } }

        public PlaytestEventQueryResult Query(int max, long? sinceId) { return m_buffer.Query(max, sinceId); }

        /// <summary>Deaths counted for a player this playtest (diagnostic + tests).</summary>
        public int Deaths(int playerId)
        {
            for (int i = 0; i < m_deathSlots; i++) if (m_deathIds[i] == playerId) return m_deathCounts[i];
            return 0;
        }

        /// <summary>
        /// Lifecycle: entering play mode starts a playtest (events reset,
        /// playtest_started, objects_seeded); leaving it emits playtest_ended.
        /// The events stay (also back in edit mode) until the next playtest starts.
        /// Called from the HOST thread on every edit-mode observation.
        /// </summary>
        public void OnState(PlayState state, DateTime nowUtc)
        {
            // Repeating the current state is a no-op, so each transition emits at most once.
            if (state == m_state) return;
            PlayState prev = m_state;
            // BeginPlaytest runs on any move to a known non-editing state out of Editing or Closed,
            // i.e. when a playtest starts. It runs before m_state changes and before
            // playtest_started is added, so playtest_started is the first event of the fresh buffer.
            if (state != PlayState.Editing && state != PlayState.Unknown && (prev == PlayState.Editing || prev == PlayState.Closed))
                BeginPlaytest();
            m_state = state;
            // m_playModeSince is cleared only by BeginPlaytest, so leaving and re-entering play
            // mode without passing edit mode emits no second playtest_started.
            if (state == PlayState.PlayMode && !m_playModeSince.HasValue)
            {
                m_playModeSince = nowUtc;
                Add("playtest_started", nowUtc, -1, null, null);
            }
            else if (prev == PlayState.PlayMode && state != PlayState.PlayMode)
                Add("playtest_ended", nowUtc, -1, null, new JObject { ["playSeconds"] = PlaySeconds(nowUtc) });
        }

        /// <summary>A playtest starts: discard the previous playtest buffer, bump the ordinal.</summary>
        private void BeginPlaytest()
        {
            m_buffer.Clear();
            // The ordinal only grows; it is never reset.
            m_playtestSeq++;
            m_playModeSince = null;
            m_havePrev = false;
            m_prevCount = 0;
            m_alive = -1;
            m_deathSlots = 0;
            m_prevMgState = -1;
            m_prevTurnPlayer = -1;
            m_recentNext = 0;
            Array.Clear(m_recent, 0, m_recent.Length);
            m_keys.Clear();
            m_bucket = LogicBurst;
            // The play clock restarts at 0 for each playtest, so the refill time restarts too.
            m_bucketSeconds = 0;
        }

        private double PlaySeconds(DateTime nowUtc)
        {
            if (!m_playModeSince.HasValue) return 0;
            double s = (nowUtc - m_playModeSince.Value).TotalSeconds;
            // A clock earlier than the start clamps to 0; values round to 2 decimals, e.g. 3.14159
            // → 3.14.
            return s < 0 ? 0 : Math.Round(s, 2);
        }

        private PlaytestEvent Add(string type, DateTime nowUtc, int player, string playerName, JObject data)
        {
            return m_buffer.Add(new PlaytestEvent { TimeUtc = nowUtc, PlaySeconds = PlaySeconds(nowUtc), Type = type, Player = player, PlayerName = playerName, Data = data });
        }

        // ---- round/state + player observation (a collected tick) ----

        /// <summary>
        /// Diff a snapshot against the previous tick (single caller, no locks).
        /// <paramref name="scoreEvent"/>/<paramref name="auxEvent"/> carry the
        /// per-title event name ("scoreChanged"+currency / "moneyChanged") or
        /// null when the title has no such data.
        /// </summary>
        public void ObservePlayers(PlayerSnap[] cur, int count, int frame, DateTime nowUtc, string scoreEvent, string auxEvent)
        {
            if (!Collecting) return;
            // Players beyond the cap are ignored for events and for the alive count.
            if (count > MaxPlayers) count = MaxPlayers;
            int alive = 0;
            for (int i = 0; i < count; i++)
            {
                if (!cur[i].Dead) alive++;
                int pi = FindPrev(cur[i].Id, i);
                // An id not seen last tick is reported as added and is not diffed. On the first
                // tick every player is added.
                if (pi < 0) { EmitAdded(ref cur[i], nowUtc); continue; }
                Compare(ref m_prev[pi], ref cur[i], frame, nowUtc, scoreEvent, auxEvent);
            }
            // Removals are checked only after a previous tick exists; a player past the 16 cap is
            // never compared.
            if (m_havePrev)
                for (int i = 0; i < m_prevCount; i++)
                    if (!Contains(cur, count, m_prev[i].Id))
                        Add("player_removed", nowUtc, m_prev[i].Id, m_prev[i].Name, null);
            // The first count entries become the baseline for the next tick; cur must hold at
            // least count entries.
            Array.Copy(cur, m_prev, count);
            m_prevCount = count;
            m_havePrev = true;
            m_alive = alive;
        }

        private int FindPrev(int id, int hint)
        {
            // The hint is the same index as last tick, which hits directly while player order is
            // stable.
            if (hint < m_prevCount && m_prev[hint].Id == id) return hint;
            for (int i = 0; i < m_prevCount; i++) if (m_prev[i].Id == id) return i;
            return -1;
        }

        private static bool Contains(PlayerSnap[] cur, int count, int id)
        {
            for (int i = 0; i < count; i++) if (cur[i].Id == id) return true;
            return false;
        }

        private void EmitAdded(ref PlayerSnap c, DateTime nowUtc)
        {
            JObject d = new JObject { ["isAI"] = c.IsAi };
            // Negative team or health means unknown and is left out.
            if (c.Team >= 0) d["team"] = c.Team;
            if (c.Health >= 0) d["health"] = c.Health;
            Add("player_added", nowUtc, c.Id, c.Name, d);
        }

        private void Compare(ref PlayerSnap p, ref PlayerSnap c, int frame, DateTime now, string scoreEvent, string auxEvent)
        {
            // A dead-to-alive step is a respawn; its health jump is reported only as
            // player_respawned, never as health_changed.
            bool respawned = p.Dead && !c.Dead;
            // A negative health on either tick means unknown, and no change is reported.
            if (c.Health >= 0 && p.Health >= 0 && c.Health != p.Health && !respawned)
            {
                JObject h = new JObject { ["old"] = p.Health, ["new"] = c.Health, ["delta"] = c.Health - p.Health };
                if (c.MaxHealth > 0) h["max"] = c.MaxHealth;
                // Fall back to the previous tick's attacker when this tick has none. "by" is set
                // only when health dropped, e.g. 100 → 70 gives delta -30 with "by".
                Cause(h, KindHealth, frame, c.Attacker >= 0 ? c.Attacker : p.Attacker, c.Health < p.Health);
                Add("health_changed", now, c.Id, c.Name, h);
            }
            if (!p.Dead && c.Dead)
            {
                JObject d = new JObject();
                if (c.Health >= 0) d["health"] = c.Health;
                Cause(d, KindHealth, frame, c.Attacker >= 0 ? c.Attacker : p.Attacker, true);
                // Count the death before reading it back, so a player's first death reports deaths
                // = 1.
                NoteDeath(c.Id);
                d["deaths"] = Deaths(c.Id);
                Add("player_died", now, c.Id, c.Name, d);
            }
            else if (respawned)
            {
                JObject d = new JObject();
                if (c.Health >= 0) d["health"] = c.Health;
                Add("player_respawned", now, c.Id, c.Name, d);
            }
            if (c.Score != p.Score && scoreEvent != null)
            {
                JObject s = new JObject { ["old"] = p.Score, ["new"] = c.Score, ["delta"] = c.Score - p.Score };
                Cause(s, KindScore, frame, -1, false);
                Add(scoreEvent, now, c.Id, c.Name, s);
            }
            // int.MinValue on either side marks the aux value as unknown, and the change is
            // skipped.
            if (auxEvent != null && c.Aux != p.Aux && c.Aux != int.MinValue && p.Aux != int.MinValue)
                Add(auxEvent, now, c.Id, c.Name, new JObject { ["old"] = p.Aux, ["new"] = c.Aux, ["delta"] = c.Aux - p.Aux });
            // Stun is reported only on its rising edge.
            if (!p.Stunned && c.Stunned) Add("player_stunned", now, c.Id, c.Name, null);
        }

        private void NoteDeath(int id)
        {
            for (int i = 0; i < m_deathSlots; i++) if (m_deathIds[i] == id) { m_deathCounts[i]++; return; }
            // Only the first 16 distinct ids get a slot; later ids are not counted and Deaths
            // returns 0 for them.
            if (m_deathSlots < MaxPlayers) { m_deathIds[m_deathSlots] = id; m_deathCounts[m_deathSlots] = 1; m_deathSlots++; }
        }

        /// <summary>
        /// Attribute an event to the newest stm* action of the matching kind
        /// (damage/death → attack/ability, score → action): the causal
        /// record — "FIRE → the mod attacked, sentence damage followed".
        /// </summary>
        private void Cause(JObject d, int kind, int frame, int attacker, bool damaging)
        {
            if (damaging && attacker >= 0) d["by"] = attacker;
            string causes = null;
            // Scan ring slots in index order, not by age, and join at most 3 matching texts with
            // "; ".
            for (int k = 0, n = 0; k < RecentActions && n < 3; k++)
            {
                ActionNote a = m_recent[k];
                // Match on kind bits, and accept only an action from the event's frame or the
                // frame before. For event frame 100, actions at 100 or 99 count; 98 and 101 do
                // not.
                if (a.Text == null || (a.Kind & kind) == 0 || frame - a.Frame < 0 || frame - a.Frame > 1) continue;
                causes = causes == null ? a.Text : causes + "; " + a.Text;
                n++;
            }
            if (causes != null) d["cause"] = causes;
        }

        /// <summary>Remember a stm* action for the 2 frames causal window.</summary>
        public void NoteCauseAction(int frame, int kind, string text)
        {
            // Ring of 8: the ninth note overwrites the oldest slot.
            m_recent[m_recentNext] = new ActionNote { Frame = frame, Kind = kind, Text = text };
            m_recentNext = (m_recentNext + 1) % RecentActions;
        }

        private struct ActionNote { public int Frame; public int Kind; public string Text; }
        /// <summary>
        /// Kinds are bit flags, so a note with kind 3 matches both health and score events.
        /// </summary>
        public const int KindHealth = 1, KindScore = 2;

        /// <summary>True when the minigame state id changed (caller reads full state then).</summary>
        public bool MinigameStateChanged(int state) { return state != m_prevMgState; }

        public void ObserveMinigame(MinigameSnap s, MinigameStateIds ids, DateTime nowUtc, Func<JObject> results)
        {
            if (!Collecting || !s.Present || ids == null) return;
            int prev = m_prevMgState;
            if (s.State == prev) return;
            m_prevMgState = s.State;
            bool fin = s.State == ids.FinishedA || s.State == ids.FinishedB;
            bool wasFin = prev == ids.FinishedA || prev == ids.FinishedB;
            if (s.State == ids.Playing) Add("round_started", nowUtc, -1, null, new JObject { ["round"] = s.Round, ["rounds"] = s.Rounds });
            else if (prev == ids.Playing) Add("round_ended", nowUtc, -1, null, new JObject { ["round"] = s.Round, ["rounds"] = s.Rounds, ["state"] = m_stateName(s.State) });
            // Emit minigame_finished once, on entering either finished id; moving between
            // FinishedA and FinishedB emits nothing.
            if (fin && !wasFin)
            {
                // The results callback runs only here. A null result becomes an empty object, and
                // "rounds" overwrites any key of that name.
                JObject r = results != null ? results() : null;
                if (r == null) r = new JObject();
                r["rounds"] = s.Rounds;
                Add("minigame_finished", nowUtc, -1, null, r);
            }
        }

        public void ObserveTurn(int playerId, string playerName, int turn, DateTime nowUtc)
        {
            // A negative id still updates the tracked player but emits nothing, so the same player
            // after a -1 tick starts a new turn event.
            if (!Collecting || playerId == m_prevTurnPlayer) return;
            m_prevTurnPlayer = playerId;
            if (playerId >= 0) Add("turn_started", nowUtc, playerId, playerName, new JObject { ["turn"] = turn });
        }

        // ---- logic-key recording (every player request exactly once) ----

        /// <summary>
        /// Edge-trigger query for a STM_MoveLogic key: the first press per ~1 s
        /// is recorded (true), repeats are suppressed and counted; a global
        /// token bucket (10/s, 20 burst) caps key-spam. 0 = STM_LazyLogic:
        /// repeats preserve the state but the usage stays in the first event.
        /// Called from the HOST thread — the per-key table needs no locks.
        /// </summary>
        public bool TryBeginLogic(long key, DateTime nowUtc, out int repeats)
        {
            repeats = 0;
            if (!Collecting) return false;
            double now = PlaySeconds(nowUtc);
            KeyState ks;
            if (!m_keys.TryGetValue(key, out ks))
            {
                // Clearing the whole table also drops every key's interval and suppressed count,
                // so each key's next press is recorded again.
                if (m_keys.Count > 4096) m_keys.Clear(); // defensive cap
                ks = new KeyState();
                m_keys[key] = ks;
            }
            // The per-key interval is checked before the bucket, so suppressed repeats neither
            // spend tokens nor move the refill time. A new key has LastSeconds at negative
            // infinity, so its first press always passes this check.
            if (now - ks.LastSeconds < LogicKeyIntervalSeconds)
            {
                ks.Suppressed++;
                m_logicSuppressedTotal++;
                return false;
            }
            // Refill by elapsed play-clock time, capped at the burst. For example, a bucket of 0
            // with 0.35 s since the last refill gets 3.5 tokens; a long pause refills to 20.
            // Max(0, …) keeps a backwards clock from draining tokens.
            m_bucket = Math.Min(LogicBurst, m_bucket + Math.Max(0, now - m_bucketSeconds) * LogicPerSecond);
            m_bucketSeconds = now;
            // A bucket-suppressed press counts as a repeat but leaves LastSeconds unchanged, so
            // the same key may be recorded on its very next press.
            if (m_bucket < 1)
            {
                ks.Suppressed++;
                m_logicSuppressedTotal++;
                return false;
            }
            m_bucket -= 1;
            ks.LastSeconds = now;
            // Report how many presses were suppressed since this key's last recorded event, then
            // restart the count.
            repeats = ks.Suppressed;
            ks.Suppressed = 0;
            return true;
        }

        public void RecordLogic(string type, DateTime nowUtc, int player, string playerName, JObject data, int repeats)
        {
            if (!Collecting) return;
            // Repeats ride on the recorded event, and an object is created when data is null.
            if (repeats > 0) { data = data ?? new JObject(); data["repeats"] = repeats; }
            Add(type, nowUtc, player, playerName, data);
        }

        private sealed class KeyState
        {
            public int Suppressed;
            /// <summary>No event recorded yet for this key (times are play-clock seconds).</summary>
            public double LastSeconds = double.NegativeInfinity;
        }
    }
}
