/*
 * Stand-in for LethalConfig's BoolCheckBoxConfigItem (LethalConfig.ConfigItems). The real class is
 * a checkbox in LethalConfig's menu for a bool setting. The menu control is not rebuilt: the item
 * only holds its entry and the restart flag.
 */
using BepInEx.Configuration;

namespace LethalConfig.ConfigItems
{
    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }
}
