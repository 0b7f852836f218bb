/*
 * Turns JSON tokens from write requests into typed PValue trees, checking each value against a
 * ValueTypeDesc before anything is returned. Parse first rejects descriptions that report a reason
 * they cannot be written. It then dispatches on the kind: scalars go through Integer, Number and
 * EnumValue, fixed-size structs through Floats or Color32, and curves and gradients through their
 * own readers, which recurse into Curve, Gradient, ColorFloats and Float. Each reader extends the
 * path string as it descends, so an error names the nested location, such as "field.keys[2].time".
 * Every rejection is thrown as an InvalidParams RpcException, so no partial result is returned.
 */
using System;
using System.Globalization;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Strict JSON -> validated-value parsing for the field write ops. Every
    /// bad input surfaces as a structured RpcException (-32602 InvalidParams)
    /// naming the exact path and the expected form. The structured failure
    /// reason from ValueTypeDesc.WhyUnsupported() is checked at parse time, so
    /// a value is never half-read before an unsupported nested entry is
    /// discovered.
    /// </summary>
    public static class ValueParser
    {
        /// <summary>
        /// Upper limits checked before contents are parsed: arrays and curve keys by element count,
        /// strings by UTF-16 character count, and gradients by color-key and alpha-key count
        /// separately (1..8 each).
        /// </summary>
        public const int MaxArrayLength = 1024;
        public const int MaxStringLength = 16384;
        public const int MaxCurveKeys = 256;
        public const int MaxGradientKeys = 8;

        /// <summary>
        /// Canonical spellings for curve wrap modes; Choice matches case-insensitively and returns
        /// the entry from this list, so "pingpong" is stored as "PingPong".
        /// </summary>
        static readonly string[] s_wrapModes =
        {
            "Default", "Once", "Clamp", "Loop", "PingPong", "ClampForever"
        };

        /// <summary>
        /// Modes accepted for MinMaxCurve; the switch in MinMaxCurve compares against these exact
        /// spellings.
        /// </summary>
        static readonly string[] s_curveModes =
        {
            "Constant", "TwoConstants", "Curve", "TwoCurves"
        };

        /// <summary>
        /// Modes accepted for the optional Gradient "mode" key.
        /// </summary>
        static readonly string[] s_gradientModes = { "Blend", "Fixed", "PerceptualBlend" };

        /// <summary>
        /// Modes accepted for MinMaxGradient; "Gradient" and "RandomColor" both read a single
        /// "gradient" key.
        /// </summary>
        static readonly string[] s_minMaxGradientModes =
        {
            "Color", "TwoColors", "Gradient", "TwoGradients", "RandomColor"
        };

        /// <summary>
        /// Parse `token` against `desc`. JSON null is accepted only by
        /// kind-specific rules (reference -> unassigned). `path` is used
        /// verbatim in error messages.
        /// </summary>
        public static PValue Parse(JToken token, ValueTypeDesc desc, string path)
        {
            // A missing description is reported as an internal error rather than bad input, since
            // the caller supplies the type.
            if (desc == null)
                throw RpcException.Internal("no type description for " + path);
            // Null means the type is writable; any other string becomes the error text after the
            // quoted path.
            string unsupported = desc.WhyUnsupported();
            if (unsupported != null)
                throw RpcException.InvalidParams("'" + path + "': " + unsupported);
            // A C# null, such as a missing property looked up by the caller, becomes a JSON null
            // so each kind applies its own null rule; of the kinds below, only Reference accepts
            // it.
            if (token == null)
                token = JValue.CreateNull();

            switch (desc.Kind)
            {
                case ValueKind.Bool:
                    // Only a JSON boolean is accepted; the string "true" and the numbers 0 and 1
                    // are mismatches.
                    if (token.Type != JTokenType.Boolean)
                        throw Mismatch(path, desc, token);
                    return new PBool { Value = (bool)token };

                case ValueKind.Integer:
                {
                    return new PInteger { Value = Integer(token, desc, path) };
                }

                case ValueKind.Float:
                    // Floats are range-checked against float.MaxValue but kept as double in the
                    // PNumber.
                    return new PNumber { Value = Number(token, desc, path, true) };

                case ValueKind.Double:
                    return new PNumber { Value = Number(token, desc, path, false) };

                case ValueKind.String:
                {
                    if (token.Type != JTokenType.String)
                        throw Mismatch(path, desc, token);
                    string s = (string)token;
                    // Example: a 16385-character string is rejected, while exactly 16384
                    // characters is accepted.
                    if (s.Length > MaxStringLength)
                        throw RpcException.InvalidParams(string.Format(
                            "'{0}': string longer than {1} characters", path, MaxStringLength));
                    return new PString { Value = s };
                }

                case ValueKind.Enum:
                    return new PEnum { Value = EnumValue(token, desc, path) };

                case ValueKind.Vector2:
                    // Vectors accept either [x, y] or {"x":..,"y":..}; there are no per-key
                    // defaults, so every component is required.
                    return new PFloats { Values = Floats(token, desc, path,
                        new[] { "x", "y" }, null) };

                case ValueKind.Vector3:
                    return new PFloats { Values = Floats(token, desc, path,
                        new[] { "x", "y", "z" }, null) };

                case ValueKind.Vector4:
                // Quaternion shares Vector4's four components; no normalization is applied.
                case ValueKind.Quaternion:
                    return new PFloats { Values = Floats(token, desc, path,
                        new[] { "x", "y", "z", "w" }, null) };

                case ValueKind.Color:
                    // Color lets alpha default to 1 when omitted; see ColorFloats.
                    return new PFloats { Values = ColorFloats(token, desc, path) };

                case ValueKind.Color32:
                    return new PBytes { Values = Color32(token, desc, path) };

                case ValueKind.Rect:
                    return new PFloats { Values = Floats(token, desc, path,
                        new[] { "x", "y", "width", "height" }, null) };

                case ValueKind.LayerMask:
                    // The mask is validated as a plain 32-bit integer through a throwaway Integer
                    // description that keeps the field's type name for messages.
                    return new PInteger { Value = Integer(token,
                        ValueTypeDesc.Integer(desc.TypeName, int.MinValue, int.MaxValue), path) };

                case ValueKind.Reference:
                    // The only kind that turns JSON null into a value (an unassigned reference).
                    return Reference(token, desc, path);

                case ValueKind.Array:
                {
                    if (token.Type != JTokenType.Array)
                        throw Mismatch(path, desc, token);
                    var src = (JArray)token;
                    // Length is checked before any element is parsed, so an oversized array fails
                    // without element work.
                    if (src.Count > MaxArrayLength)
                        throw RpcException.InvalidParams(string.Format(
                            "'{0}': more than {1} elements", path, MaxArrayLength));
                    var result = new PArray();
                    for (int i = 0; i < src.Count; i++)
                    {
                        // get_object marks cut-off arrays with an object holding "truncatedItems";
                        // such a marker is refused by index rather than parsed as an element.
                        var obj = src[i] as JObject;
                        if (obj != null && obj.ContainsKey("truncatedItems"))
                            throw RpcException.InvalidParams(string.Format(
                                "'{0}[{1}]': a {{truncatedItems}} marker from get_object cannot be written back; send the full array", path, i));
                        // Each element recurses into Parse with the element description and an
                        // indexed path such as "items[3]"; the first failing element aborts the
                        // whole array.
                        result.Items.Add(Parse(src[i], desc.Element, path + "[" + i + "]"));
                    }
                    return result;
                }

                case ValueKind.AnimationCurve:
                    return Curve(token, desc, path);

                case ValueKind.MinMaxCurve:
                    return MinMaxCurve(token, desc, path);

                case ValueKind.Gradient:
                    return Gradient(token, desc, path);

                case ValueKind.MinMaxGradient:
                    return MinMaxGradient(token, desc, path);
            }
            // Every case above returns, so only kinds without a case reach this error.
            throw RpcException.InvalidParams("'" + path + "': values of type " + desc.TypeName
                + " cannot be set by the plugin");
        }

        // ---------------- scalars ----------------

        static RpcException Mismatch(string path, ValueTypeDesc desc, JToken token)
        {
            // The message combines the path, the type name, the expected form from
            // desc.Expectation() and a short description of what actually arrived.
            return RpcException.InvalidParams("'" + path + "': expected " + desc.TypeName
                + ": " + desc.Expectation() + " (got " + Describe(token) + ")");
        }

        /// <summary>
        /// Renders a received token briefly for error messages; strings are cut to 40 characters
        /// plus "..." so large inputs do not flood the reply.
        /// </summary>
        static string Describe(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null: return "null";
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Numbers are echoed as compact JSON so the client sees the literal it sent.
                    return "number " + t.ToString(Newtonsoft.Json.Formatting.None);
                case JTokenType.String:
                {
                    string s = (string)t;
                    return "string \"" + (s.Length > 40 ? s.Substring(0, 40) + "..." : s) + "\"";
                }
                case JTokenType.Boolean: return "boolean";
                case JTokenType.Array: return "array";
                case JTokenType.Object: return "object";
                default: return t.Type.ToString();
            }
        }

        /// <summary>
        /// A JSON integer point in range for `desc`. Decimal can represent
        /// every value of every type the plugin supports (including ulong.MaxValue);
        /// no rounding or clamping ever happens -- out of range is an error.
        /// </summary>
        static decimal Integer(JToken token, ValueTypeDesc desc, string path)
        {
            decimal value;
            if (token.Type == JTokenType.Integer)
            {
                try
                {
                    // Json.NET holds integers that fit in a long as Int64 and larger ones as
                    // BigInteger; both either convert exactly to decimal or throw.
                    object raw = ((JValue)token).Value;
                    value = raw is BigInteger
                        ? (decimal)(BigInteger)raw
                        : System.Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // Past decimal's range -- still out of range, not a type mismatch.
                    throw RpcException.InvalidParams("'" + path + "': integer out of range for "
                        + desc.TypeName);
                }
            }
            else if (token.Type == JTokenType.Float)
            {
                // Float tokens are accepted only when whole-valued, so 3.0 reads as 3 while 3.5,
                // NaN or Infinity is a type mismatch.
                double d = (double)token;
                // Magnitudes above 9.2e18 are reported as a mismatch rather than as out of range,
                // so such a float never reaches the range check below.
                if (double.IsNaN(d) || double.IsInfinity(d) || Math.Floor(d) != d ||
                    Math.Abs(d) > 9.2e18)
                    throw Mismatch(path, desc, token);
                value = (decimal)d;
            }
            else
            {
                throw Mismatch(path, desc, token);
            }

            // Bounds are inclusive: for a Byte description (0..255), 256 fails with "256 is out of
            // range for Byte (0..255)".
            if (value < desc.IntMin || value > desc.IntMax)
                throw RpcException.InvalidParams(string.Format(
                    "'{0}': {1} is out of range for {2} ({3}..{4})", path,
                    value.ToString(CultureInfo.InvariantCulture), desc.TypeName,
                    desc.IntMin.ToString(CultureInfo.InvariantCulture),
                    desc.IntMax.ToString(CultureInfo.InvariantCulture)));
            return value;
        }

        static double Number(JToken token, ValueTypeDesc desc, string path, bool single)
        {
            // Only JSON numbers are accepted; numeric strings like "1.5" are mismatches.
            if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                throw Mismatch(path, desc, token);
            double d;
            // A conversion failure is reported as a type mismatch rather than surfacing the
            // Json.NET exception.
            try { d = token.Value<double>(); }
            catch (Exception) { throw Mismatch(path, desc, token); }
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw RpcException.InvalidParams("'" + path + "': NaN/Infinity are not accepted");
            // single selects 32-bit limits: 1e39 is finite as a double but exceeds float.MaxValue
            // and is rejected, while double targets skip this check.
            if (single && Math.Abs(d) > float.MaxValue)
                throw RpcException.InvalidParams("'" + path + "': "
                    + d.ToString(CultureInfo.InvariantCulture)
                    + " does not fit a 32-bit float");
            return d;
        }

        static float Float(JToken token, string path)
        {
            // Shared reader for components of structured values; the synthetic "Single"
            // description means mismatch messages for nested components name Single rather than
            // the outer type.
            return (float)Number(token, ValueTypeDesc.Simple(ValueKind.Float, "Single"),
                path, true);
        }

        /// <summary>
        /// Generic enums: a valid entry NAME (case-insensitive; comma-separated
        /// pieces for [Flags]) or an integer value equal to a DEFINED entry
        /// (exactly the defined set -- never any integer). [Flags] additionally
        /// accepts any integer whose bits lie within the union of the defined
        /// flag values.
        /// </summary>
        static long EnumValue(JToken token, ValueTypeDesc desc, string path)
        {
            // Missing name or value tables act as empty, so name lookups fail and, for non-flags
            // enums, every integer fails.
            string[] names = desc.EnumNames ?? new string[0];
            long[] values = desc.EnumValues ?? new long[0];
            if (token.Type == JTokenType.String)
            {
                string text = ((string)token).Trim();
                // Only [Flags] enums split on commas, so "A, B" on a plain enum is looked up as
                // one name and fails.
                string[] parts = desc.IsFlags ? text.Split(new[] { ',' }) : new[] { text };
                long value = 0;
                foreach (string p in parts)
                {
                    string name = p.Trim();
                    int found = -1;
                    for (int i = 0; i < names.Length; i++)
                        if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                    if (found < 0)
                        throw RpcException.InvalidParams("'" + path + "': '" + name
                            + "' is not a " + desc.TypeName + " value; expected " + desc.Expectation());
                    // Assumes EnumValues is index-aligned with EnumNames; pieces are OR-ed, so
                    // names A=1 and B=2 with input "a, b" give 3, and a repeated name adds
                    // nothing.
                    value |= values[found];
                }
                return value;
            }
            if (token.Type == JTokenType.Integer)
            {
                long value;
                // Integers beyond long's range fail the cast and are reported as a mismatch.
                try { value = (long)token; }
                catch (Exception) { throw Mismatch(path, desc, token); }
                if (desc.IsFlags)
                {
                    long mask = 0;
                    foreach (long v in values) mask |= v;
                    // Example: flags 1, 2 and 4 give mask 7, so 5 passes and 8 fails; 0 always
                    // passes because it has no bits outside the mask.
                    if ((value & ~mask) != 0)
                        throw RpcException.InvalidParams(string.Format(
                            "'{0}': {1} contains bits that are not {2} flags",
                            path, value, desc.TypeName));
                    return value;
                }
                // Non-flags integers must equal a defined value exactly; with values {0, 1, 2}, 3
                // is rejected even though it fits the underlying type.
                foreach (long v in values)
                    if (v == value) return value;
                throw RpcException.InvalidParams(string.Format(
                    "'{0}': {1} is not a defined {2} value; expected {3}",
                    path, value, desc.TypeName, desc.Expectation()));
            }
            // Only strings and integer tokens reach a result; booleans, floats such as 1.0, arrays
            // and objects are mismatches.
            throw Mismatch(path, desc, token);
        }

        // ---------------- structured values ----------------

        /// <summary>
        /// Positional array form `[a, b, ...]` or named object form
        /// `{x:..}`. Named form: exactly these keys, no unknown keys, no
        /// missing key (unless a per-key default exists, e.g. color alpha).
        /// </summary>
        static float[] Floats(JToken token, ValueTypeDesc desc, string path,
            string[] keys, float?[] defaults)
        {
            // Both forms fill the same key order, so [1, 2, 3] and {"x":1,"y":2,"z":3} produce
            // identical arrays.
            var result = new float[keys.Length];
            var arr = token as JArray;
            if (arr != null)
            {
                // The array form needs exactly one element per key and never uses defaults, so a
                // three-element color array is rejected even though alpha has a default.
                if (arr.Count != keys.Length)
                    throw RpcException.InvalidParams(string.Format(
                        "'{0}': expected {1}: {2} or an array of {3} numbers",
                        path, desc.TypeName, desc.Expectation(), keys.Length));
                for (int i = 0; i < keys.Length; i++)
                    result[i] = Float(arr[i], path + "[" + i + "]");
                return result;
            }
            var obj = token as JObject;
            if (obj == null)
                throw Mismatch(path, desc, token);
            // Unknown keys are rejected before any value is read; matching is case-sensitive, so
            // "X" fails for a vector.
            CheckKeys(obj, keys, path, desc);
            for (int i = 0; i < keys.Length; i++)
            {
                JToken v = obj[keys[i]];
                // An absent key and an explicit null are treated alike: both take the default if
                // one exists, otherwise fail as missing.
                if (v == null || v.Type == JTokenType.Null)
                {
                    if (defaults != null && defaults[i].HasValue)
                        result[i] = defaults[i].Value;
                    else
                        throw RpcException.InvalidParams("'" + path + "': missing '" + keys[i]
                            + "'; expected " + desc.TypeName + ": " + desc.Expectation());
                    continue;
                }
                result[i] = Float(v, path + "." + keys[i]);
            }
            return result;
        }

        static float[] ColorFloats(JToken token, ValueTypeDesc desc, string path)
        {
            // Only alpha has a default: {"r":1,"g":0,"b":0} yields [1, 0, 0, 1]. Channels are not
            // limited to 0..1 here.
            return Floats(token, desc, path, new[] { "r", "g", "b", "a" },
                new float?[] { null, null, null, 1f });
        }

        static byte[] Color32(JToken token, ValueTypeDesc desc, string path)
        {
            // Color32 accepts only the named object form, with no array form, and each channel
            // must be an integer 0..255 (1.0 is accepted as 1, 1.5 is not).
            var obj = token as JObject;
            if (obj == null)
                throw Mismatch(path, desc, token);
            string[] keys = { "r", "g", "b", "a" };
            CheckKeys(obj, keys, path, desc);
            var result = new byte[4];
            var byteDesc = ValueTypeDesc.Integer("Byte", 0, 255);
            for (int i = 0; i < 4; i++)
            {
                JToken v = obj[keys[i]];
                if (v == null || v.Type == JTokenType.Null)
                {
                    // Index 3 is alpha; a missing alpha becomes 255, while a missing r, g or b is
                    // an error.
                    if (i == 3)
                        result[i] = 255;
                    else
                        throw RpcException.InvalidParams("'" + path + "': missing '" + keys[i]
                            + "'; expected " + desc.TypeName + ": " + desc.Expectation());
                    continue;
                }
                // The byte cast is exact because Integer has already enforced 0..255.
                result[i] = (byte)Integer(v, byteDesc, path + "." + keys[i]);
            }
            return result;
        }

        static void CheckKeys(JObject obj, string[] allowed, string path, ValueTypeDesc desc)
        {
            // Only rejects extra keys; the presence of required keys is checked by each caller.
            foreach (JProperty p in obj.Properties())
            {
                if (Array.IndexOf(allowed, p.Name) < 0)
                    throw RpcException.InvalidParams("'" + path + "': unknown key '" + p.Name
                        + "'; expected " + desc.TypeName + ": " + desc.Expectation());
            }
        }

        static PRef Reference(JToken token, ValueTypeDesc desc, string path)
        {
            // JSON null means an unassigned reference.
            if (token.Type == JTokenType.Null)
                return new PRef { Guid = null };
            // A bare GUID string and {"guid": "..."} are both accepted; other keys in the object
            // are not checked.
            JToken guidToken = token;
            var obj = token as JObject;
            if (obj != null)
            {
                if (!obj.ContainsKey("guid"))
                    throw RpcException.InvalidParams("'" + path + "': a reference object needs a 'guid' key; expected "
                        + desc.Expectation());
                guidToken = obj["guid"];
                if (guidToken == null || guidToken.Type == JTokenType.Null)
                {
                    // A reference reported as {guid:null, registered:false} must
                    // fail instead of reading as "unassigned". Only the explicit
                    // registered:false shape is rejected; a bare {"guid": null}
                    // means unassigned.
                    JToken registeredToken = obj["registered"];
                    // registered is read only when it is a JSON boolean; any other value for it
                    // leaves the null guid as unassigned.
                    if (registeredToken != null && registeredToken.Type == JTokenType.Boolean
                        && !(bool)obj["registered"])
                        throw RpcException.InvalidParams("'" + path + "': this reference is not "
                            + "registered as a mod asset (guid null in get_object); it cannot be "
                            + "written back");
                    return new PRef { Guid = null };
                }
            }
            // A non-string guid (number, array, nested object) is a mismatch, described by the
            // whole token.
            if (guidToken.Type != JTokenType.String)
                throw Mismatch(path, desc, token);
            Guid parsed;
            if (!Guid.TryParse((string)guidToken, out parsed))
                throw RpcException.InvalidParams("'" + path + "': '" + (string)guidToken
                    + "' is not a valid GUID");
            // Guid.ToString() emits the lowercase hyphenated form, so input with braces or
            // uppercase letters is normalized before being stored.
            return new PRef { Guid = parsed.ToString() };
        }

        static string Choice(JToken token, string[] options, string path, string what)
        {
            // Absent or non-string tokens get the same error, listing every option.
            if (token == null || token.Type != JTokenType.String)
                throw RpcException.InvalidParams("'" + path + "': " + what + " must be one of "
                    + string.Join(", ", options));
            string found = ((string)token).Trim();
            foreach (string o in options)
                if (string.Equals(o, found, StringComparison.OrdinalIgnoreCase)) return o;
            throw RpcException.InvalidParams("'" + path + "': '" + found + "' is not a valid "
                + what + "; expected one of " + string.Join(", ", options));
        }

        static PCurve Curve(JToken token, ValueTypeDesc desc, string path)
        {
            var obj = token as JObject;
            if (obj == null)
                throw Mismatch(path, desc, token);
            // Only these three keys are allowed at curve level; for nested curves, desc is the
            // plain AnimationCurve description built by the caller, and error texts use it.
            CheckKeys(obj, new[] { "keys", "preWrapMode", "postWrapMode" }, path, desc);
            var keysToken = obj["keys"] as JArray;
            if (keysToken == null)
                throw RpcException.InvalidParams("'" + path + "': 'keys' must be an array; expected "
                    + desc.Expectation());
            // An empty keys array is allowed and yields a curve with no keys.
            if (keysToken.Count > MaxCurveKeys)
                throw RpcException.InvalidParams(string.Format(
                    "'{0}': more than {1} keys", path, MaxCurveKeys));
            var curve = new PCurve();
            for (int i = 0; i < keysToken.Count; i++)
            {
                string kp = path + ".keys[" + i + "]";
                var key = keysToken[i] as JObject;
                if (key == null)
                    throw RpcException.InvalidParams("'" + kp + "': expected {time, value, inTangent?, outTangent?}");
                CheckKeys(key, new[] { "time", "value", "inTangent", "outTangent" }, kp, desc);
                // Only absent time or value is caught here; an explicit null passes this test and
                // is then rejected by Float as a mismatch, and the same holds for a null tangent.
                if (key["time"] == null || key["value"] == null)
                    throw RpcException.InvalidParams("'" + kp + "': 'time' and 'value' are required");
                // inTangent/outTangent default to 0 (a corner key).
                curve.Keys.Add(new PKey
                {
                    Time = Float(key["time"], kp + ".time"),
                    Value = Float(key["value"], kp + ".value"),
                    InTangent = key["inTangent"] == null ? 0f : Float(key["inTangent"], kp + ".inTangent"),
                    OutTangent = key["outTangent"] == null ? 0f : Float(key["outTangent"], kp + ".outTangent"),
                });
            }
            // Absent wrap modes keep the PCurve default (ClampForever).
            if (obj["preWrapMode"] != null)
                curve.PreWrapMode = Choice(obj["preWrapMode"], s_wrapModes, path + ".preWrapMode", "wrap mode");
            // Each wrap mode is read independently; an explicit null reaches Choice and fails
            // instead of keeping the default.
            if (obj["postWrapMode"] != null)
                curve.PostWrapMode = Choice(obj["postWrapMode"], s_wrapModes, path + ".postWrapMode", "wrap mode");
            return curve;
        }

        /// <summary>
        /// Accepted shapes: a bare number (= constant), or {mode, constant |
        /// constantMin+constantMax | (curveMultiplier +) curve |
        /// (curveMultiplier +) curveMin+curveMax}. Unknown keys are an error
        /// in every mode.
        /// </summary>
        static PMinMaxCurve MinMaxCurve(JToken token, ValueTypeDesc desc, string path)
        {
            // A bare number is shorthand for Constant mode: 2.5 gives Mode "Constant" with
            // Constant 2.5.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                return new PMinMaxCurve { Mode = "Constant", Constant = Float(token, path) };
            var obj = token as JObject;
            if (obj == null)
                throw Mismatch(path, desc, token);
            CheckKeys(obj, new[] { "mode", "constant", "constantMin", "constantMax",
                "curveMultiplier", "curve", "curveMin", "curveMax" }, path, desc);

            // In object form "mode" is required: Choice rejects an absent mode, and the switch
            // below matches its canonical return value.
            var result = new PMinMaxCurve
            {
                Mode = Choice(obj["mode"], s_curveModes, path + ".mode", "curve mode"),
            };
            // Nested curves are read with a plain AnimationCurve description, so their error
            // messages name AnimationCurve.
            var curveDesc = ValueTypeDesc.Simple(ValueKind.AnimationCurve, "AnimationCurve");
            // Only the keys of the chosen mode are read; keys for other modes pass CheckKeys and
            // are left unread, such as "curve" alongside mode Constant.
            switch (result.Mode)
            {
                case "Constant":
                    result.Constant = Float(Required(obj, "constant", path), path + ".constant");
                    break;
                case "TwoConstants":
                    result.ConstantMin = Float(Required(obj, "constantMin", path), path + ".constantMin");
                    result.ConstantMax = Float(Required(obj, "constantMax", path), path + ".constantMax");
                    break;
                case "Curve":
                    // curveMultiplier is optional and defaults to 1 in both curve modes; it is not
                    // read in the constant modes.
                    result.CurveMultiplier = obj["curveMultiplier"] != null
                        ? Float(obj["curveMultiplier"], path + ".curveMultiplier") : 1f;
                    result.Curve = Curve(Required(obj, "curve", path), curveDesc, path + ".curve");
                    break;
                case "TwoCurves":
                    result.CurveMultiplier = obj["curveMultiplier"] != null
                        ? Float(obj["curveMultiplier"], path + ".curveMultiplier") : 1f;
                    result.CurveMin = Curve(Required(obj, "curveMin", path), curveDesc, path + ".curveMin");
                    result.CurveMax = Curve(Required(obj, "curveMax", path), curveDesc, path + ".curveMax");
                    break;
            }

            return result;
        }

        static PGradient Gradient(JToken token, ValueTypeDesc desc, string path)
        {
            var obj = token as JObject;
            if (obj == null)
                throw Mismatch(path, desc, token);
            // mode is optional; when absent, PGradient keeps its own default.
            CheckKeys(obj, new[] { "mode", "colorKeys", "alphaKeys" }, path, desc);
            var result = new PGradient();
            if (obj["mode"] != null)
                result.Mode = Choice(obj["mode"], s_gradientModes, path + ".mode", "gradient mode");
            var colors = obj["colorKeys"] as JArray;
            var alphas = obj["alphaKeys"] as JArray;
            // Both key lists must be present, and each must be a JSON array.
            if (colors == null || alphas == null)
                throw RpcException.InvalidParams("'" + path + "': 'colorKeys' and 'alphaKeys' arrays are required; expected "
                    + desc.Expectation());
            // Each list needs between 1 and MaxGradientKeys entries, so an empty colorKeys or a
            // ninth alpha key is rejected.
            if (colors.Count < 1 || colors.Count > MaxGradientKeys
                || alphas.Count < 1 || alphas.Count > MaxGradientKeys)
                throw RpcException.InvalidParams(string.Format(
                    "'{0}': a gradient needs 1..{1} color keys and 1..{2} alpha keys",
                    path, MaxGradientKeys, MaxGradientKeys));
            var colorDesc = ValueTypeDesc.Simple(ValueKind.Color, "Color");
            for (int i = 0; i < colors.Count; i++)
            {
                string kp = path + ".colorKeys[" + i + "]";
                var key = colors[i] as JObject;
                if (key == null)
                    throw RpcException.InvalidParams("'" + kp + "': expected {color, time}");
                CheckKeys(key, new[] { "color", "time" }, kp, desc);
                // The color follows the ColorFloats rules (named or array form, alpha defaulting
                // to 1), while time must lie in 0..1.
                float[] c = ColorFloats(Required(key, "color", kp), colorDesc, kp + ".color");
                float time = Time01(Required(key, "time", kp), kp + ".time");
                // Each color key is stored as five floats in the order r, g, b, a, time.
                result.ColorKeys.Add(new[] { c[0], c[1], c[2], c[3], time });
            }
            for (int i = 0; i < alphas.Count; i++)
            {
                string kp = path + ".alphaKeys[" + i + "]";
                var key = alphas[i] as JObject;
                if (key == null)
                    throw RpcException.InvalidParams("'" + kp + "': expected {alpha, time}");
                CheckKeys(key, new[] { "alpha", "time" }, kp, desc);
                // Alpha keys become [alpha, time]; alpha itself is only checked as a finite float,
                // not limited to 0..1.
                result.AlphaKeys.Add(new[] { Float(Required(key, "alpha", kp), kp + ".alpha"),
                    Time01(Required(key, "time", kp), kp + ".time") });
            }
            return result;
        }

        /// <summary>
        /// Flat shape: a bare color (= Color mode). Full shape: {mode, color?,
        /// colorMin?+colorMax?, gradient?, gradientMin?+gradientMax?}; unknown
        /// keys are an error.
        /// </summary>
        static PMinMaxGradient MinMaxGradient(JToken token, ValueTypeDesc desc, string path)
        {
            var obj = token as JObject;
            if (obj == null)
                throw Mismatch(path, desc, token);
            var colorDesc = ValueTypeDesc.Simple(ValueKind.Color, "Color");
            var gradientDesc = ValueTypeDesc.Simple(ValueKind.Gradient, "Gradient");

            // An object with no mode key and an "r" key is read as a single color in Color mode,
            // and ColorFloats then rejects any key outside r, g, b and a; a bare number or array
            // is not accepted here.
            if (obj["mode"] == null && obj.ContainsKey("r"))
                return new PMinMaxGradient { Mode = "Color", Color = ColorFloats(obj, colorDesc, path) };

            CheckKeys(obj, new[] { "mode", "color", "colorMin", "colorMax",
                "gradient", "gradientMin", "gradientMax" }, path, desc);
            var result = new PMinMaxGradient
            {
                Mode = Choice(obj["mode"], s_minMaxGradientModes, path + ".mode", "gradient mode"),
            };
            // Choice returns one of five canonical modes, each handled below; RandomColor is
            // stored through the same Gradient field as Gradient mode.
            switch (result.Mode)
            {
                case "Color":
                    result.Color = ColorFloats(Required(obj, "color", path), colorDesc, path + ".color");
                    break;
                case "TwoColors":
                    result.ColorMin = ColorFloats(Required(obj, "colorMin", path), colorDesc,
                        path + ".colorMin");
                    result.ColorMax = ColorFloats(Required(obj, "colorMax", path), colorDesc,
                        path + ".colorMax");
                    break;
                case "Gradient":
                case "RandomColor":
                    result.Gradient = Gradient(Required(obj, "gradient", path), gradientDesc,
                        path + ".gradient");
                    break;
                case "TwoGradients":
                    result.GradientMin = Gradient(Required(obj, "gradientMin", path), gradientDesc,
                        path + ".gradientMin");
                    result.GradientMax = Gradient(Required(obj, "gradientMax", path), gradientDesc,
                        path + ".gradientMax");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Treats an absent key and an explicit JSON null alike, naming the key in the error.
        /// </summary>
        static JToken Required(JObject obj, string key, string path)
        {
            JToken v = obj[key];
            if (v == null || v.Type == JTokenType.Null)
                throw RpcException.InvalidParams("'" + path + "': '" + key + "' is required");
            return v;
        }

        // ---------------- time validation ----------------

        static float Time01(JToken token, string path)
        {
            // Bounds are inclusive: 0 and 1 pass, while -0.1 and 1.2 fail.
            float v = Float(token, path);
            if (v < 0f || v > 1f)
                throw RpcException.InvalidParams("'" + path + "': time must be between 0 and 1");
            return v;
        }
    }
}
