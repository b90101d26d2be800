/*
 * Holds one display row for a stat: its category, key, label, icon, formatted text, and a numeric
 * value compared against a baseline. The constructor fills every property and derives IsModified
 * from that comparison.
 */
using System;

namespace ModernStatsHUD.Stats
{
    public class StatEntry
    {
        public StatCategory Category { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string ValueString { get; set; }
        public float NumericValue { get; set; }
        public float BaselineValue { get; set; }
        public bool IsModified { get; set; }
        public bool IsModded { get; set; }
        public bool LowerIsBetter { get; set; } // e.g. reload time: a lower value is better

        public StatEntry(StatCategory category, string key, string label, string icon, string valueString, float numericValue, float baselineValue, bool lowerIsBetter = false, bool isModded = false)
        {
            Category = category;
            Key = key;
            Label = label;
            Icon = icon;
            ValueString = valueString;
            NumericValue = numericValue;
            BaselineValue = baselineValue;
            LowerIsBetter = lowerIsBetter;
            IsModded = isModded;
            // Computed only here, with a 0.001 tolerance, so later changes to NumericValue or
            // BaselineValue through their setters leave IsModified unchanged.
            IsModified = Math.Abs(numericValue - baselineValue) > 0.001f;
        }
    }
}
