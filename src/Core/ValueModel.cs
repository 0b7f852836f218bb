using System;
using System.Collections.Generic;
using System.Globalization;

namespace PummelPartyMcp.Core
{
    /// <summary>The shapes a settable value can take; ValueParser reads one JSON form per kind.</summary>
    public enum ValueKind
    {
        Unsupported,
        Bool,
        Integer,
        Float,
        Double,
        String,
        Enum,
        Vector2,
        Vector3,
        Vector4,
        Quaternion,
        Color,
        Color32,
        Rect,
        LayerMask,
        Reference,
        Array,
        AnimationCurve,
        MinMaxCurve,
        Gradient,
        MinMaxGradient,
    }

    /// <summary>
    /// What a member accepts: its kind plus the limits the parser checks (integer range, enum
    /// names, element type). Built once per game type by ValueBuilder.Describe.
    /// </summary>
    public sealed class ValueTypeDesc
    {
        public ValueKind Kind;
        public string TypeName;
        public decimal IntMin, IntMax;
        /// <summary>Index-aligned with EnumValues.</summary>
        public string[] EnumNames;
        public long[] EnumValues;
        public bool IsFlags;
        public ValueTypeDesc Element;
        public string UnsupportedReason;

        public static ValueTypeDesc Simple(ValueKind kind, string typeName)
        {
            return new ValueTypeDesc { Kind = kind, TypeName = typeName };
        }

        public static ValueTypeDesc Integer(string typeName, decimal min, decimal max)
        {
            return new ValueTypeDesc { Kind = ValueKind.Integer, TypeName = typeName, IntMin = min, IntMax = max };
        }

        public static ValueTypeDesc Enum(string typeName, string[] names, long[] values, bool isFlags)
        {
            return new ValueTypeDesc { Kind = ValueKind.Enum, TypeName = typeName, EnumNames = names, EnumValues = values, IsFlags = isFlags };
        }

        public static ValueTypeDesc Unsupported(string typeName, string reason)
        {
            return new ValueTypeDesc { Kind = ValueKind.Unsupported, TypeName = typeName, UnsupportedReason = reason };
        }

        public static ValueTypeDesc ArrayOf(ValueTypeDesc element)
        {
            return new ValueTypeDesc { Kind = ValueKind.Array, TypeName = element.TypeName + "[]", Element = element };
        }

        public static ValueTypeDesc Reference(string typeName)
        {
            return new ValueTypeDesc { Kind = ValueKind.Reference, TypeName = typeName };
        }

        /// <summary>Why no value of this type can be set (an array answers for its element); null when it can.</summary>
        public string WhyUnsupported()
        {
            if (Kind == ValueKind.Unsupported)
                return UnsupportedReason ?? "values of type " + TypeName + " cannot be set by the plugin";
            return Kind == ValueKind.Array && Element != null ? Element.WhyUnsupported() : null;
        }

        /// <summary>The accepted JSON forms in words, for mismatch messages.</summary>
        public string Expectation()
        {
            switch (Kind)
            {
                case ValueKind.Bool: return "true or false";
                case ValueKind.Integer:
                    return "an integer from " + IntMin.ToString(CultureInfo.InvariantCulture)
                        + " to " + IntMax.ToString(CultureInfo.InvariantCulture);
                case ValueKind.Float:
                case ValueKind.Double: return "a finite number";
                case ValueKind.String: return "a string";
                case ValueKind.Enum:
                    string names = string.Join(", ", EnumNames ?? new string[0]);
                    return IsFlags ? "names of " + names + " separated by commas or an integer mask" : "one of " + names;
                case ValueKind.Vector2: return "{x, y} or [x, y]";
                case ValueKind.Vector3: return "{x, y, z} or [x, y, z]";
                case ValueKind.Vector4:
                case ValueKind.Quaternion: return "{x, y, z, w} or [x, y, z, w]";
                case ValueKind.Color: return "{r, g, b, a?} (0..1)";
                case ValueKind.Color32: return "{r, g, b, a?} (0..255)";
                case ValueKind.Rect: return "{x, y, width, height} or [x, y, width, height]";
                case ValueKind.LayerMask: return "an integer layer mask";
                case ValueKind.Reference: return "a guid string, {guid: ...} or null";
                case ValueKind.Array: return "an array of " + (Element != null ? Element.Expectation() : "values");
                case ValueKind.AnimationCurve: return "{keys:[{time, value, inTangent?, outTangent?}], preWrapMode?, postWrapMode?}";
                case ValueKind.MinMaxCurve: return "a number or {mode: Constant|TwoConstants|Curve|TwoCurves, ...}";
                case ValueKind.Gradient: return "{mode?, colorKeys:[{color, time}], alphaKeys:[{alpha, time}]}";
                case ValueKind.MinMaxGradient: return "a color or {mode: Color|TwoColors|Gradient|TwoGradients|RandomColor, ...}";
                default: return WhyUnsupported() ?? "a value of type " + TypeName;
            }
        }
    }

