/*
 * Stand-in for LethalConfig's BaseConfigItem (LethalConfig.ConfigItems). The real abstract class
 * is one control of LethalConfig's menu tied to a BepInEx config entry, with options such as
 * whether changing it needs a game restart; the control types derive from it. The menu controls
 * are not rebuilt: an item only holds its entry and the restart flag.
 */
using System;
using BepInEx.Configuration;

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        /// <summary>
        /// A null entry throws here, where the real LethalConfig fails on it too.
        /// </summary>
        protected BaseConfigItem(ConfigEntryBase configEntry, bool requiresRestart)
        {
            BaseConfigEntry = configEntry ?? throw new ArgumentNullException(nameof(configEntry));
            RequiresRestart = requiresRestart;
        }

        /// <summary>
        /// The entry the control edits. Internal in LethalConfig; public here for inspection.
        /// </summary>
        public ConfigEntryBase BaseConfigEntry { get; }

        /// <summary>
        /// True when the menu should warn that a change takes effect after a restart. Internal in
        /// LethalConfig; public here for inspection.
        /// </summary>
        public bool RequiresRestart { get; }
    }
}
