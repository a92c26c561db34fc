/*
 * Stand-in for BepInEx's AcceptableValueRange<T> (BepInEx.Configuration). The real class limits a
 * setting to min..max, both included: a value below becomes min, a value above becomes max. Its
 * file comment is "# Acceptable value range: From min to max".
 */
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        /// <summary>
        /// Throws when min is above max, as BepInEx does.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue == null)
            {
                throw new ArgumentNullException(nameof(maxValue));
            }
            if (minValue == null)
            {
                throw new ArgumentNullException(nameof(minValue));
            }
            if (minValue.CompareTo(maxValue) >= 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0)
            {
                return minValue;
            }
            if (maxValue.CompareTo(value) < 0)
            {
                return maxValue;
            }
            return value;
        }

        public override bool IsValid(object value)
        {
            return minValue.CompareTo(value) <= 0 && maxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            // Invariant culture, so "0.05" is not written "0,05" on a machine set to another locale.
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", minValue, maxValue);
        }
    }
}
