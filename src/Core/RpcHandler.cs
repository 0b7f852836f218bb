/*
 * Turns a raw JSON request body into one tool call and a JSON reply. Handle parses the body
 * strictly and checks method and params. It then finds the tool in the registry, asks the optional
 * gate, and invokes the tool with a ToolContext carrying the dispatcher and the main-thread
 * timeout. Only input that cannot be parsed or is badly shaped gets HTTP 400 with INVALID_PARAMS.
 * Every other outcome, including unknown methods, gate refusals, tool failures and serialisation
 * failures, is HTTP 200 with an envelope whose ok field marks success or error.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    public struct RpcResponse
    {
        /// <summary>
        /// Status 400 only for unparseable or badly shaped requests; otherwise 200, even when the
        /// envelope says ok is false.
        /// </summary>
        public int StatusCode;
        public string Json;
        public RpcResponse(int statusCode, string json) { StatusCode = statusCode; Json = json; }
    }

    /// <summary>
    /// Routes a parsed request to the tool registry and produces the result envelope
    /// <c>{"ok":bool,"result"|"error":...}</c>. Knows nothing about Unity beyond the dispatcher
    /// passed into each tool.
    /// </summary>
    public sealed class RpcHandler
    {
        /// <summary>
        /// Non-finite floats are written as strings so such results still serialise. A reference
        /// loop throws instead, and the last catch in Handle turns that into INTERNAL.
        /// </summary>
        private static readonly JsonSerializerSettings s_outSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            FloatFormatHandling = FloatFormatHandling.String,
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
        };

        private readonly ToolRegistry m_registry;
        private readonly IMainThreadDispatcher m_dispatcher;
        private readonly IPluginLog m_log;
        private readonly TimeSpan m_mainThreadTimeout;
        private readonly Func<string, RpcException> m_gate;

        /// <param name="gate">Called with the method name before the tool runs. A non-null
        /// return value is sent to the caller as the error, and the tool does not run. Null ⇒ no gating.</param>
        public RpcHandler(
            ToolRegistry registry,
            IMainThreadDispatcher dispatcher,
            IPluginLog log,
            TimeSpan mainThreadTimeout,
            Func<string, RpcException> gate = null)
        {
            m_registry = registry;
            m_dispatcher = dispatcher;
            // A null log becomes the discard sink, so no logging call below needs a null check.
            m_log = log ?? NullPluginLog.Instance;
            m_mainThreadTimeout = mainThreadTimeout;
            m_gate = gate;
        }

        public RpcResponse Handle(string body)
        {
            JObject request;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(body ?? string.Empty)))
                {
                    // Date-like strings stay plain strings, so tools see parameter text exactly as
                    // sent.
                    reader.DateParseHandling = DateParseHandling.None;
                    // Nesting deeper than 64 levels raises a JsonReaderException, which is
                    // reported as malformed JSON.
                    reader.MaxDepth = 64;
                    JToken token = JToken.ReadFrom(reader);
                    // JToken.Parse tolerates trailing garbage; "{"method":"x"}}" would otherwise run the tool.
                    if (reader.Read()) return BadRequest("request body has trailing content after the JSON value");
                    // A valid array or scalar body leaves request null, and it is rejected just
                    // below.
                    request = token as JObject;
                }
            }
            catch (JsonException e)
            {
                return BadRequest("malformed JSON: " + e.Message);
            }
            if (request == null) return BadRequest("request body must be a JSON object");

            JToken methodToken = request["method"];
            // Rejects a missing method, a non-string such as {"method":5}, and the empty string.
            if (methodToken == null || methodToken.Type != JTokenType.String || string.IsNullOrEmpty((string)methodToken))
                return BadRequest("'method' must be a non-empty string");
            string method = (string)methodToken;

            JToken paramsToken = request["params"];
            JObject parameters;
            // An absent params and a JSON null params both become an empty object, so a tool
            // always gets a non-null JObject.
            if (paramsToken == null || paramsToken.Type == JTokenType.Null)
                parameters = new JObject();
            else if (paramsToken is JObject po)
                parameters = po;
            else
                return BadRequest("'params' must be an object");

            // An unknown method is an ordinary error envelope rather than a 400. The echoed name
            // is capped and escaped first.
            if (!m_registry.TryGet(method, out RegisteredTool tool))
                return Ok(Error("UNKNOWN_METHOD", $"unknown method '{SafeText.Name(method)}'"));

            m_log.Debug($"rpc call: {method}");

            JObject envelope;
            try
            {
                RpcException blocked;
                // The gate runs only for registered methods. With no gate, blocked stays null and
                // the tool runs.
                try { blocked = m_gate?.Invoke(method); }
                catch (Exception gateError)
                {
                    // Fail closed: if the safety gate itself throws, the tool must not run.
                    blocked = RpcException.Internal("the session gate failed (" + gateError.GetType().Name + "); the call was not run");
                }
                // Throwing sends a refusal through the same catch as tool errors, so it is logged
                // by code and keeps its ErrorData.
                if (blocked != null) throw blocked;

                var ctx = new ToolContext(method, parameters, m_dispatcher, m_mainThreadTimeout);
                object result = tool.Invoke(ctx);
                // A JToken result is used as is and null becomes JSON null. Any other object goes
                // through JToken.FromObject; if that throws, the catch below reports INTERNAL.
                JToken data = result as JToken ?? (result == null ? JValue.CreateNull() : JToken.FromObject(result));
                envelope = new JObject { ["ok"] = true, ["result"] = data };
            }
            catch (Exception e)
            {
                // Peels TargetInvocationException and AggregateException wrappers, so an
                // RpcException thrown inside them keeps its own code.
                Exception inner = Unwrap(e);
                if (inner is RpcException rpc)
                {
                    // Failures on this side are logged at error level and policy refusals at info.
                    // Anything else, such as bad parameters, goes to debug. Messages are escaped
                    // so control characters show as escapes.
                    if (rpc.Code == "INTERNAL" || rpc.Code == "TIMEOUT" || rpc.Code == "EDITOR_CLOSED_DURING_CALL")
                        m_log.Error($"rpc {method} failed: {rpc.Code}: {SafeText.Escape(rpc.Message)}");
                    else if (rpc.Code == "GUARD_NOT_TEST_MOD" || rpc.Code == "WRITES_DISABLED" || rpc.Code == "PUBLISH_BLOCK_INCOMPLETE")
                        m_log.Info($"rpc {method} refused: {rpc.Code}: {SafeText.Escape(rpc.Message)}");
                    else m_log.Debug($"rpc {method}: {rpc.Code}: {SafeText.Escape(rpc.Message)}");
                    envelope = Error(rpc.Code, rpc.Message);
                    if (rpc.ErrorData != null)
                    {
                        // If ErrorData cannot be turned into JSON, the error is still sent, only
                        // without data.
                        try { ((JObject)envelope["error"])["data"] = rpc.ErrorData as JToken ?? JToken.FromObject(rpc.ErrorData); }
                        catch (Exception se) { m_log.Warning($"rpc {method}: error data could not be serialised: {se.Message}"); }
                    }
                }
                else
                {
                    // The log gets the stack trace; the caller gets only the exception type name
                    // and message.
                    m_log.Error($"rpc {method} threw {inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}");
                    envelope = Error("INTERNAL", $"{inner.GetType().Name}: {inner.Message}");
                }
            }

            try
            {
                // If this fails, a second envelope built only from strings replaces the reply.
                string json = JsonConvert.SerializeObject(envelope, Formatting.None, s_outSettings);
                return new RpcResponse(200, json);
            }
            catch (Exception e)
            {
                m_log.Error($"rpc {method}: failed to serialize result: {e}");
                // A result that can't be serialised becomes a normal (non-HTTP-failure) error.
                return Ok(Error("INTERNAL", "failed to serialize result: " + e.Message));
            }
        }

        /// <summary>
        /// Same shape as the transport errors RpcHttpServer writes itself, so clients parse one
        /// format for both.
        /// </summary>
        public static JObject Error(string code, string message) => new JObject
        {
            ["ok"] = false,
            ["error"] = new JObject { ["code"] = code, ["message"] = message ?? string.Empty },
        };

        private static RpcResponse Ok(JObject envelope) => new RpcResponse(200, envelope.ToString(Formatting.None));

        private static RpcResponse BadRequest(string message) =>
            new RpcResponse(400, Error("INVALID_PARAMS", message).ToString(Formatting.None));

        /// <summary>
        /// Stops at a wrapper that has no inner exception and returns that wrapper. For example, a
        /// TargetInvocationException around an AggregateException around an RpcException yields the
        /// RpcException.
        /// </summary>
        private static Exception Unwrap(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                e = e.InnerException;
            return e;
        }
    }
}
