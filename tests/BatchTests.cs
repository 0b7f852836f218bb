/*
 * Tests run_batch, which runs tool calls in order and lets a step's params refer to an earlier
 * step's result through ${id.path} placeholders, and Placeholders.Resolve, which performs that
 * substitution. The job tests read the report's completed, attempted, failedStep, stopReason and
 * per-step results. The theory checks that malformed plans are refused before any step runs.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using Xunit;

/// <summary>Issue 11: run_batch, its plan and its references.</summary>
public class BatchTests
{
    [Fact]
    public void CreatesAnObjectAndMovesItThroughAReference()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_Batch");
        // The second step takes its guid from the first step's result by id, so it moves the
        // object just created.
        JToken report = h.Ok("run_batch", JObject.Parse(@"{""steps"": [
            {""id"": ""box"", ""tool"": ""create_object"", ""params"": {""name"": ""Box""}},
            {""tool"": ""set_transform"", ""params"": {""guid"": ""${box.guid}"", ""position"": {""x"": 1, ""y"": 2, ""z"": 3}}}]}"));
        Assert.Equal(2, (int)report["completed"]);
        Assert.False((bool)report["stoppedEarly"]);

        string guid = (string)report["results"][0]["result"]["guid"];
        JToken obj = h.Ok("get_object", new { guid });
        Assert.Equal("Box", (string)obj["name"]);
        Assert.Equal(2f, (float)obj.SelectToken("$..localPosition.y"));
    }

    [Fact]
    public void StopOnErrorStopsAfterTheFailingStep()
    {
        using var h = TestHost.Start();
        h.OpenTestMod("MCP_BatchStop");
        string missing = Guid.NewGuid().ToString();
        // The failing first step ends the run, yet the batch call itself succeeds and reports the
        // failure.
        JToken stopped = h.Ok("run_batch", JObject.Parse(@"{""stopOnError"": true, ""steps"": [
            {""tool"": ""delete_object"", ""params"": {""guid"": """ + missing + @"""}},
            {""tool"": ""create_object"", ""params"": {""name"": ""Never""}}]}"));
        Assert.Equal(1, (int)stopped["attempted"]);
        Assert.Equal(0, (int)stopped["failedStep"]);
        Assert.Equal("stepFailed", (string)stopped["stopReason"]);
        Assert.False((bool)stopped["results"][0]["ok"]);

        // Without stopOnError the batch goes on, and a reference to the failed step is refused.
        JToken went = h.Ok("run_batch", JObject.Parse(@"{""steps"": [
            {""id"": ""gone"", ""tool"": ""delete_object"", ""params"": {""guid"": """ + missing + @"""}},
            {""tool"": ""set_object"", ""params"": {""guid"": ""${gone.guid}"", ""name"": ""X""}},
            {""tool"": ""get_status""}]}"));
        // All three steps are attempted; only the step referring to the failed one fails, and
        // get_status still runs.
        Assert.Equal(3, (int)went["attempted"]);
        Assert.Equal("INVALID_PARAMS", (string)went["results"][1]["error"]["code"]);
        Assert.True((bool)went["results"][2]["ok"]);
    }

    /// <summary>
    /// Each plan is refused whole: no steps, an unknown tool, a nested run_batch, a duplicate id,
    /// or params refused up front even after a valid step.
    /// </summary>
    [Theory]
    [InlineData(@"{""steps"": []}")]
    [InlineData(@"{""steps"": [{""tool"": ""no_such_tool""}]}")]
    [InlineData(@"{""steps"": [{""tool"": ""run_batch"", ""params"": {""steps"": []}}]}")]
    [InlineData(@"{""steps"": [{""id"": ""a"", ""tool"": ""ping""}, {""id"": ""a"", ""tool"": ""ping""}]}")]
    [InlineData(@"{""steps"": [{""tool"": ""ping""}, {""tool"": ""set_transform"", ""params"": {""guid"": ""x""}}]}")]
    public void PlanIsRefusedAsAWhole(string plan)
    {
        using var h = TestHost.Start();
        Assert.Equal("INVALID_PARAMS", h.Fail("run_batch", JObject.Parse(plan)));
    }

    [Fact]
    public void ReferencesResolveToEarlierResults()
    {
        var results = new JObject { ["a"] = new JObject { ["guid"] = "g-1", ["items"] = new JArray(new JObject { ["n"] = 7 }) } };
        // Throws for a step with no result, as the batch does.
        Func<string, JToken> resultOf = id => results[id] ?? throw RpcException.InvalidParams("step '" + id + "' has not run");
        // Only a string that is wholly one placeholder is replaced; paths may index arrays, and
        // ${a} yields the whole result.
        var prms = JObject.Parse(@"{""guid"": ""${a.guid}"", ""n"": ""${a.items[0].n}"", ""all"": ""${a}"", ""text"": ""keep ${a.guid}""}");

        JObject resolved = Placeholders.Resolve(prms, resultOf);
        Assert.Equal("g-1", (string)resolved["guid"]);
        Assert.Equal(7, (int)resolved["n"]);
        Assert.Equal("g-1", (string)resolved["all"]["guid"]);
        Assert.Equal("keep ${a.guid}", (string)resolved["text"]);
        // Resolve returns a new object and leaves the input params unchanged.
        Assert.Equal("${a.guid}", (string)prms["guid"]);

        // A path missing from the result, or an unknown step, gives INVALID_PARAMS.
        Assert.Equal("INVALID_PARAMS", Assert.Throws<RpcException>(() => Placeholders.Resolve(JObject.Parse(@"{""g"": ""${a.name}""}"), resultOf)).Code);
        Assert.Equal("INVALID_PARAMS", Assert.Throws<RpcException>(() => Placeholders.Resolve(JObject.Parse(@"{""g"": ""${b.guid}""}"), resultOf)).Code);
    }
}
