/*
 * Publishes that the application is running signed in by hosting a named pipe server with a single
 * instance. The server accepts a client, disconnects it at once and waits for the next one, so no
 * data is exchanged; a client only learns that the pipe exists and accepts connections.
 * CreateLoggedInPipe starts listening, and ReleaseLoggedInPipe, also called from Dispose, closes
 * the pipe and clears the field that stops the callback loop. IsloggedIn returns true
 * unconditionally, and Activate and StatusQuery do nothing. LoginStatusChangedFeatureEvent carries
 * a logged-in flag, whose ToString text becomes its Detail.
 */
using System;


using JalvaRia.SyncDrive.Domain.DomainModel;
using System.IO;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using System.IO.Pipes;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class LoginStatusManager : IFeatureManager, IDisposable
    {
        private IObservable<IFeatureEvent> _observable = null;
        private IObserver<IFeatureEvent> _observer = null;

        /// <summary>
        /// Null until CreateLoggedInPipe runs and null again after ReleaseLoggedInPipe. The
        /// callback checks it before each step.
        /// </summary>
        private NamedPipeServerStream _pipeStreamServer = null;

        public LoginStatusManager()
        {
        }

        #region IFeatureManager Members

        public string Title
        {
            get { return "LoginStatusManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            _observable = observable;
            _observer = observer;
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        #endregion IFeatureManager Members

        #region IDisposable Members

        public void Dispose()
        {
            ReleaseLoggedInPipe();
        }

        #endregion

        public void Activate()
        {
        }

        public bool IsloggedIn()
        {
            return true;
        }

        public void CreateLoggedInPipe()
        {
            // Does nothing while a pipe is already open, so repeated calls do not create a second
            // server.
            if (null == _pipeStreamServer)
            {
                _pipeStreamServer = new NamedPipeServerStream("Jalvaria.SyncDrive.LoggedInPipe",
                                                            PipeDirection.InOut,
                                                            1,
                                                            PipeTransmissionMode.Byte,
                                                            PipeOptions.Asynchronous);
                _pipeStreamServer.BeginWaitForConnection(new AsyncCallback(PipeServerCallback), null);
            }
        }

        /// <summary>
        /// Each step rechecks the field because ReleaseLoggedInPipe may clear it between steps. Any
        /// exception, such as one from a closed pipe, is swallowed, and that ends the listening
        /// loop.
        /// </summary>
        private void PipeServerCallback(IAsyncResult ar)
        {
            try
            {
                if (null != _pipeStreamServer)
                {
                    _pipeStreamServer.EndWaitForConnection(ar);
                }

                if (null != _pipeStreamServer)
                {
                    // The client is dropped immediately, which frees the single instance for the
                    // next connection.
                    _pipeStreamServer.Disconnect();
                }

                // Listen for next client.
                if (null != _pipeStreamServer)
                {
                    _pipeStreamServer.BeginWaitForConnection(new AsyncCallback(PipeServerCallback), null);
                }
            }
            catch (Exception) { }
        }

        public void ReleaseLoggedInPipe()
        {
            // If the user terminates Drive while logging-in, the loggedIn.pipe may not have closed.
            // This prevents another instance of Drive from starting.
            if (null != _pipeStreamServer)
            {
                // Clearing the field after closing keeps a pending callback from using the closed
                // stream and lets CreateLoggedInPipe start a new pipe.
                _pipeStreamServer.Close();
                _pipeStreamServer.Dispose();
                _pipeStreamServer = null;
            }
        }
    }

    internal class LoginStatusChangedFeatureEvent : FeatureEventBase
    {
        private bool _amLoggedIn;
        public bool AmLoggedIn
        {
            get { return _amLoggedIn; }
            private set { _amLoggedIn = value; }
        }

        public LoginStatusChangedFeatureEvent(IFeatureManager manager, bool status)
            : base(manager)
        {
            Summary = "Log-in Status Changed";
            // bool.ToString gives "True" or "False".
            Detail = status.ToString();
            this.AmLoggedIn = status;
        }
    }
}
