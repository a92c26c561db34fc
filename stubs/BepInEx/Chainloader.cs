/*
 * Stand-in for BepInEx's Chainloader (BepInEx.Bootstrap). The real chainloader scans the plugins
 * folder, sorts plug-ins by dependency, records each in PluginInfos and adds it as a component to
 * a GameObject, so its Awake runs. The scanning and sorting are not rebuilt: the host program
 * loads a plug-in type with LoadPlugin, lists other mods as present with AddLoaded, and starts
 * over with Reset; those three are stand-in additions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loaded plug-ins by GUID; plug-ins test this to see whether another mod is present.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in addition. Loads a plug-in type as the chainloader would.
        /// </summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            return (T)LoadPlugin(typeof(T));
        }

        /// <summary>
        /// Stand-in addition. Records the plug-in's PluginInfo under its GUID, makes a GameObject
        /// named after the plug-in and adds the plug-in to it, which runs its constructor and then
        /// its Awake; the instance is recorded after Awake returns, as in BepInEx. Throws for a type
        /// that is not a BaseUnityPlugin with a BepInPlugin attribute, or whose GUID is already
        /// loaded (the real loader skips such a plug-in with a warning).
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            {
                throw new ArgumentException("Not a loadable BaseUnityPlugin type: " + pluginType, nameof(pluginType));
            }
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.", nameof(pluginType));
            }
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                throw new InvalidOperationException("A plug-in with GUID " + metadata.GUID + " is already loaded.");
            }

            // Recorded first, so the plug-in's constructor and Awake already find themselves here.
            PluginInfo info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            // BepInEx 5 puts every plug-in on one shared "BepInEx_Manager" object; one object per
            // plug-in, named after it, is simpler to inspect and makes no difference to a plug-in.
            GameObject holder = new GameObject(metadata.Name);
            info.Instance = (BaseUnityPlugin)holder.AddComponent(pluginType);
            return info.Instance;
        }

        /// <summary>
        /// Stand-in addition. Lists another mod as loaded (no instance), so a plug-in's
        /// PluginInfos.ContainsKey(guid) check sees it, e.g. LethalConfig or MoreCompany.
        /// </summary>
        public static void AddLoaded(string guid, string name)
        {
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
        }

        /// <summary>
        /// Stand-in addition. Forgets every loaded plug-in, so each test starts clean.
        /// </summary>
        public static void Reset()
        {
            PluginInfos.Clear();
        }
    }
}
