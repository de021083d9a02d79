// Replacement for MindTouch.IO's ChunkedMemoryStream, written from its callers in 002_amazonlib: a seekable
// in-memory stream that keeps its bytes in fixed-size chunks instead of one growing array, so large decompressed
// scene data needs no large contiguous buffer.
using System;
using System.Collections.Generic;
using System.IO;

namespace MindTouch.IO
{
    /// <summary>
    /// Keeps the bytes in a list of 64 KiB arrays, so the byte at position p sits in array p /
    /// 65536 at offset p % 65536, and Read, Write and ToArray copy one array-sized piece per loop.
    /// Write and SetLength first add arrays until they cover the new end. A write past Length
    /// zeroes the gap before copying, because a SetLength that shrinks the stream keeps its arrays
    /// and their old bytes.
    /// </summary>
    public class ChunkedMemoryStream : Stream
    {
        const int CHUNK_SIZE = 64 * 1024;

        readonly List<byte[]> _chunks = new List<byte[]>();
        long _length;
        long _position;
        bool _disposed;

        public ChunkedMemoryStream()
        {
        }

        /// <summary>Creates the stream with room for <paramref name="capacity"/> bytes; its length stays 0.</summary>
        public ChunkedMemoryStream(int capacity)
        {
            EnsureCapacity(Math.Max(capacity, 0));
        }

        public override bool CanRead { get { return !_disposed; } }
        public override bool CanSeek { get { return !_disposed; } }
        public override bool CanWrite { get { return !_disposed; } }
        public override long Length { get { CheckOpen(); return _length; } }

        public override long Position
        {
            get { CheckOpen(); return _position; }
            set
            {
                CheckOpen();
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value");
                _position = value;
            }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            CheckArgs(buffer, offset, count);
            long available = _length - _position;
            if (available <= 0)
                return 0;
            int total = (int)Math.Min(count, available);
            int done = 0;
            while (done < total)
            {
                int index = (int)(_position / CHUNK_SIZE), inChunk = (int)(_position % CHUNK_SIZE);
                int n = Math.Min(total - done, CHUNK_SIZE - inChunk);
                Buffer.BlockCopy(_chunks[index], inChunk, buffer, offset + done, n);
                done += n;
                _position += n;
            }
            return total;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            CheckArgs(buffer, offset, count);
            long end = _position + count;
            EnsureCapacity(end);
            if (_position > _length)
                Clear(_length, _position);
            int done = 0;
            while (done < count)
            {
                int index = (int)(_position / CHUNK_SIZE), inChunk = (int)(_position % CHUNK_SIZE);
                int n = Math.Min(count - done, CHUNK_SIZE - inChunk);
                Buffer.BlockCopy(buffer, offset + done, _chunks[index], inChunk, n);
                done += n;
                _position += n;
            }
            if (end > _length)
                _length = end;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckOpen();
            long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : _length + offset;
            if (target < 0)
                throw new IOException("Seek before the start of the stream");
            _position = target;
            return target;
        }

        /// <summary>Sets the length; bytes past the old length read as zero. The position is kept.</summary>
        public override void SetLength(long value)
        {
            CheckOpen();
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            EnsureCapacity(value);
            if (value > _length)
                Clear(_length, value);
            _length = value;
        }

        /// <summary>Copies the bytes from 0 to Length into a new array.</summary>
        public byte[] ToArray()
        {
            var result = new byte[_length];
            long done = 0;
            for (int i = 0; done < _length; i++)
            {
                int n = (int)Math.Min(CHUNK_SIZE, _length - done);
                Buffer.BlockCopy(_chunks[i], 0, result, (int)done, n);
                done += n;
            }
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            _chunks.Clear();
            base.Dispose(disposing);
        }

        void EnsureCapacity(long size)
        {
            while ((long)_chunks.Count * CHUNK_SIZE < size)
                _chunks.Add(new byte[CHUNK_SIZE]);
        }

        // zeroes [from, to): chunks are reused after SetLength shrinks the stream
        void Clear(long from, long to)
        {
            while (from < to)
            {
                int index = (int)(from / CHUNK_SIZE), inChunk = (int)(from % CHUNK_SIZE);
                int n = (int)Math.Min(to - from, CHUNK_SIZE - inChunk);
                Array.Clear(_chunks[index], inChunk, n);
                from += n;
            }
        }

        void CheckOpen()
        {
            if (_disposed)
                throw new ObjectDisposedException("ChunkedMemoryStream");
        }

        static void CheckArgs(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");
        }
    }
}
