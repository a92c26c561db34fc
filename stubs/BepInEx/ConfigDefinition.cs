/*
 * Stand-in for BepInEx's ConfigDefinition (BepInEx.Configuration). The real class is the
 * section + key pair that names a setting: two definitions with the same strings are the same
 * setting, and ConfigFile keys its entries on it. Section and key may not hold characters that
 * would break the file's "[Section]" / "Key = Value" lines.
 */
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>
        /// Throws ArgumentException when section or key has surrounding white space or one of
        /// = \n \t \ " ' [ ], as BepInEx does.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        /// <summary>
        /// "Section.Key", as in BepInEx.
        /// </summary>
        public override string ToString()
        {
            return Section + "." + Key;
        }

        private static void Check(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            if (value != value.Trim())
            {
                throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            }
            if (value.IndexOfAny(InvalidChars) >= 0)
            {
                throw new ArgumentException(@"Cannot use any of the following characters in section and key names: = \n \t \ "" ' [ ]", name);
            }
        }
    }
}
