using System;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// One tool call: its method name, its params object, and the dispatcher that runs its work
    /// on the Unity main thread. The getters read one parameter each and refuse a wrong type or
    /// an out-of-range value with INVALID_PARAMS.
    /// </summary>
    public sealed class ToolContext
    {
        public string Method { get; }
        public JObject Params { get; }
        public IMainThreadDispatcher Dispatcher { get; }
        public TimeSpan MainThreadTimeout { get; }

        public ToolContext(string method, JObject parameters, IMainThreadDispatcher dispatcher, TimeSpan mainThreadTimeout)
        {
            Method = method;
            Params = parameters;
            Dispatcher = dispatcher;
            MainThreadTimeout = mainThreadTimeout;
        }

        /// <summary>
        /// Absent or JSON null gives null (or INVALID_PARAMS when required). An empty string is
        /// returned as it is.
        /// </summary>
        public string GetString(string name, bool required = false)
        {
            JToken token = Value(name);
            if (token == null)
            {
                if (required) throw RpcException.InvalidParams("'" + name + "' is required");
                return null;
            }
            if (token.Type != JTokenType.String)
                throw RpcException.InvalidParams("'" + name + "' must be a string");
            return (string)token;
        }

        /// <summary>Absent or JSON null gives <paramref name="defaultValue"/>.</summary>
        public int GetInt(string name, int defaultValue, int min, int max)
        {
            long? value = GetLong(name, min, max);
            // The range check above keeps the cast from overflowing.
            return value.HasValue ? (int)value.Value : defaultValue;
        }

        /// <summary>Absent or JSON null gives null.</summary>
        public long? GetLong(string name, long min, long max)
        {
            JToken token = Value(name);
            if (token == null) return null;
            // A JSON integer too large for a long is read as a BigInteger and fails like one out of
            // range.
            if (token.Type != JTokenType.Integer || ((JValue)token).Value is System.Numerics.BigInteger
                || (long)token < min || (long)token > max)
                throw RpcException.InvalidParams(string.Format("'{0}' must be an integer from {1} to {2}", name, min, max));
            return (long)token;
        }

        /// <summary>Only a JSON boolean is accepted; absent or JSON null gives
        /// <paramref name="defaultValue"/>.</summary>
        public bool GetBool(string name, bool defaultValue)
        {
            JToken token = Value(name);
            if (token == null) return defaultValue;
            if (token.Type != JTokenType.Boolean)
                throw RpcException.InvalidParams("'" + name + "' must be true or false");
            return (bool)token;
        }

        /// <summary>Runs <paramref name="work"/> on the main thread and returns its result.</summary>
        public T OnMainThread<T>(Func<T> work) => Dispatcher.Invoke(work, MainThreadTimeout);

        /// <summary>Starts work on the main thread that may settle its completion in a later
        /// frame.</summary>
        public object OnMainThreadDeferred(Action<IWorkCompletion> start) => Dispatcher.Invoke(start, MainThreadTimeout);

        /// <summary>The parameter's value; null when it is absent or JSON null.</summary>
        private JToken Value(string name)
        {
            JToken token = Params[name];
            return token == null || token.Type == JTokenType.Null ? null : token;
        }
    }
}
