using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging
{
    /// <summary>
    /// Default logging class.
    ///     
    /// instantiate this class to create an object that implements the ILogging interface
    /// using a log file and the Pipe Service as the output
    /// </summary>
    public class DefaultLogging : ILogging
    {
        #region Fields (7) 

        /// <summary>
        /// This is the pipe name shared with the log server side. Both ends must agree on it.
        /// </summary>
        public const string PIPE_NAME = "SDC";
        /// <summary>
        /// The roll-over threshold is 1 MiB (1048576 bytes). The size is checked before a write, so
        /// a file can grow past it by one entry.
        /// </summary>
        public const long MAX_FILE_SIZE = 1048576;
        public const string DEFAULT_COMPONENT = "SyncDrive";
        /// <summary>
        /// The pipe logger stays null until PipeName is set, and every pipe path checks it for
        /// null.
        /// </summary>
        protected PipeLogger _pipeLogger;  // Object used to communicate with pipeline server;

        /// <summary>
        /// This one mutex serialises file writes, pipe writes and the periodic flush, so the
        /// unsynchronised PipeLogger is only touched under it.
        /// </summary>
        private Mutex _mutex;
        private Timer _timer;
        private bool _LogToFile;
        private bool _LogToPipe;
        private int _LogLevel;
        private FileStream _File;
        private StreamWriter _Stream;
        private Thread _periodicFlushThread;

        #endregion Fields 

        #region Properties (6) 
        /// <summary>
        /// Initializes a new instance that logs to the given file.
        /// </summary>
        /// <param name="path">The path.</param>
        public DefaultLogging(string path)
        {
            _periodicFlushThread = null;
            LogPath = path;
            _mutex = new Mutex();
            // A due time of 0 fires the first flush at once, then every 5000 ms. File logging is
            // on by default and pipe logging is off until LogToPipe is set.
            _timer = new Timer(new TimerCallback(PeriodicFlush), null, 0, 5000);
            LogToFile = true;
        }


        /// <summary>
        /// Periodics the flush.
        /// </summary>
        /// <param name="stateinfo">unused.</param>
        public void PeriodicFlush(object stateinfo)
        {
            try
            {
                _periodicFlushThread = Thread.CurrentThread;
                // Waiting at most 1 s lets a busy logger make the timer tick skip rather than pile
                // up threadpool callbacks.
                if (_mutex.WaitOne(1000))
                {
                    try
                    {
                        if (_pipeLogger != null)
                        {
                            // This reconnects with the stored name and server, so buffered events
                            // drain once the log server comes back.
                            if (_pipeLogger.Connect(_pipeLogger.Name, _pipeLogger.Server))
                            {
                                _pipeLogger.Flush();
                            }
                        }
                    }
                    finally
                    {
                        // Released even if Connect or Flush throws; the catch below swallows it.
                        _mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Gets or sets name of the logging pipe.
        /// </summary>
        /// <value>The name of the pipe.</value>
        public string PipeName
        {
            get
            {
                if (_pipeLogger == null)
                {
                    return "";
                }
                return _pipeLogger.Name;
            }
            set
            {
                if (_pipeLogger != null)
                {
                    // The old connection is closed before it is replaced. The new logger starts
                    // with an empty queue, so events buffered in the old one are dropped.
                    _pipeLogger.Disconnect();
                }

                _pipeLogger = new PipeLogger();
                // "." targets the local machine. A failed connect is not an error, because events
                // are buffered until the timer reconnects.
                _pipeLogger.Connect(value, ".");
            }
        }


        /// <summary>
        /// Gets or sets the flag used to control whether output goes to a file.
        /// </summary>
        /// <value><c>true</c> if [log to file]; otherwise, <c>false</c>.</value>
        /// <returns>true is logging to file, false if not</returns>
        public bool LogToFile
        {
            get
            {
                return _LogToFile;
            }
            set
            {
                _LogToFile = value;
            }
        }


        /// <summary>
        /// Gets the path of the log file.
        /// </summary>
        /// <value>The log path.</value>
        public string LogPath { get; private set; }


        /// <summary>
        /// Gets or sets the flag used to control whether output goes to a pipe.
        /// </summary>
        /// <value><c>true</c> if [log to pipe]; otherwise, <c>false</c>.</value>
        /// <returns>true is logging to a pipe, false otherwise</returns>
        public bool LogToPipe
        {
            get
            {
                return _LogToPipe;
            }
            set
            {
                _LogToPipe = value;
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
                return _LogLevel;
            }
            set
            {
                _LogLevel = value;
            }
        }

        public void LogStack(string sText)
        {
            LogDebug0(sText + " -> " + GetStack());
        }

        public void LogFatal(string component, string sText)
        {
            // Fatal has no severity of its own and is logged at error level.
            LogEvent(Severity.LOG_SEVERITY_ERROR, component, sText);
        }

        public void LogFatal(string component, string sText, Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, component, sText + "Exception:[" + ExceptionToString(e) + "]");
        }

        public void LogError(string component, string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, component, sText);
        }



        public void LogError(string component, string sText, Exception e)
        {
            // Exceptions are written as three separate events so the marker lines bracket the
            // detail in the log. Another thread can interleave its own events between them.
            LogEvent(Severity.LOG_SEVERITY_ERROR, component, "\n>> Exception Stack:");
            LogEvent(Severity.LOG_SEVERITY_ERROR, component, sText + ExceptionToString(e));
            LogEvent(Severity.LOG_SEVERITY_ERROR, component, "\n>> End Exception Stack\n");
        }


        public void LogWarning(string component, string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_WARNING, component, sText);
        }


        public void LogInformation(string component, string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_INFO, component, sText);
        }


        public void LogDebug0(string component, string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG, component, sText);
        }


        public void LogDebug1(string component, string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG1, component, sText);
        }


        public void LogDebug2(string component, string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG2, component, sText);
        }

        /// <summary>
        /// Return the current stack, called by LogDetails. This function will generally return the level
        /// one level up - as we don't need to know that we're in the logging function. Stack skipping
        /// can be controlled in the procedure.
        /// </summary>
        /// <returns>string of the stack </returns>
        public static string GetStack()
        {
            //construct the stack trace based upon the invoking functions
            StringBuilder stack = new StringBuilder();
            // This trace captures file and line info and supplies the frames. The second trace is
            // only used for the frame count.
            StackTrace currentExecution = new StackTrace(true);
            var frames = new StackTrace().GetFrames(); // get method calls (frames)
            if (frames != null)
            {
                int c = frames.Length;
                // Starting at 2 skips GetStack itself and its direct caller. Example: called from
                // LogStack, output begins at LogStack's caller.
                for (int index = 2; index < frames.Length; index++)
                {
                    // get rest of the frames 
                    // we can skip the first two because they are 1. the log details function and 2. the local functrion
                    // that calls the logdetails function
                    var frame = currentExecution.GetFrame(index);

                    // write method info 
                    stack.Append(ParseFrame(frame));
                }
            }

            return stack.ToString();
        }


        /// <summary>
        /// Parses the frame for later output to the log.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <returns>String containing the output</returns>
        private static string ParseFrame(StackFrame frame)
        {
            var strings = new StringBuilder();
            if (frame != null)
            {
                MethodBase method = frame.GetMethod();

                string n = frame.GetFileName();
                // File and line are only present when debug symbols are available. Otherwise only
                // the method name and parameters are printed.
                if (!string.IsNullOrEmpty(n))
                {
                    FileInfo fi = new FileInfo(n);
                    strings.Append(fi.Name);
                    strings.Append(",");
                    strings.Append(frame.GetFileLineNumber());
                    strings.Append(" ");
                }

                // get method name
                strings.Append(method.Name);

                // get method parameters
                ParameterInfo[] param = method.GetParameters();
                // Each parameter is rendered as "[name:Type]"; types use the short name without
                // the namespace.
                if (param.Length > 0)
                {
                    strings.Append(" parameters [");
                    foreach (ParameterInfo p in param)
                    {
                        strings.Append(" [");
                        strings.Append(p.Name);
                        strings.Append(":");
                        strings.Append(p.ParameterType.Name);
                        strings.Append("] ");
                    }
                    strings.Append("]");
                }
            }
            return strings.ToString();
        }

        public void LogStack(string component, string sText)
        {
            LogDebug0(component, sText + " Stack -> " + GetStack());
        }

        #endregion Properties 

        #region Event Handling (10) 

        public void LogFatal(string sText)
        {
            // All single-argument overloads use DEFAULT_COMPONENT as the component name.
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, sText);
        }


        public void LogFatal(string sText, Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, sText + "Exception:[" + ExceptionToString(e) + "]");
        }


        public void LogFatal(Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, ExceptionToString(e));
        }


        public void LogError(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, sText);
        }


        public void LogError(string sText, Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT,"\n>> Exception Stack:");
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, sText + ExceptionToString(e));
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, "\n>> End Exception Stack\n");
        }


        public void LogError(Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, DEFAULT_COMPONENT, ExceptionToString(e));
        }

        // Exception Walker
        internal string ExceptionToString(Exception e)
        {
            return WalkException(e);
        }

        /// <summary>
        /// Inner exceptions are appended recursively, outermost first, so the chain prints in
        /// nesting order.
        /// </summary>
        internal string WalkException(Exception ex)
        {
            StringBuilder message = new StringBuilder();

            message.Append("\n Message: " + ex.Message);
            message.Append("\n Source: " + ex.Source);
            message.Append("\n StackTrace: " + ex.StackTrace);

            if (ex.InnerException != null)
            {
                message.Append(WalkException(ex.InnerException));
            }

            return message.ToString();
        }

        public void LogWarning(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_WARNING, DEFAULT_COMPONENT, sText);
        }


        public void LogInformation(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_INFO, DEFAULT_COMPONENT, sText);
        }


        public void LogDebug0(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG, DEFAULT_COMPONENT, sText);
        }


        public void LogDebug1(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG1, DEFAULT_COMPONENT, sText);
        }


        public void LogDebug2(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG2, DEFAULT_COMPONENT, sText);
        }

        /// <summary>
        /// Points the log path at a new numbered file in the same directory.
        /// </summary>
        internal void RollOver()
        {
            // This builds dir, separator, base + count of files with the same extension + extension.
            // Example: log.txt in a folder holding 3 .txt files becomes log3.txt.
            StringBuilder file = new StringBuilder();
            FileInfo fileInfo = new FileInfo(LogPath);
            file.Append(fileInfo.Directory.FullName);
            file.Append(Path.DirectorySeparatorChar);

            int lastIndex = fileInfo.Name.LastIndexOf(".");
            // A name with no dot, or only a leading dot, leaves LogPath unchanged.
            if (lastIndex > 0)
            {
                string fileName = fileInfo.Name.Substring(0, lastIndex);
                file.Append(fileName);
                file.Append(fileInfo.Directory.GetFiles("*" + fileInfo.Extension).Length);
                file.Append(fileInfo.Extension);
                LogPath = file.ToString();
            }

        }


        /// <summary>
        /// Performs the actual output of logging information to a file.
        /// </summary>
        /// <param name="eSeverity">The severity.</param>
        /// <param name="component">The component.</param>
        /// <param name="sText">The textual output.</param>
        protected void LogEventToFile(Severity eSeverity, string component, string sText)
        {
            bool fRollOver = false;
            // Ensure there is no large backlog of logging output
            try
            {
                if (_File != null)
                {
                    // On size overflow the writer and file are closed, LogPath moves on to a new
                    // numbered file, and the next block opens it in append mode.
                    if (_File.Length > MAX_FILE_SIZE)
                    {
                        fRollOver = true;
                        _Stream.Flush();
                        _Stream.Close();
                        _File.Close();
                        _File = null;
                        RollOver();
                    }
                }
            }
            catch (Exception)
            {
            }

            // Open the output file if required
            if (_File == null)
            {
                try
                {
                    // FileShare.ReadWrite lets other processes read or tail the file while it is
                    // held open for append.
                    _File = System.IO.File.Open(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _Stream = new StreamWriter(_File);
                    if (fRollOver)
                    {
                        // The "(truncated)" header marks the file opened after the size limit
                        // was crossed.
                        _Stream.WriteLine(DateTime.Now + "\tLogging commencing (truncated)");
                    }
                    else
                    {
                        _Stream.WriteLine(DateTime.Now + "\tLogging commencing");
                    }
                }
                catch (Exception)
                {
                }
            }

            // Output the log information
            if (_File != null)
            {
                try
                {
                    if (_mutex.WaitOne())
                    {
                        _Stream.WriteLine(DateTime.Now + "\t" + eSeverity + "\t" + component + "\t" + sText);
                        // Flushing after every line keeps the file current if the process dies, at
                        // the cost of one write per entry.
                        _Stream.Flush();
                        _mutex.ReleaseMutex();
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // The release is attempted here for the case where the write threw after
                        // the mutex was taken. The nested catch absorbs the error raised if it was
                        // never acquired.
                        _mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Outputs the logging information.
        /// </summary>
        /// <param name="eSeverity">The severity.</param>
        /// <param name="component">The component.</param>
        /// <param name="sText">The output text.</param>
        public void LogEvent(Severity eSeverity, string component, string sText)
        {
            string thdName = "";

            if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
                thdName = Thread.CurrentThread.Name;
            else
                thdName = "SyncDriveThread";

            // The thread name prefix is added before filtering, so it also appears in pipe and
            // debug output.
            sText = thdName + ": " + sText;
            // Output the tracing/logging as appropriate
            if (((int)eSeverity >= LogLevel))
            {
                if (_LogToFile)
                {
                    // The size check, roll-over and reopen of the shared file run under the mutex
                    // too, so two threads never close or reopen it at once.
                    if (_mutex.WaitOne())
                    {
                        try
                        {
                            LogEventToFile(eSeverity, component, sText);
                        }
                        finally
                        {
                            _mutex.ReleaseMutex();
                        }
                    }
                }
                if (_LogToPipe)
                {
                    // make sure the pipe logger is valid
                    if (_pipeLogger != null)
                    {
                        // wait for the mutex
                        if (_mutex.WaitOne())
                        {
                            try
                            {
                                // write event to pipe
                                _pipeLogger.LogEvent(eSeverity, component, sText);
                            }
                            finally
                            {
                                // release mutex
                                _mutex.ReleaseMutex();
                            }
                        }
                    }
                }

                // Debug output is written for every event that passes the level filter, regardless
                // of the file and pipe flags.
                Debug.WriteLine(eSeverity + " " + sText);
            }
        }

        #endregion Event Handling 

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                // Disposing the pipe logger flushes any queued events first if still connected.
                if (_pipeLogger != null)
                    _pipeLogger.Dispose();
                if (_timer != null)
                    _timer.Dispose();
                if (_periodicFlushThread != null)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
