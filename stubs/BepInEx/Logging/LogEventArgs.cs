// Stand-in for BepInEx's BepInEx.Logging.LogEventArgs: one log entry, as a host receives it.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString() => "[" + Level + ":" + Source?.SourceName + "] " + Data;
    }
}
