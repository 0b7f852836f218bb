/*
 * Drives the plug-in end to end through TestHost, then checks the rule types one by one. Each job
 * test starts a host, runs frames and sends calls. It uses h.Ok for a result, h.Fail for the error
 * code, and h.Call or h.Post for the raw reply, then checks the answer and the host log. The rule
 * tests call SessionGate, WriteGuard (through ToolRegistry), WriteQueue and TokenAuth directly.
 * They use GuardHost and Completion to see what the registry and the queue settle. Each host is
 * disposed by its using declaration when the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 2: the plug-in's start, transport, status, log and self test, and the rules under them.</summary>
public class CoreTests
{
    // ---- jobs, through the plug-in in the stand-in host

    [Fact]
    public void ArmsWithTheEditorAndDisarmsWhenItCloses()
    {
        // Start arms the plug-in with the editor open unless told otherwise, so the log already
        // names the loopback endpoint on the host's port before any call.
        using var h = TestHost.Start();
        Assert.Contains("listening on http://127.0.0.1:" + h.Port + "/rpc", h.Log);
        Assert.True((bool)h.Ok("ping")["pong"]);

        h.Host.CloseEditor();
        // Disarming is not immediate. The loop runs single frames, at most 500, until the
        // plug-in's enabled flag drops, so a slow shutdown fails the asserts that follow instead
        // of hanging the test.
        for (int i = 0; i < 500 && h.Plugin.enabled; i++) h.Frames(1);
        Assert.Contains("Dormant again", h.Log);
        // Once dormant, the server no longer answers, so even ping throws.
        Assert.ThrowsAny<Exception>(() => h.Call("ping"));

        // Reopening the editor and running two frames is enough for the lifecycle state to read
        // armed again.
        h.Host.OpenEditor();
        h.Frames(2);
        Assert.Equal("armed", (string)h.Ok("get_status")["lifecycle"]["state"]);
    }

    [Fact]
    public void PluginEnabledFalseStartsNoServer()
    {
        // The config is INI text. With PluginEnabled off, frames still run but no listener
        // answers, and the log says the plug-in is disabled.
        using var h = TestHost.Start(cfg: "[General]\nPluginEnabled = false\n");
        h.Frames(2);
        Assert.Contains("is disabled", h.Log);
        Assert.ThrowsAny<Exception>(() => h.Call("ping"));
    }

    [Fact]
    public void PublishIsRefusedWhileArmedAndRunsAfterTheEditorCloses()
    {
        using var h = TestHost.Start();
        // Publishing is refused while the plug-in is armed. It goes through only after the same
        // close-and-wait loop has disabled the plug-in.
        Assert.False(h.Host.Publish());

        h.Host.CloseEditor();
        for (int i = 0; i < 500 && h.Plugin.enabled; i++) h.Frames(1);
        Assert.True(h.Host.Publish());
    }

    [Fact]
    public void TransportRefusesAndPingAnswers()
    {
        using var h = TestHost.Start();
        // A null token sends the request without credentials, which comes back as HTTP 401 with
        // UNAUTHORIZED in the body.
        var noToken = h.Post("{\"method\":\"ping\"}", null);
        Assert.Equal(401, noToken.Status);
        Assert.Contains("UNAUTHORIZED", noToken.Body);

        // A valid token with a cut-off JSON body gets HTTP 400, and the parse failure is reported
        // as INVALID_PARAMS.
        var malformed = h.Post("{\"method\":", h.Token);
        Assert.Equal(400, malformed.Status);
        Assert.Contains("INVALID_PARAMS", malformed.Body);

        // A well-formed call to an unknown method comes back as the UNKNOWN_METHOD error code.
        Assert.Equal("UNKNOWN_METHOD", h.Fail("no_such_tool"));

        // Ping reports the running game version and, under gameVersionCheck, whether that version
        // allows writes.
        JToken ping = h.Ok("ping");
        Assert.Equal("1.14.1k", (string)ping["gameVersion"]);
        Assert.True((bool)ping["gameVersionCheck"]["writesAllowed"]);
    }

    [Fact]
    public void GetStatusReportsTheRunningSession()
    {
        using var h = TestHost.Start();
        JToken status = h.Ok("get_status");
        Assert.True((bool)status["editorOpen"]);
        Assert.False((bool)status["modOpen"]);
        // complete together with a patchedCount above zero shows the publish block was fully
        // applied when the plug-in armed.
        Assert.True((bool)status["publishBlock"]["complete"]);
        Assert.True((int)status["publishBlock"]["patchedCount"] > 0);
        Assert.Equal("armed", (string)status["lifecycle"]["state"]);
        Assert.True((bool)status["writesEnabled"]);
    }

    [Fact]
    public void GetLogReturnsTheLinesSinceArming()
    {
        using var h = TestHost.Start();
        // A Debug.Log line written after arming shows up in get_log. max 2000 keeps the marker
        // from being cut off by the default count.
        UnityEngine.Debug.Log("core-marker-one");
        JToken all = h.Ok("get_log", new { max = 2000 });
        Assert.Contains(all["entries"], e => (string)e["message"] == "core-marker-one");

        // nextId is a cursor. Passing it back as sinceId returns only lines logged after the first
        // read, so marker one is absent and marker two appears with level warning.
        long next = (long)all["nextId"];
        UnityEngine.Debug.LogWarning("core-marker-two");
        JArray since = (JArray)h.Ok("get_log", new { sinceId = next })["entries"];
        Assert.DoesNotContain(since, e => (string)e["message"] == "core-marker-one");
        Assert.Equal("warning", (string)since.Single(e => (string)e["message"] == "core-marker-two")["level"]);
        // max caps the number of entries returned, here to exactly one.
        Assert.Single((JArray)h.Ok("get_log", new { max = 1 })["entries"]);
    }

    [Fact]
    public void SelfTestPassesAndNamesMissingMembers()
    {
        using var h = TestHost.Start();
        JToken report = h.Ok("self_test");
        // The report text is the assert message, so a failing self test shows what was missing.
        Assert.True((bool)report["ok"], report.ToString());
        Assert.Empty((JArray)report["missingMembers"]);

        // An assembly without the game's types lacks every member, and each is named.
        List<string> missing = RequiredMembers.ResolveAll(typeof(string).Assembly);
        // Only a substring is checked, so the exact wording of each missing-member entry is not
        // pinned down here.
        Assert.Contains(missing, m => m.Contains("EditorSystem"));
    }

    // ---- rules the jobs rest on

    [Theory]
    [InlineData("", "NO_MOD_OPEN")]
    [InlineData("[Safety]\nEnableWrites = false\n", "WRITES_DISABLED")]
    [InlineData("[Safety]\nForceGameVersionUntested = true\n", "GAME_VERSION_UNTESTED")]
    [InlineData("[Safety]\nForceGameVersionUntested = true\nAcceptedGameVersion = 1.14.1k\n", "NO_MOD_OPEN")]
    public void WriteGuardRefusesByConfig(string cfg, string code)
    {
        // save_mod is a write, so it passes the write guard. Writes disabled and a forced untested
        // version are reported before the missing mod. With AcceptedGameVersion set to the version
        // ping reports, the forced flag is overridden and the call falls through to NO_MOD_OPEN.
        using var h = TestHost.Start(cfg: cfg);
        Assert.Equal(code, h.Fail("save_mod"));
    }

    [Fact]
    public void ConfigEditsApplyOnTheNextWrite()
    {
        using var h = TestHost.Start();
        Assert.Equal("NO_MOD_OPEN", h.Fail("save_mod"));
        // The plug-in's config file sits under the host data folder's BepInEx/config directory.
        string cfg = Path.Combine(h.DataDir, "BepInEx", "config", "com.pummelpartymcp.plugin.cfg");
        string text = File.ReadAllText(cfg);
        Assert.Contains("EnableWrites = true", text);
        File.WriteAllText(cfg, text.Replace("EnableWrites = true", "EnableWrites = false"));
        // The write time is pushed five seconds ahead, so the edited file is certainly newer than
        // when it was last read, even if the edit lands in the same timestamp tick.
        File.SetLastWriteTimeUtc(cfg, DateTime.UtcNow.AddSeconds(5));
        // There is no restart: the very next write call and get_status both see the edited value.
        Assert.Equal("WRITES_DISABLED", h.Fail("save_mod"));
        Assert.False((bool)h.Ok("get_status")["writesEnabled"]);
    }

    [Fact]
    public void LifecycleWritesOnlyTargetTestMods()
    {
        using var h = TestHost.Start();
        // A name without the MCP_ prefix is refused by the test-mod guard, not reported as a
        // parameter error.
        Assert.Equal("GUARD_NOT_TEST_MOD", h.Fail("create_test_mod", new { name = "RealMod" }));
    }

    [Fact]
    public void OpenModGuardChecksTheModAndTheEditorState()
    {
        // The snapshot has the editor open and a mod loaded and being edited, but under a name
        // without the MCP_ prefix.
        var host = new GuardHost { Snapshot = new EditorSnapshot { EditorOpen = true, ModOpen = true, ModLoaded = true, IsEditing = true, ModName = "Real", FolderName = "Real" } };
        // In WriteSafety the second delegate reports whether the publish block is complete; it is
        // set to false for blockLost further down.
        var registry = new ToolRegistry(new WriteSafety(() => true, () => true, GameVersionGate.AlwaysTested, host), new WriteQueue(null));
        // Both tools complete with "ran". The OpenMod(true) variant differs only in still running
        // when IsEditing is false.
        var write = ToolDefinition.Write("w", WriteGuard.OpenMod(), null, inv => inv.Complete("ran"));
        var playWrite = ToolDefinition.Write("p", WriteGuard.OpenMod(true), null, inv => inv.Complete("ran"));

        Assert.Equal("GUARD_NOT_TEST_MOD", Run(registry, write).Code);
        // A refused write never reaches EnforceDefaultWorkshopId on the host.
        Assert.False(host.Enforced);

        // Capture returns this same object, so changing the names here changes what the next guard
        // check sees.
        host.Snapshot.ModName = host.Snapshot.FolderName = "MCP_Guard";
        Assert.Equal("ran", Run(registry, write).Result);
        // A write that passes the guard calls EnforceDefaultWorkshopId on the host.
        Assert.True(host.Enforced);

        host.Snapshot.IsEditing = false;
        // With editing off, the plain OpenMod guard answers INVALID_STATE, while OpenMod(true)
        // still runs the handler.
        Assert.Equal("INVALID_STATE", Run(registry, write).Code);
        Assert.Equal("ran", Run(registry, playWrite).Result);

        var blockLost = new ToolRegistry(new WriteSafety(() => true, () => false, GameVersionGate.AlwaysTested, host), new WriteQueue(null));
        // Even with a valid test mod open, a publish block reported as incomplete refuses the
        // write.
        Assert.Equal("PUBLISH_BLOCK_INCOMPLETE", Run(blockLost, write).Code);
    }

    [Theory]
    [InlineData("get_log", "{\"max\":\"ten\"}")]
    [InlineData("get_log", "{\"max\":5000}")]
    [InlineData("get_log", "{\"sinceId\":-1}")]
    [InlineData("get_log", "{\"includeEditor\":1}")]
    [InlineData("create_test_mod", "{}")]
    [InlineData("create_test_mod", "{\"name\":5}")]
    public void ParameterErrorsAreInvalidParams(string method, string prms)
    {
        using var h = TestHost.Start();
        Assert.Equal("INVALID_PARAMS", h.Fail(method, JObject.Parse(prms)));
    }

    [Fact]
    public void SessionGateLetsOnlyDiagnosticsThroughUnlessEnabled()
    {
        // Check returns null to let a call through, or an error carrying Code and Message. Enabled
        // passes writes. BlockIncomplete still passes get_status but refuses save_mod.
        // EditorUnreadable maps to INTERNAL. Stopping and Starting give their editor messages.
        Assert.Null(SessionGate.Check(ToolAccess.Enabled, "save_mod", null));
        Assert.Null(SessionGate.Check(ToolAccess.BlockIncomplete, "get_status", "x"));
        Assert.Equal("PUBLISH_BLOCK_INCOMPLETE", SessionGate.Check(ToolAccess.BlockIncomplete, "save_mod", "x").Code);
        Assert.Equal("INTERNAL", SessionGate.Check(ToolAccess.EditorUnreadable, "save_mod", null).Code);
        Assert.Equal(SessionGate.EditorClosedMessage, SessionGate.Check(ToolAccess.Stopping, "save_mod", null).Message);
        Assert.Contains("still opening", SessionGate.Check(ToolAccess.Starting, "save_mod", null).Message);
    }

    [Fact]
    public void WriteQueueRunsOneWriteAtATimeInOrder()
    {
        var queue = new WriteQueue(null);
        var order = new List<string>();
        IWorkCompletion running = null;
        var a = new Completion();
        var cancelled = new Completion { Cancelled = true };
        // The handler for a keeps the worker's completion instead of settling it, so the queue
        // stays busy until the test settles it.
        queue.Enqueue("a", a, w => { order.Add("a"); running = w; });
        // This entry's caller is already cancelled, so its handler must never run.
        queue.Enqueue("gone", cancelled, w => order.Add("gone"));
        queue.Enqueue("b", new Completion(), w => { order.Add("b"); w.SetResult(null); });
        // Two pumps while a is unsettled start nothing else: one write at a time.
        queue.Pump();
        queue.Pump();
        Assert.Equal(new[] { "a" }, order);
        Assert.Equal("a", queue.ActiveName);

        // Settling the worker's handle passes the result on to the caller's completion a.
        running.SetResult("done");
        Assert.Equal("done", a.Result);
        // Two more pumps drop the cancelled entry and run b. Because b settles at once, the queue
        // ends idle and empty.
        queue.Pump();
        queue.Pump();
        Assert.Equal(new[] { "a", "b" }, order);
        Assert.False(queue.IsBusy);
        Assert.Equal(0, queue.PendingCount);
    }

    [Fact]
    public void WriteQueueResetFailsEveryCallAndIgnoresLateResults()
    {
        var queue = new WriteQueue(null);
        IWorkCompletion running = null;
        var active = new Completion();
        var waiting = new Completion();
        queue.Enqueue("slow", active, w => running = w);
        queue.Enqueue("next", waiting, w => { });
        // One pump makes slow the active write while next is still waiting.
        queue.Pump();

        // Reset counts both calls. The first factory builds the error for waiting calls and the
        // second builds the one for the running call, as the codes show.
        Assert.Equal(2, queue.Reset(() => new RpcException("PENDING", "p"), () => new RpcException("RUNNING", "r")));
        Assert.Equal("RUNNING", ((RpcException)active.Error).Code);
        Assert.Equal("PENDING", ((RpcException)waiting.Error).Code);

        queue.Enqueue("later", new Completion(), w => { });
        queue.Pump();
        // A result arriving from the old worker after Reset is ignored. active keeps its RUNNING
        // error with a null Result, and the newly active later is untouched.
        running.SetResult("late");
        Assert.Null(active.Result);
        Assert.Equal("later", queue.ActiveName);
    }

    [Fact]
    public void TokenIsCreatedOnceAndComparedExactly()
    {
        // A fresh temp path per run, removed in the finally block, so the first load always
        // creates the token.
        string path = Path.Combine(Path.GetTempPath(), "ppmcp-token-" + Guid.NewGuid().ToString("N"));
        try
        {
            string token = TokenAuth.LoadOrCreate(path, out bool created);
            Assert.True(created);
            Assert.True(TokenAuth.IsWellFormed(token));
            // The second load reads the same token back and reports created false.
            Assert.Equal(token, TokenAuth.LoadOrCreate(path, out created));
            Assert.False(created);
            Assert.True(TokenAuth.FixedTimeEquals(token, token));
            // Same length, different text: the comparison is exact, not a prefix or length check.
            // Null compares unequal.
            Assert.False(TokenAuth.FixedTimeEquals(token, token.Substring(1) + "0"));
            Assert.False(TokenAuth.FixedTimeEquals(token, null));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Starts the tool through the registry's guard with null arguments and returns the caller's
    /// completion. The asserts read it straight after, so these handlers have settled by the time
    /// StartGuarded returns.
    /// </summary>
    private static Completion Run(ToolRegistry registry, ToolDefinition def)
    {
        var done = new Completion();
        registry.StartGuarded(def, null, null, done);
        return done;
    }

    /// <summary>
    /// Capture hands back the same mutable snapshot each time, and Enforced records whether
    /// EnforceDefaultWorkshopId was called.
    /// </summary>
    private sealed class GuardHost : IEditorGuardHost
    {
        public EditorSnapshot Snapshot;
        public bool Enforced;
        public EditorSnapshot Capture() => Snapshot;
        public void EnforceDefaultWorkshopId() { Enforced = true; }
    }

    /// <summary>A caller's completion: settles once, like the dispatcher's.</summary>
    internal sealed class Completion : IWorkCompletion
    {
        public bool Cancelled;
        public bool Settled;
        public object Result;
        public Exception Error;
        public string Code => (Error as RpcException)?.Code;
        public bool IsCancelled => Cancelled;
        public TimeSpan Remaining => TimeSpan.FromSeconds(10);
        /// <summary>
        /// A commit is allowed only while the completion is neither cancelled nor already settled.
        /// </summary>
        public bool TryCommit() => !Cancelled && !Settled;
        /// <summary>
        /// The first of SetResult or SetException wins and later calls are ignored. This is what
        /// the Reset test relies on when a late result arrives.
        /// </summary>
        public void SetResult(object result) { if (!Settled) { Settled = true; Result = result; } }
        public void SetException(Exception error) { if (!Settled) { Settled = true; Error = error; } }
    }
}
