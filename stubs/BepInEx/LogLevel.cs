/*
 * Stand-in for BepInEx's LogLevel (BepInEx.Logging). The real enum tags every log event with its
 * severity; it is a flags enum so listeners can filter on several levels at once. The values
 * below are BepInEx 5's.
 */
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Severity of a log line, highest (Fatal) first.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }
}
