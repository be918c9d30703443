// Stand-in for the test executive host (IDEA.Extensions, IDEA.Utilities): text parsing,
// engineering notation and the range check the steps use. Called members only.
using System;
using System.Globalization;

namespace IDEA.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Parses with the invariant culture, ignoring surrounding white space; bad text throws.
        /// </summary>
        public static T Parse<T>(this string text) =>
            (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    public static class DoubleExtensions
    {
        private const string Prefixes = "fpnµm kMGT";

        /// <summary>
        /// Engineering notation with an SI prefix, e.g. 0.0023 with "A" gives "2.3 mA".
        /// </summary>
        public static string ToEngineering(this double value, string units)
        {
            if (value == 0)
            {
                return $"0 {units}";
            }
            int exponent = Math.Clamp((int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3, -15, 12);
            string mantissa = (value / Math.Pow(10, exponent)).ToString("0.###", CultureInfo.InvariantCulture);
            return $"{mantissa} {Prefixes[(exponent + 15) / 3].ToString().Trim()}{units}";
        }
    }
}

namespace IDEA.Utilities
{
    public static class RangeUtils
    {
        /// <summary>
        /// Both limits are inclusive.
        /// </summary>
        public static bool IsInRange(double value, double min, double max) => value >= min && value <= max;
    }
}
