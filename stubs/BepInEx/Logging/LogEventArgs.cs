// Stand-in for BepInEx 5's BepInEx.Logging.LogEventArgs.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>
        /// Source name unpadded; BepInEx pads it to ten.
        /// </summary>
        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }
}
