using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// Logging sink shared by every layer; DefaultLogging writes to the log file (and the log pipe),
    /// KernelLogging to the debugger.
    /// </summary>
    public interface ILogging : IDisposable
    {
        string PipeName { get; set; }
        bool LogToFile { get; set; }
        bool LogToPipe { get; set; }
        int LogLevel { get; set; }
        void PeriodicFlush(object stateinfo);

        void LogFatal(string sText);
        void LogError(string sText);
        void LogError(string sText, Exception e);
        void LogError(Exception e);
        void LogError(string component, string sText);
        void LogError(string component, string sText, Exception e);
        void LogWarning(string sText);
        void LogWarning(string component, string sText);
        void LogInformation(string sText);
        void LogInformation(string component, string sText);
        void LogDebug0(string sText);
        void LogDebug0(string component, string sText);
        void LogDebug1(string sText);
        void LogDebug1(string component, string sText);
        void LogDebug2(string sText);
        void LogDebug2(string component, string sText);
    }
}
