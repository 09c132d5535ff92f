// Stand-in for the application update installer: it installs nothing, it only records that it
// was run by appending a line to installer-ran.txt beside itself. SyncDrive saves it as
// SDAPPUP.exe and starts it with Process.Start, which under Mono runs a .NET .exe with mono.
using System;
using System.IO;

namespace UpdateInstaller
{
    /// <summary>
    /// The installer SyncDrive downloads and starts when the user accepts an update.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string self = typeof(Program).Assembly.Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "installer-ran.txt"),
                DateTime.Now.ToString("s") + " " + self + Environment.NewLine);
        }
    }
}
