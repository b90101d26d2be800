/*
 * Collects repeated text amounts for one named stat and turns them into a single display string.
 * Each Add call records the trimmed raw text. When TryParseAmount can read a number with an
 * optional unit from it, that number is added to a running total and the first unit found is kept.
 * FormatDisplay then chooses among three outputs: the lone raw text when there was a single entry,
 * the formatted total when any amount was numeric, or the first raw text with a repeat count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ModernStatsHUD.Stats;

namespace ModernStatsHUD.Integrations
{
    public class CustomStatAccumulator
    {
        public string Name;
        public float NumericTotal = 0f;
        public bool HasNumeric = false;
        public int Count = 0;
        public string Suffix = "";
        public bool IsPositive = true;
        public List<string> RawValues = new List<string>();

        public CustomStatAccumulator(string name) { Name = name; }

        public void Add(string amountStr, bool positive)
        {
            Count++;
            // Overwritten by every Add, so it reflects only the most recent call.
            IsPositive = positive;
            if (string.IsNullOrEmpty(amountStr))
            {
                // An empty amount is stored as a sign-only placeholder and never contributes to
                // the numeric total.
                RawValues.Add(positive ? "+1" : "-1");
                return;
            }
            
            amountStr = amountStr.Trim();
            RawValues.Add(amountStr);

            if (TryParseAmount(amountStr, out float num, out string foundSuffix))
            {
                HasNumeric = true;
                NumericTotal += num;
                // Only the first parsed unit is kept, but later amounts with another unit still
                // add into the same total, e.g. "10%" then "2s" gives 12 with suffix "%".
                if (string.IsNullOrEmpty(Suffix))
                {
                    Suffix = foundSuffix;
                }
            }
        }

        /// <summary>
        /// Strips a known unit from either end, then parses the rest with invariant culture. If
        /// that fails, it splits at the first character that is neither a digit nor a dot and keeps
        /// the tail as a free-form unit with a leading space. On failure it returns false with val
        /// 0 and an empty suffix.
        /// </summary>
        public static bool TryParseAmount(string str, out float val, out string suffix)
        {
            val = 0f;
            suffix = "";
            if (string.IsNullOrEmpty(str)) return false;
            str = str.Trim();

            if (str.EndsWith("%", StringComparison.OrdinalIgnoreCase))
            {
                suffix = "%";
                str = str.Substring(0, str.Length - 1).Trim();
            }
            else if (str.EndsWith("/s", StringComparison.OrdinalIgnoreCase))
            {
                suffix = "/s";
                str = str.Substring(0, str.Length - 2).Trim();
            }
            else if (str.EndsWith("deg", StringComparison.OrdinalIgnoreCase))
            {
                suffix = " deg";
                str = str.Substring(0, str.Length - 3).Trim();
            }
            else if (str.EndsWith("s", StringComparison.OrdinalIgnoreCase) && str.Length > 1 && 
                    (char.IsDigit(str[str.Length - 2]) || str[str.Length - 2] == '.'))
            {
                // A bare trailing s counts as seconds only after a digit or dot, so "1.5s" gives
                // 1.5 with "s" while "10 bullets" falls through to the split below.
                suffix = "s";
                str = str.Substring(0, str.Length - 1).Trim();
            }
            else if (str.EndsWith("x", StringComparison.OrdinalIgnoreCase))
            {
                suffix = "x";
                str = str.Substring(0, str.Length - 1).Trim();
            }
            else if (str.StartsWith("x", StringComparison.OrdinalIgnoreCase) && str.Length > 1 && char.IsDigit(str[1]))
            {
                // A leading multiplier mark is also accepted, e.g. "x2" parses as 2 with suffix
                // "x".
                suffix = "x";
                str = str.Substring(1).Trim();
            }

            if (float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
            {
                return true;
            }

            int splitIdx = -1;
            // A leading sign is skipped so it is not taken as the split point; for "3 dmg" the
            // split lands at index 1, giving 3 and suffix " dmg".
            int start = (str.StartsWith("-") || str.StartsWith("+")) ? 1 : 0;
            for (int i = start; i < str.Length; i++)
            {
                if (!char.IsDigit(str[i]) && str[i] != '.')
                {
                    splitIdx = i;
                    break;
                }
            }

            // Requiring an index above zero ensures at least one character precedes the unit.
            if (splitIdx > 0)
            {
                string numStr = str.Substring(0, splitIdx).Trim();
                string sfx = str.Substring(splitIdx).Trim();
                if (float.TryParse(numStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    suffix = " " + sfx; 
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: two Add calls with "+10%" total 20 and show "+20%"; three Add(null, true) calls
        /// store only placeholders and show "+1 (x3)".
        /// </summary>
        public string FormatDisplay()
        {
            if (Count == 1 && RawValues.Count > 0 && !string.IsNullOrEmpty(RawValues[0]))
            {
                return RawValues[0];
            }

            if (HasNumeric)
            {
                // Only positive totals get an explicit plus, since negative totals already carry
                // their minus; zero gets no sign, and the multiplier format below never shows one.
                string sign = NumericTotal > 0 ? "+" : "";
                if (Suffix == "%")
                    return $"{sign}{NumericTotal:F0}%";
                else if (Suffix == "s")
                    return $"{sign}{NumericTotal:F2}s";
                else if (Suffix == "x")
                    return $"{NumericTotal:F2}x";
                else if (Suffix == "/s")
                    return $"{sign}{NumericTotal:F1}/s";
                else if (Suffix == " deg")
                    return $"{sign}{NumericTotal:F1} deg";
                else if (Suffix.StartsWith(" "))
                {
                    // A fractional part under 0.001 drops the decimals, so a total of 3 shows "+3
                    // dmg" and 3.5 shows "+3.5 dmg".
                    if (Math.Abs(NumericTotal % 1f) < 0.001f)
                        return $"{sign}{NumericTotal:F0}{Suffix}";
                    else
                        return $"{sign}{NumericTotal:F1}{Suffix}";
                }
                else
                {
                    if (Math.Abs(NumericTotal % 1f) < 0.001f)
                        return $"{sign}{NumericTotal:F0}";
                    else
                        return $"{sign}{NumericTotal:F2}";
                }
            }

            if (Count > 1)
            {
                return $"{RawValues[0]} (x{Count})"; 
            }
            // With no Add calls at all, the accumulator reads "ON".
            return RawValues.Count > 0 ? RawValues[0] : "ON";
        }
    }
}
