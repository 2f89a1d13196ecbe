// Stand-in for UnityEngine's UnityEngine.Debug: log lines written to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
