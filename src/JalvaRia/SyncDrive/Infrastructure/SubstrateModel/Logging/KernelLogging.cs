using System;
using JalvaRia.Common;
using System.Diagnostics;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging
{
    /// <summary>
    /// Kernel logging
    /// </summary>
    public class KernelLogging : ILogging
    {

        /// <summary>
        /// Logs a fatal error.
        /// </summary>
        /// <param name="sText">The error message.</param>
        public void LogFatal(string sText)
        {
            // Only the message text reaches debug output here. Exception overloads drop the stack
            // trace and inner exceptions, unlike DefaultLogging.
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogFatal->" + sText);
        }


        /// <summary>
        /// Logs a fatal error using an exception.
        /// </summary>
        /// <param name="sText">The error message.</param>
        /// <param name="e">The exception</param>
        public void LogFatal(string sText, Exception e)
        {
            // Only e.Message is appended, so inner exceptions and the stack are not recorded.
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogFatal->" + sText + " " + e.Message);
        }


        /// <summary>
        /// Logs a fatal error using an exception.
        /// </summary>
        /// <param name="e">The exception</param>
        public void LogFatal(Exception e)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogFatal->" + e.Message);
        }


        /// <summary>
        /// Logs an error.
        /// </summary>
        /// <param name="sText">The error message.</param>
        public void LogError(string sText)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogError->" + sText);
        }


        /// <summary>
        /// Logs an error using an exception.
        /// </summary>
        /// <param name="sText">The error message.</param>
        /// <param name="e">The exception</param>
        public void LogError(string sText, Exception e)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogError->" + sText + " " + e.Message);
        }


        /// <summary>
        /// Logs an error using an exception.
        /// </summary>
        /// <param name="e">The exception</param>
        public void LogError(Exception e)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogError->" + e.Message);
        }


        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="sText">The warning message.</param>
        public void LogWarning(string sText)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogWarning->" + sText);
        }


        /// <summary>
        /// Logs a information message.
        /// </summary>
        /// <param name="sText">The infomation message.</param>
        public void LogInformation(string sText)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogInformation->" + sText);
        }


        /// <summary>
        /// Logs a debug-0 message.
        /// </summary>
        /// <param name="sText">The debug-0 message.</param>
        public void LogDebug0(string sText)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogDebug0->" + sText);
        }


        /// <summary>
        /// Logs a debug-1 message.
        /// </summary>
        /// <param name="sText">The debug-1 message.</param>
        public void LogDebug1(string sText)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogDebug1->" + sText);
        }


        /// <summary>
        /// Logs a debug-2 message.
        /// </summary>
        /// <param name="sText">The debug-2 message.</param>
        public void LogDebug2(string sText)
        {
            System.Diagnostics.Debug.WriteLine("SyncDrive:LogDebug2->" + sText);
        }


        /// <summary>
        /// Gets or sets name of the logging pipe.
        /// </summary>
        /// <value>The name of the pipe.</value>
        public string PipeName
        {
            get
            {
                // This logger has no pipe. The getter always returns an empty name and the setter
                // discards the value.
                return "";
            }
            set
            {
            }
        }


        /// <summary>
        /// Periodics the flush, used to ensure the pipe is still allowed.
        /// </summary>
        /// <param name="stateinfo">unused</param>
        public void PeriodicFlush(object stateinfo)
        {
        }


        /// <summary>
        /// Gets or sets the flag used to control whether output goes to a file.
        /// </summary>
        /// <value><c>true</c> if [log to file]; otherwise, <c>false</c>.</value>
        public bool LogToFile
        {
            get
            {
                // The getter always reports false and assignments are ignored, because output only
                // goes to debug output.
                return false;
            }
            set
            {
            }
        }


        /// <summary>
        /// Gets or sets the flag used to control whether output goes to a pipe.
        /// </summary>
        /// <value><c>true</c> if [log to pipe]; otherwise, <c>false</c>.</value>
        public bool LogToPipe
        {
            get
            {
                // The getter always reports false and assignments are ignored. No pipe is ever
                // opened by this class.
                return false;
            }
            set
            {
            }
        }


        /// <summary>
        /// Gets or sets the current logging level.
        /// </summary>
        /// <value>The log level.</value>
        public int LogLevel
        {
            get
            {
                // The getter always reports level 0 and the setter ignores the value. The LogDebug
                // methods do no level filtering and always write.
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// The stack is taken from DefaultLogging.GetStack, so frame skipping follows that method's
        /// rules.
        /// </summary>
        public void LogStack(string sText)
        {
            LogDebug0(sText + " -> " + DefaultLogging.GetStack());
        }

        /// <summary>
        /// The component overloads only prefix "component - " and forward, so the output format
        /// matches the single-argument forms.
        /// </summary>
        public void LogFatal(string component, string sText)
        {
            LogFatal(component + " - " + sText);
        }

        public void LogFatal(string component, string sText, Exception e)
        {
            LogFatal(component + " - " + sText, e);
        }

        public void LogError(string component, string sText)
        {
            LogError(component + " - " + sText);
        }



        public void LogError(string component, string sText, Exception e)
        {
            LogError(component + " - " + sText, e);
        }


        public void LogWarning(string component, string sText)
        {
            LogWarning(component + " - " + sText);
        }


        public void LogInformation(string component, string sText)
        {
            LogInformation(component + " - " + sText);
        }


        public void LogDebug0(string component, string sText)
        {
            LogDebug0(component + " - " + sText);
        }


        public void LogDebug1(string component, string sText)
        {
            LogDebug1(component + " - " + sText);
        }


        public void LogDebug2(string component, string sText)
        {
            LogDebug2(component + " - " + sText);
        }

        public void LogStack(string component, string sText)
        {
            // This routes through the component overload, giving "component - text -> stack" at
            // Debug0.
            LogDebug0(component, sText + " -> " + DefaultLogging.GetStack());
        }

        #region IDisposable Members

        public void Dispose()
        {
            // There are no resources to release. The call only leaves a marker in debug output.
            LogDebug0("Logging disposed.");
        }

        #endregion
    }
}
