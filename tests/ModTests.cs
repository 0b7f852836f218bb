/*
 * Runs the mod tools through TestHost calls and checks their effect on disk under
 * persistent/WorkshopMods in the host data folder. It then tests the TestModName and SandboxPath
 * rules directly. h.OpenTestMod gets a named test mod open, optionally of a given type, and
 * returns the tool's result. Later tests build on it to stage edits, save and reopen.
 * WritePendingImport leaves a copied file and its ImportJournal entry behind. That gives the
 * recovery on arming and on open_test_mod something to roll back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 3: the mod tools (list, create, open, save, get_open_mod), import recovery, and the
/// test-mod name and sandbox path rules under them.</summary>
public class ModTests
{
    private static string ModsDir(TestHost h) => Path.Combine(h.DataDir, "persistent", "WorkshopMods");

    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void CreateTestModWritesTheFolderAndOpensIt()
    {
        using var h = TestHost.Start();
        JToken created = h.OpenTestMod("MCP_Demo");
        // Without a type argument, the created mod is a Minigame.
        Assert.Equal("Minigame", (string)created["type"]);
        string mod = Path.Combine(ModsDir(h), "MCP_Demo");
        // A new mod gets Data/Meta.json, Data/WorkshopItem.json and an Assets/Textures folder.
        Assert.True(File.Exists(Path.Combine(mod, "Data", "Meta.json")));
        Assert.True(File.Exists(Path.Combine(mod, "Data", "WorkshopItem.json")));
        Assert.True(Directory.Exists(Path.Combine(mod, "Assets", "Textures")));

        // Creating a second test mod makes it the open one, with its type reported by get_status.
        h.OpenTestMod("MCP_Board", "Board");
        JToken status = h.Ok("get_status");
        Assert.Equal("MCP_Board", (string)status["modName"]);
        Assert.Equal("Board", (string)status["modType"]);

        Assert.Equal("GUARD_NOT_TEST_MOD", h.Fail("create_test_mod", new { name = "Demo" }));
        // Item is not an accepted mod type, so it is a parameter error rather than a guard
        // refusal.
        Assert.Equal("INVALID_PARAMS", h.Fail("create_test_mod", new { name = "MCP_X", type = "Item" }));
        // MCP_DEMO clashes with the existing MCP_Demo folder, so the name check ignores case.
        Assert.Equal("ALREADY_EXISTS", h.Fail("create_test_mod", new { name = "MCP_DEMO" }));
    }

    [Fact]
    public void ListModsShowsEveryModFolder()
    {
        using var h = TestHost.Start();
        string other = Path.Combine(ModsDir(h), "Other", "Data");
        Directory.CreateDirectory(other);
        // A hand-made mod without the MCP_ prefix, whose Meta.json gives only Name and ModType 1.
        File.WriteAllText(Path.Combine(other, "Meta.json"), "{\"Name\":\"Other\",\"ModType\":1}");
        h.OpenTestMod("MCP_A");
        h.OpenTestMod("MCP_B", "Board");

        JArray mods = (JArray)h.Ok("list_mods");
        // The list comes back ordered by folder name and includes folders the tools did not
        // create.
        Assert.Equal(new[] { "MCP_A", "MCP_B", "Other" }, mods.Select(m => (string)m["folderName"]));
        JToken a = mods[0], b = mods[1], o = mods[2];
        Assert.True((bool)a["isTestMod"] && !(bool)a["isOpen"]);
        Assert.True((bool)b["isTestMod"] && (bool)b["isOpen"]);
        Assert.Equal("Board", (string)b["type"]);
        Assert.False((bool)o["isTestMod"]);
        // ModType 1 in the hand-written Meta.json is reported as Board.
        Assert.Equal("Board", (string)o["type"]);
    }

    [Fact]
    public void OpenTestModRefusesUnsavedEditsUnlessDiscarded()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_A");
        h.OpenTestMod("MCP_B");
        // create_object leaves the open mod with unsaved edits.
        h.Ok("create_object", new { name = "Crate" });

        // Switching mods over unsaved edits is INVALID_STATE unless discardUnsaved is set.
        Assert.Equal("INVALID_STATE", h.Fail("open_test_mod", new { name = "MCP_A" }));
        JToken opened = h.Ok("open_test_mod", new { name = "MCP_A", discardUnsaved = true });
        Assert.False((bool)opened["alreadyOpen"]);
        Assert.Equal("MCP_A", (string)h.Ok("get_status")["modName"]);
        // Opening the mod that is already open succeeds and reports alreadyOpen true. A missing
        // test mod is NOT_FOUND.
        Assert.True((bool)h.Ok("open_test_mod", new { name = "MCP_A" })["alreadyOpen"]);
        Assert.Equal("NOT_FOUND", h.Fail("open_test_mod", new { name = "MCP_None" }));
    }

    [Fact]
    public void SaveModWritesTheModAndClearsUnsavedEdits()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Save");
        string crate = (string)h.Ok("create_object", new { kind = "cube", name = "Crate" })["guid"];
        string red = (string)h.Ok("create_material", new { name = "Red" })["asset"]["guid"];
        h.Ok("set_property", new { guid = crate, component = "ModMeshRenderer", property = "materials", value = new[] { red } });
        string brain = (string)h.Ok("create_object", new { name = "Brain" })["guid"];
        string logic = (string)h.Ok("add_component", new { guid = brain, type = "Logic" })["component"]["guid"];
        // A second Logic component on the same object, so the graph read later must pick the
        // component by its guid.
        h.Ok("add_component", new { guid = brain, type = "Logic" });
        h.Ok("add_trigger", new { guid = brain, component = logic, type = "Start" });
        h.Ok("add_action", new { guid = brain, component = logic, trigger = "Triggers[0]", type = "Set Active", targetFlags = "Advanced", targets = new[] { crate } });
        h.Ok("set_mod_settings", new { section = "minigameSettings", values = new { roundCount = 4 } });
        Assert.True((bool)h.Ok("get_status")["hasUnsavedEdits"]);
        string meta = Path.Combine(ModsDir(h), "MCP_Save", "Data", "Meta.json");
        // Meta.json is deleted so the assert after the save proves save_mod writes it again.
        File.Delete(meta);

        JToken saved = h.Ok("save_mod");
        Assert.True((bool)saved["saved"]);
        Assert.True(File.Exists(meta));
        Assert.False((bool)h.Ok("get_status")["hasUnsavedEdits"]);

        // Switching to another mod and back means the reads that follow come from the reopened
        // mod, not from the state before the save.
        h.OpenTestMod("MCP_Other");
        h.Ok("open_test_mod", new { name = "MCP_Save" });
        Assert.Equal("Crate", (string)h.Ok("get_hierarchy")["children"][0]["name"]);
        JToken renderer = h.Ok("get_object", new { guid = crate })["components"].First(c => (string)c["type"] == "ModMeshRenderer");
        // The material reference on the renderer survives the save and reopen by asset guid.
        Assert.Equal(red, (string)renderer["properties"]["materials"]["value"][0]["guid"]);
        JToken graph = h.Ok("get_action_graph", new { guid = brain, component = logic });
        // The action's target still points at the crate by objectGuid after reopening.
        Assert.Equal(crate, (string)graph[0]["actions"][0]["targets"][0]["objectGuid"]);
        Assert.Equal(4, (int)h.Ok("get_mod_settings", new { section = "minigameSettings" })["sections"]["minigameSettings"]["values"]["roundCount"]);
    }

    [Fact]
    public void GetOpenModDescribesTheOpenMod()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Info", "Board");
        JToken mod = h.Ok("get_open_mod");
        Assert.Equal("MCP_Info", (string)mod["name"]);
        Assert.Equal("MCP_Info", (string)mod["folderName"]);
        Assert.Equal("Board", (string)mod["type"]);
        Assert.Equal("MCP_Info", (string)mod["metadata"]["Name"]);
        // settingsClass must be present; its value is not checked.
        Assert.NotNull(mod["settingsClass"]?.ToString());
        Assert.False((bool)mod["isPublished"]);
    }

    [Fact]
    public void InterruptedImportIsRolledBackWhenThePluginArms()
    {
        // The editor stays closed, so the plug-in is dormant while the interrupted import is
        // staged.
        using var h = TestHost.Start(openEditor: false);
        string mod = Path.Combine(ModsDir(h), "MCP_Crash");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(mod, "Data")).FullName, "Meta.json"),
            "{\"Name\":\"MCP_Crash\"}");
        string target = WritePendingImport(mod);

        h.Host.OpenEditor();
        // Three frames let the plug-in arm and run import recovery on the mods folder.
        h.Frames(3);

        Assert.Contains("import recovery", h.Log);
        // Rollback renames the copied file with FailedSuffix and removes the journal.
        Assert.False(File.Exists(target));
        Assert.True(File.Exists(target + ImportJournal.FailedSuffix));
        Assert.False(File.Exists(ImportJournal.PathOf(mod)));
    }

    [Fact]
    public void OpenTestModRollsBackAnInterruptedImportFirst()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_A");
        h.OpenTestMod("MCP_B");
        // The interrupted import is left in MCP_A while MCP_B is open.
        string target = WritePendingImport(Path.Combine(ModsDir(h), "MCP_A"));

        // Opening the mod runs the rollback first, with no re-arming in between.
        h.Ok("open_test_mod", new { name = "MCP_A" });

        Assert.False(File.Exists(target));
        Assert.True(File.Exists(target + ImportJournal.FailedSuffix));
    }

    /// <summary>Leaves a copied texture and its journal in the mod, as an import cut short does.</summary>
    private static string WritePendingImport(string mod)
    {
        string target = Path.Combine(mod, "Assets", "Textures", "rock.png");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // A few fixed bytes; only their hash matters to the journal.
        byte[] bytes = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        File.WriteAllBytes(target, bytes);
        // The journal holds the SHA-256 of the copied bytes as lowercase hex.
        string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        Directory.CreateDirectory(Path.Combine(mod, "McpRecovery"));
        // Journal fields: the path relative to the mod root, the hash, metaExistedBefore false,
        // and the start time in round-trip format.
        File.WriteAllText(ImportJournal.PathOf(mod), new JObject
        {
            ["relativePath"] = Path.Combine("Assets", "Textures", "rock.png"),
            ["sha256"] = sha,
            ["metaExistedBefore"] = false,
            ["startedUtc"] = DateTime.UtcNow.ToString("o"),
        }.ToString());
        return target;
    }

    // ---- the rules

    [Theory]
    [InlineData("MCP_Demo-2", null)]
    [InlineData(null, "is empty")]
    [InlineData("mcp_Demo", "does not start with MCP_")]
    [InlineData("MCP_", "has nothing after MCP_")]
    [InlineData("MCP_a/../b", "contains '/'")]
    [InlineData("MCP_aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "is longer than 64")]
    public void TestModNamesNeedTheMcpPrefixAndASafeFolderName(string name, string reason)
    {
        // Validate returns null for a good name, otherwise a reason starting with the expected
        // text. IsValid must agree with it. The rows show the prefix is case-sensitive, a slash is
        // refused, and names longer than 64 characters fail.
        string why = TestModName.Validate(name);
        if (reason == null) Assert.Null(why);
        else Assert.StartsWith(reason, why);
        Assert.Equal(reason == null, TestModName.IsValid(name));
    }

    [Fact]
    public void SandboxPathsStayInsideTheModAndPassNoLink()
    {
        // The sibling MCP_AB shares MCP_A's name as a prefix, so a plain string-prefix comparison
        // would wrongly accept paths inside it.
        string dir = Path.Combine(Path.GetTempPath(), "ppmcp-sandbox-" + Guid.NewGuid().ToString("N"));
        string root = Path.Combine(dir, "MCP_A");
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Assets", "Textures"));
            Directory.CreateDirectory(Path.Combine(dir, "MCP_AB"));
            string unusedAbs, unusedDenied;

            // A trailing separator on the root still works, and a relative path resolves under the
            // mod folder.
            Assert.Null(SandboxPath.Check(root + Path.DirectorySeparatorChar, Path.Combine("Assets", "Textures", "new.png"), out unusedAbs, out unusedDenied));
            // RequireOpenable passes while the mod holds no link.
            SandboxPath.RequireOpenable(root);

            // Both a parent-directory escape and a path in the prefix-sharing sibling count as
            // outside.
            foreach (string outside in new[] { Path.Combine(root, "..", "x.png"), Path.Combine(dir, "MCP_AB", "x.png") })
            {
                Assert.Contains("outside the mod folder", SandboxPath.Check(root, outside, out unusedAbs, out unusedDenied));
                // RequireInsideMod throws INVALID_STATE whose message starts with the operation
                // label it is given.
                var e = Assert.Throws<RpcException>(() => SandboxPath.RequireInsideMod(root, outside, "import_asset (the copy)"));
                Assert.Equal("INVALID_STATE", e.Code);
                Assert.StartsWith("import_asset (the copy)", e.Message);
            }

            // A symbolic link inside the mod that points at the sibling folder.
            Directory.CreateSymbolicLink(Path.Combine(root, "Assets", "Linked"), Path.Combine(dir, "MCP_AB"));
            string linked = Path.Combine(root, "Assets", "Linked", "x.png");
            // Check rejects a path that passes through the link, and FindLink names the linked
            // part. A plain path inside the mod has no link.
            Assert.Contains("link", SandboxPath.Check(root, linked, out unusedAbs, out unusedDenied));
            Assert.Contains("Linked", SandboxPath.FindLink(root, linked));
            Assert.Null(SandboxPath.FindLink(root, Path.Combine(root, "Assets", "Textures", "x.png")));
            // RequireAllWritable refuses any listed path through a link, and RequireOpenable now
            // refuses the whole mod.
            Assert.Throws<RpcException>(() => SandboxPath.RequireAllWritable(root, new[] { linked }, "save_mod"));
            Assert.Equal("INVALID_STATE", Assert.Throws<RpcException>(() => SandboxPath.RequireOpenable(root)).Code);
        }
        finally
        {
            // Recursive delete also removes the link and both mod folders.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SaveModRefusesAnAssetFileOutsideTheMod()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Save");
        // The texture's file sits directly in the data folder, outside the mod, and is added to
        // the open mod's asset list by hand.
        var texture = new PummelTexture { name = "stray", filePath = Path.Combine(h.DataDir, "stray.png") };
        EditorSystem.Instance.CurrentMod.Assets.assets.Add(texture);
        JToken error = h.Call("save_mod")["error"];
        Assert.Equal("INVALID_STATE", (string)error["code"]);
        Assert.Contains("outside the mod folder", (string)error["message"]);

        // With no file path at all, save_mod gives a different refusal. In neither case is a
        // .pmeta written beside the stray file.
        texture.filePath = null;
        Assert.Contains("has no file path", (string)h.Call("save_mod")["error"]["message"]);
        Assert.False(File.Exists(Path.Combine(h.DataDir, "stray.png.pmeta")));
    }
}
