using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    /// <summary>
    /// The backup pipe's server: reads PipeMessage requests and, as an observer, writes replies.
    /// </summary>
    public class BackupPipeEngine : IDisposable, IObserver<PipeMessage>
    {
        /// <summary>
        /// Counted in UTF-16 characters; the byte buffer is twice this, so a full read is 400
        /// bytes.
        /// </summary>
        private const int MaxCharBufferLen = 200;
        internal string Name;
        internal ILogging Logging;
        internal NamedPipeServerStream ServerStream;

        /// <summary>
        /// The handler gets the server stream with the message, so it can reply within the same
        /// client session.
        /// </summary>
        public delegate void PipeMessageDelegate(PipeMessage msg, NamedPipeServerStream server);
        public event PipeMessageDelegate OnPipeMessage;

        public BackupPipeEngine(string name, ILogging logging)
        {
            Name = name;
            Logging = logging;
            Logging.LogDebug0(@"BackupPipeEngine.BackupPipeEngine()");
        }

        internal PipeSecurity Security
        {
            get
            {
                PipeSecurity ps = new PipeSecurity();
                // only the owning account may use the pipe or create new instances
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    ps.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
                }
                return ps;
            }
        }

        /// <summary>
        /// Creates the server only once; later calls do nothing. It allows up to 10 instances, with
        /// 1024-byte in and out buffers.
        /// </summary>
        public void Listen()
        {
            if (ServerStream == null)
            {
                // Byte mode: Mono has neither message mode nor pipe security (nor WindowsIdentity);
                // there the options keep the pipe to the current user.
                ServerStream = new NamedPipeServerStream(Name,
                    PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | OSPipeFactory.CurrentUserOnly,
                    1024, 1024, Environment.OSVersion.Platform == PlatformID.Win32NT ? Security : null);
                ServerStream.BeginWaitForConnection(AsyncPipeCallback, null);
            }
        }

        /// <summary>
        /// Reads messages one after another until the client disconnects or a read returns 0 bytes.
        /// Each message is JSON text for a PipeMessage.
        /// </summary>
        internal void ReadMessage()
        {
            Logging.LogDebug0(@"BackupPipeEngine.ReadMessage entered");

            PipeMessage msg = null;
            // Little-endian UTF-16. Because throwOnInvalidBytes is set, malformed bytes throw out
            // of ReadMessage, and that ends the session.
            UnicodeEncoding encoding = new UnicodeEncoding(false, true, true);
            Decoder decoder = encoding.GetDecoder();
            byte[] byteBuffer = new byte[MaxCharBufferLen * 2];
            char[] charBuffer = new char[MaxCharBufferLen];

            int bytesRead;
            do
            {
                StringBuilder sb = new StringBuilder();
                do
                {
                    // Read the contents of the pipe into the buffer
                    bytesRead = ServerStream.Read(byteBuffer, 0, MaxCharBufferLen * 2);
                    Logging.LogDebug0(@"BackupPipeEngine.ReadMessage read bytes : " + bytesRead);
                    // Zero bytes means the client closed its end of the pipe.
                    if (bytesRead == 0)
                        break;
                    int charsRead = decoder.GetChars(byteBuffer, 0, bytesRead, charBuffer, 0); // Could add flush = true but should only be for last block

                    // Append the contents of the buffer into our message stringbuilder
                    sb.Append(charBuffer, 0, charsRead);
                    // A message is complete when a read returns less than it asked for.
                } while (bytesRead == MaxCharBufferLen * 2 && ServerStream.IsConnected);

                if (bytesRead != 0 && ServerStream.IsConnected)
                {
                    // The decoder can hold half a character between reads; resetting it keeps a
                    // leftover byte out of the next message.
                    decoder.Reset();
                    if (sb.Length < 4) // The minimum a message must be is 4 chars e.g. {}, 
                        throw new Exception(@"Unexpected message length: " + sb.Length);

                    string str = sb.ToString();
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    msg = ser.Deserialize<PipeMessage>(str);

                    if (OnPipeMessage != null)
                        OnPipeMessage(msg, ServerStream);
                }
            } while (bytesRead != 0 && ServerStream.IsConnected);

            Logging.LogDebug0(@"BackupPipeEngine.ReadMessage exited");
        }

        /// <summary>
        /// Runs on a thread-pool thread. The outer catch keeps any failure from escaping there,
        /// including a failure to re-arm the wait, but after that failure no further client is
        /// awaited.
        /// </summary>
        private void AsyncPipeCallback(IAsyncResult result)
        {
            try
            {
                Logging.LogDebug0(@"BackupPipeEngine.AsyncPipeCallback");

                try
                {
                    // A client of another account is refused here.
                    ServerStream.EndWaitForConnection(result);
                    ReadMessage();
                }
                finally
                {
                    // The session is over, even when its message failed or its client was refused:
                    // wait for the next client.
                    if (ServerStream.IsConnected)
                        ServerStream.Disconnect();
                    ServerStream.BeginWaitForConnection(AsyncPipeCallback, null);
                }
            }
            catch (Exception exception)
            {
                Logging.LogError(@"BackupPipeEngine.AsyncPipeCallback", exception);
            }
        }

        /// <summary>
        /// This only reaches a client while ReadMessage is running, because the session is
        /// disconnected as soon as it returns.
        /// </summary>
        public void OnNext(PipeMessage reply)
        {
            byte[] data = reply.ToPipeBytes();
            ServerStream.Write(data, 0, data.Length);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        public void Dispose()
        {
            // Nothing to release when Listen never ran.
            if (ServerStream != null)
            {
                if (ServerStream.IsConnected)
                    ServerStream.Disconnect();
                ServerStream.Close();
                ServerStream.Dispose();
            }

            Logging.LogDebug0(@"BackupPipeEngine.Dispose()");
        }
    }
}
