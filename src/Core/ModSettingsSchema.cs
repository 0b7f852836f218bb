/*
 * Plain data holders describe a settings schema: a section groups field descriptions with implied
 * writes and guards, and looks a field up by name. The classes carry no logic beyond a few derived
 * properties, so the code that fills and reads them decides what each value means.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PummelPartyMcp.Core
{
    public sealed class ModSettingField
    {
        public string Name;
        public string Label;
        public SettingKind Kind;
        public bool IsParam;
        public bool IsEffect;
        public string GameType;
        public string Target;
        public string Member;
        public string Assembly;
        public string MemberType;
        public string EnumType;
        public string EnumAssembly;
        public string[] EnumNames;
        public long[] EnumValues;
        public string[] Choices;
        public object Default;
        public bool HasDefault;
        public RuleCondition Shown;
        public double? Min;
        public double? Max;
        public bool RangeFromAttribute;
        public SettingSpecial Special;
        public string[] AssetTypes;
        public string AssetLocations;
        public string ReadOnlyReason;
        public bool NeverShown;
        /// <summary>
        /// Writable starts true, so a field is writable unless something sets it otherwise, while
        /// every other bool here starts false.
        /// </summary>
        public bool Writable = true;
        public bool OmitFromGet;
        public string Note;
        public bool NoTypeCheck;

        /// <summary>
        /// The strings a picker for this field offers: <see cref="Choices"/> when set,
        /// else the enum's <see cref="EnumNames"/>.
        /// </summary>
        public string[] OfferedNames { get { return Choices ?? EnumNames; } }

        /// <summary>
        /// True when <see cref="Min"/> or <see cref="Max"/> is set.
        /// </summary>
        public bool HasLimits { get { return Min.HasValue || Max.HasValue; } }
    }

    public sealed class ImpliedWrite
    {
        public string TriggerField;
        public string[] TriggerValues;
        public bool OnChangeOnly;
        public string Field;
        /// <summary>
        /// Both ValueByTrigger and Value can hold a value to write, and nothing in this class picks
        /// between them.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ValueByTrigger;
        public object Value;
        public bool ExplicitWins;
        public string Why;
    }

    public sealed class SettingGuard
    {
        public string Field;
        public string Value;
        public RuleCondition Require;
        public string Message;
    }

    public sealed class SettingsSection
    {
        public string Name;
        public string ModType;
        public string Title;
        public string SavedTo;
        public string Note;
        /// <summary>
        /// Fields, HiddenNames, Implied and Guards start empty rather than null, so HasPresets and
        /// Find work on a new section without null checks.
        /// </summary>
        public System.Collections.Generic.List<ModSettingField> Fields = new System.Collections.Generic.List<ModSettingField>();
        public string[] HiddenNames = new string[0];
        public string HiddenType;
        public string HiddenTarget;
        public System.Collections.Generic.List<ImpliedWrite> Implied = new System.Collections.Generic.List<ImpliedWrite>();
        public System.Collections.Generic.List<SettingGuard> Guards = new System.Collections.Generic.List<SettingGuard>();

        /// <summary>
        /// True if any field has Kind Preset, and false for an empty Fields list.
        /// </summary>
        public bool HasPresets { get { return Fields.Any(f => f.Kind == SettingKind.Preset); } }

        /// <summary>
        /// Exact name first, then a case-insensitive match.
        /// </summary>
        public ModSettingField Find(string name)
        {
            // An exact match wins. With fields "Speed" and "speed", Find("speed") returns "speed".
            // Find("SPEED") finds no exact match and returns whichever of the two comes first in
            // the list. If nothing matches, Find returns null.
            return Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal))
                ?? Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
