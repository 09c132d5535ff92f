using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// Process-wide holder for the infrastructure feature managers, reached through GetCurrent or
    /// the static properties.
    /// </summary>
    public class InfrastructureDirector : LayerDirectorBase
    {
        /// <summary>
        /// The singleton instance
        /// </summary>
        private static InfrastructureDirector _current = null;

        private ThreadingManager threadingManager = null;
        private DiskManager diskManager = null;
        private PersistenceManager persistenceManager = null;

        /// <summary>
        /// Gets the logical title
        /// </summary>
        /// <value>
        /// The logical title
        /// </value>
        public override string Title
        {
            get { return "InfrastructureDirector"; }
        }
        
        public ThreadingManager ThreadingManagerInstance { get => threadingManager; set => threadingManager = value; }
        public DiskManager DiskManagerInstance { get => diskManager; set => diskManager = value; }
        public PersistenceManager PersistenceManagerInstance { get => persistenceManager; set => persistenceManager = value; }

        /// <summary>
        /// Creates the three managers and registers them in FeatureManagers in this order:
        /// threading, disk, persistence.
        /// </summary>
        public InfrastructureDirector()
        {
            ThreadingManagerInstance = new ThreadingManager();
            this.FeatureManagers.Add(ThreadingManagerInstance);

            DiskManagerInstance = new DiskManager();
            this.FeatureManagers.Add(DiskManagerInstance);

            PersistenceManagerInstance = new PersistenceManager();
            this.FeatureManagers.Add(PersistenceManagerInstance);
        }

        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        /// <returns></returns>
        public static InfrastructureDirector GetCurrent()
        {
            // Created lazily on the first call; later calls return the same instance.
            if (null == _current)
                _current = new InfrastructureDirector();

            return _current;
        }

        /// <summary>
        /// Gets the Threading Manager
        /// </summary>
        /// <value>
        /// The Threading Manager
        /// </value>
        public static ThreadingManager ThreadingManager
        {
            // Each static accessor creates the director on first use, so reading it also builds
            // all three managers.
            get { return GetCurrent().ThreadingManagerInstance; }
        }

        /// <summary>
        /// Gets the disk manager
        /// </summary>
        /// <value>
        /// The disk manager
        /// </value>
        public static DiskManager DiskManager
        {
            get { return GetCurrent().DiskManagerInstance; }
        }

        /// <summary>
        /// Gets the persistence manager
        /// </summary>
        /// <value>
        /// The persistence manager
        /// </value>
        public static PersistenceManager PersistenceManager
        {
            get { return GetCurrent().PersistenceManagerInstance; }
        }
    }
}
