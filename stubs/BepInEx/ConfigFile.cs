/*
 * Stand-in for BepInEx's ConfigFile (BepInEx.Configuration). The real class is one .cfg file of
 * settings: Bind makes an entry, taking the value stored in the file for that section + key when
 * there is one, and the file is rewritten after every Bind and every change of a value. The file
 * layout is BepInEx's: "[Section]" headers, and for each setting its "## description" and
 * "# Setting type / # Default value / # Acceptable ..." comment lines, then "Key = Value".
 * Values in the file that nothing has bound are kept when it is rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object ioLock = new object();
        // Lists rather than dictionaries so the file keeps bind order, then file order.
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private readonly BepInPlugin owner;
        // Set while values read from the file are applied, so reading the file does not rewrite it.
        private bool holdSaves;

        /// <summary>
        /// BaseUnityPlugin passes its metadata, which puts the "created by plugin" header on top.
        /// </summary>
        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Full path of the .cfg file.
        /// </summary>
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Returns the entry for section + key, with the value stored in the file (parsed and
        /// clamped) when the file has it, else the default, then saves the file. Binding the same
        /// pair again returns the same entry. Supported types: bool, int, float, string, enums.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: bool, int, float, string, enums");
            }
            ConfigDefinition definition = new ConfigDefinition(section, key);
            lock (ioLock)
            {
                ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null)
                {
                    return (ConfigEntry<T>)existing;
                }

                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries.Add(entry);
                int orphan = orphans.FindIndex(o => o.Key.Equals(definition));
                if (orphan >= 0)
                {
                    string stored = orphans[orphan].Value;
                    orphans.RemoveAt(orphan);
                    // Held so the one Save below is the only write.
                    holdSaves = true;
                    try
                    {
                        entry.SetSerializedValue(stored);
                    }
                    finally
                    {
                        holdSaves = false;
                    }
                }
                Save();
                return entry;
            }
        }

        /// <summary>
        /// Rereads the file: bound entries take the stored values, the rest are kept for rewriting.
        /// Does nothing when the file does not exist.
        /// </summary>
        public void Reload()
        {
            lock (ioLock)
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }
                orphans.Clear();
                holdSaves = true;
                try
                {
                    string section = string.Empty;
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#"))
                        {
                            continue;
                        }
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2)
                        {
                            continue;
                        }
                        ConfigDefinition definition = new ConfigDefinition(section, split[0].Trim());
                        string value = split[1].Trim();
                        ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                        if (entry != null)
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            orphans.RemoveAll(o => o.Key.Equals(definition));
                            orphans.Add(new KeyValuePair<ConfigDefinition, string>(definition, value));
                        }
                    }
                }
                finally
                {
                    holdSaves = false;
                }
            }
        }

        /// <summary>
        /// Writes every bound entry, with its comment lines, and every unbound value read from the
        /// file, grouped under sorted section headers. Creates the folder when missing.
        /// </summary>
        public void Save()
        {
            lock (ioLock)
            {
                List<string> lines = new List<string>();
                if (owner != null)
                {
                    lines.Add($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    lines.Add($"## Plugin GUID: {owner.GUID}");
                    lines.Add(string.Empty);
                }

                var all = entries.Select(e => new { e.Definition, Entry = e, Value = e.GetSerializedValue() })
                    .Concat(orphans.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, o.Value }));
                foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    lines.Add("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        lines.Add(string.Empty);
                        item.Entry?.WriteDescription(lines);
                        lines.Add(item.Definition.Key + " = " + item.Value);
                    }
                    lines.Add(string.Empty);
                }

                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // UTF-8 without a byte order mark, as BepInEx writes it.
                File.WriteAllLines(ConfigFilePath, lines, new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Called by an entry whose Value changed: BepInEx saves on every change (SaveOnConfigSet),
        /// except while the file itself is being read.
        /// </summary>
        internal void OnSettingChanged()
        {
            lock (ioLock)
            {
                if (!holdSaves)
                {
                    Save();
                }
            }
        }
    }
}
