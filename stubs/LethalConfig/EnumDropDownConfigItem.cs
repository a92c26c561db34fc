/*
 * Stand-in for LethalConfig's EnumDropDownConfigItem<T> (LethalConfig.ConfigItems). The real class
 * is a drop-down in LethalConfig's menu listing the names of an enum setting. The menu control is
 * not rebuilt: the item only holds its entry and the restart flag.
 */
using System;
using BepInEx.Configuration;

namespace LethalConfig.ConfigItems
{
    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }
}
