using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using JalvaRia.Common;
using System.Globalization;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// Handles the single-instance check and per-thread name and culture settings. The feature
    /// manager and dispose members do nothing.
    /// </summary>
    public class ThreadingManager : IFeatureManager, IDisposable
    {

        #region IFeatureManager Members

        /// <summary>
        /// Gets the name of the titl
        /// </summary>
        /// <value>
        /// The name of the on
        /// </value>
        public string Title
        {
            get { return "ThreadingManager"; }
        }

        /// <summary>
        /// Initializes the specified observable.
        /// </summary>
        /// <param name="observable">The observable.</param>
        /// <param name="observer">The observer.</param>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            
        }

        /// <summary>
        /// Status Queries the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void StatusQuery(TextWriter writer)
        {
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Subservient to ProcessAlreadyRunning
        /// </summary>
        public void ReleaseMutex() {
            // The field is cleared so a second call does not release again. A Mutex can only be
            // released by the thread that acquired it; it was acquired only if it was created here.
            if (null != _appRunningMutex && _appRunningMutexCreated) {
                _appRunningMutex.ReleaseMutex();
                _appRunningMutex = null;
            }
        }

        /// <summary>
        /// Looks to see if there is any instance of the Application currently running.
        /// This method uses a Mutex to determine the existence of such an application.  If
        /// there is, it kills that instance and returns control.  All other operations are aborted
        /// and the application then terminates
        /// </summary>
        /// <returns></returns>
        public bool ProcessAlreadyRunning()
        {
            bool mutexCreated = false;
            // initiallyOwned is true, so when this process creates the named mutex it holds it
            // until ReleaseMutex. mutexCreated is false when the name already exists.
            _appRunningMutex = new Mutex(true, "Jalvaria.SyncDrive.AppRunningMutex", out mutexCreated);
            _appRunningMutexCreated = mutexCreated;
            // Under Mono a named mutex is not shared between processes, so there a running instance
            // is also looked for among the processes before this process takes the owner's path.
            if (mutexCreated && (Environment.OSVersion.Platform != PlatformID.Unix || ProcessesOfThisProgram().Length == 1))
            {
                // This process is the new owner: other processes with the same name and the same
                // executable path are killed, and false is returned so this one continues.
                Process current = Process.GetCurrentProcess();
                Process[] processes = ProcessesOfThisProgram();
                foreach (Process process in processes)
                {
                    try
                    {
                        if ((process.Id != current.Id) && (process.MainModule.FileName == current.MainModule.FileName))
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                        // A process whose module cannot be read, such as another user's, is left.
                    }
                }
                return false;
            }
            else
            {
                // The mutex already exists: the result is true if another process runs the same
                // executable. Any failure reading a process is treated as one running.
                Process current = Process.GetCurrentProcess();
                Process[] processes = ProcessesOfThisProgram();
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.Id != current.Id)
                        {
                            try
                            {
                                if (process.MainModule.FileName == current.MainModule.FileName)
                                {
                                    Log.LogDebug0("ProcessAlreadyRunning returning TRUE.");
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.LogDebug0("ProcessAlreadyRunning: Exception reading module filename: " + e.Message);
                                Log.LogDebug0("ProcessAlreadyRunning: Assume the worst return true");
                                return true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogDebug0("ProcessAlreadyRunning: Exception reading Process ID: " + e.Message);
                        Log.LogDebug0("ProcessAlreadyRunning: Assume the worst return true");
                        return true;
                    }
                }


                // No matching process was found, so false is returned.
                return false;
            }

        }

        /// <summary>
        /// The processes running this program, this one included. Under Mono every managed
        /// program's process is named after the runtime, so there the program is found as the
        /// first argument of the runtime's command line, resolved against that process's working
        /// folder, in the processes of this user.
        /// </summary>
        private static Process[] ProcessesOfThisProgram()
        {
            Process current = Process.GetCurrentProcess();
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return Process.GetProcessesByName(current.ProcessName);
            string program = typeof(ThreadingManager).Assembly.Location;
            string user = UserOf("/proc/" + current.Id + "/");
            List<Process> found = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string proc = "/proc/" + process.Id + "/";
                    string[] args = File.ReadAllText(proc + "cmdline").Split('\0');
                    if (process.Id == current.Id || (args.Length > 1 && UserOf(proc) == user
                        && Path.GetFullPath(Path.Combine(WorkingFolderOf(proc), args[1])) == program))
                        found.Add(process);
                }
                catch (IOException)
                {
                    // The process ended meanwhile.
                }
            }
            return found.ToArray();
        }

        /// <summary>The real user id of a process, from its /proc folder.</summary>
        private static string UserOf(string proc)
        {
            return Array.Find(File.ReadAllLines(proc + "status"), line => line.StartsWith("Uid:")).Split('\t')[1];
        }

        /// <summary>The working folder of a process, the target of its /proc cwd link.</summary>
        private static string WorkingFolderOf(string proc)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(proc + "cwd", buffer, buffer.Length);
            if (length < 0)
                throw new IOException("cannot read " + proc + "cwd");
            return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Sets the name of the thread.
        /// </summary>
        /// <param name="threadName">Name of the thread.</param>
        public void SetThreadName(String threadName)
        {
            // Set this thread's name (for debugging).
            if (null == Thread.CurrentThread.Name)
            {
                Thread.CurrentThread.Name = threadName;
            }
        }

        public void SetCulture(String culture)
        {
            if (!string.IsNullOrEmpty(culture))
            {
                Log.LogDebug0("Setting Culture to: " + culture);
                // Only the UI culture changes; the formatting culture is left as it is. An unknown
                // culture name throws.
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);
            }
            else
            {
                Log.LogDebug0("Empty culture!");
            }
        }

        /// <summary>
        /// CreateThread
        /// 
        /// </summary>
        /// <returns>
        /// if null then the name of the thread could not be found / invalid.
        /// </returns>
        public Thread CreateThread()
        {
            // Always returns null.
            return null;               
        }

        Mutex _appRunningMutex = null;
        bool _appRunningMutexCreated = false;

    }
}
