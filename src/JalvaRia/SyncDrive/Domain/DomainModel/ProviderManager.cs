using System;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Holds the providers the domain works through: the database and its queue, the registry
    /// settings, the vault clients and the signed-in user.
    /// </summary>
    public class ProviderManager : IFeatureManager, IDisposable
    {
        public ProviderManager(ILogging logging)
        {
        }

        public string Title
        {
            get { return "ProviderManager"; }
        }

        public IDBProvider DB { get; private set; }
        public IDBQueueProvider Queue { get; private set; }
        public IRegistryProvider RegistryHandler { get; private set; }
        public IVaultProvider Vault { get; set; }
        public IVaultExtensionsProvider VaultExtensions { get; set; }
        public UserAuth UserAuth { get; set; }
        public string DBName { get; set; }

        /// <summary>
        /// True once the database is open.
        /// </summary>
        public bool IsInitialized { get; private set; }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
            if (DB != null)
                DB.Dispose();
        }

        /// <summary>
        /// Opens (or creates) the database at dbPath.
        /// </summary>
        public void Activate(IRegistryProvider registry, string dbPath, IDBQueueProvider queue, IDBProvider db)
        {
            RegistryHandler = registry;
            DBName = dbPath;
            Queue = queue;
            DB = db;
            IsInitialized = DB.Create();
            Log.LogInformation("Database " + DBName + (IsInitialized ? " opened" : " could not be opened"));
        }

        /// <summary>
        /// Starts again with an empty database.
        /// </summary>
        public void RecreateDB()
        {
            Log.LogInformation("Recreating the database " + DBName);
            DB.Dispose();
            File.Delete(DBName);
            IsInitialized = DB.Create();
        }

        /// <summary>
        /// Empties the database (a different user signed in).
        /// </summary>
        public void FlushDB()
        {
            DB.Flush();
        }

        public static string StatusToString(long status)
        {
            switch (status)
            {
                case DBConstants.SQLDB_STATUS_ERROR: return "Error";
                case DBConstants.SQLDB_STATUS_NONE: return "None";
                case DBConstants.SQLDB_STATUS_PENDING: return "Pending";
                case DBConstants.SQLDB_STATUS_PROGRESS: return "Progress";
                case DBConstants.SQLDB_STATUS_SYNCED: return "Synced";
                case DBConstants.SQLDB_STATUS_PAUSED: return "Paused";
                case DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY: return "PendingAssembly";
                default: return "Unknown (" + status + ")";
            }
        }
    }
}
