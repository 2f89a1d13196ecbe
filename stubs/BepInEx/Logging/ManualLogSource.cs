// Stand-in for BepInEx's BepInEx.Logging.ManualLogSource: a named log that raises AnyLogEvent for the entries of every source, so a host can print or capture a plugin's log from before it can reach the plugin.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public static event EventHandler<LogEventArgs> AnyLogEvent;

        public void Log(LogLevel level, object data)
        {
            AnyLogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
