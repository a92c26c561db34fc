/*
 * Stand-in for BepInEx's PluginInfo (BepInEx). The real class is the chainloader's record of one
 * plug-in: its BepInPlugin metadata, dependencies, location on disk and, once loaded, the instance.
 * Only the metadata and the instance are kept.
 */
namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>
        /// The plug-in's BepInPlugin attribute: GUID, Name, Version.
        /// </summary>
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>
        /// The loaded plug-in component; null for a mod only listed with Chainloader.AddLoaded, and,
        /// as in BepInEx, null until the plug-in's Awake has returned.
        /// </summary>
        public BaseUnityPlugin Instance { get; internal set; }
    }
}
