/*
 * Evaluates a two-operand comparison whose operands are either live values looked up by key in a
 * shared dictionary of ValueMonitor entries or fixed values held on the instance. GetResult
 * applies the condition directly. FixedValResult and PercentageResult both go through Compare, the
 * first with a fixed deadband and the second with a deadband taken as a percentage of an operand.
 * Each entry point returns true while valid is false.
 */
using TORDEVAN;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace solvalor
{
    public class CustomExpression
    {
        /// <summary>
        /// While false, every evaluation method returns true without reading the dictionary.
        /// </summary>
        public bool valid { get; set; } = false;
        /// <summary>
        /// A null tag makes that side use val1 or val2 instead of a dictionary lookup.
        /// </summary>
        public string? tag1 { get; set; } = null;
        public string? tag2 { get; set; } = null;
        public object? val1 { get; set; }
        public object? val2 { get; set; }
        public string condition { get; set; } = "";
        /// <summary>
        /// FixedValResult passes this to Compare as an absolute width, while PercentageResult
        /// treats it as a percent.
        /// </summary>
        public double deadbandVal { get; set; }

        public bool GetResult(ConcurrentDictionary<string, ValueMonitor> dict)
        {
            if (valid)
            {
                if (tag1 != null && tag2 != null)
                {
                    // When both sides are tags, both monitors must report valid before the
                    // condition is evaluated; the single-tag branches skip that check.
                    return dict[tag1].valid && dict[tag2].valid && ParseAPI.ToExpression(condition, dict[tag1].Value, dict[tag2].Value);
                }
                if (tag1 == null)
                {
                    return ParseAPI.ToExpression(condition, val1, dict[tag2].Value);
                }
                if (tag2 == null)
                {
                    return ParseAPI.ToExpression(condition, dict[tag1].Value, val2);
                }
            }
            return true;
        }
        public bool FixedValResult(ConcurrentDictionary<string, ValueMonitor> dict)
        {
            if (valid)
            {
                if (tag1 != null && tag2 != null)
                {
                    return Compare(dict[tag1].Value, dict[tag2].Value, deadbandVal);
                }
                if (tag1 == null)
                {
                    return Compare(val1, dict[tag2].Value, deadbandVal);
                }
                if (tag2 == null)
                {
                    return Compare(dict[tag1].Value, val2, deadbandVal);
                }
            }
            return true;
        }
        public bool PercentageResult(ConcurrentDictionary<string, ValueMonitor> dict)
        {
            if (valid)
            {
                double dif; // 퍼센트 적용된 값임 절대로 상대값 아님.
                // Both tags must be set and both values must parse as doubles. Otherwise control
                // falls through to the null-tag branches below.
                if (tag1 != null && tag2 != null && double.TryParse((string)dict[tag1].Value.ToString(), out double tag1val) && double.TryParse((string)dict[tag2].Value.ToString(), out double tag2val))
                {
                    dif = Math.Abs(tag1val) * deadbandVal / 100;
                    double dif2 = Math.Abs(tag2val) * deadbandVal / 100;
                    // The band is computed from each operand in turn, so the result passes if the
                    // comparison holds under either width. For example, values 200 and 100 with
                    // deadbandVal 5 give widths 10 and 5.
                    return Compare(dict[tag1].Value, dict[tag2].Value, dif) || Compare(dict[tag1].Value, dict[tag2].Value, dif2);
                }
                if (tag1 == null && double.TryParse(val1.ToString(), out double valval1))
                {
                    dif = Math.Abs(valval1) * deadbandVal / 100;
                    return Compare(val1, dict[tag2].Value, dif);
                }
                if (tag2 == null && double.TryParse(val2.ToString(), out double valval2))
                {
                    dif = Math.Abs(valval2) * deadbandVal / 100;
                    return Compare(dict[tag1].Value, val2, dif);
                }
            }
            // Also reached when parsing fails, so an unparsable operand counts as a pass.
            return true;

        }

        private bool Compare(object input1, object input2, double deadband)
        {
            // deadup is produced by ParseAPI.Sum from the deadband and input1. If Sum reports
            // failure, the comparison counts as passing.
            if (ParseAPI.Sum(deadband, input1, out double deadup))
            {
                // For equality, a second bound is built with the negated deadband, which gives a
                // band around input1.
                if (condition.Equals("=") && ParseAPI.Sum(deadband * -1, input1, out double deaddown))
                {
                    if (double.TryParse(input2?.ToString(), out double value2))
                    {
                        // Min and Max order the two bounds, so a negative deadband still gives a
                        // usable range.
                        return value2 >= Math.Min(deaddown, deadup) && value2 <= Math.Max(deaddown, deadup);
                    }
                    // If input2 is not numeric, the check accepts the condition holding against
                    // either bound.
                    return ParseAPI.ToExpression(condition, deaddown, input2) || ParseAPI.ToExpression(condition, deadup, input2);
                }
                // Any other condition compares input2 only against deadup.
                return ParseAPI.ToExpression(condition, deadup, input2);
            }
            return true;
        }
    }
}
