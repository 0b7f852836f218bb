// Stand-in for the Unity engine (UnityEngine.CoreModule): animation curves, gradients and the particle system's value types.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1,
    }

    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get { return m_Time; } set { m_Time = value; } }

        public float value { get { return m_Value; } set { m_Value = value; } }

        public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }

        public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
    }

    /// <summary>Keys sorted by time; Evaluate interpolates with the Hermite tangents.</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        private Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve()
        {
            m_keys = new Keyframe[0];
        }

        public Keyframe[] keys
        {
            get { return (Keyframe[])m_keys.Clone(); }
            set { m_keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        }

        public int length => m_keys.Length;

        public Keyframe this[int index] => m_keys[index];

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;

        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        /// <summary>
        /// This Evaluate ignores preWrapMode and postWrapMode and always holds the first or last
        /// key's value outside the keys, unlike Unity, which loops or ping-pongs when those modes
        /// ask for it.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_keys.Length == 0)
            {
                return 0f;
            }
            if (time <= m_keys[0].time)
            {
                return m_keys[0].value;
            }
            if (time >= m_keys[m_keys.Length - 1].time)
            {
                return m_keys[m_keys.Length - 1].value;
            }
            for (int i = 0; i + 1 < m_keys.Length; i++)
            {
                Keyframe a = m_keys[i], b = m_keys[i + 1];
                if (time <= b.time)
                {
                    float dt = b.time - a.time;
                    float t = dt <= 0f ? 0f : (time - a.time) / dt;
                    float t2 = t * t, t3 = t2 * t;
                    // Unity treats an infinite tangent as a step and returns the left key's value,
                    // but this stub feeds it into the formula, which gives an infinite or NaN
                    // result.
                    return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent
                         + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
                }
            }
            return m_keys[m_keys.Length - 1].value;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2,
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Colour and alpha keys over 0..1.</summary>
    [Serializable]
    public partial class Gradient
    {
        private GradientColorKey[] m_colorKeys =
        {
            new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f),
        };

        private GradientAlphaKey[] m_alphaKeys =
        {
            new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f),
        };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_colorKeys.Clone(); }
            set { m_colorKeys = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_alphaKeys.Clone(); }
            set { m_alphaKeys = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            float a = 1f;
            if (m_colorKeys.Length > 0)
            {
                c = Pick(m_colorKeys.Select(k => k.time).ToArray(), time, i => m_colorKeys[i].color,
                         (x, y, t) => Color.Lerp(x, y, t));
            }
            if (m_alphaKeys.Length > 0)
            {
                a = Pick(m_alphaKeys.Select(k => k.time).ToArray(), time, i => m_alphaKeys[i].alpha,
                         (x, y, t) => x + (y - x) * t);
            }
            c.a = a;
            return c;
        }

        private T Pick<T>(float[] times, float time, Func<int, T> at, Func<T, T, float, T> lerp)
        {
            if (time <= times[0])
            {
                return at(0);
            }
            for (int i = 0; i + 1 < times.Length; i++)
            {
                if (time <= times[i + 1])
                {
                    // In this stub PerceptualBlend falls through to the same linear blend as
                    // Blend, while Unity blends such gradients in a perceptual colour space.
                    if (mode == GradientMode.Fixed)
                    {
                        return at(i + 1);
                    }
                    float span = times[i + 1] - times[i];
                    return lerp(at(i), at(i + 1), span <= 0f ? 1f : (time - times[i]) / span);
                }
            }
            return at(times.Length - 1);
        }
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    /// <summary>A particle emitter; here it only carries the value types its modules use.</summary>
    public sealed partial class ParticleSystem : Component
    {
        /// <summary>
        /// Unlike Unity's MinMaxCurve, this one has no Evaluate methods, so callers can only read
        /// its mode, multiplier, constants and curves.
        /// </summary>
        [Serializable]
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_CurveMultiplier;
            private AnimationCurve m_CurveMin;
            private AnimationCurve m_CurveMax;
            private float m_ConstantMin;
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_CurveMultiplier = 0f;
                m_CurveMin = null;
                m_CurveMax = null;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_CurveMultiplier = 0f;
                m_CurveMin = null;
                m_CurveMax = null;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMin = null;
                m_CurveMax = curve;
                m_ConstantMin = 0f;
                m_ConstantMax = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                m_Mode = ParticleSystemCurveMode.TwoCurves;
                m_CurveMultiplier = multiplier;
                m_CurveMin = min;
                m_CurveMax = max;
                m_ConstantMin = 0f;
                m_ConstantMax = 0f;
            }

            public ParticleSystemCurveMode mode { get { return m_Mode; } set { m_Mode = value; } }

            public float curveMultiplier { get { return m_CurveMultiplier; } set { m_CurveMultiplier = value; } }

            public AnimationCurve curveMax { get { return m_CurveMax; } set { m_CurveMax = value; } }

            public AnimationCurve curveMin { get { return m_CurveMin; } set { m_CurveMin = value; } }

            public float constantMax { get { return m_ConstantMax; } set { m_ConstantMax = value; } }

            public float constantMin { get { return m_ConstantMin; } set { m_ConstantMin = value; } }

            public float constant { get { return m_ConstantMax; } set { m_ConstantMax = value; } }

            public AnimationCurve curve { get { return m_CurveMax; } set { m_CurveMax = value; } }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Unlike Unity's MinMaxGradient, this one has no Evaluate methods, so callers can only
        /// read its mode, colours and gradients.
        /// </summary>
        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Gradient m_GradientMin;
            private Gradient m_GradientMax;
            private Color m_ColorMin;
            private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = Color.black;
                m_ColorMax = color;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMin = null;
                m_GradientMax = gradient;
                m_ColorMin = Color.black;
                m_ColorMax = Color.black;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                m_Mode = ParticleSystemGradientMode.TwoGradients;
                m_GradientMin = min;
                m_GradientMax = max;
                m_ColorMin = Color.black;
                m_ColorMax = Color.black;
            }

            public ParticleSystemGradientMode mode { get { return m_Mode; } set { m_Mode = value; } }

            public Gradient gradientMax { get { return m_GradientMax; } set { m_GradientMax = value; } }

            public Gradient gradientMin { get { return m_GradientMin; } set { m_GradientMin = value; } }

            public Color colorMax { get { return m_ColorMax; } set { m_ColorMax = value; } }

            public Color colorMin { get { return m_ColorMin; } set { m_ColorMin = value; } }

            public Color color { get { return m_ColorMax; } set { m_ColorMax = value; } }

            public Gradient gradient { get { return m_GradientMax; } set { m_GradientMax = value; } }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        [Serializable]
        public struct Burst
        {
            private float m_Time;
            private MinMaxCurve m_Count;
            private int m_RepeatCount;
            private float m_RepeatInterval;
            private float m_Probability;

            public Burst(float time, short count)
            {
                m_Time = time;
                m_Count = count;
                m_RepeatCount = 0;
                m_RepeatInterval = 0f;
                m_Probability = 1f;
            }

            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                m_Time = time;
                m_Count = count;
                m_RepeatCount = cycleCount - 1;
                m_RepeatInterval = repeatInterval;
                m_Probability = 1f;
            }

            public float time { get { return m_Time; } set { m_Time = value; } }

            public MinMaxCurve count { get { return m_Count; } set { m_Count = value; } }

            public int cycleCount { get { return m_RepeatCount + 1; } set { m_RepeatCount = value - 1; } }

            public float repeatInterval { get { return m_RepeatInterval; } set { m_RepeatInterval = value; } }

            public float probability { get { return m_Probability; } set { m_Probability = value; } }
        }
    }
}
