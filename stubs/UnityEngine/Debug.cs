// Stand-in for the Unity engine's Debug: prints to the console and, as the engine does, hands each
// message with a stack trace to the handler registered with Application.RegisterLogCallbackThreaded.
// A message logged from inside that handler is printed but not handed on again.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Debug
    {
        [ThreadStatic]
        private static bool reporting;

        public static void Log(object message)
        {
            Write(message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write(message, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write(message, LogType.Error);
        }

        private static void Write(object message, LogType type)
        {
            string condition = message == null ? "Null" : message.ToString();
            Console.WriteLine(condition);
            if (reporting)
                return;
            reporting = true;
            try
            {
                Application.Report(condition, new StackTrace(2, false).ToString(), type);
            }
            finally
            {
                reporting = false;
            }
        }
    }
}
