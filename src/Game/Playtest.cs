/*
 * Connects playtest tooling to the game's mod editor. PlaytestAccess reads and writes private
 * editor and toolbar fields by name through GameReflection, maps editor state, runs the editor's
 * validator pipeline and performs the stop-button sequence. PlaytestHost uses those helpers to
 * implement IPlaytestHost for the one mod captured when it is built, checking on demand that the
 * open editor still holds that mod. PlaytestLogicRecorder is handed mod-logic trigger firings and
 * action executions and writes them into the static PlaytestFeed, so nothing is recorded until
 * Feed is assigned. Repeated firings are collapsed by per-firing keys before they reach the feed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using UnityEngine;
using ZP.Net;

namespace PummelPartyMcp.Game
{
    // ------------------------------------------------------------------
    // Shared access to in-game machinery reached through reflection: the
    // editor's toolbar widget and its test-player settings, the validator
    // pipeline, and the editor's stop-button handling.

    internal static class PlaytestAccess
    {
        /// <summary>
        /// A null editor yields Closed, and any editor state other than the four listed ones is
        /// reported as EnteringPlayMode.
        /// </summary>
        public static PlayState StateOf(EditorSystem ed)
        {
            if (ed == null) return PlayState.Closed;
            switch (ed.State)
            {
                case EditorState.EditMode: return PlayState.Editing;
                case EditorState.EnterPlayMode: return PlayState.EnteringPlayMode;
                case EditorState.InPlayMode: return PlayState.PlayMode;
                case EditorState.ExitPlayMode: return PlayState.ExitingPlayMode;
                default: return PlayState.EnteringPlayMode;
            }
        }

        /// <summary>
        /// Callers must pass a non-null editor, since State is read without a check. The error text
        /// lists the read-only tools that are still usable during a playtest.
        /// </summary>
        public static void RequireEditMode(EditorSystem ed, string tool)
        {
            if (ed.State != EditorState.EditMode)
                throw new RpcException("INVALID_STATE",
                    "a playtest is running (editor state " + ed.State + "): " + tool
                    + " is only available in edit mode, because during a playtest references resolve "
                    + "against the playtest's runtime copy of the mod; use get_playtest_state, "
                    + "get_playtest_events, get_status, get_log, screenshot or get_hierarchy "
                    + "(edit-time scene), or stop_playtest first");
        }

        public static ToolbarWidget Toolbar(EditorSystem ed)
        {
            // The field is read by name, and the `as` cast turns a missing or wrong-typed value
            // into null, which is then raised as an internal error.
            var tb = GameReflection.RequireField(typeof(EditorSystem), "m_toolbarWidget").GetValue(ed)
                     as ToolbarWidget;
            if (tb == null) throw RpcException.Internal("the editor has no toolbar widget");
            return tb;
        }

        /// <summary>
        /// These readers unbox directly, so a field holding some other type throws
        /// InvalidCastException instead of returning a default.
        /// </summary>
        public static int PlayerChoice(ToolbarWidget tb)
        {
            return (int)GameReflection.RequireField(typeof(ToolbarWidget), "m_playerCountChoice").GetValue(tb);
        }

        public static bool AiOnly(ToolbarWidget tb)
        {
            return (bool)GameReflection.RequireField(typeof(ToolbarWidget), "m_aiOnly").GetValue(tb);
        }

        public static float BackgroundLoadTimer(ToolbarWidget tb)
        {
            return (float)GameReflection.RequireField(typeof(ToolbarWidget), "m_backgroundModLoadTimer").GetValue(tb);
        }

        public static string[] PlayerLabels(ToolbarWidget tb)
        {
            // Unlike the unboxing readers above, this one returns null rather than throwing when
            // the field is not a string array.
            return GameReflection.RequireField(typeof(ToolbarWidget), "m_playerCount").GetValue(tb) as string[];
        }

        public static void ApplyToolbarChoices(ToolbarWidget tb, int choice, bool aiOnly)
        {
            // The options derived from the choice supply the team mode, test-player count and team
            // composition that are copied into GameManager's statics below.
            var opts = PlaytestOptions.Describe(choice);
            int previous = PlayerChoice(tb);
            GameReflection.RequireField(typeof(ToolbarWidget), "m_playerCountChoice").SetValue(tb, choice);
            // The stored preference is written only when the choice actually changes.
            if (previous != choice)
                PlayerPrefs.SetInt("ModEditorPlayerCountChoice", choice);
            GameReflection.RequireField(typeof(ToolbarWidget), "m_aiOnly").SetValue(tb, aiOnly);
            // The toolbar fields and GameManager's static test settings are both updated, so the
            // two stay in step.
            GameManager.TeamMode = opts.TeamMode;
            GameManager.NumTestPlayers = opts.NumTestPlayers;
            if (opts.TeamComposition != null)
                GameManager.TestPlayersTeamComposition = (int[])opts.TeamComposition.Clone();
            GameManager.AIOnlyTest = aiOnly;
        }

        // What the editor's stop button does.
        public static void PressStop()
        {
            // The time scale is restored first because a paused playtest runs at zero, which
            // LiveInfo reports as paused. The disconnect is then tagged as a stop-button press
            // before it is triggered.
            Time.timeScale = 1.0f;
            GameManager.disconnectUserEvent = DisconnectUserEventType.StopButtonPressed;
            NetSystem.OnDisconnect(NetworkDisconnectReason.None);
        }

        public sealed class ValidationRun
        {
            /// <summary>
            /// True when the static validator list was still null before this run, meaning
            /// ValidateCurrentMod built it during this call.
            /// </summary>
            public bool ValidatorListCreatedNow;
            public List<ValidationIssue> Issues = new List<ValidationIssue>();
            // Names of the validators that actually ran - so an empty validator list (which
            // would also yield a vacuously "passing" run) cannot be mistaken for a pass.
            public List<string> Validators = new List<string>();
        }

        // Runs the editor's own validator pipeline.
        public static ValidationRun Validate(EditorSystem ed)
        {
            var run = new ValidationRun();
            var validatorsField = GameReflection.RequireField(typeof(ModValidationSystem), "m_validators");
            // The validator list is a static that the editor creates once and caches.
            // If it came out incomplete, ValidateCurrentMod still returns a result - with
            // zero issues - even though it ran no real checks. Detect and refuse instead.
            run.ValidatorListCreatedNow = validatorsField.GetValue(null) == null;
            ModValidationResult result;
            try
            {
                // Any exception from the editor is rewrapped as an internal RpcException carrying
                // the exception type name and message.
                result = ed.ValidateCurrentMod();
            }
            catch (Exception ex)
            {
                throw RpcException.Internal("the editor's mod validator threw " + ex.GetType().Name + ": " + ex.Message);
            }
            // A null result is taken to mean that no mod is open.
            if (result == null) throw new RpcException("NO_MOD_OPEN", "no mod is open in the editor");
            // The list is read after validation so it includes one created during this call. If it
            // is null or not an IList, Validators stays empty and the error reports "empty".
            var validators = validatorsField.GetValue(null) as System.Collections.IList;
            if (validators != null)
                foreach (var item in validators)
                    if (item != null) run.Validators.Add(item.GetType().Name);
            // The two validators are the bulk of the checks; if either is absent the run is
            // incomplete.
            if (!run.Validators.Contains("ModMinigameValidator")
                || !run.Validators.Contains("ModBoardValidator"))
                throw RpcException.Internal(
                    "the editor's validator list is incomplete (" + (run.Validators.Count == 0
                        ? "empty" : string.Join(", ", run.Validators.ToArray()))
                    + "); its one-time type scan probably failed. The editor's own Validate / Play "
                    + "/ Publish checks use the same list in this session; restart the game");
            // Issues come out in this order: errors, then warnings, then information.
            Add(run.Issues, result.Errors, "Error");
            Add(run.Issues, result.Warnings, "Warning");
            Add(run.Issues, result.Info, "Information");
            return run;
        }

        private static void Add(List<ValidationIssue> into, List<ModIssueInfo> from, string severity)
        {
            // A null list is skipped, and null entries inside a list are skipped as well.
            if (from == null) return;
            foreach (var i in from)
            {
                if (i == null) continue;
                into.Add(new ValidationIssue
                {
                    Severity = (i.Severity.ToString() ?? severity),
                    Title = i.Title,
                    Description = i.Description,
                    HelpLink = i.HelpLink,
                    Fixable = i.HasFixAction(),
                });
            }
        }

        // The minigame/board state and the pause flag, for the poll path.
        public static JObject LiveInfo()
        {
            // A time scale of zero or below counts as paused.
            var o = new JObject { ["paused"] = Time.timeScale <= 0.0f };
            var mg = GameManager.Minigame;
            if (mg != null)
            {
                var m = new JObject { ["state"] = mg.State.ToString(), ["rounds"] = mg.rounds };
                // FindField is used rather than RequireField, so a missing private round field
                // only omits "round". The stored value is zero-based and is reported plus one, so
                // 0 becomes 1.
                var roundField = GameReflection.FindField(typeof(MinigameController), "round");
                var rv = roundField?.GetValue(mg);
                if (rv is int ri) m["round"] = ri + 1;
                o["minigame"] = m;
            }
            var board = GameManager.Board;
            // Either section may be absent; with no minigame and no board the result holds only
            // "paused".
            if (board != null)
                o["board"] = new JObject { ["state"] = board.BoardState.ToString() };
            return o;
        }
    }

    // ------------------------------------------------------------------
    // Starting/stopping a playtest of the open mod, via IPlaytestHost

    internal sealed class PlaytestHost : IPlaytestHost
    {
        /// <summary>
        /// The mod is fixed at construction, and CheckSameMod compares the editor's current mod
        /// against it by reference.
        /// </summary>
        private readonly PummelMod m_mod;
        private readonly Action m_enter;

        public PlaytestHost(PummelMod mod, Action enter)
        {
            m_mod = mod;
            m_enter = enter;
        }

        /// <summary>
        /// The state is looked up fresh on every read, so a closed editor shows as Closed.
        /// </summary>
        public PlayState State { get { return PlaytestAccess.StateOf(EditorAccess.EditorOrNull()); } }

        public RpcException CheckSameMod()
        {
            var ed = EditorAccess.EditorOrNull();
            if (ed == null) return new RpcException("EDITOR_NOT_OPEN", "the mod editor was closed");
            // Returns an error instead of throwing. A null captured mod always fails this check,
            // even when the editor has no mod open.
            if (ed.CurrentMod != m_mod || m_mod == null)
                return new RpcException("INVALID_STATE", "the open mod changed (closed or switched)");
            return null;
        }

        public void EnterPlayMode()
        {
            // The start action comes from whoever built the host. Without one, entering play mode
            // is an internal error.
            if (m_enter == null) throw RpcException.Internal("no start action");
            m_enter();
        }

        public void PressStop() { PlaytestAccess.PressStop(); }

        // True once the editor is back in edit mode with its edit-time scene in place.
        public bool EditSceneRestored()
        {
            var ed = EditorAccess.EditorOrNull();
            // Edit mode alone is not enough: the hierarchy root must exist and be active, or, if
            // it is inactive, a prefab must be set as CurrentPrefab.
            return ed != null && ed.State == EditorState.EditMode
                && ed.m_hierarchyRoot != null
                && (ed.m_hierarchyRoot.gameObject.activeSelf || ed.CurrentPrefab != null);
        }
    }

    // ------------------------------------------------------------------
    // Behavior events: records mod-logic trigger firings and action
    // executions into the playtest feed.

    internal static class PlaytestLogicRecorder
    {
        /// <summary>
        /// Recording is off while this is null. Each handler copies it into a local once and uses
        /// that copy throughout.
        /// </summary>
        public static PlaytestFeed Feed;
        /// <summary>
        /// If the private owner field cannot be found, this is null. Owners then read as null, so
        /// object details are omitted, slots show as "#n" and IdOf gives 0.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_owner =
            typeof(ModSystem.Logic.ModLogicTrigger).GetField("m_owner",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// These tables are built once from the enums. Name falls back to the numeric value for any
        /// number not present.
        /// </summary>
        private static readonly Dictionary<int, string> s_actionNames =
            Names(typeof(ModSystem.Logic.ModActionType));
        private static readonly Dictionary<int, string> s_eventNames =
            Names(typeof(ModSystem.Logic.ModEventType));
        private static readonly Dictionary<int, string> s_triggerNames =
            Names(typeof(ModSystem.Logic.ModTriggerType));

        private static Dictionary<int, string> Names(Type enumType)
        {
            var d = new Dictionary<int, string>();
            // When two enum names share a value, the later one overwrites the earlier.
            foreach (var v in Enum.GetValues(enumType)) d[(int)v] = v.ToString();
            return d;
        }

        private static string Name(Dictionary<int, string> table, int value)
        {
            string s; return table.TryGetValue(value, out s) ? s : value.ToString();
        }

        // Forgets the last recorded action, so the next one is never taken for a repeat.
        public static void Reset()
        {
            s_lastAction = null;
            s_lastEvent = null;
        }

        /// <summary>
        /// Unity objects use their instance ID, other objects use the runtime identity hash, and
        /// null gives 0.
        /// </summary>
        private static int IdOf(object o)
        {
            var u = o as UnityEngine.Object;
            return u != null ? u.GetInstanceID() : (o != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o) : 0);
        }

        public static void OnTrigger(ModSystem.Logic.ModLogicTrigger trigger,
                                     ModSystem.Logic.ModEvent modEvent)
        {
            var feed = Feed;
            if (feed == null || trigger == null || modEvent == null) return;
            // Duplicates of one logical firing share the owner and trigger slot, and
            // collapse into a single event.
            var owner = s_owner?.GetValue(trigger);
            // The low bit 1 marks trigger keys, while action keys end in binary 10, so the two
            // kinds never share a key. For example, owner ID 5 and index 2 give (5<<20)^(2<<4)^1 =
            // 5242913.
            long key = ((long)IdOf(owner) << 20) ^ ((long)trigger.LocalTriggerIndex << 4) ^ 1;
            var now = DateTime.UtcNow;
            int seq;
            // If the feed declines this key at this time, nothing is recorded. Otherwise it hands
            // out the sequence number that is passed to RecordLogic.
            if (!feed.TryBeginLogic(key, now, out seq)) return;
            var data = new JObject();
            var comp = owner as UnityEngine.Component;
            if (comp != null)
            {
                data["object"] = comp.gameObject.name;
                var t = comp.GetComponent<ModTransform>();
                // The GUID is added only when the owning object has a ModTransform.
                if (t != null) data["objectGuid"] = EditorAccess.GuidOf(t);
                data["component"] = comp.GetType().Name;
            }
            // e.g. "Triggers[1]", "OnHitActions", "OnUseTrigger" or
            // "playerSettings.hitTrigger".
            data["trigger"] = TriggerSlotName(owner, trigger.LocalTriggerIndex);
            data["triggerType"] = Name(s_triggerNames, (int)trigger.TriggerType);
            data["event"] = Name(s_eventNames, (int)modEvent.EventType);
            data["actions"] = trigger.Actions == null ? 0 : trigger.Actions.Length;
            data["seed"] = modEvent.Seed;
            SimpleModPlayer who;
            AddParties(data, modEvent, out who);
            // Player ID -1 and a null name are used when neither party is a player with a
            // GamePlayer.
            feed.RecordLogic("trigger_fired", now, who != null ? who.GamePlayer.GlobalID : -1,
                who?.GamePlayer.Name, data, seq);
        }

        // The script slot a trigger lives in, by owning script type and its
        // position in the serialized trigger array.
        private static string TriggerSlotName(object owner, int index)
        {
            // The slot name depends on the owner's runtime type name. A null owner maps to "" and
            // falls to the "#index" default.
            switch (owner == null ? "" : owner.GetType().Name)
            {
                case "ModLogic":
                    return "Triggers[" + index + "]";
                case "ModTrigger":
                    switch (index)
                    {
                        case 0: return "OnHitActions";
                        case 1: return "OnEnterActions";
                        case 2: return "OnStayActions";
                        case 3: return "OnExitActions";
                        default: return "#" + index;
                    }
                case "ModItem":
                    switch (index)
                    {
                        case 0: return "OnPickupTrigger";
                        case 1: return "OnDropTrigger";
                        case 2: return "OnUseTrigger";
                        case 3: return "OnWhileHeldTrigger";
                        default: return "#" + index;
                    }
                case "SimpleModPlayer":
                {
                    string slot;
                    // Index 3 has no name here, so it comes out as "playerSettings.#3".
                    switch (index)
                    {
                        case 0: slot = "hitTrigger"; break;
                        case 1: slot = "weaponHitTrigger"; break;
                        case 2: slot = "tickTrigger"; break;
                        case 4: slot = "onDeathTrigger"; break;
                        case 5: slot = "onRespawnTrigger"; break;
                        case 6: slot = "onFirstSpawnTrigger"; break;
                        case 7: slot = "onRoundEndTrigger"; break;
                        default: slot = "#" + index; break;
                    }
                    return "playerSettings." + slot;
                }
                default:
                    return "#" + index;
            }
        }

        /// <summary>
        /// These hold the last action and event pair across calls, and Reset clears both.
        /// </summary>
        private static ModSystem.Logic.ModAction s_lastAction;
        private static ModSystem.Logic.ModEvent s_lastEvent;

        public static void OnAction(ModSystem.Logic.ModAction action, ModSystem.Logic.ModEvent modEvent)
        {
            var feed = Feed;
            if (feed == null || action == null || modEvent == null) return;
            // The same action run again for the same event is recorded once.
            if (ReferenceEquals(action, s_lastAction) && ReferenceEquals(modEvent, s_lastEvent)) return;
            s_lastAction = action;
            s_lastEvent = modEvent;
            string type = Name(s_actionNames, (int)action.Type);
            // The cause is noted before the key check, so it is recorded even when the action
            // entry itself is later dropped as a duplicate.
            int cause = CauseKind(action.Type);
            if (cause != 0)
            {
                var parties = new JObject();
                SimpleModPlayer unused;
                AddParties(parties, modEvent, out unused);
                string description = type + " action";
                string receiver = (string)parties["receiver"], source = (string)parties["source"];
                if (receiver != null || source != null)
                    description += " [" + (receiver != null ? "receiver " + receiver : "")
                        + (receiver != null && source != null ? ", " : "")
                        + (source != null ? "source " + source : "") + "]";
                // Noted for the current frame, with the event's receiver and source.
                feed.NoteCauseAction(UnityEngine.Time.frameCount, cause, description);
            }
            // The source is not part of the key. For example, type 3, receiver ID 7 and index 1
            // give (3<<40)^(7<<8)^(1<<2)^2 = 3298534885126.
            long key = ((long)(int)action.Type << 40) ^ ((long)IdOf(modEvent.Receiver) << 8)
                       ^ ((long)modEvent.CurrentActionIndex << 2) ^ 2;
            var now = DateTime.UtcNow;
            int seq;
            if (!feed.TryBeginLogic(key, now, out seq)) return;
            var data = new JObject { ["action"] = type, ["index"] = modEvent.CurrentActionIndex, ["seed"] = modEvent.Seed };
            SimpleModPlayer who;
            AddParties(data, modEvent, out who);
            feed.RecordLogic("action_executed", now, who != null ? who.GamePlayer.GlobalID : -1,
                who?.GamePlayer.Name, data, seq);
        }

        // The kind of cause an action is noted as in the feed; 0 for actions
        // that are not noted.
        private static int CauseKind(ModSystem.Logic.ModActionType t)
        {
            // Any action type not listed returns 0, which makes OnAction skip noting a cause.
            switch (t)
            {
                case ModSystem.Logic.ModActionType.CreateEffect:
                case ModSystem.Logic.ModActionType.Spectate:
                case ModSystem.Logic.ModActionType.ShowMessage:
                case ModSystem.Logic.ModActionType.CreateMinimap:
                    return PlaytestFeed.KindHealth;
                case ModSystem.Logic.ModActionType.DropItem:
                case ModSystem.Logic.ModActionType.PlaySound:
                    return PlaytestFeed.KindScore;
                default:
                    return 0;
            }
        }

        private static void AddParties(JObject d, ModSystem.Logic.ModEvent e, out SimpleModPlayer who)
        {
            // The source is described first, so when both parties are players with a GamePlayer,
            // the source becomes `who`.
            who = null;
            var sourceName = Describe(e.Source, ref who);
            var receiverName = Describe(e.Receiver, ref who);
            if (sourceName != null) d["source"] = sourceName;
            if (receiverName != null) d["receiver"] = receiverName;
        }

        private static string Describe(ModSystem.Logic.IEventReceiver r, ref SimpleModPlayer who)
        {
            var p = r as SimpleModPlayer;
            if (p != null)
            {
                // Only the first player with a GamePlayer is kept. A player without one is
                // labelled just "player" and is never chosen.
                if (who == null && p.GamePlayer != null) who = p;
                return p.GamePlayer != null ? "player " + p.GamePlayer.GlobalID : "player";
            }
            var c = r as UnityEngine.Component;
            // A party that is neither a player nor a component yields null, and its key is left
            // out of the data.
            return c != null ? c.gameObject.name : null;
        }
    }
}
