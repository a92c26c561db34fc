/*
 * Stand-in for LethalConfig's IntSliderConfigItem (LethalConfig.ConfigItems). The real class is a
 * slider in LethalConfig's menu for an int setting, spanning the entry's AcceptableValueRange when
 * it has one. The menu control is not rebuilt: the item only holds its entry and the restart flag.
 */
using BepInEx.Configuration;

namespace LethalConfig.ConfigItems
{
    public class IntSliderConfigItem : BaseConfigItem
    {
        public IntSliderConfigItem(ConfigEntry<int> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }
}
