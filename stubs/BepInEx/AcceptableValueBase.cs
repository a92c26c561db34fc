/*
 * Stand-in for BepInEx's AcceptableValueBase (BepInEx.Configuration). The real abstract class
 * limits the values a setting may take: every value read from the file or set by code goes
 * through Clamp, and ToDescriptionString gives the "# Acceptable ..." comment line written above
 * the setting in the file.
 */
namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// Returns the value unchanged when it is acceptable, otherwise the nearest acceptable one.
        /// </summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>
        /// The whole comment line, starting with "# ".
        /// </summary>
        public abstract string ToDescriptionString();
    }
}
