using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 7: validation and playtests of the open mod, and the rules under them.</summary>
public class PlaytestTests
{
    /// <summary>A minigame with a player spawn and a Logic object whose Start trigger shows a message and hides a cube.</summary>
    private static string PlayableMod(TestHost h, string mod)
    {
        string brain = ActionTests.LogicObject(h, mod);
        string cube = (string)h.Ok("create_object", new { kind = "cube", name = "Door" })["guid"];
        h.Ok("create_object", new { kind = "playerSpawn" });
        h.Ok("add_trigger", new { guid = brain, type = "Start" });
        h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "ShowMessage", parameters = new { message = "go" } });
        h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "SetObjectActive", targets = new[] { cube } });
        h.Ok("add_action", new { scope = "playerSettings", trigger = "tickTrigger", type = "AddScore" });
        return cube;
    }

    private static JToken Start(TestHost h, object prms = null)
    {
        JToken started = h.Ok("start_playtest", prms ?? new { players = 2, aiOnly = true });
        h.Frames(90);
        return started;
    }

    private static int Saves(TestHost h)
        => h.Ok("get_log", new { max = 500 })["entries"].Count(e => (string)e["message"] == "Saved mod '" + (string)h.Ok("get_status")["modName"] + "'");

    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void ValidateReportsTheModsIssues()
    {
        using var h = TestHost.Start();
        string brain = ActionTests.LogicObject(h, "MCP_Validate");
        h.Ok("add_trigger", new { guid = brain });

        JToken run = h.Ok("validate_mod");
        Assert.False((bool)run["valid"]);
        Assert.False((bool)run["canPlaytest"]);
        Assert.Equal(new[] { "No player spawn", "Trigger without actions" }, run["issues"].Select(i => (string)i["title"]).ToArray());
        Assert.Equal(new[] { "ModMinigameValidator", "ModBoardValidator" }, run["validators"].Select(v => (string)v).ToArray());

        h.Ok("create_object", new { kind = "playerSpawn" });
        h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "Wait" });
        run = h.Ok("validate_mod");
        Assert.True((bool)run["valid"]);
        Assert.Empty((JArray)run["issues"]);
    }

    [Fact]
    public void StartPlaytestSavesAndEntersPlayMode()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_PlayStart");
        h.Ok("create_object", new { kind = "playerSpawn" });
        JToken prefab = h.Ok("create_prefab", new { name = "Box" });
        h.Ok("open_prefab", new { guid = (string)prefab["asset"]["guid"] });
        Assert.Contains("close_prefab", (string)h.Call("start_playtest")["error"]["message"]);
        h.Ok("close_prefab");

        int saves = Saves(h);
        JToken started = h.Ok("start_playtest", new { players = "3v3" });
        Assert.True((bool)started["playing"]);
        Assert.Equal("PlayMode", (string)started["state"]);
        Assert.Equal(6, (int)started["playerCount"]);
        Assert.Equal(saves + 1, Saves(h));
        Assert.Equal("INVALID_PARAMS", h.Fail("start_playtest", new { players = 9 }));
        Assert.Equal("INVALID_STATE", h.Fail("create_object", new { kind = "cube" }));
    }

    [Fact]
    public void PlaytestStateShowsPlayersAndTheMinigame()
    {
        using var h = TestHost.Start();
        PlayableMod(h, "MCP_PlayState");
        Assert.Equal("INVALID_STATE", h.Fail("get_playtest_state"));
        Start(h, new { players = 4, aiOnly = true });

        JToken state = h.Ok("get_playtest_state");
        Assert.Equal("Playing", (string)state["minigame"]["state"]);
        Assert.Equal(1, (int)state["minigame"]["round"]);
        Assert.True((double)state["minigame"]["timeElapsed"] > 0);
        Assert.Equal(4, ((JArray)state["players"]).Count);
        Assert.Equal(4, (int)state["alivePlayers"]);
        Assert.True(state["players"].All(p => (bool)p["isAI"] && (int)p["health"] == 3 && (int)p["score"] >= 1));
    }

    [Fact]
    public void EventsRecordTheModsLogicAndOutliveTheStop()
    {
        using var h = TestHost.Start();
        PlayableMod(h, "MCP_PlayEvents");
        Start(h);
        h.Ok("stop_playtest");

        JToken events = h.Ok("get_playtest_events", new { max = 500 });
        JToken[] entries = events["entries"].ToArray();
        Assert.False((bool)events["running"]);
        Assert.Equal("playtest_started", (string)entries[0]["type"]);
        Assert.Equal("playtest_ended", (string)entries.Last()["type"]);
        JToken start = entries.First(e => (string)e["type"] == "trigger_fired" && (string)e["triggerType"] == "Start");
        Assert.Equal("Triggers[0]", (string)start["trigger"]);
        Assert.Equal("Brain", (string)start["object"]);
        Assert.Contains(entries, e => (string)e["type"] == "action_executed" && (string)e["action"] == "SetObjectActive");
        Assert.Contains(entries, e => (string)e["type"] == "trigger_fired" && (string)e["trigger"] == "playerSettings.tickTrigger");
        Assert.Contains(entries, e => (string)e["type"] == "score_changed");
        Assert.Contains(entries, e => (string)e["type"] == "round_started");
        // Players start at full health, and nothing in this mod hurts them.
        Assert.All(entries.Where(e => (string)e["type"] == "player_added"), e => Assert.Equal(3, (int)e["health"]));
        Assert.DoesNotContain(entries, e => (string)e["type"] == "health_changed");

        long last = (long)entries.Last()["id"];
        Assert.Empty((JArray)h.Ok("get_playtest_events", new { sinceId = last })["entries"]);
        Assert.Equal("INVALID_PARAMS", h.Fail("get_playtest_events", new { max = 0 }));
    }

    [Fact]
    public void StopReturnsToTheUntouchedEditScene()
    {
        using var h = TestHost.Start();
        string cube = PlayableMod(h, "MCP_PlayStop");
        Start(h);

        JToken stopped = h.Ok("stop_playtest");
        Assert.False((bool)stopped["alreadyStopped"]);
        Assert.Equal("Editing", (string)stopped["state"]);
        Assert.Equal("EditMode", (string)h.Ok("get_status")["editorState"]);
        // The Start trigger hid the playtest's copy of the cube, not the edited one.
        Assert.True((bool)h.Ok("get_object", new { guid = cube })["active"]);
        Assert.True((bool)h.Ok("stop_playtest")["alreadyStopped"]);
    }

    // ---- rules

    [Fact]
    public void TheGateAdmitsOnlyPlayMode()
    {
        Assert.Null(PlaytestGate.CheckRunning(PlayState.PlayMode));
        Assert.Contains("still starting", PlaytestGate.CheckRunning(PlayState.EnteringPlayMode).Message);
        Assert.Contains("ending", PlaytestGate.CheckRunning(PlayState.ExitingPlayMode).Message);
        Assert.Contains("not open", PlaytestGate.CheckRunning(PlayState.Closed).Message);
        Assert.Contains("Editing", PlaytestGate.CheckRunning(PlayState.Unknown).Message);
    }

    [Fact]
    public void PlayerOptionsParse()
    {
        Assert.Null(PlaytestOptions.ParsePlayers(null));
        Assert.Equal(2, PlaytestOptions.ParsePlayers(new JValue(4)));
        Assert.Equal(2, PlaytestOptions.ParsePlayers(new JValue(4.0)));
        Assert.Equal(5, PlaytestOptions.ParsePlayers(new JValue("7 players")));
        Assert.Equal(10, PlaytestOptions.ParsePlayers(new JValue("3v3")));
        Assert.Equal(1, PlaytestOptions.ParsePlayers(new JValue("3")));
        foreach (JToken bad in new JToken[] { new JValue(1), new JValue(4.5), new JValue("nine"), new JArray() })
            Assert.Throws<RpcException>(() => PlaytestOptions.ParsePlayers(bad));
        Assert.Contains("\"" + new string('x', 37) + "...\"",
            Assert.Throws<RpcException>(() => PlaytestOptions.ParsePlayers(new JValue(new string('x', 60)))).Message);

        PlaytestOptions.Choice teams = PlaytestOptions.Describe(8);
        Assert.Equal(1, teams.TeamMode);
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, teams.TeamComposition);
        Assert.Null(PlaytestOptions.Describe(0).TeamComposition);
    }

    [Fact]
    public void TheClockTimesOnePlaytest()
    {
        var clock = new PlaytestClock();
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        clock.Observe(PlayState.Editing, t0);
        Assert.Null(clock.StartedAt);
        clock.MarkPluginStart();
        clock.Observe(PlayState.EnteringPlayMode, t0.AddSeconds(1));
        clock.Observe(PlayState.PlayMode, t0.AddSeconds(2));
        Assert.Equal(3.0, clock.PlaySeconds(t0.AddSeconds(5)));
        clock.Observe(PlayState.ExitingPlayMode, t0.AddSeconds(6));
        clock.Observe(PlayState.Editing, t0.AddSeconds(7));
        Assert.True(clock.StartedByPlugin);
        Assert.Equal(t0.AddSeconds(1), clock.StartedAt);
        Assert.Equal(5.0, clock.PlaySeconds(t0.AddSeconds(60)));

        clock.Observe(PlayState.Closed, t0.AddSeconds(8));
        Assert.Null(clock.StartedAt);
        Assert.Null(clock.PlaySeconds(t0.AddSeconds(9)));
        clock.Observe(PlayState.Editing, t0.AddSeconds(10));
        Assert.Null(clock.EndedAt);
    }

    private static PlayerSnap Snap(int id, int health, bool dead = false, int score = 0)
        => new PlayerSnap { Id = id, Name = "P" + id, Health = health, MaxHealth = 3, Dead = dead, Score = score, Team = -1, Attacker = -1, Aux = int.MinValue };

    [Fact]
    public void TheFeedRecordsAPlaytestAndKeepsItUntilTheNext()
    {
        var feed = new PlaytestFeed(stateName: s => "S" + s);
        var ids = new MinigameStateIds { Playing = 7, FinishedA = 8, FinishedB = 9 };
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        feed.OnState(PlayState.Editing, t);
        feed.OnState(PlayState.EnteringPlayMode, t);
        feed.ObservePlayers(new[] { Snap(0, 3) }, 1, 1, t, "score_changed", null);
        Assert.Equal(0, feed.EventCount);
        feed.OnState(PlayState.PlayMode, t);
        Assert.True(feed.Collecting);

        feed.ObservePlayers(new[] { Snap(0, 3), Snap(1, 3) }, 2, 1, t, "score_changed", null);
        feed.NoteCauseAction(2, PlaytestFeed.KindHealth, "ChangeHealth action");
        feed.ObservePlayers(new[] { Snap(0, 1), Snap(1, 3, dead: true, score: 2) }, 2, 2, t, "score_changed", null);
        feed.ObservePlayers(new[] { Snap(0, 1) }, 1, 3, t, "score_changed", null);
        feed.ObserveMinigame(new MinigameSnap { Present = true, State = 7, Rounds = 1, Round = 1 }, ids, t, null);
        feed.ObserveMinigame(new MinigameSnap { Present = true, State = 9, Rounds = 1, Round = 1 }, ids, t, () => new JObject { ["winners"] = new JArray("P0") });
        Assert.True(feed.TryBeginLogic(5, t, out int repeats));
        Assert.False(feed.TryBeginLogic(5, t.AddSeconds(0.5), out repeats));
        Assert.True(feed.TryBeginLogic(5, t.AddSeconds(1.5), out repeats));
        Assert.Equal(1, repeats);
        feed.RecordLogic("trigger_fired", t, -1, null, null, repeats);

        feed.OnState(PlayState.ExitingPlayMode, t.AddSeconds(4));
        feed.OnState(PlayState.Editing, t.AddSeconds(5));
        JObject result = PlaytestEventJson.Result(feed, 100, null, true, "s1");
        string[] types = result["entries"].Select(e => (string)e["type"]).ToArray();
        Assert.Equal(new[] { "playtest_started", "player_added", "player_added", "health_changed", "player_died", "score_changed",
            "player_removed", "round_started", "round_ended", "minigame_finished", "trigger_fired", "playtest_ended" }, types);
        JToken health = result["entries"][3];
        Assert.Equal(-2, (int)health["delta"]);
        Assert.Equal("ChangeHealth action", (string)health["cause"]);
        Assert.Equal(1, (int)result["entries"][4]["deaths"]);
        Assert.Equal("S9", (string)result["entries"][8]["state"]);
        Assert.Equal("P0", (string)result["entries"][9]["winners"][0]);
        Assert.Equal(1, (int)result["entries"][10]["repeats"]);
        Assert.Equal(4.0, (double)result["entries"][11]["playSeconds"]);
        Assert.False((bool)result["running"]);
        Assert.Equal(1L, (long)result["playtest"]);

        feed.OnState(PlayState.EnteringPlayMode, t.AddSeconds(10));
        Assert.Equal(0, feed.EventCount);
        Assert.Equal(2, feed.PlaytestSeq);
        JObject after = PlaytestEventJson.Result(feed, 100, 3, true, "s1");
        Assert.True((bool)after["dropped"]);
    }
}
