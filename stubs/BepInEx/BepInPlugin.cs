/*
 * Stand-in for BepInEx's BepInPlugin attribute (BepInEx). The real attribute marks a
 * BaseUnityPlugin class for the chainloader and gives its GUID, display name and version; the
 * chainloader reads it to decide what to load, and BaseUnityPlugin reads it to name the plug-in's
 * config file and log source. Here Chainloader.LoadPlugin and BaseUnityPlugin read it the same way.
 */
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version must parse as a System.Version ("1.0.0"); as in BepInEx, one that does not
        /// leaves Version null rather than throwing.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        /// <summary>
        /// Unique id of the plug-in; the key in Chainloader.PluginInfos and the config file's name.
        /// </summary>
        public string GUID { get; protected set; }

        /// <summary>
        /// Display name; also the name of the plug-in's log source.
        /// </summary>
        public string Name { get; protected set; }

        public Version Version { get; protected set; }
    }
}
