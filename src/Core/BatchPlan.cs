using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>What run_batch knows of a step's tool, looked up while the plan is checked.</summary>
    public sealed class BatchToolInfo
    {
        public bool IsWrite;
        public TimeSpan Timeout;
        /// <summary>Writes only: the tool's argument parse.</summary>
        public Func<JObject, object> Parse;
    }

    /// <summary>One step of a run_batch plan.</summary>
    public sealed class BatchStep
    {
        public int Index;
        /// <summary>Null when the step has no id (its result cannot be referenced).</summary>
        public string Id;
        public string Tool;
        public JObject Params;
        public TimeSpan Timeout;
        /// <summary>A write step without references is parsed while the plan is checked.</summary>
        public bool PreParsed;
        public object PreParsedArgs;
    }

    /// <summary>
    /// The run_batch params, checked as a whole before any step runs:
    /// <c>{"steps": [{"tool": name, "params": {...}, "id": "a"}, ...], "stopOnError": bool}</c>.
    /// A step's params may refer to the result of an earlier step with an id (see
    /// <see cref="Placeholders"/>).
    /// </summary>
    public sealed class BatchPlan
    {
        public IReadOnlyList<BatchStep> Steps;
        /// <summary>Stop after the first failed step; by default the later steps still run.</summary>
        public bool StopOnError;

        /// <summary>
        /// Refuses with INVALID_PARAMS a plan that is not well formed: no steps, an unknown or
        /// nested run_batch tool, a duplicate id, or a write step whose params its tool refuses.
        /// <paramref name="lookup"/> gives null for an unknown tool.
        /// </summary>
        public static BatchPlan Parse(JObject parameters, Func<string, BatchToolInfo> lookup)
        {
            var steps = parameters["steps"] as JArray;
            if (steps == null || steps.Count == 0)
                throw RpcException.InvalidParams("'steps' must be a non-empty array of {tool, params?, id?} objects");
            JToken stop = parameters["stopOnError"];
            if (stop != null && stop.Type != JTokenType.Null && stop.Type != JTokenType.Boolean)
                throw RpcException.InvalidParams("'stopOnError' must be true or false");

            var list = new List<BatchStep>(steps.Count);
            var ids = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < steps.Count; i++)
            {
                string where = "steps[" + i + "]";
                var obj = steps[i] as JObject;
                if (obj == null) throw RpcException.InvalidParams(where + " must be an object {tool, params?, id?}");
                JToken toolToken = obj["tool"];
                if (toolToken == null || toolToken.Type != JTokenType.String || ((string)toolToken).Length == 0)
                    throw RpcException.InvalidParams(where + ".tool must be a tool name");
                string tool = (string)toolToken;
                if (tool == "run_batch") throw RpcException.InvalidParams(where + ": run_batch cannot run inside run_batch");
                BatchToolInfo info = lookup(tool);
                if (info == null) throw RpcException.InvalidParams(where + ": unknown tool '" + SafeText.Name(tool) + "'");

                JToken paramsToken = obj["params"];
                JObject stepParams;
                if (paramsToken == null || paramsToken.Type == JTokenType.Null) stepParams = new JObject();
                else if (paramsToken is JObject po) stepParams = po;
                else throw RpcException.InvalidParams(where + ".params must be an object");

                string id = null;
                JToken idToken = obj["id"];
                if (idToken != null && idToken.Type != JTokenType.Null)
                {
                    id = idToken.Type == JTokenType.String ? (string)idToken : null;
                    if (!Placeholders.IsId(id))
                        throw RpcException.InvalidParams(where + ".id must be a name of letters, digits, '_' and '-'");
                    if (ids.TryGetValue(id, out int first))
                        throw RpcException.InvalidParams(where + ".id '" + id + "' is already the id of steps[" + first + "]");
                    ids.Add(id, i);
                }

                var step = new BatchStep { Index = i, Id = id, Tool = tool, Params = stepParams, Timeout = info.Timeout };
                // A write step that refers to no other step is parsed now, so a bad step refuses
                // the whole plan before anything runs.
                if (info.IsWrite && !Placeholders.Contains(stepParams))
                {
                    try { step.PreParsedArgs = info.Parse(stepParams); }
                    catch (RpcException e)
                    {
                        throw new RpcException(e.Code, where + " (" + tool + "): " + e.Message, e.ErrorData);
                    }
                    step.PreParsed = true;
                }
                list.Add(step);
            }
            return new BatchPlan { Steps = list, StopOnError = stop != null && stop.Type == JTokenType.Boolean && (bool)stop };
        }
    }
}
