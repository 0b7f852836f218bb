using System;
using System.Collections.Generic;

namespace PummelPartyMcp.Core
{
    // One documented parameter of a shader, as set on an authored prototype.
    public sealed class MaterialProp
    {
        public string Key;            // the name the caller uses in `values`, e.g. "litTexture"
        public string Label;
        public string ShaderProp;     // the shader property it writes, e.g. "_BaseMap"
        public MatKind Kind;
        public double? Min;           // Range only
        public double? Max;

        public bool FromShader;
        public string ShownKey;
        public string ShownValue;
        public string Note;
    }

    // What the game's own asset editor shows for one shader.
    public sealed class ShaderRule
    {
        public string[] ShaderNames;  // every shader the game names this inspector for
        public string Inspector;      // e.g. PummelDefault
        public MaterialProp[] Props;  // in inspector order
    }

    public sealed class MaterialAssignment
    {
        public MaterialProp Prop;
        /// <summary>
        /// One field carries all three shapes, so readers must test the runtime type before
        /// casting.
        /// </summary>
        public object Value;          // string | double | double[]
    }

    // A value held inside its range, and what was asked for, so the cap can be reported.
    public sealed class MaterialClamp
    {
        public string Key;
        /// <summary>
        /// Requested and Applied are held as text so they can be reported side by side.
        /// </summary>
        public string Requested;
        public string Applied;
        public double Min;
        public double Max;
    }

    public sealed class MaterialPlan
    {
        public ShaderRule Rule;
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<MaterialAssignment> Assignments = new List<MaterialAssignment>();
        public List<MaterialClamp> Clamped = new List<MaterialClamp>();
    }
}
