using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// A folder chosen for backup is larger than the free space in the cloud, so it is not backed
    /// up.
    /// </summary>
    public class BackupOfTooLargeFolderDisallowedFeatureEvent : FeatureEventBase
    {
        public BackupOfTooLargeFolderDisallowedFeatureEvent(IFeatureManager manager, string folder, long directorySize, long cloudFreeSpace)
            : base(manager)
        {
            DirectorySize = directorySize;
            CloudFreeSpace = cloudFreeSpace;
            Summary = "Backup of too large folder disallowed";
            Detail = folder + ": " + directorySize + " bytes, " + cloudFreeSpace + " bytes free";
        }

        public long DirectorySize { get; private set; }
        public long CloudFreeSpace { get; private set; }
    }
}
