namespace PummelPartyMcp.Core
{
    // Editing limits and notes for one action parameter.
    public sealed class ParamRule
    {
        public string Refusal;
        /// <summary>
        /// Min and Max are nullable, so a missing bound stays distinct from a bound of zero.
        /// </summary>
        public double? Min;
        public double? Max;
        public bool Abs;
        public long[] ExcludedEnumValues;
        public string WrapperProperty;
        public string[] Subfields;
        public ComplexClamp Complex;
        public string Note;
    }
}
