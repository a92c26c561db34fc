/*
 * Stand-in for LethalConfig's FloatSliderConfigItem (LethalConfig.ConfigItems). The real class is
 * a slider in LethalConfig's menu for a float setting, spanning the entry's AcceptableValueRange
 * when it has one. The menu control is not rebuilt: the item only holds its entry and the restart
 * flag.
 */
using BepInEx.Configuration;

namespace LethalConfig.ConfigItems
{
    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, bool requiresRestart) : base(configEntry, requiresRestart)
        {
        }
    }
}
