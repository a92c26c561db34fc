/*
 * Stand-in for BepInEx's BaseUnityPlugin (BepInEx). The real class is the base of every plug-in:
 * a MonoBehaviour whose constructor reads the class's BepInPlugin attribute and gives the plug-in
 * its PluginInfo, a log source named after the plug-in and a config file named after its GUID in
 * BepInEx/config. The same is done here; the constructor runs inside GameObject.AddComponent,
 * before the plug-in's own Awake.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Throws when the class has no BepInPlugin attribute, as BepInEx does.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }

            // The chainloader records the PluginInfo before adding the component; a plug-in made
            // some other way gets a record of its own that is not listed in PluginInfos.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                Info = info;
            }
            else
            {
                Info = new PluginInfo { Metadata = metadata, Instance = this };
            }

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        /// <summary>
        /// The chainloader's record of this plug-in.
        /// </summary>
        public PluginInfo Info { get; }

        /// <summary>
        /// Log source named after the plug-in's Name.
        /// </summary>
        protected ManualLogSource Logger { get; }

        /// <summary>
        /// The plug-in's config file, Paths.ConfigPath/GUID.cfg. Public, as in BepInEx 5. Nothing
        /// is written until the first Bind or Save.
        /// </summary>
        public ConfigFile Config { get; }
    }
}
