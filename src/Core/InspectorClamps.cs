using System;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Applies the editor's inspector-field clamps to a value a write is about to commit:
    /// numeric fields with a known min/max are clamped before they reach a command.
    /// </summary>
    public static class InspectorClamps
    {
        public static bool TryGet(string componentType, string property, out double? min, out double? max)
            => InspectorRules.TryGetClamp(componentType, property, out min, out max);

        /// <summary>Clamps the value held in 'value' in place when the (component, property)
        /// pair has inspector min/max clamps, and returns true when the clamp changed it.
        /// Types that are not numeric leaves are left untouched.</summary>
        public static bool Apply(string componentType, string property, PValue value)
        {
            if (!TryGet(componentType, property, out var min, out var max)) return false;
            switch (value)
            {
                case PNumber d:
                    var dv = d.Value;
                    // Min is applied before max, so if min exceeds max the result is max.
                    if (min.HasValue && dv < min.Value) dv = min.Value;
                    if (max.HasValue && dv > max.Value) dv = max.Value;
                    // True only when the value actually moved. A value already in range is written
                    // back unchanged.
                    var changed = dv != d.Value;
                    d.Value = dv;
                    return changed;
                case PInteger i:
                    var lv = i.Value;
                    // Integer bounds are rounded inward so the result stays in range. For example,
                    // min 0.5 gives 1 and max 9.7 gives 9.
                    if (min.HasValue && lv < (decimal)min.Value) lv = (decimal)Math.Ceiling(min.Value);
                    if (max.HasValue && lv > (decimal)max.Value) lv = (decimal)Math.Floor(max.Value);
                    var changedI = lv != i.Value;
                    i.Value = lv;
                    return changedI;
                default:
                    return false;  // clamps apply only to numeric leaf values
            }
        }
    }
}
