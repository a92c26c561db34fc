/*
 * Stand-in for BepInEx's Paths (BepInEx). The real static class holds the folders BepInEx works
 * in, worked out at start-up from the game's location; ConfigPath is BepInEx/config beside the
 * game. Only ConfigPath is kept, and here it is settable, so a host program or a test can point
 * config files and the plug-in's save folder at a folder of its own.
 */
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Folder of config files (BaseUnityPlugin puts GUID.cfg here). Defaults to BepInEx/config
        /// under the running program's folder, as the real one sits under the game's folder.
        /// Stand-in addition: the setter is public so the host program can choose the folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}
