/*
 * Adds the plugin's config entries to LethalConfig's in-game menu when that mod is loaded, and
 * does nothing otherwise. Initialize looks up the mod's GUID in BepInEx's Chainloader and only
 * then calls RegisterConfigs, the one method that touches LethalConfig types. Any exception is
 * logged as a warning instead of stopping startup.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine.InputSystem;
using LethalConfig;
using LethalConfig.ConfigItems;

namespace MechaChameleon
{
    internal static class LethalConfigCompat
    {
        /// <summary>
        /// Must match the GUID that LethalConfig registers with BepInEx, because a mismatch skips
        /// registration without any log.
        /// </summary>
        private const string LethalConfigGuid = "ainavt.lc.lethalconfig";

        /// <summary>
        /// Called once at startup. A no-op when LethalConfig is not
        /// installed, which is the supported case: the core mod must work with
        /// no soft dependencies.
        /// </summary>
        internal static void Initialize()
        {
            try
            {
                if (Chainloader.PluginInfos.ContainsKey(LethalConfigGuid))
                {
                    RegisterConfigs();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[LethalConfig] Could not register configs: " + e.Message);
            }
        }

        // Kept out of Initialize so LethalConfig's types are only resolved
        // when the mod is actually present.
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void RegisterConfigs()
        {
            // Each key entry gets a drop-down over the Input System Key enum, and the false
            // argument marks the entry as not needing a restart.
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<Key>(Plugin.ToggleKey, false));
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<Key>(Plugin.PickKey, false));
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<Key>(Plugin.TPoseKey, false));
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<Key>(Plugin.FlatViewKey, false));
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<Key>(Plugin.PresetsKey, false));

            // Number entries become sliders, int or float to match the entry's type, and bool
            // entries become checkboxes.
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.TextureSize, false));
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.UndoSteps, false));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.SeamPadding, false));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.FlatViewLevel, false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.AutoSave, false));

            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.OrbitSensitivity, false));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.PanSensitivity, false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.InvertOrbitY, false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.FreezePose, false));
            // ChameleonNet reads NetSync every Tick, so toggling it here starts or tears down sync
            // on the next frame.
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.NetSync, false));

            Plugin.Log.LogInfo("[LethalConfig] Successfully registered in-game keybinds and settings with LethalConfig.");
        }
    }
}
