/*
 * Stand-in for BepInEx's Logger (BepInEx.Logging). The real static class keeps the list of log
 * sources and listeners and routes every event between them. Only source creation is kept here:
 * there are no listeners to register, since a ManualLogSource prints its own lines.
 */
namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Makes a new source with the given name; BaseUnityPlugin calls this with the plug-in's Name.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }
}
