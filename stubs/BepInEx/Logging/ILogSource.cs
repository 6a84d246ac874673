// Stand-in for BepInEx 5's BepInEx.Logging.ILogSource.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }
}
