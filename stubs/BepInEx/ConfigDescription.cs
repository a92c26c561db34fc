/*
 * Stand-in for BepInEx's ConfigDescription (BepInEx.Configuration). The real class carries a
 * setting's description text, written above it in the file as "## ..." lines, and optionally the
 * acceptable values every new value is clamped into. Tags, which BepInEx passes on to
 * configuration-manager mods, are accepted but not kept: nothing here reads them.
 */
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// The description may be empty but not null, as in BepInEx.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        /// <summary>
        /// Null when any value of the setting's type is allowed.
        /// </summary>
        public AcceptableValueBase AcceptableValues { get; }
    }
}
