/*
 * Stand-in for BepInEx's ConfigEntryBase (BepInEx.Configuration). The real abstract class holds
 * the untyped parts of a bound setting: the file it belongs to, its section + key, description,
 * default and current value as object, and the conversion to and from the text in the file.
 * ConfigEntry<T> adds the typed Value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        // BepInEx reports unreadable values through its own "BepInEx" source.
        private static readonly ManualLogSource ParseLog = new ManualLogSource("BepInEx");

        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription(string.Empty);
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// The file this entry is bound in; setting the value saves it.
        /// </summary>
        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        /// <summary>
        /// Never null: an entry bound without one gets an empty description.
        /// </summary>
        public ConfigDescription Description { get; }

        /// <summary>
        /// The default given to Bind, boxed (before any clamp).
        /// </summary>
        public object DefaultValue { get; }

        /// <summary>
        /// The current value, boxed; setting it sets the typed Value.
        /// </summary>
        public abstract object BoxedValue { get; set; }

        internal Type SettingType { get; }

        internal string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>
        /// Text that does not parse is ignored with a warning, keeping the current value, as in
        /// BepInEx.
        /// </summary>
        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType);
            }
            catch (Exception e)
            {
                ParseLog.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
            }
        }

        /// <summary>
        /// Writes the comment lines BepInEx puts above "Key = Value".
        /// </summary>
        internal void WriteDescription(List<string> lines)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                lines.Add("## " + Description.Description.Replace("\n", "\n## "));
            }
            lines.Add("# Setting type: " + SettingType.Name);
            lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                lines.Add(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                lines.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    lines.Add("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                }
            }
        }

        /// <summary>
        /// Passes a value through the description's acceptable values, when there are any.
        /// </summary>
        private protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }
    }
}
