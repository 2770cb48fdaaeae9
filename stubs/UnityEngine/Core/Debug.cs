// Stand-in for Unity's Debug: log messages go to standard error with their level (and to EngineHost.Logged).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            EngineHost.Write(LogType.Log, ToText(message));
        }

        public static void LogWarning(object message)
        {
            EngineHost.Write(LogType.Warning, ToText(message));
        }

        public static void LogError(object message)
        {
            EngineHost.Write(LogType.Error, ToText(message));
        }

        public static void LogException(Exception exception)
        {
            EngineHost.Write(LogType.Exception, exception == null ? "Null" : exception.ToString());
        }

        private static string ToText(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }
}
