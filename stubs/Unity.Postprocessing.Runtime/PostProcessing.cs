// Stand-in for the engine's post-processing package (Unity.Postprocessing.Runtime): profiles of effect settings, their parameters, the volume and the camera layer.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>A parameter of an effect: a value and whether the effect overrides it.</summary>
    [Serializable]
    public abstract class ParameterOverride
    {
        public bool overrideState;
    }

    [Serializable]
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
    }

    [Serializable]
    public sealed class FloatParameter : ParameterOverride<float>
    {
    }

    [Serializable]
    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    [Serializable]
    public sealed class ColorParameter : ParameterOverride<Color>
    {
    }

    public enum GradingMode
    {
        LowDefinitionRange = 0,
        HighDefinitionRange = 1,
        External = 2,
    }

    public enum VignetteMode
    {
        Classic = 0,
        Masked = 1,
    }

    [Serializable]
    public sealed class GradingModeParameter : ParameterOverride<GradingMode>
    {
    }

    [Serializable]
    public sealed class VignetteModeParameter : ParameterOverride<VignetteMode>
    {
    }

    /// <summary>The settings of one effect in a profile.</summary>
    [Serializable]
    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;

        public BoolParameter enabled = new BoolParameter { value = false, overrideState = true };
    }

    [Serializable]
    public sealed partial class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };

        public ColorParameter color = new ColorParameter { value = Color.white };
    }

    [Serializable]
    public sealed partial class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };

        public FloatParameter postExposure = new FloatParameter { value = 0f };

        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
    }

    [Serializable]
    public sealed partial class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter { value = VignetteMode.Classic };

        [Range(0f, 1f)]
        public FloatParameter intensity = new FloatParameter { value = 0f };

        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
    }

    /// <summary>A list of effect settings, at most one per effect type.</summary>
    public sealed partial class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type))
            {
                throw new InvalidOperationException("Effect already exists in the stack");
            }
            // The package also hides new effect settings from the inspector and hierarchy and
            // marks the profile dirty; this stub does neither.
            var effect = (PostProcessEffectSettings)ScriptableObject.CreateInstance(type);
            effect.name = type.Name;
            effect.enabled.value = true;
            settings.Add(effect);
            return effect;
        }

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            return (T)AddSettings(typeof(T));
        }

        public void RemoveSettings(Type type)
        {
            int index = settings.FindIndex(s => s != null && s.GetType() == type);
            if (index < 0)
            {
                throw new InvalidOperationException("Effect doesn't exist in the profile");
            }
            settings.RemoveAt(index);
        }

        public void RemoveSettings<T>() where T : PostProcessEffectSettings
        {
            RemoveSettings(typeof(T));
        }

        public bool HasSettings(Type type)
        {
            return settings.Exists(s => s != null && s.GetType() == type);
        }
    }

    /// <summary>Applies a profile to the cameras it reaches.</summary>
    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        /// <summary>
        /// Only the shared profile is kept here, while the package's volume also has isGlobal,
        /// weight, priority and a per-instance profile that decide how it blends.
        /// </summary>
        public PostProcessProfile sharedProfile;
    }

    /// <summary>The camera's post-processing pass.</summary>
    public sealed partial class PostProcessLayer : MonoBehaviour
    {
    }
}
