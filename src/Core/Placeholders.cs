using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// References from a batch step's params to the result of an earlier step: a string value
    /// that is exactly <c>${id}</c> (the whole result of the step with that id) or
    /// <c>${id.path}</c> (a part of it, e.g. <c>${box.guid}</c> or <c>${list[0].guid}</c>) is
    /// replaced by that value, whatever its JSON type. Other strings stay as they are.
    /// </summary>
    public static class Placeholders
    {
        private static readonly Regex s_reference = new Regex(@"^\$\{([A-Za-z0-9_\-]+)([.\[].*)?\}$", RegexOptions.CultureInvariant);
        private static readonly Regex s_id = new Regex(@"^[A-Za-z0-9_\-]+$", RegexOptions.CultureInvariant);

        /// <summary>A step id a reference can name.</summary>
        public static bool IsId(string id) => id != null && s_id.IsMatch(id);

        /// <summary>True when any string value below <paramref name="token"/> is a reference.</summary>
        public static bool Contains(JToken token)
        {
            if (token is JValue v)
                return v.Type == JTokenType.String && s_reference.IsMatch((string)v);
            return token.Children().Any(Contains);
        }

        /// <summary>
        /// The params with every reference replaced; the params themselves when there is none.
        /// <paramref name="resultOf"/> gives a step's result by id and throws for an id whose
        /// result does not exist. A path that the result does not have is refused with
        /// INVALID_PARAMS.
        /// </summary>
        public static JObject Resolve(JObject parameters, Func<string, JToken> resultOf)
        {
            if (parameters == null || !Contains(parameters)) return parameters;
            var copy = (JObject)parameters.DeepClone();
            foreach (JValue v in copy.Descendants().OfType<JValue>().Where(Contains).ToList())
                v.Replace(Value((string)v, resultOf));
            return copy;
        }

        private static JToken Value(string reference, Func<string, JToken> resultOf)
        {
            Match m = s_reference.Match(reference);
            string id = m.Groups[1].Value;
            string path = m.Groups[2].Value;
            JToken result = resultOf(id);
            if (path.Length == 0) return result.DeepClone();
            JToken found;
            try { found = result.SelectToken(path.StartsWith(".") ? path.Substring(1) : path); }
            catch (JsonException e)
            {
                throw RpcException.InvalidParams("'" + SafeText.Name(reference) + "': " + e.Message);
            }
            if (found == null)
                throw RpcException.InvalidParams("'" + SafeText.Name(reference) + "': the result of step '" + id + "' has no '" +
                    SafeText.Name(path.TrimStart('.')) + "'");
            return found.DeepClone();
        }
    }
}
