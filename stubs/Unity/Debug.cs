// Stand-in for Unity's UnityEngine.Debug and UnityEngine.LogType: console output plus Application.logMessageReceived.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        static void Write(object message, LogType type)
        {
            Raise(message == null ? "Null" : message.ToString(), new StackTrace(2, true).ToString(), type);
        }

        // The frame loop's report of an exception thrown by a message method or coroutine.
        internal static void WriteException(Exception ex)
        {
            Raise(ex.GetType().Name + ": " + ex.Message, ex.StackTrace ?? "", LogType.Exception);
        }

        // Re-entrant: a handler may log again from inside the event.
        static void Raise(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Log || type == LogType.Warning)
                Console.Out.WriteLine(condition);
            else if (type == LogType.Exception)
                Console.Error.WriteLine(condition + Environment.NewLine + stackTrace);
            else
                Console.Error.WriteLine(condition);
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
