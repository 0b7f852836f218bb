namespace PummelPartyMcp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One referenced property of a rule condition.
    /// </summary>
    public sealed class RuleRef
    {
        public string Property;

        /// <summary>Text values the condition tests for this property (null for bool and number conditions).</summary>
        public string[] Names;
    }

    /// <summary>
    /// One condition of a property rule over named properties. Evaluation yields true,
    /// false, or null when the condition cannot be decided.
    /// </summary>
    public abstract class RuleCondition
    {
        // Preconditions: none; callers treat null as undecided (not judgeable).
        // c.Get(name) yields bool/string/string[]/double of the property state.
        public abstract System.Nullable<bool> Evaluate(IRuleContext c);

        // Preconditions: none. Deterministic.
        public abstract string Describe();

        // Preconditions: none. Deterministic.
        public abstract string DescribeNot();

        // Preconditions: none. Collects the leaf property refs of the nodes.
        public abstract void CollectRefs(List<RuleRef> into);

        // Preconditions: none. Pure negation combinator.
        public RuleCondition Not() => new Cond.NotCondition(this);
    }

    /// <summary>
    /// Condition leaves and combinators for property rules.
    /// </summary>
    public static class Cond
    {
        /// <summary>"name is X" / "name is X, Y or Z" over the value's names.</summary>
        public static RuleCondition Is(string property, params string[] names) =>
            new IsCondition(property, names);

        /// <summary>A bool property that is on.</summary>
        public static RuleCondition On(string property) =>
            new TruthCondition(property, property + " is on", property + " is off");

        /// <summary>A bool property with explicit yes/no descriptions.</summary>
        public static RuleCondition Has(string property, string yes, string no) =>
            new TruthCondition(property, yes, no);

        /// <summary>A number that equals exactly this value.</summary>
        public static RuleCondition NumEq(string property, double value) =>
            new NumCondition(property, value, greater: false);

        /// <summary>A number above this value.</summary>
        public static RuleCondition NumGt(string property, double value) =>
            new NumCondition(property, value, greater: true);

        /// <summary>All parts must hold (AND).</summary>
        public static RuleCondition All(params RuleCondition[] parts) => new Group(true, parts);

        /// <summary>Any part must hold (OR).</summary>
        public static RuleCondition Any(params RuleCondition[] parts) => new Group(false, parts);

        /// <summary>
        /// A condition supplied as a derived fact (IRuleContext.Derived) rather than a
        /// single property.
        /// </summary>
        public static RuleCondition Derived(string name, string yes, string no) =>
            new DerivedCondition(name, yes, no);

        internal static string NameList(string[] names)
        {
            // Needs at least one name; an empty array makes string.Join throw. ["A","B","C"] gives
            // "A, B or C".
            if (names.Length == 1) return names[0];
            return string.Join(", ", names, 0, names.Length - 1) + " or " + names[names.Length - 1];
        }

        private sealed class IsCondition : RuleCondition
        {
            private readonly string m_property;
            private readonly string[] m_names;

            // Preconditions: property not null/empty (property key the context resolves).
            public IsCondition(string property, string[] names)
            {
                this.m_property = property;
                this.m_names = names;
            }

            // Preconditions: none beyond those of the base method.
            public override System.Nullable<bool> Evaluate(IRuleContext c)
            {
                object value = c.Get(this.m_property);
                // A list value matches when any item is one of the names, e.g. ["A","X"] against
                // names ["X"] is true.
                if (value is string[] list)
                {
                    return list.Any(item => this.m_names.Contains(item, StringComparer.Ordinal));
                }

                // Any other value, including null or bool, is undecided.
                return value is string single ? this.m_names.Contains(single, StringComparer.Ordinal) : (bool?)null;
            }

            // Preconditions: m_names.Length >= 1.
            public override string Describe() => this.m_property + " is " + NameList(this.m_names);

            // Preconditions: m_names.Length >= 1.
            public override string DescribeNot() => this.m_property + " is not " + NameList(this.m_names);

            // Preconditions: none beyond those of the base method.
            public override void CollectRefs(List<RuleRef> into) => into.Add(new RuleRef { Property = this.m_property, Names = this.m_names });
        }

        private sealed class TruthCondition : RuleCondition
        {
            private readonly string m_property;
            private readonly string m_yes;
            private readonly string m_no;

            // Preconditions: none.
            public TruthCondition(string property, string yes, string no)
            {
                this.m_property = property;
                this.m_yes = yes;
                this.m_no = no;
            }

            // Preconditions: none beyond those of the base method.
            public override System.Nullable<bool> Evaluate(IRuleContext c) => c.Get(this.m_property) is bool value ? value : (bool?)null;

            // Preconditions: m_yes not null (set in the constructor).
            public override string Describe() => this.m_yes;

            // Preconditions: m_no not null (set in the constructor).
            public override string DescribeNot() => this.m_no;

            // Preconditions: none beyond those of the base method.
            public override void CollectRefs(List<RuleRef> into) => into.Add(new RuleRef { Property = this.m_property });
        }

        private sealed class NumCondition : RuleCondition
        {
            private readonly string m_property;
            private readonly double m_value;
            private readonly bool m_greater;

            // Preconditions: none.
            public NumCondition(string property, double value, bool greater)
            {
                this.m_property = property;
                this.m_value = value;
                this.m_greater = greater;
            }

            // Preconditions: none beyond those of the base method.
            public override System.Nullable<bool> Evaluate(IRuleContext c) => c.Get(this.m_property) is double value
                    ? (this.m_greater ? value > this.m_value : value == this.m_value)
                    : (bool?)null;

            // Preconditions: none. Invariant 0.### format.
            private string V => this.m_value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

            // Preconditions: none beyond those of the base method.
            public override string Describe() => this.m_greater
                ? this.m_property + " is greater than " + this.V
                : this.m_property + " is " + this.V;

            // Preconditions: none beyond those of the base method.
            public override string DescribeNot() => this.m_greater
                ? this.m_property + " is at most " + this.V
                : this.m_property + " is not " + this.V;

            // Preconditions: none beyond those of the base method.
            public override void CollectRefs(List<RuleRef> into) => into.Add(new RuleRef { Property = this.m_property });
        }

        private sealed class DerivedCondition : RuleCondition
        {
            private readonly string m_name;
            private readonly string m_yes;
            private readonly string m_no;

            // Preconditions: none.
            public DerivedCondition(string name, string yes, string no)
            {
                this.m_name = name;
                this.m_yes = yes;
                this.m_no = no;
            }

            // Preconditions: none beyond those of the base method.
            public override System.Nullable<bool> Evaluate(IRuleContext c) => c.Derived(this.m_name);

            // Preconditions: m_yes not null (set in the constructor).
            public override string Describe() => this.m_yes;

            // Preconditions: m_no not null (set in the constructor).
            public override string DescribeNot() => this.m_no;

            // Preconditions: none beyond those of the base method.
            public override void CollectRefs(List<RuleRef> into)
            {
            }
        }

        private sealed class Group : RuleCondition
        {
            private readonly bool m_and;
            private readonly RuleCondition[] m_parts;

            // Preconditions: parts not null; caller order (deterministic evaluation).
            public Group(bool and, RuleCondition[] parts)
            {
                this.m_and = and;
                this.m_parts = parts;
            }

            // Preconditions: none beyond those of the base method.
            public override System.Nullable<bool> Evaluate(IRuleContext c)
            {
                // Decided side: AND false / OR true decides even with undecided parts;
                // otherwise any undecided part makes the group undecided.
                bool sawUndecided = false;
                foreach (RuleCondition condition in this.m_parts)
                {
                    bool? value = condition.Evaluate(c);
                    if (!value.HasValue)
                    {
                        sawUndecided = true;
                        continue;
                    }

                    // AND stops at the first false and OR at the first true; later parts are not
                    // evaluated. All(true, null, false) is false, All(true, null) is null, an
                    // empty All is true and an empty Any is false.
                    if (value.Value != this.m_and)
                    {
                        return value.Value;
                    }
                }

                return sawUndecided ? (bool?)null : this.m_and;
            }

            // Preconditions: parts non-empty.
            public override string Describe() => string.Join(this.m_and ? " and " : " or ", this.m_parts.Select(p => p.Describe()).ToArray());

            // Preconditions: parts non-empty.
            public override string DescribeNot() => "not (" + this.Describe() + ")";

            // Preconditions: none beyond those of the base method.
            public override void CollectRefs(List<RuleRef> into)
            {
                foreach (RuleCondition condition in this.m_parts)
                {
                    condition.CollectRefs(into);
                }
            }
        }

        // Pure negation combinator.
        public sealed class NotCondition : RuleCondition
        {
            private readonly RuleCondition m_inner;

            // Preconditions: inner not null.
            public NotCondition(RuleCondition inner) => this.m_inner = inner;

            // Preconditions: none beyond those of the base method.
            public override System.Nullable<bool> Evaluate(IRuleContext c)
            {
                bool? value = this.m_inner.Evaluate(c);
                // An undecided inner stays undecided.
                return value.HasValue ? (bool?)!value.Value : null;
            }

            // Preconditions: m_inner not null. Describe and DescribeNot swap.
            public override string Describe() => this.m_inner.DescribeNot();

            // Preconditions: m_inner not null. Describe and DescribeNot swap.
            public override string DescribeNot() => this.m_inner.Describe();

            // Preconditions: none beyond those of the base method.
            public override void CollectRefs(List<RuleRef> into) => this.m_inner.CollectRefs(into);
        }
    }

    /// <summary>
    /// One property rule: the component and property it applies to, when it is shown,
    /// and the value restrictions that apply.
    /// </summary>
    public sealed class PropertyRule
    {
        // Shown: the condition under which the property applies; ExcludedValues,
        // AllowedValues and AllowedFlags restrict the value; Min/Max bound a number.
        // Preconditions: none.
        public string Component;
        public string Property;
        public bool NeverDrawn;
        public RuleCondition Shown;
        public string[] ExcludedValues;
        public string[] AllowedValues;
        public string[] AllowedFlags;
        public double? Min;
        public double? Max;
        public string Note;
        /// <summary>
        /// Min, Max, Shown and NeverDrawn do not count as a restriction here.
        /// </summary>
        public bool HasRestriction => this.ExcludedValues != null || this.AllowedValues != null || this.AllowedFlags != null;
    }
}
