/*
 * Turns the running playtest into feed samples, one call to Frame per frame. Frame always hands
 * the play state to PlaytestFeed first and copies its Collecting flag to PlaytestHooks. Only while
 * collecting does it sample, choosing the minigame or board path from the current mod's type. Both
 * paths fill one shared, reusable PlayerSnap buffer and pass the feed a count of valid entries.
 * Minigame results are read lazily through a delegate that can see the controller only while
 * SampleMinigame is reporting a state change.
 */
using System;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Hooks;

namespace PummelPartyMcp.Game
{
    /// <summary>
    /// Reads the running playtest into PlaytestFeed samples, one call per frame.
    /// </summary>
    internal sealed class PlaytestWatch
    {
        /// <summary>
        /// These are handed to the feed with each minigame state snapshot, whose State is the
        /// controller's state cast to int.
        /// </summary>
        public static readonly MinigameStateIds StateIds = new MinigameStateIds { Playing = 7, FinishedA = 8, FinishedB = 9 };

        private readonly PlaytestFeed m_feed;
        private readonly IPluginLog m_log;
        private readonly Func<JObject> m_results;
        private MinigameController m_resultsFor;
        /// <summary>
        /// Shared by both samplers and reused across frames. Only the first n entries written in
        /// the current frame are valid, and later slots may still hold snaps from earlier frames.
        /// </summary>
        private PlayerSnap[] m_snaps = new PlayerSnap[16];

        public PlaytestWatch(PlaytestFeed feed, IPluginLog log)
        {
            m_feed = feed;
            m_log = log ?? NullPluginLog.Instance;
            // Built once. It reads m_resultsFor when it is invoked, not when it is created, so it
            // sees a controller only inside the window SampleMinigame opens around
            // ObserveMinigame.
            m_results = delegate { return PlaytestStateReader.MinigameResults(m_resultsFor); };
        }

        public void Frame(EditorSystem ed, PlayState state, DateTime nowUtc)
        {
            // The feed gets the state before the Collecting check, so it also sees the frame where
            // collecting switches off, and the hooks flag is refreshed on every frame.
            m_feed.OnState(state, nowUtc);
            PlaytestHooks.Collecting = m_feed.Collecting;
            if (!m_feed.Collecting) return;

            try
            {
                PummelMod mod = ed?.CurrentMod;
                if (mod == null) return;
                if (mod.ModType == PummelModType.Minigame) SampleMinigame(nowUtc);
                else if (mod.ModType == PummelModType.Board) SampleBoard(nowUtc);
            }
            catch (Exception ex)
            {
                // Failures are reported under one fixed key, so a fault that repeats every frame
                // is warned about once instead of on each frame.
                GameReflection.WarnOnce("playtestwatch.frame", "playtest event feed: cannot sample the running playtest: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Grow(int needed)
        {
            // The buffer grows to at least double its size and never shrinks. For example, a
            // length of 16 with 20 needed becomes 32, and 40 needed becomes 40.
            if (needed > m_snaps.Length) Array.Resize(ref m_snaps, Math.Max(needed, m_snaps.Length * 2));
        }

        private void SampleMinigame(DateTime now)
        {
            MinigameController mg = GameManager.Minigame;
            // Casting to UnityEngine.Object uses Unity's equality, so a destroyed controller
            // counts as null.
            if ((UnityEngine.Object)mg == null) return;
            bool teamMode = GameManager.PlayingTeamMode;
            var pl = mg.players;
            int n = 0;
            if (pl != null)
            {
                Grow(pl.Count);
                for (int i = 0; i < pl.Count; i++)
                {
                    CharacterBase c = pl[i];
                    if ((UnityEngine.Object)c == null) continue;
                    GamePlayer gp = c.GamePlayer;
                    if (gp == null) continue;

                    PlayerSnap s = new PlayerSnap
                    {
                        Id = gp.GlobalID, Name = gp.Name, IsAi = gp.IsAI,
                        Team = teamMode && gp.GameTeam != null ? gp.GameTeam.TeamID : -1,
                        Dead = c.IsDead, Score = c.Score,
                        Health = -1, Aux = int.MinValue, Attacker = -1
                    };
                    if (c is SimpleModPlayer smp)
                    {
                        s.Stunned = smp.Stunned;
                        if (smp.UsingHealth)
                        {
                            s.Health = smp.CurHealth;
                            s.MaxHealth = smp.MaxHealth;
                        }
                        SimpleModPlayer by = smp.LastSourceOfPlayerDamage;
                        if (by != null && by.GamePlayer != null) s.Attacker = by.GamePlayer.GlobalID;
                    }
                    m_snaps[n++] = s;
                }
            }
            // This still runs with n = 0 when the player list is null, so the feed sees an empty
            // frame.
            m_feed.ObservePlayers(m_snaps, n, UnityEngine.Time.frameCount, now, "score_changed", null);

            MinigameSnap snap = new MinigameSnap { Present = true, State = (int)mg.State };
            // Round and result details are only gathered on frames where the feed reports a state
            // change.
            if (m_feed.MinigameStateChanged(snap.State))
            {
                snap.Rounds = mg.rounds;
                snap.Round = PlaytestStateReader.DisplayRound(mg);
                m_resultsFor = mg;
                m_feed.ObserveMinigame(snap, StateIds, now, m_results);
                // Clearing the field right after the call keeps the results delegate from holding
                // on to this controller past its reporting window.
                m_resultsFor = null;
            }
        }

        private void SampleBoard(DateTime now)
        {
            GameBoardController gb = GameManager.Board;
            if ((UnityEngine.Object)gb == null || gb.BoardPlayers == null) return;
            var ps = gb.BoardPlayers;
            Grow(ps.Count);
            bool teamMode = GameManager.PlayingTeamMode;
            int n = 0;
            for (int i = 0; i < ps.Count; i++)
            {
                BoardPlayer b = ps[i];
                if ((UnityEngine.Object)b == null) continue;
                GamePlayer gp = b.GamePlayer;
                if (gp == null) continue;
                // On boards, Score carries Gold and Aux carries GoalScore, which matches the two
                // event names passed to ObservePlayers below.
                m_snaps[n++] = new PlayerSnap
                {
                    Id = gp.GlobalID, Name = gp.Name, IsAi = gp.IsAI,
                    Team = teamMode && gp.GameTeam != null ? gp.GameTeam.TeamID : -1,
                    Health = b.ServerHealth, MaxHealth = b.maxHealth,
                    Score = b.Gold, Aux = b.GoalScore, Attacker = -1
                };
            }
            m_feed.ObservePlayers(m_snaps, n, UnityEngine.Time.frameCount, now, "keys_changed", "trophies_changed");

            BoardPlayer cur = gb.CurPlayer;
            // The current turn is reported on every sampled frame while a live current player
            // exists.
            if ((UnityEngine.Object)cur != null && cur.GamePlayer != null)
                m_feed.ObserveTurn(cur.GamePlayer.GlobalID, cur.GamePlayer.Name, gb.CurTurnNum, now);
        }
    }
}
