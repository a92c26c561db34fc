/*
 * Stand-in for BepInEx's ConfigEntry<T> (BepInEx.Configuration). The real class is what
 * ConfigFile.Bind returns: a typed setting whose Value plug-ins read at any time. Setting Value
 * clamps it into the acceptable values, saves the file and raises SettingChanged, when the value
 * actually changes.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            // Set directly: binding is not a change, so no save and no event here.
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>
        /// Raised after Value changed and the file was saved; sender is this entry.
        /// </summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return typedValue;
            }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value))
                {
                    return;
                }
                typedValue = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }
    }
}
