using System;
using System.IO;

namespace JalvaRia.Common.IO
{
    /// <summary>
    /// Read-only stream that reads its parts one after the other (null parts are skipped) and
    /// reports the progress of the reads through OnEmitRead, once per chunk. It seeks when its
    /// parts do, so that a request can be sent again from the start.
    /// </summary>
    public class MultiStream : Stream
    {
        public delegate void EmitRead(long read, long size, string tag);
        public event EmitRead OnEmitRead;

        private readonly Stream[] _parts;
        private readonly long _chunkSize;
        private readonly string _tag;
        private int _current;
        private long _position;
        private long _lastEmitted;

        public MultiStream(Stream[] parts, long chunkSize, string tag)
        {
            _parts = Array.FindAll(parts, p => p != null);
            _chunkSize = chunkSize;
            _tag = tag;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_current < _parts.Length)
            {
                int read = _parts[_current].Read(buffer, offset, count);
                if (read > 0)
                {
                    _position += read;
                    if (OnEmitRead != null && (_position - _lastEmitted >= _chunkSize || _position == Length))
                    {
                        _lastEmitted = _position;
                        OnEmitRead(_position, Length, _tag);
                    }
                    return read;
                }
                _current++;
            }
            return 0;
        }

        public override long Length
        {
            get
            {
                long length = 0;
                foreach (Stream part in _parts)
                    length += part.Length;
                return length;
            }
        }

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return Array.TrueForAll(_parts, p => p.CanSeek); } }
        public override bool CanWrite { get { return false; } }
        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : Length + offset;
            long start = 0;
            _current = _parts.Length;
            for (int i = 0; i < _parts.Length; i++)
            {
                long inPart = Math.Min(Math.Max(target - start, 0), _parts[i].Length);
                _parts[i].Position = inPart;
                if (_current == _parts.Length && inPart < _parts[i].Length)
                    _current = i;
                start += _parts[i].Length;
            }
            _position = target;
            _lastEmitted = target;
            return target;
        }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Stream part in _parts)
                    part.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
