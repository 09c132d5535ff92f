/*
 * Adapts the usage callback interface to the shared minifilter comms manager on DomainDirector.
 * Each member here forwards straight to the matching member there, so all reads and writes reach
 * that shared object and this class holds no state of its own.
 */
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class MiniFilterUsageCallback : IUsageCallback
    {
        public void LocalUsageChanged()
        {
            DomainDirector.MinifilterCommsManager.LocalUsageChanged();
        }

        public bool IsVaultStorageLimitReached
        {
            get { return DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached; }
            set { DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached = value; }
        }

        public bool IsUsageLevelExceeded(long length)
        {
            return DomainDirector.MinifilterCommsManager.IsUsageLevelExceeded(length);
        }

        public Usage Usage
        {
            get
            {
                return DomainDirector.MinifilterCommsManager.Usage;
            }
            set
            {
                DomainDirector.MinifilterCommsManager.Usage = value;
            }
        }

    }
}
