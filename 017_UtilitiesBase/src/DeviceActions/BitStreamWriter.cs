/*
 * Packs boolean values into bytes on a stream, filling each byte from its least significant bit
 * upward. Write accumulates bits in an int buffer and flushes a completed byte lazily, only when
 * the next bit arrives. Dispose writes any pending bits as a final byte and closes the stream
 * unless leaveOpen was set.
 */
using System;
using System.IO;
namespace UtilitiesBase.DeviceActions
{
    public class BitStreamWriter : IDisposable
    {
        private Stream _stream;
        private readonly bool _leaveOpen;
        private int _bitIndex;
        private int _buffer;
        bool disposed = false;

        public bool IsDisposed
        {
            get { return disposed; }
            private set { disposed = value; }

        }
        public BitStreamWriter(Stream stream, bool leaveOpen = false)
        {
            // The stream is closed on dispose unless leaveOpen is true.
            _stream = stream;
            _leaveOpen = leaveOpen;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                // A full eighth bit is still pending here because flushing waits for the next
                // Write; a partial byte keeps zeros in its unused high bits.
                if (_stream != null && _bitIndex > 0)
                    _stream.WriteByte((byte)_buffer);

                if (!_leaveOpen && _stream != null)
                    _stream.Close();
            }

            IsDisposed = true;
            _stream = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        public void Write(bool value)
        {
            EnsureBuffer();

            try
            {
                // Example: writing true, false, true sets bits 0 and 2, so _buffer is 5 and
                // _bitIndex is 3.
                if (value)
                    _buffer += (0x01 << _bitIndex);
            }
            finally
            {
                _bitIndex++;
            }
        }

        private void EnsureBuffer()
        {
            // At each multiple of eight bits, excluding the first call while _bitIndex is 0, the
            // current _buffer is written as one byte before the next bit starts.
            if (_bitIndex > 0 && OnByteBoundary())
            {
                _stream.WriteByte((byte)_buffer);
                _bitIndex = 0;
                _buffer = 0;
            }
        }


        private bool OnByteBoundary()
        {
            return _bitIndex % 8 == 0;
        }
    }
}
