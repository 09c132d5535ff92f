/*
 * Callback receiving one queued object; IDBQueueProvider takes it alongside each buffered object.
 */
namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public delegate void ExecuteMessage(object obj);

}
