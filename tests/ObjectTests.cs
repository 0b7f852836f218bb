/*
 * Runs the object tools through TestHost calls: create, read the hierarchy, duplicate, reparent,
 * set, transform, delete and undo. Results are checked through get_hierarchy and get_object.
 * CreationRules, RenameGuard and EditTracker are then tested directly. Create returns the new
 * object's guid. Node searches every depth of the hierarchy for a guid and yields null once the
 * object is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 4: objects, their edits and undo, and the rules under them.</summary>
public class ObjectTests
{
    private static string Create(TestHost h, object prms) => (string)h.Ok("create_object", prms)["guid"];

    private static JToken Node(TestHost h, string guid) =>
        h.Ok("get_hierarchy").SelectTokens("$..children[*]").FirstOrDefault(n => (string)n["guid"] == guid);

    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void HierarchyAndObjectReadTheTree()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Read");
        string root = Create(h, new { kind = "empty", name = "Root" });
        // parentGuid nests the new object under Root, and the position array sets its local
        // position.
        string box = Create(h, new { kind = "cube", name = "Box", parentGuid = root, position = new[] { 0, 1, 0 } });

        JToken tree = h.Ok("get_hierarchy");
        Assert.Equal("scene", (string)tree["context"]);
        Assert.Equal(box, (string)tree["children"][0]["children"][0]["guid"]);
        // With maxDepth 0, top-level nodes are marked depthLimited instead of listing their
        // children.
        Assert.True((bool)h.Ok("get_hierarchy", new { maxDepth = 0 })["children"][0]["depthLimited"]);

        JToken obj = h.Ok("get_object", new { guid = box });
        // The path joins object names from the root with slashes.
        Assert.Equal("Root/Box", (string)obj["path"]);
        Assert.Equal(root, (string)obj["parentGuid"]);
        Assert.Equal(1.0, (double)obj["transform"]["localPosition"]["y"]);
        Assert.Contains(obj["components"], c => (string)c["type"] == "ModMeshRenderer");

        // A malformed guid is a parameter error, while a well-formed unknown one is NOT_FOUND.
        Assert.Equal("INVALID_PARAMS", h.Fail("get_object", new { guid = "not-a-guid" }));
        Assert.Equal("NOT_FOUND", h.Fail("get_object", new { guid = Guid.NewGuid().ToString() }));
    }

    [Fact]
    public void EditsShowInTheHierarchyAndMarkTheModUnsaved()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Edit");
        // Saving first gives a clean baseline, so the next create visibly turns hasUnsavedEdits
        // on.
        h.Ok("save_mod");
        Assert.False((bool)h.Ok("get_status")["hasUnsavedEdits"]);

        string root = Create(h, new { kind = "empty", name = "Root" });
        string box = Create(h, new { kind = "cube", name = "Box" });
        Assert.True((bool)h.Ok("get_status")["hasUnsavedEdits"]);

        // The duplicate gets a new guid but keeps the source's name.
        JToken dup = h.Ok("duplicate_object", new { guid = box });
        string copy = (string)dup["guid"];
        Assert.NotEqual(box, copy);
        Assert.Equal("Box", (string)Node(h, copy)["name"]);

        h.Ok("reparent_object", new { guid = box, newParentGuid = root });
        Assert.Equal(box, (string)Node(h, root)["children"][0]["guid"]);

        JToken set = h.Ok("set_object", new { guid = box, name = "Crate", active = false });
        Assert.True((bool)set["changed"]);
        Assert.False((bool)Node(h, box)["active"]);
        Assert.Equal("Crate", (string)Node(h, box)["name"]);

        // Position as an array and scale as an x/y/z object are both accepted in one call.
        JToken moved = h.Ok("set_transform", new { guid = box, position = new[] { 1, 2, 3 }, scale = new { x = 2, y = 2, z = 2 } });
        Assert.True((bool)moved["undoable"]);
        Assert.Equal(3.0, (double)h.Ok("get_object", new { guid = box })["transform"]["localPosition"]["z"]);

        // Deleting Root also removes Box under it, so two objects are counted.
        Assert.Equal(2, (int)h.Ok("delete_object", new { guid = root })["deleted"]);
        Assert.Null(Node(h, root));
        Assert.Null(Node(h, box));
    }

    [Fact]
    public void UndoTakesBackTheLastEdit()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Undo");
        string box = Create(h, new { kind = "cube", name = "Box", position = new[] { 0, 1, 0 } });
        h.Ok("set_transform", new { guid = box, position = new[] { 4, 0, 0 } });
        h.Ok("delete_object", new { guid = box });

        // Undo works newest first: the delete is taken back first and reported as
        // DeleteGameObject.
        JToken undone = h.Ok("undo");
        Assert.Equal("DeleteGameObject", (string)undone["events"][0]);
        Assert.NotNull(Node(h, box));

        h.Ok("undo");
        // The second undo takes back the move, returning x to its created value of 0.
        Assert.Equal(0.0, (double)h.Ok("get_object", new { guid = box })["transform"]["localPosition"]["x"]);

        // The create itself is no undo step: the object keeps the name and position it was created with.
        Assert.Equal(0, (int)h.Ok("undo")["undone"]);
        JToken created = h.Ok("get_object", new { guid = box });
        Assert.Equal("Box", (string)created["name"]);
        Assert.Equal(1.0, (double)created["transform"]["localPosition"]["y"]);
    }

    // ---- rules the jobs rest on

    [Fact]
    public void EmptyObjectsUnderAnInactiveParentGetFreeNames()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Names");
        string parent = Create(h, new { kind = "empty", name = "Off" });
        h.Ok("set_object", new { guid = parent, active = false });

        // Unnamed objects get GameObject and then GameObject (1) even under an inactive parent,
        // and they keep that parent.
        string first = Create(h, new { parentGuid = parent });
        string second = Create(h, new { parentGuid = parent });
        Assert.Equal("GameObject", (string)h.Ok("get_object", new { guid = first })["name"]);
        Assert.Equal("GameObject (1)", (string)h.Ok("get_object", new { guid = second })["name"]);
        Assert.Equal(parent, (string)h.Ok("get_object", new { guid = second })["parentGuid"]);
        Assert.Equal("named", (string)h.Ok("get_object", new { guid = Create(h, new { parentGuid = parent, name = "named" }) })["name"]);
    }

    [Fact]
    public void CreationRulesDecidePlacementAndRefuseAnInactiveRoot()
    {
        // Decide returns null when placement is allowed, and its out value tells whether to create
        // directly or through the creation root. A refusal is a message quoting the given name.
        Assert.Null(CreationRules.Decide(false, true, false, "Hierarchy", out CreatePlacement via));
        Assert.Equal(CreatePlacement.ViaCreationRoot, via);
        Assert.Null(CreationRules.Decide(true, true, false, "Hierarchy", out CreatePlacement direct));
        Assert.Equal(CreatePlacement.Direct, direct);
        Assert.Contains("'Hierarchy'", CreationRules.Decide(false, false, true, "Hierarchy", out _));
        // NewItems returns what is in the second list but not the first.
        Assert.Equal(new[] { "b" }, CreationRules.NewItems(new[] { "a" }, new[] { "a", "b" }));
    }

    [Fact]
    public void ReparentRefusesItselfADescendantAndABadIndex()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Move");
        string a = Create(h, new { kind = "empty", name = "A" });
        string b = Create(h, new { kind = "empty", name = "B", parentGuid = a });
        string text = Create(h, new { kind = "text", name = "T" });

        // Refused moves: onto itself, under its own descendant, under a text object, and at
        // sibling index 1 where only 0 exists.
        Assert.Equal("INVALID_PARAMS", h.Fail("reparent_object", new { guid = a, newParentGuid = a }));
        Assert.Equal("INVALID_PARAMS", h.Fail("reparent_object", new { guid = a, newParentGuid = b }));
        Assert.Equal("INVALID_PARAMS", h.Fail("reparent_object", new { guid = b, newParentGuid = text }));
        Assert.Equal("INVALID_PARAMS", h.Fail("reparent_object", new { guid = b, newParentGuid = a, siblingIndex = 1 }));
        // Leaving newParentGuid out is refused, while an explicit null below moves the object to
        // the top level.
        Assert.Equal("INVALID_PARAMS", h.Fail("reparent_object", new { guid = b }));

        JToken top = h.Ok("reparent_object", new { guid = b, newParentGuid = (string)null, siblingIndex = 0 });
        Assert.Null((string)top["parentGuid"]);
        Assert.Equal(0, (int)top["siblingIndex"]);
    }

    [Fact]
    public void RenameGuardRefusesATakenNameAndMovesAHalfRenameBack()
    {
        string root = Path.Combine(Path.GetTempPath(), "ppmcp-rename-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string oldFile = Path.Combine(root, "A.pfab"), newFile = Path.Combine(root, "B.pfab");
        File.WriteAllText(oldFile, "PMH");
        File.WriteAllText(oldFile + ".pmeta", "{}");
        File.WriteAllText(Path.Combine(root, "C.pfab"), "PMH");

        // The target name C.pfab is already taken, so Before throws ALREADY_EXISTS before anything
        // moves.
        Assert.Equal("ALREADY_EXISTS", Assert.Throws<RpcException>(
            () => RenameGuard.Before(root, oldFile, Path.Combine(root, "C.pfab"), false)).Code);

        RenameSnapshot snap = RenameGuard.Before(root, oldFile, newFile, false);
        // Only the .pfab is moved, leaving its .pmeta under the old name, so After sees a
        // half-finished rename.
        File.Move(oldFile, newFile);
        // After reports failure and moves the file back to its old name.
        RenameResult result = RenameGuard.After(snap, oldFile, false);
        Assert.False(result.Ok);
        Assert.True(result.MovedBack);
        Assert.True(File.Exists(oldFile));
        Directory.Delete(root, true);
    }

    [Fact]
    public void DirtyTrackingAdoptsABaselineAndIsCleanAfterASave()
    {
        // Any object can serve as the mod key.
        var mod = new object();
        var tracker = new EditTracker();
        var sig = new UndoSignature { Hierarchy = new UndoStackState(1, "top") };
        // The first Observe adopts the signature as the baseline, so the mod starts clean.
        tracker.Observe(mod, true, sig);
        Assert.False(tracker.HasUnsavedEdits(mod));

        // A different undo-stack signature marks the mod unsaved.
        tracker.Observe(mod, true, new UndoSignature { Hierarchy = new UndoStackState(2, "next") });
        Assert.True(tracker.HasUnsavedEdits(mod));

        var saved = new UndoSignature { Hierarchy = new UndoStackState(2, "next") };
        // Saving adopts the current signature as the baseline again, so the mod is clean.
        tracker.MarkSaved(mod, saved);
        Assert.False(tracker.HasUnsavedEdits(mod));
        // A plug-in edit marks the mod unsaved without any change to its signature.
        tracker.MarkPluginEdit(mod, "set_object");
        Assert.True(tracker.HasUnsavedEdits(mod));

        var other = new object();
        tracker.Observe(other, true, new UndoSignature { Hierarchy = new UndoStackState(5, "x") });
        // A second key observed after the first gives null rather than false, so HasUnsavedEdits
        // has three outcomes.
        Assert.Null(tracker.HasUnsavedEdits(other));
    }
}
