using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>What kind of value a settings field holds, and so how it is parsed and shown.</summary>
    public enum SettingKind
    {
        Bool,
        Int,
        Float,
        String,
        Enum,
        NamedInt,
        Flags,
        Vector2,
        Vector3,
        Rect,
        Color,
        Asset,
        AssetList,
        Preset,
        Trigger,
    }

    /// <summary>
    /// A field's extra clamp beyond its number limits. None must stay the default: fields leave
    /// Special unset.
    /// </summary>
    public enum SettingSpecial
    {
        None,
        /// <summary>A rect kept on screen: size 0..2000, centre within +-(1000 - half size).</summary>
        RectCentered,
        /// <summary>As RectCentered, and height = width while the follow shape is Circle.</summary>
        RectCenteredCircleAware,
    }

    /// <summary>A post-processing parameter's value and override flag; either may be left out.</summary>
    public sealed class ParamValue
    {
        public object Value;
        public bool? Override;
    }

    /// <summary>An asset reference; a null Guid is "no asset". Info describes the asset when read.</summary>
    public sealed class AssetValue
    {
        public string Guid;
        public JObject Info;
    }

    /// <summary>One planned write: the field, its value in the normalised form, and whether a rule implied it.</summary>
    public sealed class SettingsAssignment
    {
        public ModSettingField Field;
        public object Value;
        public bool Implied;
        public string Why;
    }

    /// <summary>One value a limit changed, as reported by set_mod_settings.</summary>
    public sealed class SettingsClamp
    {
        public string Field;
        public JToken Requested;
        public JToken Applied;
        public double? Min;
        public double? Max;
        public string Reason;
    }

    /// <summary>What a set_mod_settings call will write, after every refusal has been checked.</summary>
    public sealed class SettingsPlan
    {
        public SettingsSection Section;
        public List<SettingsAssignment> Assignments = new List<SettingsAssignment>();
        public List<SettingsClamp> Clamped = new List<SettingsClamp>();

        /// <summary>The assignments a rule of the section implied (the plan marks them, it keeps no separate list).</summary>
        public IEnumerable<SettingsAssignment> Implied
        {
            get { return Assignments.FindAll(a => a.Implied); }
        }
    }

    /// <summary>The live settings the engine plans against (the game's, or a fake in tests).</summary>
    public interface ISettingsState
    {
        /// <summary>The field's current value in the normalised form; may throw RpcException.</summary>
        object Current(ModSettingField f);

        /// <summary>Null when the asset may be assigned to the field, else why not.</summary>
        string CheckAsset(ModSettingField f, string guid);

        /// <summary>The preset names the editor offers for a preset field.</summary>
        IList<string> PresetNames(ModSettingField f);

        /// <summary>The live limits of a field whose limits come from the game's Range attribute.</summary>
        bool TryGetLimits(ModSettingField f, out double min, out double max);

        /// <summary>A derived fact about the mod (e.g. "hasPlayerSpawn"), null when unknown.</summary>
        bool? Derived(string name);
    }
}
