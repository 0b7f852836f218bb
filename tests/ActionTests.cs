/*
 * These tests drive action-graph jobs through a TestHost: each one opens its own test mod, creates
 * objects, adds and edits triggers and their actions, and then reads the graph back to check the
 * result and each undo. The remaining tests call the pure rule helpers directly. ActionParamRules
 * and ComplexValues handle clamping, TriggerAddress handles parsing the guid, scope, trigger and
 * path of a request, and ActionListOps handles index checks and list edits. Judging by use, Ok
 * gives back a job's result, Fail gives back its error code, and Call gives back the whole reply,
 * error object included.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 6: action graphs (triggers and their actions), and the rules under them.</summary>
public class ActionTests
{
    /// <summary>A test mod with a Logic object; returns its guid.</summary>
    internal static string LogicObject(TestHost h, string mod)
    {
        h.OpenTestMod(mod);
        // The guid comes from the create_object result, so callers can address the logic object in
        // later jobs.
        return (string)h.Ok("create_object", new { kind = "logic", name = "Brain" })["guid"];
    }

    private static string[] ActionTypes(TestHost h, string guid, string trigger = "Triggers[0]")
    {
        JArray graph = (JArray)h.Ok("get_action_graph", new { guid });
        // First throws when no entry has the given triggerName, so a missing trigger fails the
        // test. The types come back in list order.
        return graph.First(e => (string)e["triggerName"] == trigger)["actions"].Select(a => (string)a["type"]).ToArray();
    }

    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void ListsActionAndTriggerTypes()
    {
        // The using declaration disposes the host when the test ends.
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_ActionTypes");

        JArray actions = (JArray)h.Ok("list_action_types")["actionTypes"];
        // Player-category actions include ChangeHealth but not Wait, so the category filter really
        // narrows the list.
        string[] player = actions.Where(a => (string)a["category"] == "Player").Select(a => (string)a["type"]).ToArray();
        Assert.Contains("ChangeHealth", player);
        Assert.DoesNotContain("Wait", player);
        JToken popup = actions.First(a => (string)a["type"] == "BoardPopup");
        // BoardPopup is listed but marked unusable, and its reason names Board.
        Assert.False((bool)popup["usableHere"]);
        Assert.Contains("Board", (string)popup["reason"]);
        Assert.Equal("GameObject", (string)actions.First(a => (string)a["type"] == "SetObjectActive")["targetType"]);

        JArray triggers = (JArray)h.Ok("list_trigger_types")["triggerTypes"];
        // Start can be added, but BoardSpace is listed and cannot be added.
        Assert.True((bool)triggers.First(t => (string)t["type"] == "Start")["addable"]);
        Assert.False((bool)triggers.First(t => (string)t["type"] == "BoardSpace")["addable"]);
        // A Timer's first parameter is a complexFloat, the same kind that set_trigger fills with
        // min and max below.
        Assert.Equal("complexFloat", (string)triggers.First(t => (string)t["type"] == "Timer")["parameters"][0]["kind"]);
    }

    [Fact]
    public void EditsTheGraphAndEachEditUndoes()
    {
        using var h = TestHost.Start();
        string brain = LogicObject(h, "MCP_ActionEdit");
        string door = (string)h.Ok("create_object", new { kind = "cube", name = "Door" })["guid"];

        JToken added = h.Ok("add_trigger", new { guid = brain, type = "Start" });
        // The first trigger on a fresh logic object is addressed as slot 0 of its Triggers
        // property.
        Assert.Equal("Triggers[0]", (string)added["triggerName"]);
        Assert.True((bool)added["undoable"]);
        JToken first = h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "ShowMessage", parameters = new { message = "hi" } });
        // Each undoable edit grows the undo stack by exactly one.
        Assert.Equal((int)added["undoStackLength"] + 1, (int)first["undoStackLength"]);
        // The display name "Set Active" is accepted; the order checks below show it stored as
        // SetObjectActive, appended at index 1.
        JToken second = h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "Set Active" });
        Assert.Equal(1, (int)second["index"]);
        Assert.NotNull(second["warnings"]);

        // A GameObject target (the action's accepted type) and a parameter.
        JToken set = h.Ok("set_action", new { guid = brain, trigger = "Triggers[0]", index = 1, targets = new[] { door }, parameters = new { active = true } });
        Assert.Equal(door, (string)set["action"]["targets"][0]["objectGuid"]);
        // The short parameter name "active" is stored on the m_active field.
        Assert.True((bool)set["action"]["parameters"]["m_active"]);
        Assert.True((bool)set["undoable"]);

        JToken moved = h.Ok("move_action", new { guid = brain, trigger = "Triggers[0]", index = 1, newIndex = 0 });
        // Moving index 1 to 0 swaps the two actions, and undo puts them back as they were.
        Assert.Equal(new[] { "SetObjectActive", "ShowMessage" }, moved["order"].Select(t => (string)t).ToArray());
        h.Ok("undo");
        Assert.Equal(new[] { "ShowMessage", "SetObjectActive" }, ActionTypes(h, brain));

        h.Ok("remove_action", new { guid = brain, trigger = "Triggers[0]", index = 0 });
        // Removing index 0 leaves only SetObjectActive; undo brings ShowMessage back at its old
        // position.
        Assert.Equal(new[] { "SetObjectActive" }, ActionTypes(h, brain));
        h.Ok("undo");
        Assert.Equal(new[] { "ShowMessage", "SetObjectActive" }, ActionTypes(h, brain));

        JToken retyped = h.Ok("set_trigger", new { guid = brain, trigger = "Triggers[0]", type = "Timer", parameters = new { interval = 2.5 } });
        Assert.Equal("Start", (string)retyped["previousTriggerType"]);
        // Changing the trigger type keeps its actions. A plain 2.5 becomes a complex value whose
        // min is 2.5, and the reply names the old type.
        Assert.Equal(2.5, (double)retyped["triggerParameters"]["m_interval"]["min"]);
        Assert.Equal(new[] { "ShowMessage", "SetObjectActive" }, ActionTypes(h, brain));
        h.Ok("undo");
        // The graph is an array of trigger entries, and entry 0 is Triggers[0].
        Assert.Equal("Start", (string)h.Ok("get_action_graph", new { guid = brain })[0]["triggerType"]);

        h.Ok("remove_trigger", new { guid = brain, trigger = "Triggers[0]" });
        // Removing the only trigger empties the graph, and undo restores it with both actions.
        Assert.Empty((JArray)h.Ok("get_action_graph", new { guid = brain }));
        h.Ok("undo");
        Assert.Equal(new[] { "ShowMessage", "SetObjectActive" }, ActionTypes(h, brain));

        // The set_action above still holds after the undos of later edits.
        Assert.Equal(door, (string)h.Ok("get_action_graph", new { guid = brain })[0]["actions"][1]["targets"][0]["objectGuid"]);
    }

    [Fact]
    public void GraphOfAnObjectAndOfThePlayerSettings()
    {
        using var h = TestHost.Start();
        string brain = LogicObject(h, "MCP_ActionGraph");
        h.Ok("add_trigger", new { guid = brain, type = "Timer" });
        // Wait's seconds is given as a full complex value, with valueType, min and max.
        h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "Wait", parameters = new { seconds = new { valueType = "RandomBetweenTwoValues", min = 1, max = 3 } } });

        JToken entry = h.Ok("get_action_graph", new { guid = brain, component = "Logic" })[0];
        Assert.Equal("TimerTrigger", (string)entry["triggerClass"]);
        Assert.Equal("Logic: On Timer", (string)entry["callSite"]["label"]);
        // The complex value is stored under m_seconds with its valueType kept.
        Assert.Equal("RandomBetweenTwoValues", (string)entry["actions"][0]["parameters"]["m_seconds"]["valueType"]);
        // Filtering a Logic object's graph by a Trigger component finds nothing and gives
        // NOT_FOUND.
        Assert.Equal("NOT_FOUND", h.Fail("get_action_graph", new { guid = brain, component = "Trigger" }));

        // A new Trigger component's On Enter list is hidden in the inspector (its switch is off).
        string zone = (string)h.Ok("create_object", new { kind = "trigger" })["guid"];
        JToken enter = h.Ok("get_action_graph", new { guid = zone }).First(e => (string)e["triggerName"] == "OnEnterActions");
        Assert.False((bool)enter["editable"]);
        Assert.Contains("OnEnterActions", (string)enter["reason"]);
        // Adding to a list that is not editable is refused as INVALID_PARAMS, not NOT_FOUND.
        Assert.Equal("INVALID_PARAMS", h.Fail("add_action", new { guid = zone, trigger = "OnEnterActions", type = "Wait" }));

        JToken added = h.Ok("add_action", new { scope = "playerSettings", trigger = "tickTrigger", type = "AddScore" });
        // An edit in playerSettings scope needs no guid and is reported as not undoable.
        Assert.False((bool)added["undoable"]);
        Assert.Equal("Receiver", (string)added["action"]["targetFlags"]);
        JArray settings = (JArray)h.Ok("get_action_graph", new { scope = "playerSettings" });
        Assert.Equal(CallSites.PlayerSettingTriggers, settings.Select(e => (string)e["triggerName"]).ToArray());
        // The entries follow CallSites.PlayerSettingTriggers in order, so tickTrigger is the
        // second entry there.
        Assert.Equal("AddScore", (string)settings[1]["actions"][0]["type"]);
        // In playerSettings scope, get_action_graph refuses a trigger argument.
        Assert.Equal("INVALID_PARAMS", h.Fail("get_action_graph", new { scope = "playerSettings", trigger = "tickTrigger" }));
    }

    [Fact]
    public void RefusesAnUnknownTypeAndAnIndexOutOfRange()
    {
        using var h = TestHost.Start();
        string brain = LogicObject(h, "MCP_ActionErrors");
        // add_trigger with no type is accepted, which gives Triggers[0].
        h.Ok("add_trigger", new { guid = brain });
        h.Ok("add_action", new { guid = brain, trigger = "Triggers[0]", type = "Wait" });

        JObject bad = h.Call("add_action", new { guid = brain, trigger = "Triggers[0]", type = "Fly" });
        Assert.Equal("INVALID_PARAMS", (string)bad["error"]["code"]);
        Assert.Contains("'Fly'", (string)bad["error"]["message"]);
        // With one action in the list, index 1 is out of range for removal.
        Assert.Equal("INVALID_PARAMS", h.Fail("remove_action", new { guid = brain, trigger = "Triggers[0]", index = 1 }));
        // An insert index may be at most the list count, here 1, so 3 is refused.
        Assert.Equal("INVALID_PARAMS", h.Fail("add_action", new { guid = brain, trigger = "Triggers[0]", type = "Wait", index = 3 }));
        Assert.Equal("INVALID_PARAMS", h.Fail("add_action", new { guid = brain, trigger = "Triggers[0]", type = "BoardPopup" }));
        // A trigger slot that does not exist gives NOT_FOUND, while a bad index gives
        // INVALID_PARAMS.
        Assert.Equal("NOT_FOUND", h.Fail("add_action", new { guid = brain, trigger = "Triggers[4]", type = "Wait" }));
        // None of the failed calls left anything behind: the list still holds only the first Wait.
        Assert.Equal(new[] { "Wait" }, ActionTypes(h, brain));
    }

    // ---- rules

    [Fact]
    public void ParameterClampsFollowTheInspector()
    {
        var duration = new PNumber { Value = 5000 };
        // ApplyClamp returns true when it changes the value: 5000 is cut to 1200.
        Assert.True(ActionParamRules.ApplyClamp(ActionParamRules.Get("ShowMessageAction", "m_duration"), duration));
        Assert.Equal(1200, duration.Value);
        var tween = new PNumber { Value = -7 };
        Assert.True(ActionParamRules.ApplyClamp(ActionParamRules.Get("PlayTweenAnimationAction", "m_time"), tween));
        // A negative tween time of -7 comes back as 7.
        Assert.Equal(7, tween.Value);
        var keys = new PInteger { Value = 0 };
        Assert.True(ActionParamRules.ApplyClamp(ActionParamRules.Get("SpawnKeysAction", "m_keys"), keys));
        // A key count of 0 is raised to 1.
        Assert.Equal(1m, keys.Value);
        // With no rule, ApplyClamp returns false.
        Assert.False(ActionParamRules.ApplyClamp(null, new PNumber { Value = 1e9 }));
        // For a Health cost, 40 is cut to 29 and clamped is set; a None cost keeps 5000.
        Assert.Equal(29m, ActionParamRules.ClampChoiceCost("Health", 40, out bool clamped));
        Assert.True(clamped);
        Assert.Equal(5000m, ActionParamRules.ClampChoiceCost("None", 5000, out clamped));
        // CheckEnum returns something non-null for 35 on m_easeType.
        Assert.NotNull(ActionParamRules.CheckEnum(ActionParamRules.Get("PlayTweenAnimationAction", "m_easeType"), 35, "punch"));

        var paths = new List<string>();
        ComplexValue wait = ComplexValues.Merge(new ComplexValue { ValueType = "Constant", Min = 1, Max = 1 },
            ComplexValues.Parse(JToken.Parse("{\"valueType\":\"RandomBetweenTwoValues\",\"min\":-3,\"max\":9000}"), "m_seconds", false),
            ComplexClamp.Wait, "m_seconds", paths);
        // The random range -3..9000 is clamped by the Wait rule to 0..3600, and both clamped
        // fields are added to paths.
        Assert.Equal(new[] { 0.0, 3600.0 }, new[] { wait.Min, wait.Max });
        Assert.Equal(new[] { "m_seconds.min", "m_seconds.max" }, paths);
        // A plain 0 for a timer interval is raised to a min of 0.1.
        Assert.Equal(0.1, ComplexValues.Merge(new ComplexValue { ValueType = "Constant", Min = 1, Max = 1 },
            ComplexValues.Parse(new JValue(0), "m_interval", false), ComplexClamp.Timer, "m_interval", paths).Min);
        // A bare min of 5 against an existing range of 1..2 makes Merge throw.
        Assert.Throws<RpcException>(() => ComplexValues.Merge(new ComplexValue { ValueType = "RandomBetweenTwoValues", Min = 1, Max = 2 },
            ComplexValues.Parse(JToken.Parse("{\"min\":5}"), "m_x", false), default(ComplexClamp), "m_x", paths));
        // With the last flag true, a non-integer 2.5 is refused.
        Assert.Throws<RpcException>(() => ComplexValues.Parse(new JValue(2.5), "m_n", true));
    }

    /// <summary>
    /// The name is ignored; Guid.ToString gives the lowercase form with dashes, as the assert below
    /// expects.
    /// </summary>
    private static string Norm(string guid, string name) => System.Guid.Parse(guid).ToString();

    [Fact]
    public void TriggerAddressesParseAndDescribe()
    {
        var a = TriggerAddress.Parse(JObject.Parse("{\"guid\":\"0F8FAD5B-D9CB-469F-A165-70867728950E\",\"trigger\":\" Triggers[2] \",\"path\":[{\"action\":1,\"choice\":0}]}"), Norm);
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", a.Guid);
        Assert.Equal("Triggers", a.Slot.Property);
        Assert.Equal(2, a.Slot.Index);
        // The trigger text is trimmed before it is split into property and index, and the path
        // adds "popup action 1 choice 0" to the description.
        Assert.Equal("Triggers[2] > popup action 1 choice 0", a.Describe());

        var s = TriggerAddress.Parse(JObject.Parse("{\"scope\":\"PLAYERSETTINGS\",\"trigger\":\"tickTrigger\"}"), Norm);
        // The scope name matches whatever its case.
        Assert.True(s.IsPlayerSettings);
        Assert.Equal("player settings tickTrigger", s.Describe());
        // With the last argument false, a request with no trigger parses and Trigger is null.
        Assert.Null(TriggerAddress.Parse(JObject.Parse("{\"guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\"}"), Norm, false).Trigger);

        foreach (string bad in new[]
        {
            "{\"trigger\":\"Triggers[0]\"}",
            "{\"scope\":\"playerSettings\",\"guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"trigger\":\"tickTrigger\"}",
            "{\"scope\":\"playerSettings\",\"trigger\":\"tickTrigger[1]\"}",
            "{\"scope\":\"world\",\"trigger\":\"x\"}",
            "{\"guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"trigger\":\"Triggers[1234567]\"}",
            "{\"guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"trigger\":\"Triggers[0]\",\"path\":[{\"action\":1,\"chioce\":0}]}",
            "{\"guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"trigger\":\"Triggers[0]\",\"path\":[{\"action\":-1,\"choice\":0}]}",
        })
        {
            // Each of these is refused as INVALID_PARAMS: no guid or scope, both scope and guid,
            // an indexed playerSettings trigger, an unknown scope, a huge slot index, a misspelled
            // path key and a negative action.
            Assert.Equal("INVALID_PARAMS", Assert.Throws<RpcException>(() => TriggerAddress.Parse(JObject.Parse(bad), Norm)).Code);
        }
        // A path still needs a trigger even when the trigger is optional.
        Assert.Throws<RpcException>(() => TriggerAddress.Parse(JObject.Parse("{\"guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"path\":[{\"action\":0,\"choice\":0}]}"), Norm, false));
    }

    [Fact]
    public void ActionListOperations()
    {
        // A null index means append at the count, and an index equal to the count also appends.
        Assert.Equal(3, ActionListOps.ResolveInsertIndex(null, 3, out bool append));
        Assert.True(append);
        Assert.Equal(3, ActionListOps.ResolveInsertIndex(3, 3, out append));
        Assert.True(append);
        Assert.Equal(1, ActionListOps.ResolveInsertIndex(1, 3, out append));
        Assert.False(append);
        // Indexes above the count or below zero throw.
        Assert.Throws<RpcException>(() => ActionListOps.ResolveInsertIndex(4, 3, out append));
        Assert.Throws<RpcException>(() => ActionListOps.ResolveInsertIndex(-1, 3, out append));

        // On an empty list the message says "empty", and an index equal to the count is refused.
        Assert.Contains("empty", Assert.Throws<RpcException>(() => ActionListOps.CheckIndex(0, 0, "index")).Message);
        Assert.Throws<RpcException>(() => ActionListOps.CheckIndex(3, 3, "index"));
        ActionListOps.CheckIndex(2, 3, "index");

        string[] abc = { "A", "B", "C" };
        // Move takes the item out and reinserts it, so moving 0 to 2 turns A,B,C into B,C,A.
        Assert.Equal(new[] { "B", "C", "A" }, ActionListOps.Move(abc, 0, 2));
        Assert.Equal(new[] { "C", "A", "B" }, ActionListOps.Move(abc, 2, 0));
        Assert.Equal(new[] { "A", "X", "B", "C" }, ActionListOps.Insert(abc, 1, "X"));
        // Insert treats a null list as empty.
        Assert.Equal(new[] { "X" }, ActionListOps.Insert<string>(null, 0, "X"));
        Assert.Equal(new[] { "A", "C" }, ActionListOps.RemoveAt(abc, 1));
        // abc is unchanged, so the operations return new arrays rather than editing their input.
        Assert.Equal(new[] { "A", "B", "C" }, abc);
    }
}
