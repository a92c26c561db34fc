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
        /// Stand-in addition. Records the plug-in under its GUID and adds it to a GameObject named
        /// after it, which runs its constructor and then its Awake, as the chainloader does.
        /// </summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            BepInPlugin metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo();
            Console.WriteLine($"[Info: BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            return new GameObject(metadata.Name).AddComponent<T>();
        }

        /// <summary>
        /// Stand-in addition. Lists another mod as loaded, so a plug-in's
        /// PluginInfos.ContainsKey(guid) check sees it, e.g. LethalConfig or MoreCompany.
        /// </summary>
        public static void AddLoaded(string guid)
        {
            PluginInfos[guid] = new PluginInfo();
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
