// Stand-in for BepInEx's BepInEx.Logging.ManualLogSource: a named log that raises LogEvent for each entry. AnyLogEvent is raised for the entries of every source, so a host can print or capture a plugin's log from before it can reach the plugin.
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

        public event EventHandler<LogEventArgs> LogEvent;

        public static event EventHandler<LogEventArgs> AnyLogEvent;

        public void Log(LogLevel level, object data)
        {
            LogEventArgs entry = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, entry);
            AnyLogEvent?.Invoke(this, entry);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
