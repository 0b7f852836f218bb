/*
 * Tests the mod settings tools and the engine under them. The RPC tests open a test mod in a
 * TestHost first, because each tool works on the editor's current mod. They call
 * list_mod_settings, get_mod_settings, set_mod_settings and capture_preview_image and check the
 * JSON they return. The engine tests need no host. They call SettingsEngine.Plan against
 * FakeState, an in-memory ISettingsState, to check clamping, implied fields, visibility guards and
 * refusals. The last tests check the section manifest and preset warnings. They also reach the
 * game-side settings host through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PummelPartyMcp;
using PummelPartyMcp.Core;
using PummelPartyMcp.Hooks;
using Xunit;

/// <summary>Issue 10: the mod settings tools and the preview image, and the settings engine's rules under them.</summary>
public class SettingsTests
{
    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void ListModSettingsShowsTheSectionsOfEachModType()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Mini");
        JToken mini = h.Ok("list_mod_settings");
        // A Minigame mod lists exactly these five sections in this order, which the index lookups
        // below rely on.
        Assert.Equal(new[] { "details", "minigameSettings", "playerSettings", "lighting", "screenEffects" },
            mini["sections"].Select(s => (string)s["name"]));
        // Index 1 is minigameSettings. Its roundCount carries a limits object with a max and a
        // source.
        JToken rounds = mini["sections"][1]["fields"].First(f => (string)f["name"] == "roundCount");
        Assert.Equal(1, (int)rounds["value"]);
        Assert.Equal(10, (double)rounds["limits"]["max"]);
        Assert.NotNull(rounds["limits"]["source"]);
        // Index 3 is lighting, whose presets include Sunset.
        Assert.Contains("Sunset", mini["sections"][3]["presets"].Select(p => (string)p));

        h.OpenTestMod("MCP_Board", "Board");
        // The section filter ignores case: "CAMERA" resolves to the Board type's camera section,
        // returned alone.
        JToken board = h.Ok("list_mod_settings", new { section = "CAMERA" });
        Assert.Equal("Board", (string)board["modType"]);
        Assert.Equal("camera", (string)board["sections"].Single()["name"]);
        // A Board mod has no playerSettings section, so asking for it is a parameter error.
        Assert.Equal("INVALID_PARAMS", h.Fail("list_mod_settings", new { section = "playerSettings" }));
    }

    [Fact]
    public void GetModSettingsGivesOneSectionOrAll()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Get");
        JToken all = h.Ok("get_mod_settings")["sections"];
        // With no section given, "sections" is an object keyed by section name, holding all five.
        Assert.Equal(5, ((JObject)all).Count);
        Assert.Equal(JTokenType.Null, all["details"]["values"]["previewImage"].Type);
        // An unset preview image is present as JSON null, while tickTrigger is left out of values
        // entirely.
        Assert.Null(all["playerSettings"]["values"]["tickTrigger"]);

        JToken one = h.Ok("get_mod_settings", new { section = "minigameSettings" })["sections"];
        Assert.Equal("minigameSettings", ((JObject)one).Properties().Single().Name);
        Assert.Equal("Timer", (string)one["minigameSettings"]["values"]["endConditions"]);
    }

    [Fact]
    public void SetModSettingsClampsSelectsAndRefusesUnknownNames()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Set");
        // roundCount 50 is over its max of 10, so it is clamped. The lower-case "circle" is
        // accepted and later reads back as "Circle". Changing the shape also rewrites the follow
        // area as an implied field.
        JToken set = h.Ok("set_mod_settings", new { section = "minigameSettings", values = new { roundCount = 50, topDownCameraFollowAllType = "circle" } });
        Assert.Equal(10, (int)set["applied"]["roundCount"]["value"]);
        Assert.Equal("roundCount", (string)set["clamped"].Single()["field"]);
        Assert.Equal(50, (int)set["clamped"].Single()["requested"]);
        Assert.Equal("topDownCameraFollowAllArea", (string)set["implied"].Single()["field"]);
        // "previous" reports each written field's value from before the call.
        Assert.Equal(1, (int)set["previous"]["roundCount"]);

        JToken preset = h.Ok("set_mod_settings", new { section = "lighting", values = new { preset = "sunset" } });
        Assert.Equal("Sunset", (string)preset["applied"]["preset"]["value"]);
        // Selecting a preset yields exactly one warning; the wording comes from
        // SettingsRules.PresetWarnings.
        Assert.Single(preset["warnings"]);

        // vignetteIntensity 3 reads back below as 1 with override set.
        h.Ok("set_mod_settings", new { section = "screenEffects", values = JObject.Parse("{\"vignette\":true,\"vignetteIntensity\":3}") });

        JToken now = h.Ok("get_mod_settings")["sections"];
        Assert.Equal("Circle", (string)now["minigameSettings"]["values"]["topDownCameraFollowAllType"]);
        // The implied area for a circle is square, so its height reads back as 1000.
        Assert.Equal(1000, (double)now["minigameSettings"]["values"]["topDownCameraFollowAllArea"]["height"]);
        Assert.Equal("Sunset", (string)now["lighting"]["values"]["preset"]);
        Assert.Equal(1, (double)now["screenEffects"]["values"]["vignetteIntensity"]["value"]);
        Assert.True((bool)now["screenEffects"]["values"]["vignetteIntensity"]["override"]);

        // Call is used rather than Fail so the message can be checked; it quotes the unknown name.
        JObject refused = h.Call("set_mod_settings", new { section = "minigameSettings", values = new { roundz = 3 } });
        Assert.Equal("INVALID_PARAMS", (string)refused["error"]["code"]);
        Assert.Contains("'roundz'", (string)refused["error"]["message"]);
    }

    [Fact]
    public void CapturePreviewImageAssignsTheGrabAndHoldsOffModSwitches()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Other");
        h.OpenTestMod("MCP_Shot");
        EditorSystem ed = EditorSystem.Instance;
        PummelMod mod = ed.CurrentMod;
        string other = Path.Combine(h.DataDir, "persistent", "WorkshopMods", "MCP_Other");
        int refusedBefore = ModSwitchGuard.RefusedCount;

        // Posted by hand so the loop below can try a mod switch while the capture is in flight.
        var body = new StringContent("{\"method\":\"capture_preview_image\",\"params\":{}}", Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + h.Port + "/rpc") { Content = body };
        request.Headers.Add("X-PummelPartyMcp-Token", h.Token);
        using var http = new HttpClient();
        var send = http.SendAsync(request);
        bool triedSwitch = false;
        // Frames must run on this thread for the reply to arrive. On the first frame where the
        // guard holds, the test asks the editor to open the other mod once.
        while (!send.IsCompleted)
        {
            h.Frames(1);
            if (!triedSwitch && ModSwitchGuard.IsHolding)
            {
                ed.OpenMod(other);
                triedSwitch = true;
            }
        }
        JObject reply = Reply(send);
        Assert.True((bool)reply["ok"], reply.ToString());
        Assert.True(triedSwitch);
        // The switch was refused: the current mod is unchanged and the refusal count rose by
        // exactly one.
        Assert.Same(mod, ed.CurrentMod);
        Assert.Equal(refusedBefore + 1, ModSwitchGuard.RefusedCount);

        JToken asset = reply["result"]["asset"];
        Assert.Equal("details.screenshotTexture", (string)reply["result"]["assignedTo"]);
        Assert.Equal("Assets/Textures/Screenshot1.jpg", (string)asset["relativePath"]);
        // The grab is saved under the mod's Assets/Textures folder with a .pmeta file beside it.
        Assert.True(File.Exists(Path.Combine(mod.GetModPath(), "Assets", "Textures", "Screenshot1.jpg.pmeta")));
        JToken preview = h.Ok("get_mod_settings", new { section = "details" })["sections"]["details"]["values"]["previewImage"];
        Assert.Equal((string)asset["guid"], (string)preview["guid"]);
        // The preview returned by get_mod_settings and the mod's own preview GUID both point at
        // the new asset.
        Assert.Equal((string)asset["guid"], mod.GetPreviewImageGuid().ToString());
        // The guard lets go once the capture has finished.
        Assert.False(ModSwitchGuard.IsHolding);
    }

    /// <summary>
    /// Blocks on the reply; it is called only after the send has completed.
    /// </summary>
    private static JObject Reply(System.Threading.Tasks.Task<HttpResponseMessage> send) =>
        JObject.Parse(send.GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());

    // ---- the settings engine's rules, against a fake state

    private sealed class FakeState : ISettingsState
    {
        /// <summary>
        /// Keyed by field name; Current gives null for any name not set here.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// The answer Derived gives for "hasPlayerSpawn"; null means unknown.
        /// </summary>
        public bool? Spawn;
        /// <summary>
        /// A live [min, max] pair. TryGetLimits reports it only when set and when the field takes
        /// its range from an attribute, so the engine otherwise keeps its declared limits.
        /// </summary>
        public double[] Live;

        public object Current(ModSettingField f) => Values.TryGetValue(f.Name, out var v) ? v : null;

        /// <summary>
        /// A null result here lets every asset GUID through.
        /// </summary>
        public string CheckAsset(ModSettingField f, string guid) => null;

        /// <summary>
        /// The fixed preset list behind the "choose one of: Custom, Day" refusal.
        /// </summary>
        public IList<string> PresetNames(ModSettingField f) => new[] { "Custom", "Day" };

        public bool TryGetLimits(ModSettingField f, out double min, out double max)
        {
            min = Live?[0] ?? 0;
            max = Live?[1] ?? 0;
            return Live != null && f.RangeFromAttribute;
        }

        public bool? Derived(string name) => name == "hasPlayerSpawn" ? Spawn : null;
    }

    private static SettingsSection Minigame => SettingsRules.Find("Minigame", "minigameSettings");

    /// <summary>
    /// The current state shows the Timer end condition and a Rectangle area of x -500, y -300,
    /// width 1000, height 600, centred on the origin.
    /// </summary>
    private static FakeState MinigameState() => new FakeState
    {
        Values =
        {
            ["endConditions"] = new[] { "Timer" },
            ["topDownCameraFollowAllType"] = "Rectangle",
            ["topDownCameraFollowAllArea"] = new double[] { -500, -300, 1000, 600 },
        },
    };

    /// <summary>
    /// Single throws unless the plan assigns the field exactly once.
    /// </summary>
    private static object Planned(SettingsPlan plan, string field) => plan.Assignments.Single(a => a.Field.Name == field).Value;

    [Fact]
    public void NumbersClampToTheLiveRangeElseTheDeclaredLimits()
    {
        var values = JObject.Parse("{\"roundCount\":50,\"endConditions\":\"ObtainPoints\",\"pointsToWin\":5000}");
        var live = MinigameState();
        live.Live = new double[] { 1, 5 };
        // endConditions is given as ObtainPoints, so pointsToWin is shown and may be set.
        // roundCount 50 drops to the live max of 5. pointsToWin 5000 drops to 999, so the live
        // range does not apply to it.
        SettingsPlan plan = SettingsEngine.Plan(Minigame, values, live);
        Assert.Equal(5.0, Planned(plan, "roundCount"));
        Assert.Equal(999.0, Planned(plan, "pointsToWin"));
        // Clamped entries come in this order, each with the max it was held to.
        Assert.Equal(new double?[] { 5, 999 }, plan.Clamped.Select(c => c.Max));

        // Without a live range, roundCount falls back to its declared max of 10.
        plan = SettingsEngine.Plan(Minigame, values, MinigameState());
        Assert.Equal(10.0, Planned(plan, "roundCount"));
    }

    [Fact]
    public void ShapeChangeImpliesTheAreaUnlessTheAreaIsGiven()
    {
        SettingsPlan plan = SettingsEngine.Plan(Minigame, JObject.Parse("{\"topDownCameraFollowAllType\":\"Circle\"}"), MinigameState());
        SettingsAssignment implied = plan.Implied.Single();
        Assert.Equal("topDownCameraFollowAllArea", implied.Field.Name);
        // The rectangle's width of 1000 becomes the circle's height. y is recentred around the old
        // centre: -300 + 600 / 2 = 0, and 0 - 1000 / 2 = -500.
        Assert.Equal(new double[] { -500, -500, 1000, 1000 }, (double[])implied.Value);

        plan = SettingsEngine.Plan(Minigame, JObject.Parse("{\"topDownCameraFollowAllType\":\"Rectangle\"}"), MinigameState());
        // Keeping the same shape implies nothing.
        Assert.Empty(plan.Implied);

        // the given area wins and is kept on screen; a circle is as high as it is wide
        plan = SettingsEngine.Plan(Minigame, JObject.Parse(
            "{\"topDownCameraFollowAllType\":\"Circle\",\"topDownCameraFollowAllArea\":{\"x\":900,\"y\":0,\"width\":400,\"height\":100}}"), MinigameState());
        Assert.Empty(plan.Implied);
        // Height 100 becomes 400 to match the width. The centre y of 0 + 50 gives a new y of 50 -
        // 200 = -150. x moves from 900 to 600 to stay in bounds. A single clamp entry records
        // this, and its reason names Circle.
        Assert.Equal(new double[] { 600, -150, 400, 400 }, (double[])Planned(plan, "topDownCameraFollowAllArea"));
        Assert.Contains("Circle", plan.Clamped.Single().Reason);
    }

    [Fact]
    public void HiddenFieldsAndGuardedValuesAreRefused()
    {
        var hidden = Assert.Throws<RpcException>(() => SettingsEngine.Plan(Minigame, JObject.Parse("{\"pointsToWin\":5}"), MinigameState()));
        // pointsToWin is refused while endConditions is only Timer.
        Assert.Contains("only shown by the editor while endConditions is ObtainPoints", hidden.Message);
        // Sending the enabling endConditions in the same request is enough, so visibility is
        // judged on the requested values.
        SettingsEngine.Plan(Minigame, JObject.Parse("{\"pointsToWin\":5,\"endConditions\":[\"Timer\",\"ObtainPoints\"]}"), MinigameState());

        SettingsSection board = SettingsRules.Find("Board", "boardSettings");
        var values = JObject.Parse("{\"playerStart\":\"PlayerSpawn\"}");
        // The PlayerSpawn start is guarded by the derived hasPlayerSpawn value: false refuses with
        // a message naming Player Spawn, true plans it.
        var guard = Assert.Throws<RpcException>(() => SettingsEngine.Plan(board, values, new FakeState { Spawn = false }));
        Assert.Contains("Player Spawn", guard.Message);
        Assert.Equal("PlayerSpawn", Planned(SettingsEngine.Plan(board, values, new FakeState { Spawn = true }), "playerStart"));
    }

    [Theory]
    [InlineData("minigameSettings", "{\"roundCount\":1,\"ROUNDCOUNT\":2}", "given twice")]
    [InlineData("playerSettings", "{\"tickTrigger\":null}", "read-only")]
    [InlineData("playerSettings", "{\"hitTrigger\":null}", "no control in the editor's Player Settings window")]
    [InlineData("lighting", "{\"preset\":\"Dusk\"}", "choose one of: Custom, Day")]
    [InlineData("screenEffects", "{\"bloomIntensity\":{\"value\":1,\"extra\":2}}", "unexpected key 'extra'")]
    public void PlanRefusesBadRequestsWithoutWriting(string section, string values, string message)
    {
        // One state serves every row. Each refusal must come from Plan throwing, with code
        // INVALID_PARAMS and the given text.
        var state = new FakeState { Values = { ["preset"] = "Custom", ["bloom"] = true } };
        var e = Assert.Throws<RpcException>(() => SettingsEngine.Plan(SettingsRules.Find("Minigame", section), JObject.Parse(values), state));
        Assert.Equal("INVALID_PARAMS", e.Code);
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void TheManifestMatchesTheGame()
    {
        // Section lookup ignores case, and a Board has no playerSettings section.
        Assert.Equal("screenEffects", SettingsRules.Find("Board", "SCREENEFFECTS").Name);
        Assert.Null(SettingsRules.Find("Board", "playerSettings"));
        foreach (string type in new[] { "Minigame", "Board" })
        {
            // Field lookup ignores case as well; both mod types expose the preview image as an
            // asset field.
            ModSettingField preview = SettingsRules.Find(type, "details").Find("previewimage");
            Assert.Equal(SettingKind.Asset, preview.Kind);
            Assert.NotNull(SettingsRules.Find(type, "screenEffects").Find("preset"));
        }
        // ResolveAll lists the names it could not resolve in the game assembly; none of them may
        // concern settings.
        List<string> missing = RequiredMembers.ResolveAll(typeof(EditorSystem).Assembly);
        Assert.DoesNotContain(missing, m => m.Contains("settings"));
    }

    [Theory]
    [InlineData("screenEffects", "Day", "Custom", 2, "custom effects are gone")]
    [InlineData("screenEffects", "Custom", "Day", 0, "no custom screen effects yet")]
    [InlineData("lighting", "Day", "Custom", 0, "custom lighting values stay")]
    [InlineData("lighting", "Day", "Day", 0, null)]
    public void PresetWarningsTellWhatTheSelectionMeans(string section, string requested, string current, int custom, string warning)
    {
        // The arguments are section, requested preset, current preset and the number of custom
        // entries. A null expected warning means the call must produce none.
        List<string> warnings = SettingsRules.PresetWarnings(section, requested, current, custom).ToList();
        if (warning == null) Assert.Empty(warnings);
        else Assert.Contains(warning, warnings.Single());
    }

    [Fact]
    public void TheHostFallsBackToDeclaredLimitsAndRefusesUntypedAssets()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Host");
        Type hostType = typeof(PummelPartyMcpPlugin).Assembly.GetType("PummelPartyMcp.Game.SettingsHost");
        // SettingsHost is not public, so it is found by name and built with the editor and its
        // current mod.
        var host = (ISettingsState)Activator.CreateInstance(hostType, EditorSystem.Instance, EditorSystem.Instance.CurrentMod);

        ModSettingField rounds = Minigame.Find("roundCount");
        Assert.True(host.TryGetLimits(rounds, out double min, out double max));
        // The live roundCount range resolves to 1 to 10 in the running game.
        Assert.Equal((1.0, 10.0), (min, max));
        var noAttribute = new ModSettingField { Name = "pointsToWin", Kind = SettingKind.Int, GameType = "SimpleModControllerSettings",
                                                Target = "controller", Member = "pointsToWin", RangeFromAttribute = true, Min = 1, Max = 999 };
        // Here TryGetLimits returns false even though RangeFromAttribute is set, which leaves the
        // engine on the declared Min and Max.
        Assert.False(host.TryGetLimits(noAttribute, out _, out _));

        var untyped = new ModSettingField { Name = "icon", Kind = SettingKind.Asset, AssetTypes = new string[0], AssetLocations = "external" };
        // An asset field that allows no asset types is refused with this exact message.
        Assert.Equal("this asset type cannot be written", host.CheckAsset(untyped, Guid.NewGuid().ToString()));
    }
}
