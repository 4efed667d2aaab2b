using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace Horizon.Recording.Common
{
    /// <summary>
    /// Encrypts what is written and decrypts what is read, while keeping the inner stream's
    /// positions, so a recording can be appended to, seeked into and read in parts. Byte n is
    /// XORed with byte n % 16 of AES-ECB(key, n / 16), the block index written big-endian into
    /// the last 8 bytes of a zero block. The same operation encrypts and decrypts.
    /// </summary>
    public class SeekableCryptoStream : Stream
    {
        private const int BlockSize = 16;
        // Keystream is made this many bytes at a time, so large reads and writes need no large buffers.
        private const int MaxSpan = 64 * 1024;

        private readonly Stream _inner;
        private readonly Aes _aes;

        public SeekableCryptoStream(Stream inner, byte[] ecbKey)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _aes = Aes.Create();
            _aes.Key = ecbKey ?? throw new ArgumentNullException(nameof(ecbKey));
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

        public override void SetLength(long value) => _inner.SetLength(value);

        public override void Flush() => _inner.Flush();

        public override int Read(byte[] buffer, int offset, int count)
        {
            long position = _inner.Position;
            int read = _inner.Read(buffer, offset, count);
            Transform(buffer.AsSpan(offset, read), position);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            long position = _inner.Position;
            byte[] data = new byte[Math.Min(count, MaxSpan)];
            while (count > 0)
            {
                int n = Math.Min(count, data.Length);
                Buffer.BlockCopy(buffer, offset, data, 0, n);
                Transform(data.AsSpan(0, n), position);
                _inner.Write(data, 0, n);
                position += n;
                offset += n;
                count -= n;
            }
        }

        private void Transform(Span<byte> data, long position)
        {
            while (data.Length > 0)
            {
                int skip = (int)(position % BlockSize);
                int n = Math.Min(data.Length, MaxSpan - skip);
                int blocks = (skip + n + BlockSize - 1) / BlockSize;
                byte[] counters = new byte[blocks * BlockSize];
                long firstBlock = position / BlockSize;
                for (int i = 0; i < blocks; i++)
                {
                    BinaryPrimitives.WriteInt64BigEndian(counters.AsSpan(i * BlockSize + 8), firstBlock + i);
                }

                byte[] keystream = _aes.EncryptEcb(counters, PaddingMode.None);
                for (int i = 0; i < n; i++)
                {
                    data[i] ^= keystream[skip + i];
                }

                data = data.Slice(n);
                position += n;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
                _aes.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
