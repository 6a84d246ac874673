// Stand-in for BepInEx 5's BepInEx.Logging.ManualLogSource: writes each line to the console and raises LogEvent.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // Printing here happens only in this stub; BepInEx's ManualLogSource just raises
            // LogEvent and leaves output to its listeners.
            Console.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
