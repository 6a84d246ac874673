/*
 * Forwards messages at each log level to a BepInEx ManualLogSource stored by Init. Init must run
 * before any other call, because no level method checks for a missing source.
 */
using BepInEx.Logging;

namespace RaldaLio
{
    internal static class Log
    {
        private static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource) => _logSource = logSource;

        internal static void Debug(object data) => _logSource.LogDebug(data);
        internal static void Error(object data) => _logSource.LogError(data);
        internal static void Fatal(object data) => _logSource.LogFatal(data);
        internal static void Info(object data) => _logSource.LogInfo(data);
        internal static void Message(object data) => _logSource.LogMessage(data);
        internal static void Warning(object data) => _logSource.LogWarning(data);
    }
}
