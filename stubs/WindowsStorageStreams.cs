// Stand-in for Windows.Storage.Streams: the buffer a GATT read returns and the reader of its bytes.
using System;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Only this stub's own ByteBuffer is accepted; Windows reads any IBuffer.
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public byte ReadByte()
        {
            return _bytes[_position++];
        }

        public void Dispose()
        {
        }
    }
}
