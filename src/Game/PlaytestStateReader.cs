/*
 * Builds the JSON status that each playtest poll returns. Read is the entry point: it writes the
 * common fields, then hands off to ReadMinigame or ReadBoard by mod type, then attaches audio and
 * the feed's event counters. Private game fields (the round counter, the round start time, the
 * audio system, the last death time, the held item stack) are read by name through
 * GameReflection.FindField. The audio helpers catch their own exceptions, so a failed read drops a
 * key or yields null instead of failing the poll. MinigameResults is public and is also merged
 * into the minigame block once a round reaches a rewards state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    // The playtest feed's reader. It reads Unity objects, so it runs on the
    // game's main thread.
    internal static class PlaytestStateReader
    {
        // Note attached to a minigame status when the mod's player settings
        // have useHealth off.
        public const string HealthOffNote =
            "useHealth is off in the Minigame Settings (player settings): players have "
            + "no health points, health is a 0/1 flag (0 until the first player reset at "
            + "round start, then 1, and 1 again after every respawn). A Change Health "
            + "value of 0 does nothing (a hit animation only), whatever the operation, so "
            + "Set 0, Add 0 and Multiply 0 kill nobody. For a non-zero value the result is "
            + "clamped to 0..1: a result of 0 or less kills at once (Add -25, Subtract 25, "
            + "Set -1; from health 1, Divide 2 gives 0 and kills, Multiply 2 clamps to 1 "
            + "and does not), a result above 0 leaves health at 1. Only a player target is "
            + "affected: in a Trigger or Logic Hit the player is Source (Activator). "
            + "Kill/Destroy (type Kill) kills a player target without this arithmetic, with "
            + "the same refusals as any death; a non-player target is deactivated. Turn on "
            + "Use Health (and set Health) by hand for hit points.";

        // Cap on how many modder-set AudioSources a playtest read expands (see
        // AddModAudioSources).
        public const int MaxModAudioSources = 20;

        /// <summary>
        /// Built once, when the type is first used, from every MinigameControllerState member, so
        /// StateName does not call Enum.ToString on each poll.
        /// </summary>
        static readonly Dictionary<int, string> s_stateNames = BuildStateNames();

        static Dictionary<int, string> BuildStateNames()
        {
            var dict = new Dictionary<int, string>();
            // The indexer is used instead of Add, so two members sharing a numeric value do not
            // throw; the member enumerated last wins that key.
            foreach (MinigameControllerState state in Enum.GetValues(typeof(MinigameControllerState)))
                dict[(int)state] = state.ToString();
            return dict;
        }

        /// <summary>
        /// A value not in the enum falls back to its invariant-culture digits. For example, 99
        /// gives "99" rather than a name or an exception.
        /// </summary>
        public static string StateName(int state) =>
            s_stateNames.TryGetValue(state, out var n)
                ? n
                : state.ToString(CultureInfo.InvariantCulture);

        // Display round: the controller's raw round field plus one, capped at
        // the round count (at least 1). 0 when the field can't be read.
        public static int DisplayRound(MinigameController mg)
        {
            // "round" is a non-public controller field, so it is looked up by name. A missing
            // field gives null and the method returns 0.
            var f = GameReflection.FindField(typeof(MinigameController), "round");
            // The int pattern also rejects a null or non-int value, which likewise falls through
            // to 0.
            if (f != null && f.GetValue(mg) is int raw)
                return Math.Min(raw + 1, Math.Max(1, mg.rounds));
            return 0;
        }

        // Builds the status JSON every get_playtest_events poll carries. `ed`
        // is the edited game's EditorSystem. Main-thread only.
        public static JObject Read(EditorSystem ed, PlaytestFeed feed)
        {
            var mod = ed.CurrentMod;
            // These keys are written on every poll. "paused" is true whenever the global time
            // scale is zero or negative.
            var j = new JObject
            {
                ["running"] = true,
                ["mod"] = mod == null ? null : EditorAccess.ModName(mod),
                ["modType"] = mod == null ? null : mod.ModType.ToString(),
                ["playtest"] = feed.PlaytestSeq,
                ["paused"] = Time.timeScale <= 0f,
            };

            // Each of the three branches writes "players", so a client can rely on the key being
            // present. Board mode reports "supported" inside the "board" object, not at the top
            // level.
            if (mod != null && mod.ModType == PummelModType.Minigame)
                ReadMinigame(j, feed);
            else if (mod != null && mod.ModType == PummelModType.Board)
                ReadBoard(j, feed);
            else
            {
                j["supported"] = false;
                j["reason"] = "only Minigame and Board mods have a readable playtest state";
                j["players"] = new JArray();
            }

            // The "audio" key is left out entirely when ReadAudio fails as a whole.
            var audio = ReadAudio(ed);
            if (audio != null) j["audio"] = audio;

            // Only the count and the last id are sent here; the events themselves are fetched
            // separately, starting from lastId.
            j["events"] = new JObject
            {
                ["count"] = feed.EventCount,
                ["lastId"] = feed.LastEventId,
            };
            return j;
        }

        // "audio": what is audible right now, two ways. The game's global music
        // slot + ambience loop (AudioSystemObj, reflected), and the AudioSources
        // modders built into the mod (ModAudioSource). Null if the read fails.
        public static JObject ReadAudio(EditorSystem ed)
        {
            try
            {
                var a = new JObject();

                object audioObj = null;
                // This inner try lets a failed reflection leave audioObj null. Music and ambience
                // then serialize as JSON null, but mod sources and volumes are still read.
                try { audioObj = GameReflection.FindField(typeof(AudioSystem), "audioSystemObj")?.GetValue(null); } catch (Exception) { }
                var o = audioObj as AudioSystemObj;

                TempAudioSource music = null;
                TempAudioSource ambience = null;
                // -1 means "unknown", and "activeSources" is only written when the source list was
                // actually read.
                int active = -1;
                if (o != null)
                {
                    try { music = GameReflection.FindField(typeof(AudioSystemObj), "currentMusic")?.GetValue(o) as TempAudioSource; } catch (Exception) { }
                    try
                    {
                        if (GameReflection.FindField(typeof(AudioSystemObj), "audioSources")?.GetValue(o) is IList list)
                        {
                            // Counting starts only once the list is found. An empty list therefore
                            // reports 0 active sources rather than leaving the key out.
                            active = 0;
                            for (int i = 0; i < list.Count; i++)
                            {
                                var t = list[i] as TempAudioSource;
                                if (t == null || !t.IsPlaying) continue;
                                active++;
                                // Ambience is the first playing Ambience-type source in list
                                // order. Later playing ambience sources are counted but not
                                // described.
                                if (ambience == null && t.SoundType == SoundType.Ambience) ambience = t;
                            }
                        }
                    }
                    catch (Exception) { active = -1; }
                }
                a["music"] = AudioSourceJson(music);
                a["ambience"] = AudioSourceJson(ambience);
                if (active >= 0) a["activeSources"] = active;

                AddModAudioSources(a, ed);

                AddVolume(a, "masterVolume", "masterVolume");
                AddVolume(a, "musicVolume", "musicVolume");
                AddVolume(a, "effectsVolume", "effectsVolume");
                return a;
            }
            catch (Exception)
            {
                // Any exception not caught by an inner try makes the whole audio block null. Read
                // then omits "audio".
                return null;
            }
        }

        // Every modder AudioSource (Mod Components > AudioSource), up to
        // MaxModAudioSources, with the total when more exist.
        static void AddModAudioSources(JObject a, EditorSystem ed)
        {
            try
            {
                // Sources under the editor's hierarchy root or prefab root are
                // skipped.
                var hierarchy = ed == null ? null : ed.m_hierarchyRoot;
                var prefabs = ed == null ? null : ed.m_prefabsRoot;
                var list = new JArray();
                int total = 0;
                // The search is scene-wide, so it can include sources not under the two editor
                // roots. The loop keeps only those outside both roots.
                foreach (var c in UnityEngine.Object.FindObjectsOfType<ModAudioSource>())
                {
                    if (c == null) continue;
                    // Transform.IsChildOf is also true for the root itself, so a source on the
                    // root object is skipped too.
                    if (hierarchy != null && c.transform.IsChildOf(hierarchy)) continue;
                    if (prefabs != null && c.transform.IsChildOf(prefabs)) continue;
                    // The total is counted before the cap and before the AudioSource check. A
                    // source whose Component is not an AudioSource, or whose read throws, still
                    // counts toward the total without appearing in the list.
                    total++;
                    // Past the cap the loop keeps counting. For example, with 25 sources the list
                    // holds 20 and the total is 25.
                    if (list.Count >= MaxModAudioSources) continue;
                    try
                    {
                        var source = c.Component as AudioSource;
                        if (source == null) continue;
                        var o = new JObject
                        {
                            ["object"] = c.gameObject.name,
                        };
                        var clip = source.clip;
                        o["clip"] = clip == null ? null : clip.name;
                        o["volume"] = Math.Round(source.volume, 3);
                        o["playing"] = source.isPlaying;
                        o["loop"] = source.loop;
                        // Playback time and length are reported only when a clip is assigned;
                        // without one they are left out.
                        if (clip != null)
                        {
                            o["timeSeconds"] = Math.Round(source.time, 3);
                            o["lengthSeconds"] = Math.Round(clip.length, 3);
                        }
                        list.Add(o);
                    }
                    catch (Exception) { }
                }
                a["modAudioSources"] = list;
                // The total is written only when sources were left out of the list, so equal
                // counts omit the key.
                if (total > list.Count) a["modAudioSourcesTotal"] = total;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads a static volume field of AudioSystem by name and writes it rounded to three
        /// decimals. A missing field, a non-float value, NaN or infinity leaves the key out.
        /// </summary>
        static void AddVolume(JObject a, string name, string field)
        {
            try
            {
                if (GameReflection.FindField(typeof(AudioSystem), field)?.GetValue(null) is float v
                    && !float.IsNaN(v) && !float.IsInfinity(v))
                    a[name] = Math.Round(v, 3);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns JSON null when there is no source, no clip, or an exception occurs. The "music"
        /// and "ambience" keys therefore always exist, even when nothing is playing.
        /// </summary>
        static JToken AudioSourceJson(TempAudioSource t)
        {
            try
            {
                var source = t == null ? null : t.audioSource;
                if (source == null) return JValue.CreateNull();
                var clip = source.clip;
                if (clip == null) return JValue.CreateNull();
                return new JObject
                {
                    ["clip"] = clip.name,
                    ["volume"] = Math.Round(source.volume, 3),
                    ["playing"] = source.isPlaying,
                    ["timeSeconds"] = Math.Round(source.time, 3),
                    ["lengthSeconds"] = Math.Round(clip.length, 3),
                };
            }
            catch (Exception) { return JValue.CreateNull(); }
        }

        static void ReadMinigame(JObject j, PlaytestFeed feed)
        {
            // GameManager.Minigame is null both before the play scene has built the controller and
            // after the game has discarded it. The reason text covers both cases.
            var mg = GameManager.Minigame;
            if (mg == null)
            {
                j["supported"] = false;
                j["reason"] = "the minigame controller does not exist: either the play scene is still loading "
                    + "(retry in a moment) or the round/minigame is already over and the game has dropped it "
                    + "(get_playtest_events still has what happened)";
                j["players"] = new JArray();
                return;
            }

            // A controller that is not a SimpleModController leaves both settings null. The status
            // then has no damage model and no end-condition fields, and its type is "other".
            var simple = mg as SimpleModController;
            var playerSettings = simple?.PlayerSettings;
            var controllerSettings = simple?.ControllerSettings;

            // Damage model (see HealthOffNote). With health off, the per-player
            // reading leaves health out.
            if (playerSettings != null)
            {
                j["useHealth"] = playerSettings.useHealth;
                if (playerSettings.useHealth) j["maxHealth"] = playerSettings.health;
                else j["note"] = HealthOffNote;
                // The respawn timings are included only when respawn is enabled; otherwise the
                // object carries just enabled = false.
                j["respawn"] = playerSettings.respawnEnabled
                    ? (JToken)new JObject
                    {
                        ["enabled"] = true,
                        ["time"] = playerSettings.respawnTime,
                        ["invulnerableTime"] = playerSettings.respawnInvulnerableTime,
                    }
                    : new JObject { ["enabled"] = false };
            }

            var m = new JObject
            {
                ["type"] = simple != null ? "simple" : "other",
                ["state"] = StateName((int)mg.State),
                ["round"] = DisplayRound(mg),
                ["rounds"] = mg.rounds,
            };

            // Several fields below (time remaining, elapsed time, and respawn countdowns) are
            // reported only during the Playing state.
            bool playing = mg.State == MinigameControllerState.Playing;

            if (controllerSettings != null)
            {
                m["endCondition"] = controllerSettings.EndConditions.ToString();
                m["placement"] = controllerSettings.PlacementCondition.ToString();
                m["playerType"] = controllerSettings.ChosenPlayerType.ToString();
                if (controllerSettings.EndConditions.HasFlag(SimpleMinigameEndCondition.Time))
                {
                    m["roundLength"] = Math.Round(mg.RoundLength, 1);
                    if (playing)
                        m["timeRemaining"] = Math.Round(Math.Max(0f, mg.TimeRemaining), 1);
                }
                if (controllerSettings.EndConditions.HasFlag(SimpleMinigameEndCondition.Points))
                    m["pointsToWin"] = simple.pointsToWin;
                if (controllerSettings.EndConditions.HasFlag(SimpleMinigameEndCondition.SurvivalOrDeathmatch))
                    m["minPlayersAlive"] = simple.minPlayersAlive;
                // finishedPlayers is reported when placement is by finish order or when the end
                // condition waits on the initial players finishing.
                if (controllerSettings.PlacementCondition == SimpleMinigamePlacementCondition.Finishes
                    || controllerSettings.EndConditions.HasFlag(SimpleMinigameEndCondition.InitialPlayersFinished))
                    m["finishedPlayers"] = simple.FinishedPlayers;
            }

            // Elapsed time is the current Time.time minus the reflected round start. For example,
            // 42.3 - 30.0 gives 12.3; a start in the future is clamped to 0.
            if (playing && GameReflection.FindField(typeof(MinigameController), "round_begin_time")?.GetValue(mg) is float rbt)
                m["timeElapsed"] = Math.Round(Math.Max(0f, Time.time - rbt), 1);

            // A round counts as finished in either rewards state, for a single round or for the
            // whole minigame.
            bool finished = mg.State == MinigameControllerState.Round_Rewards
                || mg.State == MinigameControllerState.Minigame_Rewards;
            m["finished"] = finished;
            if (finished)
            {
                // Same shape as get_minigame_results, so a bot reacts to the
                // round ending without polling a second tool.
                foreach (var p in MinigameResults(mg).Properties())
                    m[p.Name] = p.Value;
            }

            j["minigame"] = m;

            bool teamMode = GameManager.PlayingTeamMode;
            var arr = new JArray();
            var players = mg.players;
            // The loop also guards against a null players list, which leaves the array empty.
            for (int i = 0; players != null && i < players.Count; i++)
            {
                CharacterBase cb = players[i];
                // Entries without a GamePlayer are skipped, the same filter MinigameResults
                // applies.
                if (cb == null || cb.GamePlayer == null) continue;
                arr.Add(MinigamePlayer(cb, mg, playerSettings, teamMode, feed));
            }
            j["players"] = arr;

            // Every player object written by MinigamePlayer carries a boolean "alive", so this
            // cast never meets a missing key.
            int alive = 0;
            foreach (JToken pt in arr)
                if ((bool)pt["alive"]) alive++;
            j["alivePlayers"] = alive;
        }

        /// <summary>
        /// Describes one minigame player. Fields that need SimpleModPlayer are added only after the
        /// type check, so other character types get the shorter form.
        /// </summary>
        static JObject MinigamePlayer(CharacterBase cb, MinigameController mg,
            SimpleModPlayerSettings ps, bool team, PlaytestFeed feed)
        {
            var gp = cb.GamePlayer;
            var p = new JObject
            {
                ["index"] = (int)gp.GlobalID,
                ["name"] = gp.Name,
                ["isAI"] = gp.IsAI,
            };
            // The team id is included only in team mode and only when the player has a team.
            if (team && gp.GameTeam != null) p["team"] = (int)gp.GameTeam.TeamID;

            p["alive"] = !cb.IsDead;

            var smp = cb as SimpleModPlayer;
            // Health appears only when the player actually uses health. This is why per-player
            // health is absent when useHealth is off.
            if (smp != null && smp.UsingHealth)
            {
                p["health"] = (int)smp.CurHealth;
                p["maxHealth"] = (int)smp.MaxHealth;
            }
            p["score"] = (int)cb.Score;

            Vector3 pos = cb.transform.position;
            p["position"] = new JObject
            {
                ["x"] = Math.Round(pos.x, 2),
                ["y"] = Math.Round(pos.y, 2),
                ["z"] = Math.Round(pos.z, 2),
            };

            // The death count comes from the feed's own tally, keyed by the player's global id,
            // not from the game.
            p["deaths"] = feed.Deaths(gp.GlobalID);

            // A character that is not a SimpleModPlayer ends here, without finish, stun, respawn
            // or item fields.
            if (smp == null) return p;

            if (smp.HasFinished)
            {
                p["finished"] = true;
                // int.MaxValue marks "no placement". Other values are zero-based and shown
                // one-based, so 0 becomes 1.
                if (smp.Placement != int.MaxValue) p["placement"] = smp.Placement + 1;
            }
            if (smp.Stunned) p["stunned"] = true;
            if (smp.IsInulnerable) p["invulnerable"] = true;

            // Respawn countdown: m_lastDeathTime is stamped at death; the
            // countdown is reported only while the round is being played.
            if (cb.IsDead && ps != null && ps.respawnEnabled && mg.State == MinigameControllerState.Playing)
            {
                // The countdown is respawnTime minus the time since death. With respawnTime 3, a
                // death at 10.0 and now 11.5, it shows 1.5; once the countdown is overdue it shows
                // 0.
                if (GameReflection.FindField(typeof(SimpleModPlayer), "m_lastDeathTime")?.GetValue(smp) is float dt)
                    p["respawnIn"] = Math.Round(Math.Max(0f, ps.respawnTime - (Time.time - dt)), 1);
            }

            // The player who last damaged this one, if any.
            var lastDamaged = smp.LastSourceOfPlayerDamage;
            if (lastDamaged != null && lastDamaged.GamePlayer != null)
                p["lastDamagedBy"] = (int)lastDamaged.GamePlayer.GlobalID;

            // Held item stack: the count as found, and the top item.
            var held = GameReflection.FindField(typeof(SimpleModPlayer), "m_filoHeldItemStack")?.GetValue(smp) as IList;
            // The last list element is treated as the top of the stack. An empty or unreadable
            // stack leaves all held-item keys out.
            if (held != null && held.Count > 0)
            {
                p["heldItemCount"] = held.Count;
                if (held[held.Count - 1] is ModItem top && top != null)
                {
                    p["heldItem"] = top.name;
                    p["heldItemType"] = top.ItemType.ToString();
                }
            }

            return p;
        }

        // The round's standings: rank 1 is first place (highest minigame
        // score), every player sharing a score shares a rank. Results are
        // sorted by rank; "winners" lists the rank-1 names.
        public static JObject MinigameResults(MinigameController mg)
        {
            var m = new JObject();
            // With no controller or no players the object is empty. A finished round then adds no
            // results or winners to the minigame block.
            if (mg == null || mg.players == null) return m;

            var players = new List<CharacterBase>();
            foreach (var p in mg.players)
                if (p != null && p.GamePlayer != null) players.Add(p);

            var results = new List<JObject>();
            var winners = new JArray();
            foreach (var p in players)
            {
                // Rank is 1 plus the number of players with a strictly higher MinigameScore.
                // Scores 5, 5 and 3 give ranks 1, 1 and 3, and both players on 5 are listed as
                // winners. The reported "score" comes from CharacterBase.Score, not MinigameScore.
                int rank = 1;
                foreach (var other in players)
                    if (other.GamePlayer.MinigameScore > p.GamePlayer.MinigameScore) rank++;

                results.Add(new JObject
                {
                    ["rank"] = rank,
                    ["index"] = (int)p.GamePlayer.GlobalID,
                    ["name"] = p.GamePlayer.Name,
                    ["score"] = (int)p.Score,
                });
                if (rank == 1) winners.Add(p.GamePlayer.Name);
            }
            // List.Sort is not stable, so players sharing a rank may appear in any order among
            // themselves.
            results.Sort((a, b) => ((int)a["rank"]).CompareTo((int)b["rank"]));
            m["results"] = new JArray(results.ToArray());
            m["winners"] = winners;
            return m;
        }

        static void ReadBoard(JObject j, PlaytestFeed feed)
        {
            var board = GameManager.Board;
            // A missing controller or player list is reported inside the "board" object, and
            // "players" is still written as an empty array.
            if (board == null || board.BoardPlayers == null)
            {
                j["board"] = new JObject
                {
                    ["supported"] = false,
                    ["reason"] = "the board controller does not exist yet (the play scene is still loading); retry in a moment",
                };
                j["players"] = new JArray();
                return;
            }

            var b = new JObject
            {
                ["supported"] = true,
                ["state"] = board.BoardState.ToString(),
                ["turn"] = board.CurTurnNum,
                // Tells the reader that "keys" below comes from BoardPlayer.Gold.
                ["keysAre"] = "BoardPlayer.Gold",
            };
            var cur = board.CurPlayer;
            // currentPlayer is left out when there is no current player or it has no GamePlayer.
            if (cur != null && cur.GamePlayer != null)
                b["currentPlayer"] = (int)cur.GamePlayer.GlobalID;
            j["board"] = b;

            bool teamMode = GameManager.PlayingTeamMode;
            var arr = new JArray();
            // The foreach casts each entry to BoardPlayer; null entries and entries without a
            // GamePlayer are skipped.
            foreach (BoardPlayer raw in board.BoardPlayers)
            {
                if (raw == null || raw.GamePlayer == null) continue;
                GamePlayer gp = raw.GamePlayer;
                var p = new JObject
                {
                    ["index"] = (int)gp.GlobalID,
                    ["name"] = gp.Name,
                    ["isAI"] = gp.IsAI,
                };
                if (teamMode && gp.GameTeam != null) p["team"] = (int)gp.GameTeam.TeamID;

                // Health lives on the BoardActor.
                p["health"] = (int)raw.ServerHealth;
                p["maxHealth"] = (int)raw.maxHealth;

                // Gold is reported as keys; GoalScore as trophies.
                p["keys"] = raw.Gold;
                p["trophies"] = raw.GoalScore;

                BoardNode node = raw.CurrentNode;
                // The space id is reported only while the player stands on a node; "state" is
                // always written.
                if (node != null) p["space"] = node.NodeID;
                p["state"] = raw.PlayerState.ToString();

                Vector3 pos = raw.transform.position;
                p["position"] = new JObject
                {
                    ["x"] = Math.Round(pos.x, 2),
                    ["y"] = Math.Round(pos.y, 2),
                    ["z"] = Math.Round(pos.z, 2),
                };
                arr.Add(p);
            }
            j["players"] = arr;
        }
    }
}
