/*
 * Builds the domain layer's eight feature managers once and exposes them both as instance
 * properties and as static shortcuts. One lazily created director holds the managers. Each static
 * property goes through GetCurrent, so the first read of any shortcut constructs the director and
 * all eight managers, which share the common.Log.Logging instance.
 */
using common = JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class DomainDirector : common.LayerDirectorBase
    {
        /// <summary>
        /// Shared instance behind GetCurrent and every static shortcut; null until the first call.
        /// </summary>
        private static DomainDirector _current;

        /// <summary>
        /// Setters are public, so replacing an instance here changes what the matching static
        /// shortcut returns, while the object already added to FeatureManagers stays registered.
        /// </summary>
        public ProviderManager ProviderManagerInstance { get; set; }
        public MinifilterCommsManager MinifilterCommsManagerInstance { get; set; }
        public BackupManager BackupManagerInstance { get; set; }
        public ExplorerCommsManager ExplorerCommsManagerInstance { get; set; }
        public WatchedFoldersCollection WatchedFoldersCollectionInstance { get; set; }
        public MappedDriveManager MappedDriveManagerInstance { get; set; }
        public NetworkAccessManager NetworkManagerInstance { get; set; }
        public SyncDriveEngine SyncDriveEngineInstance { get; set; }

        public override string Title
        {
            get { return "DomainDirector"; }
        }

        /// <summary>
        /// Each manager gets the same logging object and is appended to the base class's
        /// FeatureManagers right after construction, so their order there follows the order of the
        /// statements below.
        /// </summary>
        public DomainDirector(common.ILogging logging)
        {
            this.ProviderManagerInstance = new ProviderManager(logging);
            FeatureManagers.Add(this.ProviderManagerInstance);

            this.MinifilterCommsManagerInstance = new MinifilterCommsManager(logging);
            FeatureManagers.Add(this.MinifilterCommsManagerInstance);

            this.BackupManagerInstance = new BackupManager(logging);
            FeatureManagers.Add(this.BackupManagerInstance);

            this.ExplorerCommsManagerInstance = new ExplorerCommsManager(logging);
            FeatureManagers.Add(this.ExplorerCommsManagerInstance);

            this.WatchedFoldersCollectionInstance = new WatchedFoldersCollection(logging);
            FeatureManagers.Add(this.WatchedFoldersCollectionInstance);

            this.MappedDriveManagerInstance = new MappedDriveManager(logging);
            FeatureManagers.Add(this.MappedDriveManagerInstance);

            this.NetworkManagerInstance = new NetworkAccessManager(logging);
            FeatureManagers.Add(this.NetworkManagerInstance);

            this.SyncDriveEngineInstance = new SyncDriveEngine(logging);
            FeatureManagers.Add(this.SyncDriveEngineInstance);
        }

        public static DomainDirector GetCurrent()
        {
            // The null-coalescing assignment constructs the director only while _current is null
            // and otherwise returns the stored one, so repeated calls yield the same object.
            return _current = _current ?? new DomainDirector(common.Log.Logging);
        }

        /// <summary>
        /// Like every shortcut below, reading this property may construct the whole director on
        /// first use.
        /// </summary>
        public static ProviderManager ProviderManager
        {
            get { return GetCurrent().ProviderManagerInstance; }
        }

        public static MinifilterCommsManager MinifilterCommsManager
        {
            get { return GetCurrent().MinifilterCommsManagerInstance; }
        }

        public static BackupManager BackupManager
        {
            get { return GetCurrent().BackupManagerInstance; }
        }

        public static ExplorerCommsManager ExplorerCommsManager
        {
            get { return GetCurrent().ExplorerCommsManagerInstance; }
        }

        public static WatchedFoldersCollection WatchedFoldersCollection
        {
            get { return GetCurrent().WatchedFoldersCollectionInstance; }
        }

        public static MappedDriveManager MappedDriveManager
        {
            get { return GetCurrent().MappedDriveManagerInstance; }
        }

        public static NetworkAccessManager NetworkAccessManager
        {
            get { return GetCurrent().NetworkManagerInstance; }
        }

        public static SyncDriveEngine SyncDriveEngine
        {
            get { return GetCurrent().SyncDriveEngineInstance; }
        }
    }
}
