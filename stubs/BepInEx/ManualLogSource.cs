/*
 * Stand-in for BepInEx's ManualLogSource (BepInEx.Logging). The real class is a named source
 * whose events BepInEx hands to its listeners (console window, LogOutput.log, Unity's log). The
 * listeners are not rebuilt: every call here prints one line straight to Console.Out, as
 * "[Level: Source] message".
 */
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source; each call writes one line to Console.Out.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>
        /// The name shown after the level in every line, the plug-in's Name for a plug-in's Logger.
        /// </summary>
        public string SourceName { get; }

        /// <summary>
        /// Prints "[Level: Source] message"; a null message prints as an empty string.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            Console.Out.WriteLine($"[{level}: {SourceName}] {data}");
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
