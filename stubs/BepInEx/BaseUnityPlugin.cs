/*
 * Stand-in for BepInEx's BaseUnityPlugin (BepInEx): the base of every plug-in, a MonoBehaviour
 * whose constructor reads the class's BepInPlugin attribute and gives the plug-in a log source
 * named after it and a config file named after its GUID in BepInEx/config. The constructor runs
 * inside GameObject.AddComponent, before the plug-in's own Awake.
 */
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
