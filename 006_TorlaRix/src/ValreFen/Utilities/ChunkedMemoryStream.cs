/*
 * Stores stream contents in a list of 64 KB arrays, so large data never needs one large contiguous
 * array. Read, Write and SetLength all locate a byte by dividing its position by the chunk size
 * for the chunk index and taking the remainder as the offset. SetCapacity adds zeroed chunks until
 * the requested length fits, and SetLength trims chunks again when the stream shrinks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValreFen.Utilities
{
    /// <summary>
    /// A memory stream that keeps its data in fixed-size chunks, so that large project files need no single large
    /// array.
    /// </summary>
    public class ChunkedMemoryStream : Stream
    {
        private const int CHUNK_SIZE = 64 * 1024;
        private readonly List<byte[]> _chunks = new List<byte[]>();
        /// <summary>
        /// Bytes in use; the chunks may hold more capacity than this.
        /// </summary>
        private long _length;
        private long _position;

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _length;

        public override long Position
        {
            get => _position;
            // The position may lie past Length; a read there returns 0 and a write there fills the
            // gap with zeros.
            set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Clamped to the bytes left and to zero when the position is past the end.
            var total = (int)Math.Max(0, Math.Min(count, _length - _position));
            for (var done = 0; done < total;)
            {
                var chunkOffset = (int)(_position % CHUNK_SIZE);
                // A copy never crosses a chunk boundary: at position 65530, reading 10 bytes takes
                // 6 from chunk 0 and then 4 from chunk 1.
                var n = Math.Min(total - done, CHUNK_SIZE - chunkOffset);
                Buffer.BlockCopy(_chunks[(int)(_position / CHUNK_SIZE)], chunkOffset, buffer, offset + done, n);
                done += n;
                _position += n;
            }
            return total;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Ensures all chunks up to the new end exist before the loop indexes them.
            SetCapacity(_position + count);
            for (var done = 0; done < count;)
            {
                var chunkOffset = (int)(_position % CHUNK_SIZE);
                var n = Math.Min(count - done, CHUNK_SIZE - chunkOffset);
                Buffer.BlockCopy(buffer, offset + done, _chunks[(int)(_position / CHUNK_SIZE)], chunkOffset, n);
                done += n;
                _position += n;
            }
            // Overwriting inside the data keeps Length; writing past the end extends it.
            _length = Math.Max(_length, _position);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Any origin other than Begin or Current counts from the end; a negative result throws
            // in the Position setter.
            Position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => _position + offset,
                _ => _length + offset,
            };
            return _position;
        }

        public override void SetLength(long value)
        {
            SetCapacity(value);
            // Bytes past a shortened end are cleared so that growing again reads zeros.
            if (value < _length)
            {
                var chunkIndex = (int)(value / CHUNK_SIZE);
                var chunkOffset = (int)(value % CHUNK_SIZE);
                // The chunk holding the new end exists because the old length lies beyond it;
                // chunks after it are dropped, and later growth adds new zeroed ones.
                Array.Clear(_chunks[chunkIndex], chunkOffset, CHUNK_SIZE - chunkOffset);
                _chunks.RemoveRange(chunkIndex + 1, _chunks.Count - chunkIndex - 1);
            }
            _length = value;
        }

        public override void Flush()
        {
        }

        private void SetCapacity(long length)
        {
            // Computed in long so that the capacity for large streams does not overflow int.
            while ((long)_chunks.Count * CHUNK_SIZE < length)
            {
                _chunks.Add(new byte[CHUNK_SIZE]);
            }
        }
    }
}
