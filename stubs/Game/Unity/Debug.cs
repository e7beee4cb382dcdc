// Stand-in for the engine's Debug: log lines go to standard error with a level prefix.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("[Info   : Unity] ", message);
        /// <summary>
        /// The context object is dropped here; Unity keeps it to link the console entry to that
        /// object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write("[Warning: Unity] ", message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write("[Error  : Unity] ", message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => LogError(exception);
        public static void LogException(Exception exception, Object context) => LogError(exception);
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError(message); }

        private static void Write(string prefix, object message)
        {
            System.Console.Error.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
        }
    }
}
