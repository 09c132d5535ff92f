using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using JalvaRia.Common;


namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging
{
    /// <summary>
    /// This provide the background logging writer which uses buffered event pipes connected to a
    /// separate logging processor. Used to avoid the disk latency typcially encountered during
    /// logging in many systems.
    /// </summary>
    public class PipeLogger : IDisposable
    {
        #region Properties (6)

        // Static sequence numbering
        protected int _iID;

        /// <summary>
        /// The queue of events waiting for the pipe. Oldest is first, and it is only touched under
        /// the owning logger's mutex.
        /// </summary>
        public List<CPipeLogEvent> _Events;
        public NamedPipeClientStream _oPipe;

        private bool _fConnected;

        protected int _iHighWatermark;

        // Pipe name, and high water mark for disconnection
        protected string _sName;

        protected string _sServer;

        /// <summary>
        /// Gets the pipe name.
        /// </summary>
        public string Name
        {
            get
            {
                return _sName;
            }
        }

        /// <summary>
        /// Gets the pipe server.
        /// </summary>
        public string Server
        {
            get
            {
                return _sServer;
            }
        }

        /// <summary>
        /// Gets or sets the high water mark.
        /// </summary>
        public int HighWatermark
        {
            get
            {
                return _iHighWatermark;
            }
            set
            {
                _iHighWatermark = value;
            }
        }

        /// <summary>
        /// Gets whether the pipe is connected
        /// </summary>
        public bool Connected
        {
            get
            {
                return _fConnected;
            }
        }

        /// <summary>
        /// Constructor - initializes the watermark and list of events
        /// </summary>
        public PipeLogger()
        {
            // The default watermark is 10.
            _iHighWatermark = 10;
            _Events = new List<CPipeLogEvent>();
        }

        #endregion Properties

        #region Methods (9)

        // Public Methods (9) 

        /// <summary>
        /// Attempts to flush out all of the events collected in the queue 
        /// to the pipe if it is available, if not then it is left in the queue
        /// </summary>
        /// <returns>The number of events written</returns>
        public int Flush()
        {
            int iCount = 0;

            try
            {
                while (_Events.Count > 0)
                {
                    // The head event is removed only after its write succeeds, so an IOException
                    // leaves it queued for the next attempt.
                    _oPipe.Write(_Events[0].Buffer, 0, _Events[0].Buffer.GetLength(0));
                    _Events.RemoveAt(0);
                    iCount = iCount + 1;
                }
            }
            catch (IOException e)
            {
                // Only IOException is caught here. Any other exception propagates to the caller.
                _fConnected = false;
                Debug.Print(e.Message);
            }

            return iCount;
        }

        /// <summary>
        /// Method used to log an event
        /// </summary>
        /// <param name="eSeverity">The severity (debug is common)</param>
        /// <param name="component">The component (the name to print out, generally the class/module)</param>
        /// <param name="sText">The text</param>
        public void LogEvent(Severity eSeverity, string component, string sText)
        {
            CPipeLogEvent oEvent;

            // Take the current sequence ID and increment it
            int iID = _iID;
            // The ID increment is not atomic and relies on the caller's mutex for unique sequence
            // numbers.
            _iID = _iID + 1;

            // Create a pipelog event and buffer it up, for writing thru below
            oEvent = new CPipeLogEvent(iID, component, eSeverity, sText);


            // Try an IO and on error just add it to the buffer so we can flush it in the background later
            try
            {
                // Write the output to the pipe
                if (Connect(_sName, _sServer))
                {
                    // The new event is sent before the backlog, so on reconnect it reaches the
                    // server ahead of older buffered events.
                    _oPipe.Write(oEvent.Buffer, 0, oEvent.Buffer.GetLength(0));
                    Flush();
                }
                else
                {
                    this.BufferEvent(oEvent);
                }
            }
            catch (IOException e)
            {
                Debug.WriteLine(e.ToString());
                _fConnected = false;
                this.BufferEvent(oEvent);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
                _fConnected = false;
                this.BufferEvent(oEvent);
            }
        }

        /// <summary>
        /// Ensures an event log entry is on the list for flushing later
        /// </summary>
        /// <param name="oEvent">The event.</param>
        protected void BufferEvent(CPipeLogEvent oEvent)
        {
            // Make sure our queue isn't too big, in which case we drop the oldest entry and insert the LAST one
            if (_Events.Count > 1000)
            {
                _Events.RemoveAt(0);
            }
            _Events.Add(oEvent);
        }

        /// <summary>
        /// Attempts to connect the the log server via a named pipe
        /// </summary>
        /// <param name="sName">The pipename</param>
        /// <param name="sServer">The server (generally ".")</param>
        /// <returns>true if the connection is active, false otherwise</returns>
        public bool Connect(string sName, string sServer)
        {
            try
            {
                // Create the pipe connection to the logging server and connect
                if (!_fConnected)
                {
                    _sName = sName;
                    _sServer = sServer;
                    // The previous stream, never connected or broken, is released first.
                    if (_oPipe != null) _oPipe.Dispose();
                    _oPipe = new NamedPipeClientStream(sServer, sName, PipeDirection.Out, PipeOptions.WriteThrough);
                    // The 10 ms timeout keeps logging from blocking when no server is listening.
                    // The timeout is expected and not printed.
                    _oPipe.Connect(10);
                    _fConnected = _oPipe.IsConnected;
                }
            }
            catch (Exception e)
            {
                if (!(e is TimeoutException))
                {
                    Debug.Print(e.Message);
                }
            }


            return _fConnected;

        }

        /// <summary>
        /// Disconnects from the log server pipe
        /// </summary>
        public void Disconnect()
        {
            if (_fConnected)
            {
                _oPipe.Close();
                _fConnected = false;
            }
        }

        #endregion Methods

        #region IDisposable Members

        public void Dispose()
        {
            // Queued events are flushed only while connected. Anything still buffered is dropped
            // on dispose.
            if (_fConnected) Flush();
            Disconnect();
        }

        #endregion
    }
}
