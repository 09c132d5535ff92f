using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using JalvaRia.Common;
using JalvaRia.Common.Localisation;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Helpers the start and the UI share: product name, publisher root, the drive window and files
    /// given on the command line.
    /// </summary>
    public static class ApplicationUtilities
    {
        public static string AssemblyProduct
        {
            get
            {
                object[] attrs = ProgramAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                return attrs.Length > 0 ? ((AssemblyProductAttribute)attrs[0]).Product : "";
            }
        }

        /// <summary>
        /// The publisher entry of the string table this program's strings come from.
        /// </summary>
        public static string AssemblyPublisherRoot()
        {
            object[] attrs = ProgramAssembly.GetCustomAttributes(typeof(AssemblyPublisherRootAttribute), false);
            return attrs.Length > 0 ? ((AssemblyPublisherRootAttribute)attrs[0]).Root : "";
        }

        public static string FormatSizeAsBytes(ulong size)
        {
            return DataModelUtilities.FormatSize((long)size);
        }

        /// <summary>
        /// Opens the drive in the file browser.
        /// </summary>
        public static void ShowVDrive()
        {
            try
            {
                OpenWithShell(ApplicationDirector.PathManager.GetDrivePath());
            }
            catch (Exception e)
            {
                Log.LogError("Could not show the drive", e);
            }
        }

        /// <summary>
        /// Opens a folder or URL with the desktop's opener. Mono's shell execute gives up on these
        /// before it tries xdg-open, so on Unix the opener is started by name (the quotes keep a
        /// '#' in a URL).
        /// </summary>
        public static void OpenWithShell(string target)
        {
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            Process.Start(unix ? "xdg-open" : target, unix ? "\"" + target + "\"" : "");
        }

        /// <summary>
        /// Copies the files and folders given as arguments (dropped on the program) into the drive;
        /// other arguments are left to the command line.
        /// </summary>
        public static void DragAndDropFiles(string[] args)
        {
            // Before sign-in the running instance leaves them to ProcessCommandLinePostLogin.
            if (args == null || (ApplicationDirector.CommandLineManager.PostLogInProcessing && !DomainDirector.ProviderManager.IsInitialized))
                return;
            string drive = ApplicationDirector.PathManager.GetDrivePath();
            CommandLineManager commandLine = new CommandLineManager();
            commandLine.ParseCommandLine(args);
            foreach (string arg in commandLine.Files)
            {
                try
                {
                    if (File.Exists(arg))
                    {
                        File.Copy(arg, Path.Combine(drive, Path.GetFileName(arg)), true);
                    }
                    else if (Directory.Exists(arg))
                    {
                        CopyFolder(new DirectoryInfo(arg), Path.Combine(drive, new DirectoryInfo(arg).Name));
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Could not copy " + arg + " to the drive", e);
                }
            }
        }

        private static void CopyFolder(DirectoryInfo source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target, file.Name), true);
            foreach (DirectoryInfo folder in source.GetDirectories())
                CopyFolder(folder, Path.Combine(target, folder.Name));
        }

        private static Assembly ProgramAssembly
        {
            get { return typeof(ApplicationUtilities).Assembly; }
        }
    }
}
