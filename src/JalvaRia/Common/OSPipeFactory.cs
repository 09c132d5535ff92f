using System;
using System.IO;
using System.IO.Pipes;

namespace JalvaRia.Common
{
    /// <summary>
    /// The Explorer pipe as a byte-mode named pipe (Mono has no message mode): a message is taken
    /// as complete when a read returns less than it asked for. One server instance serves every
    /// session and closing a session's stream disconnects it (Create disconnects a session that
    /// ended in an exception): under Mono, closing the last instance drops a client that connects
    /// before the next one is made.
    /// </summary>
    public class OSPipeFactory : IPipeFactory
    {
        public const string PipeName = "Jalvaria.SyncDrive.ExplorerPipe";

        /// <summary>
        /// Keeps a pipe to the current user: Mono's PipeOptions.CurrentUserOnly (net48 has no name
        /// for it) refuses a client of another account; on Windows the pipe's access list does.
        /// </summary>
        public static readonly PipeOptions CurrentUserOnly = Environment.OSVersion.Platform == PlatformID.Win32NT ? PipeOptions.None : (PipeOptions)0x20000000;

        private NamedPipeServerStream _pipe;

        public Stream Create()
        {
            if (_pipe == null)
                _pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, CurrentUserOnly);
            else if (_pipe.IsConnected)
                _pipe.Disconnect();
            return new MessagePipeStream(_pipe);
        }

        public void WaitForConnection(Stream s)
        {
            ((MessagePipeStream)s).Pipe.WaitForConnection();
        }

        public bool IsMessageComplete(Stream s)
        {
            return ((MessagePipeStream)s).LastReadShort;
        }

        private class MessagePipeStream : Stream
        {
            public MessagePipeStream(NamedPipeServerStream pipe)
            {
                Pipe = pipe;
            }

            public NamedPipeServerStream Pipe { get; private set; }
            public bool LastReadShort { get; private set; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = Pipe.Read(buffer, offset, count);
                LastReadShort = read < count;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Pipe.Write(buffer, offset, count);
                Pipe.Flush();
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { Pipe.Flush(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                if (disposing && Pipe.IsConnected)
                    Pipe.Disconnect();
                base.Dispose(disposing);
            }
        }
    }
}
