using System;
using System.IO;
using System.Reflection;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Writes a report of an exception that ended the program into the program's folder.
    /// </summary>
    public class CrashReportManager : IFeatureManager, IDisposable
    {
        public string Title
        {
            get { return "CrashReportManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
        }

        public void CreateCrashReport(Exception e)
        {
            try
            {
                string report = PathManager.GetFolderRootPath() + DomainConstants.CrashReport;
                Assembly entry = Assembly.GetEntryAssembly();
                using (StreamWriter writer = new StreamWriter(report, true))
                {
                    writer.WriteLine("Crash report " + DateTime.Now.ToString("o"));
                    writer.WriteLine("Version: " + (entry == null ? "??" : entry.GetName().Version.ToString()));
                    writer.WriteLine("OS: " + Environment.OSVersion);
                    writer.WriteLine(e.ToString());
                    writer.WriteLine();
                }
                Log.LogInformation("Crash report written to " + report);
            }
            catch (Exception ex)
            {
                Log.LogError("Could not write the crash report", ex);
            }
        }
    }
}
