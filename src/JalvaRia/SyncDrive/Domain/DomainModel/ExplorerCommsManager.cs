/*
 * Serves pipe connections from the shellext on a low-priority background thread, decodes each
 * UTF-16 JSON message into a PipeMessage and pushes it to the subscribers of IncomingMessages;
 * PipeMessages given to OutgoingMessages are written back on the same stream. Initialize must run
 * first because it creates the thread, Activate then subscribes the processor and logger and
 * starts it, and Dispose ends it. The listener thread and the callers share _pipeStream and the
 * IsServerFinished and IsConnectionFinished flags; the flags decide both when the loops stop and
 * whether notifications reach subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using JalvaRia.Common;

using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Runtime.CompilerServices;


namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class ExplorerCommsManager : IFeatureManager, IDisposable
    {
        /// <summary>
        /// Sized so the 400 bytes of one read, at two bytes per UTF-16 char, fit in the char
        /// buffer.
        /// </summary>
        private const int MaxCharBufferLen = 200;

        private readonly NestedIncomingMessageObservable _nestedIncomingMessageObservable;
        private readonly NestedOutgoingMessageObserver _nestedOutgoingMessageObserver;

        /// <summary>
        /// Replaced with a fresh stream for every connection by the listener thread, so SendMessage
        /// writes to whichever connection is current.
        /// </summary>
        internal Stream _pipeStream;
        private Thread _pipeThread;

        private IDisposable _explorerCommsProcessor;
        private IDisposable _pipeLoggerSubscription;

        private readonly ILogging Logging;
       public bool IsServerFinished { get; private set; }
        public bool IsConnectionFinished { get; private set; }

        public UInt32 MaxConcurrentConnections { get; set; }
        public IPipeFactory PipeFactory { get; set; }
        public IObservable<PipeMessage> IncomingMessages { get; private set; }
        public IObserver<PipeMessage> OutgoingMessages { get; private set; }

        
        public ExplorerCommsManager(ILogging logging)
        {
            Logging = logging;
            _nestedIncomingMessageObservable = new NestedIncomingMessageObservable(this);
            IncomingMessages = _nestedIncomingMessageObservable;
            _nestedOutgoingMessageObserver = new NestedOutgoingMessageObserver(this);
            OutgoingMessages = _nestedOutgoingMessageObserver;
        }

        #region IFeatureManager
        public string Title
        {
            get { return "ExplorerCommsManager"; }
        }
        
        /// <summary>
        /// Starts with IsConnectionFinished true, so incoming notifications are dropped until the
        /// listener thread accepts a connection; the thread is built here but not started.
        /// </summary>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            IsConnectionFinished = true;
            IsServerFinished = false;

            _pipeThread = new Thread(PipeListenerThreadProc);
            _pipeThread.Priority = ThreadPriority.Lowest;
            _pipeThread.Name = "PipeServer thread";
            _pipeThread.IsBackground = true;
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Subscriptions are released first; setting IsServerFinished before closing the stream
        /// stops the listener loop from opening another connection once the blocked read ends.
        /// </summary>
        public void Dispose()
        {
            Log.LogDebug0("ExplorerCommsManager.Dispose");

            if (_explorerCommsProcessor != null)
                _explorerCommsProcessor.Dispose();

            if (_pipeLoggerSubscription != null)
                _pipeLoggerSubscription.Dispose();

            IsServerFinished = true;
            if(_pipeStream != null)
            {
                Log.LogDebug0("ExplorerCommsManager: Closing pipe stream");
                _pipeStream.Close();
                _pipeThread.Abort();
            }
        }
        #endregion

        /// <summary>
        /// Activate can succeed only once per Initialize, because Thread.Start throws on a thread
        /// that has already started. The subscriptions are made before the thread starts, so the
        /// first message from the shellext reaches both of them.
        /// </summary>
        public void Activate(UInt32 maxConcurrentConnections, IPipeFactory pipeFactory)
        {
            if (pipeFactory == null)
                throw new ArgumentNullException("pipeFactory");

            _explorerCommsProcessor = DomainDirector.ExplorerCommsManager.IncomingMessages.Subscribe(new ExplorerCommsProcessor(DomainDirector.ExplorerCommsManager, DomainDirector.BackupManager, DomainDirector.ProviderManager.Queue, Log.Logging));
            _pipeLoggerSubscription = DomainDirector.ExplorerCommsManager.IncomingMessages.Subscribe(new PipeLogger(DomainDirector.ExplorerCommsManager, Log.Logging));
            PipeFactory = pipeFactory;
            MaxConcurrentConnections = maxConcurrentConnections;
            _pipeThread.Start(this);
        }

        /// <summary>
        /// Each pass creates a stream, blocks until the shellext connects, and serves that one
        /// connection until it ends. An exception from any step is logged and sent to subscribers,
        /// then the loop moves on to a new connection unless the server has finished.
        /// </summary>
        public void PipeListenerThreadProc(Object pipeServerObj)
        {
            ExplorerCommsManager pipeServer = (ExplorerCommsManager)pipeServerObj;

            do
            {
                try
                {
                    IsConnectionFinished = false;
                    _pipeStream = PipeFactory.Create();
                    Log.LogDebug0("PipeListenerThreadProc: Waiting for Pipe connection from shellext");
                    PipeFactory.WaitForConnection(_pipeStream);
                    Log.LogDebug0("PipeListenerThreadProc: Pipe connection from shellext established");

                    HandlePipeMessageStream();

                    Log.LogDebug0("PipeListenerThreadProc: Closing pipe stream");
                    _pipeStream.Close();
                    Log.LogDebug0("PipeListenerThreadProc: Pipe connection from shellext closed");

                }
                catch (Exception ex)
                {
                    Log.LogError("PipeListenerThreadProc exception: ", ex);
                    _nestedIncomingMessageObservable.Error(ex);
                }
            }
            while (!IsServerFinished);

            // Completed only notifies when IsConnectionFinished is false, so after a connection
            // ends normally this call reaches no subscriber.
            _nestedIncomingMessageObservable.Completed();
        }


        /// <summary>
        /// A single decoder is kept across reads so that a char split between two reads is finished
        /// by the next read. It is reset after each whole message, so no partial bytes carry over
        /// into the next message.
        /// </summary>
        internal void HandlePipeMessageStream()
        {
            // Little-endian, with byte order mark handling and throwOnInvalidBytes set, so
            // malformed bytes throw and end the connection through the listener's catch.
            UnicodeEncoding encoding = new UnicodeEncoding(false, true, true);
            Decoder decoder = encoding.GetDecoder();
            byte[] buffer = new byte[400];
            char[] charBuffer = new char[MaxCharBufferLen];

            Int32 bytesRead;
            do
            {
                StringBuilder sb = new StringBuilder();

                do
                {
                    bytesRead = _pipeStream.Read(buffer, 0, buffer.Length);

                    // A zero-byte read means the peer has closed; setting the flag ends both loops
                    // and suppresses any partial message in sb.
                    if (bytesRead == 0)
                    {
                        IsConnectionFinished = true;
                    }
                    else
                    {
                        Int32 charsTransferred;
                        charsTransferred = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0);

                        sb.Append(charBuffer, 0, charsTransferred);
                    }
                }
                while (!PipeFactory.IsMessageComplete(_pipeStream) && !IsConnectionFinished);
                
                if (!IsConnectionFinished)
                {
                    decoder.Reset();

                    // A body shorter than four chars, such as "{}" with length 2, is rejected
                    // before JSON parsing.
                    if (sb.Length < 4)
                        throw new Exception("Unexpected message length: " + sb.Length.ToString());

                    string message = sb.ToString();

                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    // Delivery is synchronous on the listener thread, so a slow subscriber delays
                    // reading the next message.
                    _nestedIncomingMessageObservable.Next(jss.Deserialize<PipeMessage>(message));

                }
            }
            while (bytesRead != 0 && !IsConnectionFinished);
        }


        internal void SendMessage(byte[] messageBytes)
        {
            _pipeStream.Write(messageBytes, 0, messageBytes.Length);
        }


        public class NestedIncomingMessageObservable : IObservable<PipeMessage>
        {
            readonly ExplorerCommsManager _parent;

            readonly Object _lockObj = new Object();
            
            /// <summary>
            /// Guarded by _lockObj; observers are called while the lock is held, so subscribing or
            /// unsubscribing from another thread waits until a notification finishes.
            /// </summary>
            List<ExplorerPipeSubscription<PipeMessage>> _subscriptions = new List<ExplorerPipeSubscription<PipeMessage>>();

            public NestedIncomingMessageObservable(ExplorerCommsManager parent)
            {
                _parent = parent;
            }

            public IDisposable Subscribe(IObserver<PipeMessage> observer)
            {
                ExplorerPipeSubscription<PipeMessage> nestedSubscription = new ExplorerPipeSubscription<PipeMessage>(this, observer);

                lock (_lockObj)
                {
                    _subscriptions.Add(nestedSubscription);
                }

                return nestedSubscription;
            }

            internal void Unsubscribe(ExplorerPipeSubscription<PipeMessage> subscription)
            {
                lock (_lockObj)
                {
                    _subscriptions.Remove(subscription);
                }
            }


            /// <summary>
            /// Completed, Error and Next all discard the call when the parent marks the connection
            /// finished.
            /// </summary>
            public void Completed()
            {
                if (!_parent.IsConnectionFinished)
                {
                    lock (_lockObj)
                    {
                        foreach (var subscription in _subscriptions)
                        {
                            subscription.Observer.OnCompleted();
                        }
                    }
                }
            }

            public void Error(Exception error)
            {
                if (!_parent.IsConnectionFinished)
                {
                    lock (_lockObj)
                    {
                        foreach (var subscription in _subscriptions)
                        {
                            subscription.Observer.OnError(error);
                        }
                    }
                }
            }

            public void Next(PipeMessage message)
            {
                if (!_parent.IsConnectionFinished)
                {
                    lock (_lockObj)
                    {
                        foreach (var subscription in _subscriptions)
                        {
                            subscription.Observer.OnNext(message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Completion or an error from the outgoing side marks the connection finished. This ends
        /// HandlePipeMessageStream after its current read and stops incoming notifications.
        /// </summary>
        public class NestedOutgoingMessageObserver : IObserver<PipeMessage>
        {
            readonly ExplorerCommsManager _parent;

            public NestedOutgoingMessageObserver(ExplorerCommsManager parent)
            {
                _parent = parent;
            }

            public void OnCompleted()
            {
                _parent.IsConnectionFinished = true;
            }

            public void OnError(Exception error)
            {
                _parent.IsConnectionFinished = true;
            }

            /// <summary>
            /// The write runs on the caller's thread against the current _pipeStream and blocks
            /// until the stream accepts the bytes.
            /// </summary>
            public void OnNext(PipeMessage t)
            {
                // Same UTF-16 little-endian byte order the reader decodes.
                _parent.SendMessage(t.ToPipeBytes());
            }
        }

    }

}
