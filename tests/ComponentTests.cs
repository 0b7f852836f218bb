/*
 * Tests the component tools through TestHost, covering listing addable types, adding and removing
 * components, setting typed values and undo. It then tests the rules under them directly:
 * ValueParser shape checks and defaults, ComponentRules for prefab instances, InspectorClamps and
 * ReferenceRules. Create and Props wrap create_object and get_object, while Desc and Flags build
 * the ValueTypeDesc each parser case needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 5: components and their values, and the parser and rules under them.</summary>
public class ComponentTests
{
    private static string Create(TestHost h, object prms) => (string)h.Ok("create_object", prms)["guid"];

    /// <summary>
    /// Returns the property map of the first component with the given full type name; First throws
    /// if there is none.
    /// </summary>
    private static JToken Props(TestHost h, string guid, string type) =>
        h.Ok("get_object", new { guid })["components"].First(c => (string)c["type"] == type)["properties"];

    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void ListsComponentTypesWithAndWithoutAnObject()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Types");
        JToken all = h.Ok("list_component_types");
        // Without an object, every type is listed with whether it can be added; the transform
        // cannot.
        Assert.True((bool)all.First(t => (string)t["type"] == "ModLight")["addable"]);
        Assert.False((bool)all.First(t => (string)t["type"] == "ModTransform")["addable"]);

        string cube = Create(h, new { kind = "cube" });
        // Given a cube, ModMeshRenderer carries a reason naming the single Mesh Renderer rule.
        JToken onCube = h.Ok("list_component_types", new { guid = cube });
        Assert.Contains("single Mesh Renderer", (string)onCube.First(t => (string)t["type"] == "ModMeshRenderer")["reason"]);
        Assert.Equal("NOT_FOUND", h.Fail("list_component_types", new { guid = Guid.NewGuid().ToString() }));
    }

    [Fact]
    public void AddsThenRemovesAComponent()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_AddRemove");
        string obj = Create(h, new { kind = "empty", name = "Lamp" });

        // The inspector name Light resolves to ModLight; adding it again by full name is refused,
        // as is an unknown type.
        JToken added = h.Ok("add_component", new { guid = obj, type = "Light" });
        Assert.Equal("ModLight", (string)added["component"]["type"]);
        Assert.Equal("INVALID_PARAMS", h.Fail("add_component", new { guid = obj, type = "ModLight" }));
        Assert.Equal("INVALID_PARAMS", h.Fail("add_component", new { guid = obj, type = "NoSuchThing" }));

        // Removal by inspector name reports the guid of the component added above; a second
        // removal is NOT_FOUND, and the transform cannot be removed.
        JToken removed = h.Ok("remove_component", new { guid = obj, component = "Light" });
        Assert.Equal((string)added["component"]["guid"], (string)removed["removed"]["guid"]);
        Assert.DoesNotContain(h.Ok("get_object", new { guid = obj })["components"], c => (string)c["type"] == "ModLight");
        Assert.Equal("NOT_FOUND", h.Fail("remove_component", new { guid = obj, component = "Light" }));
        Assert.Equal("INVALID_PARAMS", h.Fail("remove_component", new { guid = obj, component = "Transform" }));
    }

    [Fact]
    public void SetsNumbersVectorsColoursEnumsAndReferences()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Set");
        string lamp = Create(h, new { kind = "pointLight", name = "Lamp" });
        string target = Create(h, new { kind = "empty", name = "Target" });

        // Covers a number, an r/g/b object and an enum name, then a spot angle of 500 that the
        // inspector clamp lowers to 179 and reports.
        h.Ok("set_property", new { guid = lamp, component = "Light", property = "range", value = 12.5 });
        h.Ok("set_property", new { guid = lamp, component = "Light", property = "color", value = new { r = 1, g = 0, b = 0 } });
        h.Ok("set_property", new { guid = lamp, component = "Light", property = "type", value = "Spot" });
        JToken clamped = h.Ok("set_property", new { guid = lamp, component = "Light", property = "spotAngle", value = 500 });
        Assert.Equal("spotAngle", (string)clamped["inspectorClamped"][0]);
        // A vector may also be given as an array of three numbers.
        h.Ok("set_property", new { guid = lamp, component = "Transform", property = "position", value = new[] { 1, 2, 3 } });

        JToken light = Props(h, lamp, "ModLight");
        Assert.Equal(12.5, (double)light["range"]["value"]);
        Assert.Equal(0.0, (double)light["color"]["value"]["g"]);
        Assert.Equal("Spot", (string)light["type"]["value"]);
        Assert.Equal(179.0, (double)light["spotAngle"]["value"]);
        Assert.Equal(3.0, (double)Props(h, lamp, "ModTransform")["position"]["value"]["z"]);

        string spawner = Create(h, new { kind = "empty", name = "Spawner" });
        h.Ok("add_component", new { guid = spawner, type = "Spawner" });
        // SpawnPoints alone is refused with a message naming LocationType. Set together with
        // LocationType OnTargets in one call it is accepted, and each entry may be a bare guid or
        // an object carrying guid.
        Assert.Contains("LocationType", (string)h.Call("set_property",
            new { guid = spawner, component = "Spawner", property = "SpawnPoints", value = new[] { target } })["error"]["message"]);
        JToken refs = h.Ok("set_properties", new { guid = spawner, component = "Spawner",
            values = new Dictionary<string, object> { ["LocationType"] = "OnTargets", ["SpawnPoints"] = new object[] { target, new { guid = lamp } } } });
        Assert.Equal(lamp, (string)refs["applied"]["SpawnPoints"]["value"][1]["guid"]);

        // An unknown property name is quoted in the message; an unknown enum name and setting guid
        // are refused too.
        JObject unknown = h.Call("set_property", new { guid = lamp, component = "Light", property = "bogus", value = 1 });
        Assert.Equal("INVALID_PARAMS", (string)unknown["error"]["code"]);
        Assert.Contains("'bogus'", (string)unknown["error"]["message"]);
        Assert.Equal("INVALID_PARAMS", h.Fail("set_property", new { guid = lamp, component = "Light", property = "type", value = "Nope" }));
        Assert.Equal("INVALID_PARAMS", h.Fail("set_property", new { guid = lamp, component = "Light", property = "guid", value = target }));
    }

    [Fact]
    public void SetPropertiesIsUndoneByOneUndo()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_SetMany");
        string line = Create(h, new { kind = "lineRenderer" });

        JToken set = h.Ok("set_properties", new { guid = line, component = "ModLineRenderer", values = new Dictionary<string, object>
        {
            ["loop"] = true,
            ["widthCurve"] = new { keys = new[] { new { time = 0, value = 2 }, new { time = 1, value = 0 } } },
            ["colorGradient"] = new { colorKeys = new[] { new { color = new { r = 1, g = 0, b = 0 }, time = 0 } }, alphaKeys = new[] { new { alpha = 1, time = 0 } } },
        } });
        Assert.True((bool)set["undoable"]);
        Assert.True((bool)Props(h, line, "ModLineRenderer")["loop"]["value"]);

        // One undo reverts all three values: loop is false again and the first width key is no
        // longer 2.
        Assert.Equal(1, (int)h.Ok("undo")["undone"]);
        JToken after = Props(h, line, "ModLineRenderer");
        Assert.False((bool)after["loop"]["value"]);
        Assert.NotEqual(2.0, (double)after["widthCurve"]["value"]["keys"][0]["value"]);
    }

    // ---- rules the jobs rest on

    [Theory]
    [InlineData("Bool", "\"true\"")]
    [InlineData("Integer", "300")]
    [InlineData("Float", "\"1\"")]
    [InlineData("Enum", "\"Nope\"")]
    [InlineData("Vector3", "[1, 2]")]
    [InlineData("Vector3", "{\"x\": 1, \"y\": 2, \"w\": 3}")]
    [InlineData("Color", "{\"r\": 1, \"g\": 0}")]
    [InlineData("Reference", "\"not-a-guid\"")]
    [InlineData("AnimationCurve", "{\"keys\": [], \"preWrapMode\": \"Sideways\"}")]
    [InlineData("Gradient", "{\"colorKeys\": [], \"alphaKeys\": []}")]
    [InlineData("MinMaxCurve", "{\"mode\": \"Curve\"}")]
    [InlineData("Array", "{\"not\": \"an array\"}")]
    public void ParserRefusesValuesOfTheWrongShape(string kind, string json)
    {
        // Every case has the wrong shape for its kind, such as a string for a bool, 300 beyond the
        // Byte range 0 to 255, a two-item or w-keyed vector, a colour without b, or an object for
        // an array, and each gives INVALID_PARAMS naming 'p'.
        var ex = Assert.Throws<RpcException>(() => ValueParser.Parse(JToken.Parse(json), Desc(kind), "p"));
        Assert.Equal("INVALID_PARAMS", ex.Code);
        Assert.Contains("'p", ex.Message);
    }

    [Fact]
    public void ParserReadsEachKindAndFillsDefaults()
    {
        // An omitted colour alpha defaults to 1; "A,B" ORs A = 1 and B = 2 into 3; a JSON null
        // reference parses to a null guid.
        Assert.Equal(new[] { 1f, 2f, 3f }, ((PFloats)ValueParser.Parse(JToken.Parse("{\"x\":1,\"y\":2,\"z\":3}"), Desc("Vector3"), "p")).Values);
        Assert.Equal(1f, ((PFloats)ValueParser.Parse(JToken.Parse("{\"r\":0,\"g\":0,\"b\":0}"), Desc("Color"), "p")).Values[3]);
        Assert.Equal(3, ((PEnum)ValueParser.Parse(JToken.Parse("\"A,B\""), Flags(), "p")).Value);
        Assert.Equal(255m, ((PInteger)ValueParser.Parse(JToken.Parse("255"), Desc("Integer"), "p")).Value);
        Assert.Null(((PRef)ValueParser.Parse(JValue.CreateNull(), Desc("Reference"), "p")).Guid);

        // Missing wrap modes default to ClampForever and a missing gradient mode to Blend; a bare
        // number becomes a Constant MinMaxCurve.
        var curve = (PCurve)ValueParser.Parse(JToken.Parse("{\"keys\":[{\"time\":0,\"value\":1}]}"), Desc("AnimationCurve"), "p");
        Assert.Equal("ClampForever", curve.PreWrapMode);
        Assert.Equal("ClampForever", curve.PostWrapMode);
        var gradient = (PGradient)ValueParser.Parse(JToken.Parse(
            "{\"colorKeys\":[{\"color\":{\"r\":1,\"g\":1,\"b\":1},\"time\":0}],\"alphaKeys\":[{\"alpha\":1,\"time\":0}]}"), Desc("Gradient"), "p");
        Assert.Equal("Blend", gradient.Mode);
        var minMax = (PMinMaxCurve)ValueParser.Parse(JToken.Parse("2.5"), Desc("MinMaxCurve"), "p");
        Assert.Equal("Constant", minMax.Mode);

        // An array of an unsupported element type is refused even when empty, with the element's
        // reason.
        var unsupported = ValueTypeDesc.ArrayOf(ValueTypeDesc.Unsupported("Thing", "things cannot be set"));
        Assert.Contains("things cannot be set", Assert.Throws<RpcException>(
            () => ValueParser.Parse(new JArray(), unsupported, "p")).Message);
    }

    [Fact]
    public void APrefabInstanceComponentNeedsAnObjectWithOnlyItsTransform()
    {
        // A prefab instance fits an object holding only its transforms; any further component,
        // here ModLight, blocks it.
        var instance = new ComponentTypeInfo { FullName = "ModPrefabInstance", UiName = "Prefab Instance" };
        ObjectFacts Facts(params string[] names) =>
            new ObjectFacts { Components = names.Select(n => new ComponentFact { FullName = n }).ToList() };

        Assert.False(ComponentRules.PerformChecks(instance, Facts("UnityEngine.RectTransform", "ModTransform"), false).Block);
        Assert.True(ComponentRules.PerformChecks(instance, Facts("UnityEngine.RectTransform", "ModTransform", "ModLight"), false).Block);
    }

    [Fact]
    public void InspectorClampsMoveOnlyOutOfRangeNumbers()
    {
        // Apply clamps in place and returns true only when the value moved: 500 becomes 179, 45
        // stays, a SpawnCount of -3 becomes 0, and range has no clamp.
        var angle = new PNumber { Value = 500 };
        Assert.True(InspectorClamps.Apply("ModLight", "spotAngle", angle));
        Assert.Equal(179, angle.Value);
        var inRange = new PNumber { Value = 45 };
        Assert.False(InspectorClamps.Apply("ModLight", "spotAngle", inRange));
        var count = new PInteger { Value = -3 };
        Assert.True(InspectorClamps.Apply("ModSpawner", "SpawnCount", count));
        Assert.Equal(0m, count.Value);
        Assert.False(InspectorClamps.Apply("ModLight", "range", new PNumber { Value = 1e9 }));
    }

    [Fact]
    public void ReferenceRulesPickTheAssetOrTheOneFittingComponent()
    {
        string guid = Guid.NewGuid().ToString();
        // Builds ModLight components named c0, c1 and so on, with the given match flags; the
        // decisions below receive it as a callback.
        List<RefComponent> Comps(params bool[] matches) =>
            matches.Select((m, i) => new RefComponent { TypeName = "ModLight", Guid = "c" + i, Matches = m }).ToList();

        // When only an asset matches, the asset is chosen. When the guid is also an object's, the
        // single matching component wins, here index 1, but for an expected Transform the asset is
        // chosen.
        Assert.Equal(RefSource.Asset, ReferenceRules.Decide(guid, true, null, null, ExpectedRefKind.Other, false, null, "Light", "p").Source);
        RefDecision component = ReferenceRules.Decide(guid, true, guid, "Lamp", ExpectedRefKind.Other, false, () => Comps(false, true), "Light", "p");
        Assert.Equal(RefSource.ObjectComponent, component.Source);
        Assert.Equal(1, component.ComponentIndex);
        Assert.Equal(RefSource.Asset, ReferenceRules.Decide(guid, true, guid, "Lamp", ExpectedRefKind.Transform, true, () => Comps(true), "Transform", "p").Source);

        // The errors: nothing found, two matching components listed by type and guid, or none
        // matching.
        Assert.Contains("no asset or object", Assert.Throws<RpcException>(
            () => ReferenceRules.Decide(guid, false, null, null, ExpectedRefKind.Other, false, null, "Light", "p")).Message);
        Assert.Contains("c0, ModLight c1", Assert.Throws<RpcException>(
            () => ReferenceRules.Decide(guid, false, guid, "Lamp", ExpectedRefKind.Other, false, () => Comps(true, true), "Light", "p")).Message);
        Assert.Contains("has no component of type Light", Assert.Throws<RpcException>(
            () => ReferenceRules.Decide(guid, false, guid, "Lamp", ExpectedRefKind.Other, false, () => Comps(false), "Light", "p")).Message);
    }

    private static ValueTypeDesc Flags() =>
        ValueTypeDesc.Enum("Flags", new[] { "A", "B" }, new long[] { 1, 2 }, true);

    /// <summary>
    /// Kinds without a case are looked up as ValueKind names, so the theory's kind strings must
    /// match them.
    /// </summary>
    private static ValueTypeDesc Desc(string kind)
    {
        switch (kind)
        {
            case "Integer": return ValueTypeDesc.Integer("Byte", 0, 255);
            case "Enum": return ValueTypeDesc.Enum("Mode", new[] { "On", "Off" }, new long[] { 0, 1 }, false);
            case "Reference": return ValueTypeDesc.Reference("Transform");
            case "Array": return ValueTypeDesc.ArrayOf(ValueTypeDesc.Simple(ValueKind.Float, "Single"));
            default: return ValueTypeDesc.Simple((ValueKind)Enum.Parse(typeof(ValueKind), kind), kind);
        }
    }
}
