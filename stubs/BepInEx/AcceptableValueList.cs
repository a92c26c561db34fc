/*
 * Stand-in for BepInEx's AcceptableValueList<T> (BepInEx.Configuration). The real class limits a
 * setting to a fixed list of values: a listed value is kept, anything else becomes the first
 * listed value. Its file comment is "# Acceptable values: a, b, c".
 */
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] acceptableValues;

        /// <summary>
        /// At least one value is required, as in BepInEx.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null)
            {
                throw new ArgumentNullException(nameof(acceptableValues));
            }
            if (acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }
            this.acceptableValues = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : acceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T v && acceptableValues.Any(x => x.Equals(v));
        }

        public override string ToDescriptionString()
        {
            // Invariant culture, so a float list reads the same as the values in the file.
            return "# Acceptable values: " + string.Join(", ", acceptableValues.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
        }
    }
}
