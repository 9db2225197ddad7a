using System;
using System.IO;
namespace UtilitiesBase.DeviceActions
{
    /// <summary>
    /// Reads a stream one bit at a time, least significant bit of each byte first (the order
    /// BitStreamWriter fills bytes in), so the byte 0x05 reads 1, 0, 1, 0, 0, 0, 0, 0.
    /// </summary>
    public class BitStreamReader : IDisposable
    {
        private Stream _stream;
        private readonly bool _leaveOpen;
        private int _bitIndex = 8;
        private int _buffer;

        public BitStreamReader(Stream stream, bool leaveOpen = false)
        {
            _stream = stream;
            _leaveOpen = leaveOpen;
        }

        /// <summary>
        /// The next bit as 0 or 1, or -1 once the stream has no more bytes.
        /// </summary>
        public int ReadBit()
        {
            if (_stream == null)
                throw new ObjectDisposedException(GetType().Name);

            if (_bitIndex == 8)
            {
                _buffer = _stream.ReadByte();
                if (_buffer == -1)
                    return -1;
                _bitIndex = 0;
            }

            return (_buffer >> _bitIndex++) & 0x01;
        }

        public void Dispose()
        {
            // With leaveOpen the caller keeps ownership of the stream.
            if (!_leaveOpen && _stream != null)
                _stream.Close();
            _stream = null;
        }
    }
}
