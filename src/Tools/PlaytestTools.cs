using System;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using PummelPartyMcp.Hooks;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Playtesting tools. The MCP drives the game's own play mode: validate_mod, start_playtest
    /// (sets the toolbar's player count and AI-only toggle, and enters play mode;
    /// like the Play button it saves the loaded mod's files before play mode starts), and
    /// stop_playtest (pressing Stop). The plugin sends no input to the game, so a human can play at the same time.
    /// </summary>
    internal static class PlaytestTools
    {
        /// <summary>The game's save pipeline can take a long while on a large mod.</summary>
        public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Stop waits only for the scene to switch back, because stopping saves nothing.
        /// </summary>
        public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

        /// <param name="info">Plugin identity (the session), for get_playtest_events.</param>
        public static void Register(ToolRegistry registry, EditServices services, PluginRuntimeInfo info)
        {
            registry.Register(ToolDefinition.Read("validate_mod",
                ctx => ctx.OnMainThread(ValidateMod)));

            registry.Register(ToolDefinition.Read("get_playtest_state",
                ctx => ctx.OnMainThread(() => PlaytestState(services))));

            // Read, but does not require the editor: the feed's events are read directly.
            registry.Register(ToolDefinition.Read("get_playtest_events",
                ctx => PlaytestEvents(ctx, services.Feed, info)));

            // Leaving out aiOnly, or passing null, keeps the toolbar's current toggle (resolved in
            // Start). Only an explicit value changes it.
            registry.Register(ToolDefinition.Write("start_playtest", WriteGuard.OpenMod(false),
                ctx => new StartArgs
                {
                    Players = PlaytestOptions.ParsePlayers(ctx.Params["players"]),
                    AiOnly = ctx.Params["aiOnly"] == null || ctx.Params["aiOnly"].Type == JTokenType.Null
                        ? (bool?)null
                        : ctx.GetBool("aiOnly", false),
                    ValidateFirst = ctx.GetBool("validateFirst", true),
                },
                inv => Start(inv, services),
                timeout: StartTimeout));

            // This tool takes no arguments, so there is no args factory.
            registry.Register(ToolDefinition.Write("stop_playtest", WriteGuard.OpenMod(true),
                null,
                inv => Stop(inv, services),
                timeout: StopTimeout));
        }

        /// <summary>
        /// The play-mode snapshot. Observes before reading, so when the game has returned to edit mode on its own
        /// the playtest is recorded as ended rather than lingering as running.
        /// </summary>
        private static JObject PlaytestState(EditServices services)
        {
            var editor = EditorAccess.EditorOrNull();
            // The gate is checked before Observe, so a refused call records nothing.
            var error = PlaytestGate.CheckRunning(PlaytestAccess.StateOf(editor));
            if (error != null)
            {
                throw error;
            }

            services.Observe();
            return PlaytestStateReader.Read(editor, services.Feed);
        }

        /// <summary>
        /// Structured playtest events from the feed: at most max entries after sinceId.
        /// </summary>
        private static JObject PlaytestEvents(ToolContext ctx, PlaytestFeed feed, PluginRuntimeInfo info)
        {
            // max defaults to 100 and must be between 1 and 500.
            var max = ctx.GetInt("max", 100, 1, 500);
            // sinceId is optional. When it is given it must be between 0 and long.MaxValue.
            long? since = ctx.GetLong("sinceId", 0, long.MaxValue);
            return PlaytestEventJson.Result(feed, max, since, PlaytestHooks.LogicEvents, info?.SessionId);
        }

        private static JObject ValidateMod()
        {
            var editor = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(editor);
            PlaytestAccess.RequireEditMode(editor, "validate_mod");

            var run = PlaytestAccess.Validate(editor);
            var issues = run.Issues;
            var summary = ValidationReport.Summary(issues);
            // validator-valid does not mean playable: a valid BoardSpace mod still gets
            // canPlaytest false.
            var valid = (bool)summary["valid"];
            var playable = mod.ModType != PummelModType.BoardSpace;

            var result = new JObject
            {
                ["mod"] = EditorAccess.ModName(mod),
                ["modType"] = mod.ModType.ToString(),
                ["valid"] = valid,
                ["canPlaytest"] = valid && playable,
                ["canPublishPerValidator"] = valid,
            };
            
            // "valid" is skipped because it is already set above. Every other summary field is
            // copied as it is.
            foreach (var part in summary.Properties())
            {
                if (part.Name != "valid")
                {
                    result[part.Name] = part.Value;
                }
            }

            result["validators"] = new JArray(run.Validators.ToArray());

            if (!playable)
            {
                result["canPlaytestReason"] = "BoardSpace mods have no playtest (the editor would hide itself without opening a scene); start_playtest refuses them";
            }

            // The prefab note takes priority. Only one note is ever set, so the first-validation
            // note is hidden while a prefab is open.
            if (editor.CurrentPrefab != null)
            {
                result["note"] = "a prefab ('" + editor.CurrentPrefab.name + "') is being edited, so the scene is hidden and the validator does not see scene objects; "
                    + "the Play button leaves the prefab first. Call close_prefab for a meaningful result.";
            }
            else if (run.ValidatorListCreatedNow)
            {
                result["note"] = "this was the session's first validation: the editor built its validator list now (as on its own first Validate)";
            }

            return result;
        }

        /// <summary>
        /// Selects the toolbar's player count and AI-only toggle, then enters play mode: like pressing Play, the editor saves the loaded mod's
        /// files and enters play mode. The options are applied just before the state change. The sequence is PummelPartyMcp.Core.PlaytestFlow;
        /// completion is observed by a poller. The handler waits at most start_playtest's timeout (60 s), long enough for
        /// a heavy mod's save.
        /// </summary>
        private static void Start(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<StartArgs>();
            var ed = EditorAccess.RequireEditor();
            // Starting a playtest saves the mod's files: refuse while a pending mod lifecycle change has not finished.
            ModTools.RefuseIfLifecyclePendingPublic();
            var mod = ed.CurrentMod;
            var dialog = EditorPopupManager.CurrentPopup;
            // The checks below run in this order, and the first failure throws before any state or
            // file is touched.
            if (dialog != null)
            {
                throw new RpcException("INVALID_STATE", "an editor dialog is open ('" + dialog.GetTitle() + "'); close it first");
            }

            if (ed.CurrentPrefab != null)
            {
                // Play would leave the prefab first and save it; refuse so the prefab is closed deliberately.
                throw new RpcException("INVALID_STATE", "a prefab ('" + ed.CurrentPrefab.name + "') is being edited; the Play button would save it and return to the scene. Call close_prefab first (or use Return to Hierarchy in the editor)");
            }

            if (mod.ModType == PummelModType.BoardSpace)
            {
                throw new RpcException("INVALID_STATE", "BoardSpace mods cannot be playtested: the editor has no play scene for them (it would hide itself and stay in EnteringPlayMode)");
            }

            if (WorkshopController.Instance == null)
            {
                throw RpcException.Internal("the WorkshopController is not available");
            }

            if (WorkshopController.CurrentBackgroundLoadMod != null)
            {
                throw new RpcException("INVALID_STATE", "Subscribed mods are being installed in the background. "
                    + "Please wait... (the Play button is disabled); retry in a few seconds");
            }

            // Play is also un-pressable for a short while after a background load; report it instead of
            // silently dropping the request.
            var toolbar = PlaytestAccess.Toolbar(ed);
            // A positive timer means Play is still disabled after a background load.
            if (PlaytestAccess.BackgroundLoadTimer(toolbar) > 0f)
            {
                throw new RpcException("INVALID_STATE",
                    "Subscribed mods were being installed in the background (the Play button is disabled for 1 s afterwards); retry shortly");
            }

            if (WorkshopController.CurrentActiveMod == null)
            {
                throw new RpcException("INVALID_STATE", "the game has no active mod (WorkshopController.CurrentActiveMod is null); reopen the mod");
            }

            // The same check the editor's Validate button runs: run it before starting so a broken mod is not started.
            // Errors block unless validateFirst is false.
            var run = PlaytestAccess.Validate(ed);
            var issues = run.Issues;
            var validation = ValidationReport.Summary(issues);
            if (args.ValidateFirst && !(bool)validation["valid"])
            {
                throw new RpcException("INVALID_STATE",
                    "the mod does not pass the editor's validator (" + ValidationReport.ErrorSummary(issues, 5)
                    + "); nothing was changed. Fix the errors (see validate_mod), or pass validateFirst: false to play anyway like the validator popup's \"Run With Errors\"",
                    new JObject { ["validation"] = validation });
            }

            PlaytestFlow flow;
            // An explicit players argument overrides the toolbar. An out-of-range index falls back
            // to 2, so Labels[playerChoice] below cannot go out of range.
            var playerChoice = args.Players ?? PlaytestAccess.PlayerChoice(toolbar);
            if (playerChoice < 0 || playerChoice >= PlaytestOptions.Labels.Length)
            {
                playerChoice = PlaytestOptions.DefaultChoice;
            }

            var aiOnly = args.AiOnly ?? PlaytestAccess.AiOnly(toolbar);
            var modName = EditorAccess.ModName(mod);
            var log = services.Log;
            // This action runs later, from the flow. Every value it uses is captured now, so a
            // toolbar change in the meantime is overwritten by these choices.
            flow = PlaytestFlow.ForStart(new PlaytestHost(mod, () =>
            {
                PlaytestAccess.ApplyToolbarChoices(toolbar, playerChoice, aiOnly);
                // Report the start now: the save this fires can raise OnUnsavedChanges, which is delivered to the main
                // thread after this tick and would wrongly look like the user editing (flipping Dirty to true).
                services.Playtest.MarkPluginStart();
                log.Info(string.Format(
                    "start_playtest: entering play mode for '{0}' ({1}, aiOnly {2}); the editor saves the mod now",
                    modName, PlaytestOptions.Labels[playerChoice], aiOnly));
                ed.SetEditorState(EditorState.EnterPlayMode);
                if (ed.State == EditorState.EditMode)
                {
                    // The editor stayed in edit mode, so the start will not be reported: retract the mark.
                    services.Playtest.CancelPluginStart();
                }
            }), inv.Completion, outcome =>
            {
                // Built only once the flow reports completion, after the editor has reached play
                // mode.
                var result = new JObject
                {
                    ["playing"] = true,
                    ["saved"] = true,
                    ["state"] = outcome.FinalState.ToString(),
                    ["mod"] = modName,
                    ["modType"] = mod.ModType.ToString(),
                };
                foreach (var part in PlaytestOptions.ToJson(PlaytestOptions.Describe(playerChoice), aiOnly).Properties())
                {
                    result[part.Name] = part.Value;
                }
                result["validated"] = args.ValidateFirst;
                result["validation"] = validation;
                // Rounded to one decimal, so 3.46 s is reported as 3.5.
                result["secondsToPlayMode"] = Math.Round(outcome.Elapsed.TotalSeconds, 1);
                // Without a save report, prefabsVerified and prefabWarnings are left out.
                if (outcome.SaveReport != null)
                {
                    result["prefabsVerified"] = outcome.SaveReport.Verified;
                    // Warnings are flattened to "prefabName: warning". The key is only added when
                    // there is at least one.
                    var warnings = new JArray(System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.SelectMany(outcome.SaveReport.Outcomes, o => System.Linq.Enumerable.Select(o.Warnings, w => (JToken)(o.Name + ": " + w)))));
                    if (warnings.Count > 0)
                    {
                        result["prefabWarnings"] = warnings;
                    }
                }
                result["note"] = "Entering play mode saved the mod's files (PummelMod.Save: Meta.json, WorkshopItem.json, "
                    + "MainScene.scene, ModSettings.json, Lighting/PostProcessing, the minigame definition or map details, asset .pmeta files and every .pfab/.pmat; "
                    + "the prefab files were dry-run before and verified after the save like save_mod (prefabsVerified); no Preview.jpg; the dirty flag and get_status.hasUnsavedEdits are unchanged). "
                    + (aiOnly ? "AI Only: every player is an AI, the rounds run by themselves. " : "Player 1 is controlled from the keyboard/gamepad by a human; the plugin sends no input. ")
                    + "Edit tools refuse until stop_playtest; observe with get_status, get_log and screenshot.";
                return result;
            });
            // Set before flow.Start so that the check runs at the moment of the save. A throw from
            // RequireModSavable happens before any file is written.
            flow.SaveProtection = new PrefabSaveProtection(() =>
            {
                // Entering play mode saves the mod: check at the moment of the save that its files can be written.
                AssetAccess.RequireModSavable(mod, false, "start_playtest (entering play mode saves the mod)");
                var folder = AssetAccess.AssetsFolderOf(mod);
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    PrefabAccess.SavedPrefabs(mod), p => PrefabAccess.Prepare(p, folder)));
            });
            // Start returns true when it finished at once. Otherwise the poller ticks the flow
            // until it completes or the timeout expires.
            if (!flow.Start())
            {
                services.Poller.Add(flow.Tick);
            }
        }

        private static void Stop(WriteInvocation inv, EditServices services)
        {
            var mod = EditorAccess.RequireEditor().CurrentMod;
            var clock = services.Playtest;
            var log = services.Log;

            // Stop has no options to apply, so there is no action.
            var host = new PlaytestHost(mod, null);
            // Logged only when a real play mode is being left. No-op stops stay quiet.
            if (host.State == PlayState.PlayMode)
            {
                log.Info("stop_playtest: pressing Stop for '" + EditorAccess.ModName(mod) + "'");
            }

            var flow = PlaytestFlow.ForStop(host, inv.Completion, outcome =>
            {
                // Observe first, so the clock records the end before PlaySeconds is read below.
                services.Observe();
                var result = new JObject
                {
                    ["stopped"] = true,
                    ["alreadyStopped"] = outcome.AlreadyStopped,
                    ["state"] = outcome.FinalState.ToString(),
                };
                if (outcome.AlreadyStopping)
                {
                    result["alreadyStopping"] = true;
                }
                // Timings are reported only when this call actually stopped a playtest.
                if (!outcome.AlreadyStopped)
                {
                    double? playSeconds = clock.PlaySeconds(DateTime.UtcNow);
                    // null when the clock has no play time to measure.
                    result["playedSeconds"] = playSeconds.HasValue ? new JValue(playSeconds.Value) : JValue.CreateNull();
                    result["secondsToEditMode"] = Math.Round(outcome.Elapsed.TotalSeconds, 1);
                }
                result["note"] = outcome.AlreadyStopped
                    ? "no playtest was running; nothing was changed"
                    : "back in edit mode: the edit-time scene was restored as it was before Play (the playtest ran on a "
                        + "separate copy loaded from the saved files; nothing was saved when stopping)";
                return result;
            });
            if (!flow.Start())
            {
                services.Poller.Add(flow.Tick);
            }
        }

        /// <summary>
        /// The play-mode snapshot (state, elapsed play time, selected toolbar options) for get_status (may be missing the
        /// toolbar options); null if the editor is gone.
        /// </summary>
        internal static JObject StatusJson(EditorSystem ed, EditServices services)
        {
            if (ed == null)
            {
                return null;
            }

            // services may be null. The clock and feed parts are then left out, and the state is
            // still reported.
            var clock = services?.Playtest;
            var state = PlaytestAccess.StateOf(ed);
            var now = DateTime.UtcNow;
            var json = new JObject
            {
                ["state"] = state.ToString(),
                ["running"] = state != PlayState.Editing,
            };
            if (clock != null)
            {
                json["startedAt"] = Iso(clock.StartedAt);
                json["playModeSince"] = Iso(clock.PlayModeSince);
                json["endedAt"] = Iso(clock.EndedAt);
                var seconds = clock.PlaySeconds(now);
                json["playSeconds"] = seconds.HasValue ? new JValue(seconds.Value) : JValue.CreateNull();
                // StartedByPlugin counts only when a start has been recorded.
                json["startedByPlugin"] = clock.StartedAt.HasValue && clock.StartedByPlugin;
            }

            // The toolbar lookup throws RpcException when the toolbar is unavailable. That only
            // drops the options from the status.
            try
            {
                var toolbar = PlaytestAccess.Toolbar(ed);
                var choice = PlaytestAccess.PlayerChoice(toolbar);
                // Unlike Start, an out-of-range choice is omitted here instead of replaced by a
                // default.
                if (choice >= 0 && choice < PlaytestOptions.Labels.Length)
                {
                    foreach (var part in PlaytestOptions.ToJson(PlaytestOptions.Describe(choice), PlaytestAccess.AiOnly(toolbar)).Properties())
                    {
                        json[part.Name] = part.Value;
                    }
                }
            }
            catch (RpcException)
            {
                // The toolbar is not available; report the rest of the status without options.
            }

            // The observation buffer (full JSON via get_playtest_events): how many game events landed in this session and
            // how many players are alive right now.
            var feed = services?.Feed;
            if (feed != null)
            {
                var alive = feed.AlivePlayers;
                json["eventCount"] = feed.EventCount;
                json["lastEventId"] = feed.LastEventId;
                // Cast to long for the JSON value. The value is null while the feed does not know
                // the count.
                json["alivePlayers"] = alive.HasValue ? new JValue((long)alive.Value) : JValue.CreateNull();
            }

            // Live fields are added last, so they replace any same-named key written above.
            if (state != PlayState.Editing)
            {
                foreach (var part in PlaytestAccess.LiveInfo().Properties())
                {
                    json[part.Name] = part.Value;
                }
            }

            return json;
        }

        private static JToken Iso(DateTime? t)
        {
            // "Z" is appended without converting, so the value must already be UTC. Millisecond
            // precision, invariant culture.
            return t.HasValue ? new JValue(t.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)) : JValue.CreateNull();
        }

        private sealed class StartArgs
        {
            public int? Players;
            public bool? AiOnly;
            /// <summary>
            /// The default matches the validateFirst default of true used in Register.
            /// </summary>
            public bool ValidateFirst = true;
        }
    }
}
