/*
 * Writes primitive values and arrays to a stream, optionally staging them in a byte buffer, or
 * into the buffer alone when no stream is set. Typed writes reach Write<T>(array, offset, length,
 * size), which converts element counts to bytes. It then either appends to the buffer or flushes
 * it and writes straight to the stream. Pending buffered bytes count toward Position. FlushBuffer
 * writes them, and FSeek and CloseStream call it first so the data lands before the stream moves
 * or closes.
 */
namespace WP7Lib.IO {
    using System.IO;
    using System;
    using WP7Lib;

    public class CStreamWriter {
        
        private Stream m_stream;
        private byte[] m_internalBuffer;
        private byte[] m_buffer;
        private int m_bufferPos;

        public Stream Stream {
            get { return m_stream; }
        }
        public byte[] BufferData {
            get { return m_buffer; }
        }

        public long Position {
            get { return (m_stream != null ? m_stream.Position : 0) + m_bufferPos; }
        }

        public void SetStream(Stream s) {
            SetStream(s, 0);
        }
        /// <summary>
        /// Does not flush or close a previous stream. A size of 0 or less keeps whatever buffer is
        /// already set.
        /// </summary>
        public void SetStream(Stream s, int bufferSize) {
            m_stream = s;

            if (bufferSize > 0) {
                AllocateBuffer(bufferSize);
            }
        }

        /// <summary>
        /// Resets the fill position, so bytes not yet flushed are dropped.
        /// </summary>
        public void AllocateBuffer(int length) {
            m_buffer = new byte[length];
            m_bufferPos = 0;
        }

        public void SetBuffer(byte[] buffer) {
            m_buffer = buffer;
            m_bufferPos = 0;
        }
        
        public void FSeek(uint offset) {
            FSeek(offset, 0);
        }
        public void FSeek(uint offset, uint start_offset) {
            uint position = start_offset + offset;
            // Flushing first writes pending bytes at the old position before the stream moves.
            FlushBuffer();

            if (m_stream != null) {
                m_stream.Seek(position, SeekOrigin.Begin);
            } else if (m_buffer != null && m_buffer.Length > position) {
                m_bufferPos = (int)position;
            }
        }

        public void WriteByte(byte value) {
            this.Write(value, sizeof(byte));
        }
        public void WriteBool(bool value) {
            this.Write((byte)(value ? 1 : 0), sizeof(byte));
        }
        public void WriteShort(short value) {
            this.Write(value, sizeof(short));
        }
        public void WriteInt(int value) {
            this.Write(value, sizeof(int));
        }
        public void WriteUInt(uint value) {
            this.Write(value, sizeof(uint));
        }
        public void WriteFloat(float value) {
            this.Write(value, sizeof(float));
        }

        public void Write(byte[] buffer) {
            this.Write(buffer, 0, buffer.Length);
        }
        public void Write(byte[] buffer, int offset, int length) {
            // Data goes through the buffer when it is smaller than the buffer or there is no
            // stream. With a 1024-byte buffer, a 2000-byte write flushes the buffer and goes
            // straight to the stream.
            if (m_buffer != null && (m_buffer.Length > length || m_stream == null)) {
                this.Write(buffer, offset, length, sizeof(byte));
            } else if (m_stream != null) {
                FlushBuffer();
                m_stream.Write(buffer, offset, length);
            }
        }
        public void Write(short[] buffer) {
            this.Write(buffer, 0, buffer.Length);
        }
        public void Write(short[] buffer, int offset, int length) {
            this.Write(buffer, offset, length, sizeof(short));
        }
        public void Write(int[] buffer) {
            this.Write(buffer, 0, buffer.Length);
        }
        public void Write(int[] buffer, int offset, int length) {
            this.Write(buffer, offset, length, sizeof(int));
        }
        public void Write(bool[] buffer) {
            this.Write(buffer, 0, buffer.Length);
        }
        public void Write(bool[] buffer, int offset, int length) {
            this.Write(buffer, offset, length, sizeof(bool));
        }

        public void Write<T>(T value, int typeSizeInBytes) {
            // A one-element array lets a single value take the same Buffer.BlockCopy path.
            // typeSizeInBytes must equal the primitive's real size.
            T[] values = new T[1];
            values[0] = value;
            this.Write(values, 0, 1, typeSizeInBytes);
            values = null;
        }
        public void Write<T>(T[,] value, int rows, int columns, int typeSizeInBytes) {
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < columns; c++) {
                    this.Write(value[r, c], typeSizeInBytes);
                }
            }
        }
        public void Write<T>(T[] array, int offset, int length, int typeSizeInBytes) {
            // length and offset arrive as element counts and become bytes here: 3 ints at offset 2
            // copy 12 bytes starting at byte 8.
            length = typeSizeInBytes * length;

            if (m_buffer != null && (m_buffer.Length > length || m_stream == null)) {
                // A buffer without room is flushed first. Without a stream the flush writes
                // nothing, so in buffer-only mode the data must fit in the space left.
                if (m_buffer.Length - m_bufferPos < length) {
                    FlushBuffer();
                }
                Buffer.BlockCopy(array, (offset * typeSizeInBytes), m_buffer, m_bufferPos, length);
                m_bufferPos += length;
            } else if (m_stream != null) {
                FlushBuffer();
                byte[] bufferData = new byte[length];
                Buffer.BlockCopy(array, (offset * typeSizeInBytes), bufferData, 0, length);
                m_stream.Write(bufferData, 0, bufferData.Length);
                bufferData = null;
            }            
        }

        public void FlushBuffer() {
            // Does nothing in buffer-only mode, so the bytes stay in BufferData for the caller.
            if (m_buffer != null && m_bufferPos > 0 && m_stream != null) {
                m_stream.Write(m_buffer, 0, m_bufferPos);
                m_bufferPos = 0;
            }
        }
        public void CloseStream() {
            CloseStream(true);
        }
        public void CloseStream(bool destroyBuffer) {
            FlushBuffer();
            // Passing false keeps the buffer array for reuse after the stream is closed.
            if (destroyBuffer) {
                m_buffer = null;
                m_bufferPos = 0;
            }

            if (m_stream != null) {
                m_stream.Flush();
                m_stream.Close();
                m_stream = null;
            }
        }

        public virtual void Release() {
            CloseStream(true);
        }
    }
}