    /// <summary>A parsed value, checked against its ValueTypeDesc and not yet built into a game value.</summary>
    public abstract class PValue
    {
    }

    public sealed class PBool : PValue
    {
        public bool Value;
    }

    public sealed class PInteger : PValue
    {
        public decimal Value;
    }

    public sealed class PNumber : PValue
    {
        public double Value;
    }

    public sealed class PString : PValue
    {
        public string Value;
    }

    public sealed class PEnum : PValue
    {
        public long Value;
    }

    /// <summary>Vector, quaternion, colour and rect components, in their declared order.</summary>
    public sealed class PFloats : PValue
    {
        public float[] Values;
    }

    public sealed class PBytes : PValue
    {
        public byte[] Values;
    }

    /// <summary>A reference by guid; a null Guid clears it.</summary>
    public sealed class PRef : PValue
    {
        public string Guid;
    }

    public sealed class PArray : PValue
    {
        public readonly List<PValue> Items = new List<PValue>();
    }

    public sealed class PKey
    {
        public float Time, Value, InTangent, OutTangent;
    }

    /// <summary>Wrap modes a value leaves out stay at the engine's default, ClampForever.</summary>
    public sealed class PCurve : PValue
    {
        public readonly List<PKey> Keys = new List<PKey>();
        public string PreWrapMode = "ClampForever", PostWrapMode = "ClampForever";
    }

    public sealed class PMinMaxCurve : PValue
    {
        public string Mode;
        public float Constant, ConstantMin, ConstantMax, CurveMultiplier = 1f;
        public PCurve Curve, CurveMin, CurveMax;
    }

    /// <summary>A mode the value leaves out stays at the engine's default, Blend.</summary>
    public sealed class PGradient : PValue
    {
        public string Mode = "Blend";
        /// <summary>Each entry {r, g, b, a, time}.</summary>
        public readonly List<float[]> ColorKeys = new List<float[]>();
        /// <summary>Each entry {alpha, time}.</summary>
        public readonly List<float[]> AlphaKeys = new List<float[]>();
    }

    public sealed class PMinMaxGradient : PValue
    {
        public string Mode;
        public float[] Color, ColorMin, ColorMax;
        public PGradient Gradient, GradientMin, GradientMax;
    }

    /// <summary>Extra clamping a complex action parameter gets; None (0) means none.</summary>
    public enum ComplexClamp
    {
        None = 0,
        Wait,
        Timer,
    }

    /// <summary>
    /// What rule conditions read: a property's value (bool, string, string[], double or
    /// InspectorRules.Unknown) and derived facts (null when unknown).
    /// </summary>
    public interface IRuleContext
    {
        object Get(string property);
        bool? Derived(string name);
    }

    /// <summary>Where a written reference comes from.</summary>
    public enum RefSource
    {
        Asset,
        ObjectComponent,
    }

    public sealed class RefDecision
    {
        public RefSource Source;
        /// <summary>The position in the object's component list, for ObjectComponent.</summary>
        public int ComponentIndex;
    }

    /// <summary>What a reference member holds: a GameObject, a Transform, or any other component type.</summary>
    public enum ExpectedRefKind
    {
        GameObject,
        Transform,
        Other,
    }

    /// <summary>How a read asset reference is shown.</summary>
    public enum AssetRefShape
    {
        Null,
        Asset,
        ByGuid,
    }

    public sealed class AssetRefDecision
    {
        public AssetRefShape Shape;
        /// <summary>Set for ByGuid.</summary>
        public string Guid;
    }

    /// <summary>Where an object is built: under its parent, or at the creation root and then moved under the inactive parent.</summary>
    public enum CreatePlacement
    {
        Direct,
        ViaCreationRoot,
    }

    /// <summary>One finding of the editor's mod validator.</summary>
    public sealed class ValidationIssue
    {
        public string Severity;
        public string Title;
        public string Description;
        public string HelpLink;
        public bool Fixable;
    }
}
