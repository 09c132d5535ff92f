using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    /// <summary>
    /// Title		: Database queue provider 
    /// Description	: Buffer for message queueing
    /// Versions	: SyncDriveWebServer 1.0.0
    /// </summary>
    public class DBQueueProvider : IDBQueueProvider, IDisposable
    {
        private Queue _bufferQueue;
        private AutoResetEvent _signalNewObject; 
        /// <summary>
        /// Static, so one lock serializes every instance: while any instance empties its buffer,
        /// AddToBuffer and IsBufferEmpty on all other instances wait.
        /// </summary>
        public static object _bufferLock = new object();

        private int _queueLimit = int.MaxValue;
        private int _dropMessages = 0;


        /// <summary>
        /// Constructor
        /// </summary>
        public DBQueueProvider()
        {
            init();
        }


        /// <summary>
        /// Constructor that accepts a name for the message loop. The name is not used.
        /// </summary>
        /// <param name="name">Identifier for the message Loop</param>       
        public DBQueueProvider(string name)
        {
            init();
        }

        /// <summary>
        /// Constructor that accepts a name for the message loop and its queue limit.
        /// </summary>
        /// <param name="name">Identifier for the message Loop</param>
        /// <param name="queueLimit">Maximum amount of messages the queue can hold. New messages beyond 
        /// this limit are dropped and an error is logged.</param>
        public DBQueueProvider(string name, int queueLimit)
        {
            _queueLimit = queueLimit;
            init();
        }

        /// <summary>
        /// Constructor that exposes the queue limit.
        /// </summary>
        /// <param name="queueLimit">Maximum amount of messages the queue can hold. New messages beyond 
        /// this limit are dropped and an error is logged.</param>
        public DBQueueProvider(int queueLimit)
        {
            _queueLimit = queueLimit;
            init();           
        }

        private void init()
        {
            // Checked only in debug builds; release builds accept any limit.
            Debug.Assert(_queueLimit > 0, "The MessageLoop's internal queue must have a positive queue limit!");        
            _bufferQueue = Queue.Synchronized(new Queue());       
            _signalNewObject = new AutoResetEvent(false);    
        }

        /// <summary>
        /// Returns true if there are no messages currently in the message loop.       
        /// </summary>
        public bool IsBufferEmpty()
        {
            bool isEmpty = true;
            lock (_bufferLock)
            {
                isEmpty = _bufferQueue.Count == 0;
            }
            return isEmpty;
        }

        /// <summary>
        /// Adds a new object to the message loop's buffer. 
        /// The object must supply a method with the signature as defined by the ExecuteMessage delegate.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="executionDelegate"> The method associated with this object used for processing the object. 
        /// It is method of delegate type ExecuteMessage </param>
        public void AddToBuffer(object obj, ExecuteMessage executionDelegate)
        {
            lock (_bufferLock)
            {
                try
                {
                    // Items are dropped once the count reaches the limit. With a limit of 3, the
                    // fourth item is dropped.
                    if (_bufferQueue.Count >= _queueLimit)
                    {
                        // Only send internal queue error if we haven't already
                        if (Interlocked.CompareExchange(ref this._dropMessages, 1, 0) == 0)
                        {
                            // The flag makes this log once per overflow run. The next accepted
                            // item resets it, so a later overflow logs again.
                            Log.LogError(string.Format("The MessageLoop  has reached its internal queue limit of {0} messages and has started dropping new messages.", _queueLimit));
                        }
                    }
                    else
                    {
                        // reset for next time
                        Interlocked.Exchange(ref this._dropMessages, 0);
                        _bufferQueue.Enqueue(new BufferElement(obj, executionDelegate));
                        _signalNewObject.Set();
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so the caller gets no sign that the item
                    // was not queued.
                    Log.LogError(string.Format("An exception occurred in MessageLoop.AddToBuffer: {0}", e));
                }
            }
        }        

        /// <summary>
        /// Adds a new object using the AddToBuffer method and then immediately processes this object by
        /// executing EmptyBuffer.
        /// </summary>        
        /// <param name="obj"></param>
        /// <param name="executionDelegate"> The method associated with this object used for processing the object. 
        /// It is method of delegate type ExecuteMessage </param>
        public void AddToBufferAndEmpty(object obj, ExecuteMessage executionDelegate)
        {
            AddToBuffer(obj, executionDelegate);
            // Runs even if the item was dropped, so earlier pending items are still processed.
            EmptyBuffer();
        }

        /// <summary>
        /// Starts processing all messages that have been added to the buffer. 
        /// </summary>
        public void EmptyBuffer()
        {
            // The lock is held while delegates run. A delegate that calls AddToBuffer on the same
            // thread re-enters the lock, and its item is processed in this same loop. Calls from
            // other threads wait until the queue is drained.
            lock (_bufferLock)
            {
                try
                {
                    while (_bufferQueue.Count > 0)
                    {
                        Log.LogDebug0("DBQueueProvider.EmptyBuffer: _bufferQueue.Count = " + _bufferQueue.Count);
                        (_bufferQueue.Dequeue() as BufferElement).Execute();
                    }
                }
                catch (Exception e)
                {
                    // If a delegate throws, its item is already dequeued and is not retried. Items
                    // behind it stay queued for the next EmptyBuffer call, and the exception
                    // reaches the caller.
                    Trace.WriteLine(string.Format("An exception occurred in MessageLoop.EmptyBuffer: {0}", e.Message));
                    throw;
                }
            }
        }

        private class BufferElement
        {
            private object innerObject;
            private ExecuteMessage executionDelegate;

            public BufferElement(object innerObject, ExecuteMessage executionDelegate)
            {
                this.innerObject = innerObject;
                this.executionDelegate = executionDelegate;
            
            }

            public void Execute()
            {
                executionDelegate(innerObject);
            
            }
        
        }

        private bool disposed = false;

        ~DBQueueProvider()
        {
            // The finalizer path leaves the event untouched, since managed objects may already be
            // finalized.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose the managed resources here
                    try
                    {
                        // Only sets the event; pending items are neither processed nor cleared.
                        _signalNewObject.Set();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(string.Format("An exception occurred in MessageLoop.AddToBuffer: {0}", e.Message));
                        throw;
                    }                   
                }               
                this.disposed = true;
            } 
        }
    }
}
