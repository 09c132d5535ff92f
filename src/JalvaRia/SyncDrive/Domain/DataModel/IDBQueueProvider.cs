/*
 * Buffers objects, each paired with an ExecuteMessage callback; it is disposable, and can be
 * emptied on demand or checked for emptiness.
 */
using System;

namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public interface IDBQueueProvider:IDisposable
    {
        void AddToBuffer(object obj, ExecuteMessage executionDelegate);
        void AddToBufferAndEmpty(object obj, ExecuteMessage executionDelegate);
        void EmptyBuffer();
        bool IsBufferEmpty();        
    }
}
