/*
 * Holds shared constants: the repository name, the placeholder for an unassigned drive letter,
 * buffer and path sizes, a database backoff in milliseconds, a crash report file name, backup
 * event and pipe names, and a pending-file limit.
 */
#region Using directives
#endregion

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class DomainConstants
    {
        public const string VDRIVE_REPO_NAME = "V-Drive";

        /// <summary>
        /// MappedDriveManager keeps this as DriveLetter while no drive is mapped, and UnMapDrive
        /// skips its unmapping steps when it sees it.
        /// </summary>
        public const char UnassignedDrive = '-';

        public const int DownloadBufferSize = 1024 * 1024;

        public const int DbBackoffTime = 15; //ms
        public const string CrashReport = "CrashReport.txt";

        public const string BackupEvent = "Jalvaria.SyncDrive.BackupEvent";
        public const string BackupPipe = "Jalvaria.SyncDrive.BackupPipe";
        public const uint MaxPendingFiles = 65536;

        public static int UsageUpdateInterval = 20;
        public static string QueryDosDevicePreamble = @"\??\";

        public const string VAULT_NO_SPACE_EXCEPTION_STR = "VaultNoSpaceException";

        /// <summary>
        /// Maximum path length in characters; MapDrive sizes its QueryDosDevice buffer with it.
        /// </summary>
        public const int MaxPathLength = 512;
    }
}
