using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// Process-wide logging facade. Exec sets Logging at start; until then every call is dropped.
    /// </summary>
    public static class Log
    {
        public static ILogging Logging { get; set; }

        public static string PipeName
        {
            set { if (Logging != null) Logging.PipeName = value; }
        }

        public static bool LogToFile
        {
            set { if (Logging != null) Logging.LogToFile = value; }
        }

        public static bool LogToPipe
        {
            set { if (Logging != null) Logging.LogToPipe = value; }
        }

        public static int LogLevel
        {
            set { if (Logging != null) Logging.LogLevel = value; }
        }

        public static void PeriodicFlush(object stateinfo)
        {
            if (Logging != null) Logging.PeriodicFlush(stateinfo);
        }

        public static void LogFatal(string sText)
        {
            if (Logging != null) Logging.LogFatal(sText);
        }

        public static void LogError(string sText)
        {
            if (Logging != null) Logging.LogError(sText);
        }

        public static void LogError(string sText, Exception e)
        {
            if (Logging != null) Logging.LogError(sText, e);
        }

        public static void LogError(Exception e)
        {
            if (Logging != null) Logging.LogError(e);
        }

        public static void LogWarning(string sText)
        {
            if (Logging != null) Logging.LogWarning(sText);
        }

        public static void LogInformation(string sText)
        {
            if (Logging != null) Logging.LogInformation(sText);
        }

        public static void LogDebug0(string sText)
        {
            if (Logging != null) Logging.LogDebug0(sText);
        }

        public static void LogDebug1(string sText)
        {
            if (Logging != null) Logging.LogDebug1(sText);
        }

        public static void LogDebug2(string sText)
        {
            if (Logging != null) Logging.LogDebug2(sText);
        }
    }
}
