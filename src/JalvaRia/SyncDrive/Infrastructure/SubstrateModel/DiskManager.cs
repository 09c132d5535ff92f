using System;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel {
    /// <summary>
    /// Shared constants for the infrastructure layer.
    /// </summary>
    public class InfrastructureConstants {
        /// <summary>
        /// The maximum path length. We determined that the max path length impacts very few users
        /// and restricting it to 512 means we are NOT dependent on specific win APIs
        /// to attempt to get removable drive dos names and use that. This allows us to support
        /// vDrive access via the O/S file walk.
        /// </summary>
        public const int MaxPathLength = 512;
        /// <summary>
        /// Prefix in the form returned by QueryDosDevice for device paths, kept as a verbatim
        /// string so the backslashes are literal.
        /// </summary>
        public static string QueryDosDevicePreamble = @"\??\";
    }

    /// <summary>
    /// DiskManager class implements the IFeatureManager interface. It manages the events
    /// related to disk manager feature.
    /// </summary>
    public class DiskManager : IFeatureManager, IDisposable {
        /// <summary>
        /// The drive folder
        /// </summary>
        public string DriveFolderUnderAppData {
            // Only set through CreateVDrive, so it stays null until that has been called.
            get;
            private set;
        }

        /// <summary>
        /// returns the title
        /// </summary>
        public string Title {
            get {
                return "DiskManager";
            }
        }

        /// <summary>
        /// Implements the Initialize method of the IFeatureManager. 
        /// This method mainly acts as a seperation to differentiate between the constructor and
        /// the initialisation of the variables.
        /// </summary>
        /// <param name="observer">
        /// The abstract message publisher, that multiple observers subscribe to. On receipt of 
        /// a message, the message publisher publishes a message to all subscribed observers.
        /// </param>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer) {
        }

        /// <summary>
        /// Implements the StatusQuery method of the IFeatureManager.
        /// </summary>
        /// <param name="writer">The StreamWriter where the status is written.</param>
        public void StatusQuery(TextWriter writer) {
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose() {
        }

        /// <summary>
        /// Sets the drive folder and creates it if it does not exist
        /// </summary>
        /// <param name="path"></param>
        public void CreateVDrive(string path) {
            // The property is assigned before the folder is checked, so it holds the path even if
            // Create then throws.
            DriveFolderUnderAppData = path;

            var driveFolder = new DirectoryInfo(DriveFolderUnderAppData);
            // Create does nothing for a folder that already exists, so this check only skips an
            // extra call; an existing folder is left as it is.
            if (!driveFolder.Exists) {
                driveFolder.Create();
            }
        }

        /// <summary>
        /// Removes the partial download.
        /// </summary>
        /// <param name="pathTofile">The path tofile.</param>
        public void RemovePartialDownload(string pathTofile) {
            // Null or empty paths are skipped. File.Delete raises no error when the file is
            // absent, but a bad path or a locked file will still throw.
            if (!string.IsNullOrEmpty(pathTofile)) {
                File.Delete(pathTofile);
            }
        }
    }
}
