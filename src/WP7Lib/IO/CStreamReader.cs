/*
 * Reads primitive values and arrays from a stream, optionally through a byte cache. Every typed
 * read goes through Read(byte[], int) or the single-byte readers. These take bytes from the cache
 * when one exists and refill it from the stream when it runs dry; otherwise they read the stream
 * directly. The logical position is the stream position minus the cached bytes not yet consumed,
 * so FTell, FSeek, Skip and FillCache keep m_cachePos and m_cacheAvailable in step with the
 * stream. With FULL_CACHE the whole file is loaded and the stream closed, after which the cache
 * alone serves reads and seeks.
 */
namespace WP7Lib.IO {
    using System.IO;
    using System;
    using WP7Lib;

    public class CStreamReader : WP7Lib.Sound.ISoundReader {
        
        /// <summary>
        /// Cache size modes for InitializeStream. NO_CACHE reads the stream directly, FULL_CACHE
        /// loads the whole file and drops the stream, and DEFAULT_CACHE takes the size from the
        /// library config. A positive value means a cache of that many bytes.
        /// </summary>
        public const int NO_CACHE = -2;
        public const int FULL_CACHE = -1;
        public const int DEFAULT_CACHE = 0;

        protected Stream m_stream;				                // the raw stream
        protected int m_cachePos;				                // position in the cache
        protected int m_cacheAvailable;				            // how many bytes in the cache remain
        protected byte[] m_cache;		                        // a pointer to pre-loaded data
        protected long m_length;						        // file length
        /// <summary>
        /// Four-byte scratch buffer shared by the typed readers. Each read overwrites it, so a
        /// value must be converted before the next read.
        /// </summary>
        protected byte[] m_internalBuffer;

        public Stream Stream {
            get { return m_stream; }
        }
        public byte[] Cache {
            get { return m_cache; }
        }

        public bool EndOfStream {
            get {
                // With a stream, the end is reached only when the stream is at its length and no
                // cached bytes remain. After a full load, the cache alone decides.
                if (m_stream != null) {
                    return m_stream.Position == m_stream.Length && m_cacheAvailable <= 0;
                } else if (m_cache != null && m_cacheAvailable != 0) {
                    return false;
                } else {
                    return true;
                }
            }
        }
        public long Length {
            get { return m_length; }
        }
        public long Position {
            get {
                return this.FTell();
            }
        }


        public CStreamReader() {
            m_internalBuffer = new byte[4];
        }

        /// <summary>
        /// Expects m_stream to be set and the cache state cleared. A start offset at or past the
        /// end releases everything and leaves no stream; a negative offset is treated as zero.
        /// </summary>
        protected void InitializeStream(long cacheSize, int startOffset) {
            m_length = m_stream.Length;
            if (startOffset < 0) {
                startOffset = 0;
            } else if (m_length <= startOffset) {
                Release();
                return;
            }

            // Example: with DEFAULT_CACHE and a config size of 4096, the cache is 4096 bytes; with
            // a config size of 0, no cache is used.
            if (WP7CGame.LibConfig.IO_StreamReaderCacheSize != 0 && cacheSize == DEFAULT_CACHE) {
                cacheSize = WP7CGame.LibConfig.IO_StreamReaderCacheSize;
            } else if (cacheSize == DEFAULT_CACHE) {
                cacheSize = NO_CACHE;
            }

            if (cacheSize != NO_CACHE) {
                // FULL_CACHE
                if (cacheSize == FULL_CACHE || cacheSize > m_length) {
                    AllocateCache(m_length);
                } else {
                    AllocateCache(cacheSize);
                }

                FillCache();
            } else {
                ReleaseCache();
            }

            // Only FULL_CACHE drops the stream. A positive size larger than the file also loads
            // everything but keeps the stream open.
            if (cacheSize == FULL_CACHE) {
                ReleaseStream();
            }

            // The offset is applied after caching, so it consumes cached bytes first and seeks the
            // stream for the rest.
            this.Skip(startOffset);
        }

        private void AllocateCache(long length) {
            // Keeps the existing array when the size matches, avoiding a new allocation when
            // reopening with an equal cache size.
            if (m_cache != null &&  m_cache.Length == length) {
                return;
            }
            m_cache = new byte[length];
        }

        public void SetStream(Stream s, long cacheSize, int startOffset) {
            Release();
            m_stream = s;
            InitializeStream(cacheSize, startOffset);
        }

        public virtual void Release() {
            ReleaseStream();
            ReleaseCache();
            m_length = 0;
        }

        private void ReleaseStream() {
            if (m_stream != null) {
                m_stream.Close();
                m_stream = null;
            }
        }

        private void ReleaseCache() {
            if (m_cache != null) {
                m_cache = null;
            }
            m_cachePos = 0;
            m_cacheAvailable = 0;
        }

        public float ReadFloat() {
            // Converted with BitConverter, so multi-byte values use the machine's byte order.
            Read(m_internalBuffer, sizeof(float));
            return BitConverter.ToSingle(m_internalBuffer, 0);
        }

        public void ReadFloat(out float value) {
            Read(m_internalBuffer, sizeof(float));
            value = BitConverter.ToSingle(m_internalBuffer, 0);
        }
        public int ReadInt() {
            Read(m_internalBuffer, sizeof(int));
            return BitConverter.ToInt32(m_internalBuffer, 0);
        }
        public int ReadS32() {
            Read(m_internalBuffer, sizeof(int));
            return BitConverter.ToInt32(m_internalBuffer, 0);
        }
        public void ReadInt(out int value) {
           
            Read(m_internalBuffer, sizeof(int));
            value = BitConverter.ToInt32(m_internalBuffer, 0);
        }
        public uint ReadUInt() {
            Read(m_internalBuffer, sizeof(uint));
            return BitConverter.ToUInt32(m_internalBuffer, 0);
        }
        public uint ReadU32() {
            Read(m_internalBuffer, sizeof(uint));
            return BitConverter.ToUInt32(m_internalBuffer, 0);
        }
        public void ReadUInt(out uint value) {
           
            Read(m_internalBuffer, sizeof(uint));
            value = BitConverter.ToUInt32(m_internalBuffer, 0);
        }

        public ushort ReadUShort() {
            Read(m_internalBuffer, sizeof(ushort));
            return BitConverter.ToUInt16(m_internalBuffer, 0);
        }
        public ushort ReadU16() {
            Read(m_internalBuffer, sizeof(ushort));
            return BitConverter.ToUInt16(m_internalBuffer, 0);
        }
        public void ReadUShort(out ushort value) {
            Read(m_internalBuffer, sizeof(ushort));
            value = BitConverter.ToUInt16(m_internalBuffer, 0);
        }

        public short ReadShort() {
            Read(m_internalBuffer, sizeof(short));
            return BitConverter.ToInt16(m_internalBuffer, 0);
        }
        public short ReadS16() {
            Read(m_internalBuffer, sizeof(short));
            return BitConverter.ToInt16(m_internalBuffer, 0);
        }
        public void ReadShort(out short value) {
            Read(m_internalBuffer, sizeof(short));
            value = BitConverter.ToInt16(m_internalBuffer, 0);
        }
        public void ReadShortBE(out short value) {
            Read(m_internalBuffer, sizeof(short));
            // Assembles the value big-endian: bytes 0x12 0x34 give 0x1234.
            value = (short)(m_internalBuffer[1] + (m_internalBuffer[0] << 8));
        }

        public byte ReadByte() {
            if (m_cache != null) {
                // An exhausted cache is refilled once. If no data comes back, the method returns
                // 0, so callers need EndOfStream to tell this from a stored zero byte.
                if (m_cacheAvailable <= 0) {
			        FillCache(); 
			        if (m_cacheAvailable <= 0) return 0;
		        }
		        m_cacheAvailable--;
		        return m_cache[m_cachePos++];
            }
            m_stream.Read(m_internalBuffer, 0, 1);
            return m_internalBuffer[0];
        }
        public byte ReadU8() {
            if (m_cache != null) {
                if (m_cacheAvailable <= 0) {
                    FillCache(); 
                    if (m_cacheAvailable <= 0) return 0;
                }
                m_cacheAvailable--;
                return m_cache[m_cachePos++];
            }
            m_stream.Read(m_internalBuffer, 0, 1);
            return m_internalBuffer[0];
        }
        public void ReadByte(out byte value) {
            if (m_cache != null) {
                if (m_cacheAvailable <= 0) {
			        FillCache(); 
			        if (m_cacheAvailable <= 0) { value = 0; return; }
		        }
		        m_cacheAvailable--;
		        value = m_cache[m_cachePos++];
            } else {
                m_stream.Read(m_internalBuffer, 0, 1);
                value = m_internalBuffer[0];
            }
        }
        public void ReadSByte(out sbyte value) {
            if (m_cache != null) {
                if (m_cacheAvailable <= 0) {
                    FillCache();
                    if (m_cacheAvailable <= 0) { value = 0; return; }
                }
                m_cacheAvailable--;
                value = (sbyte)m_cache[m_cachePos++];
            } else {
                m_stream.Read(m_internalBuffer, 0, 1);
                value = (sbyte)m_internalBuffer[0];
            }
        }

        public bool ReadBool() {
            // Reads into the scratch buffer's first byte; any non-zero byte counts as true.
            this.ReadByte(out m_internalBuffer[0]);
            if (m_internalBuffer[0] != 0) {
                return true;
            }
            return false;
        }
        public void ReadBool(out bool value) {
            this.ReadByte(out m_internalBuffer[0]);
            value = (m_internalBuffer[0] == 0) ? false : true;
        }

        public char ReadChar() {
            Read(m_internalBuffer, sizeof(char));
            return BitConverter.ToChar(m_internalBuffer, 0);
        }
        public void ReadChar(out char value) {
            Read(m_internalBuffer, sizeof(char));
            value = BitConverter.ToChar(m_internalBuffer, 0);
        }

        public byte[] Read(int count) {
            byte[] buf = new byte[count];
            this.Read(buf, count);
            return buf;
        }
        public void Read(byte[] buffer) {
            this.ReadBuffer(buffer, sizeof(byte));
        }
        public void Read(sbyte[] buffer) {
            this.ReadBuffer(buffer, sizeof(sbyte));
        }
        public void Read(bool[] buffer) {
            this.ReadBuffer(buffer, sizeof(bool));
        }
        public void Read(char[] buffer) {
            this.ReadBuffer(buffer, sizeof(char));
        }
        public void Read(ushort[] buffer) {
            this.ReadBuffer(buffer, sizeof(ushort));
        }
        public void Read(short[] buffer) {
            this.ReadBuffer(buffer, sizeof(short));
        }
        public void Read(uint[] buffer) {
            this.ReadBuffer(buffer, sizeof(uint));
        }
        public void Read(int[] buffer) {
            this.ReadBuffer(buffer, sizeof(int));
        }
        public void Read(int[,] buffer, int rows, int columns) {
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < columns; c++) {
                    this.ReadInt(out buffer[r, c]);
                }
            }
        }
        public void Read(char[,] buffer, int rows, int columns) {
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < columns; c++) {
                    this.ReadChar(out buffer[r, c]);
                }
            }
        }
        public void Read(sbyte[,] buffer, int rows, int columns) {
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < columns; c++) {
                    this.ReadSByte(out buffer[r, c]);
                }
            }
        }

        public int Read<T>(T[] buffer, int sizeInBytes) {
            return this.Read<T>(buffer, 0, sizeInBytes);
        }
        public int Read<T>(T[] buffer, int offsetInBytes, int sizeInBytes) {
            // The offset is in bytes into the destination, not an element index.
            byte[] dst = new byte[sizeInBytes];
            int count = Read(dst, sizeInBytes);
            Buffer.BlockCopy(dst, 0, buffer, offsetInBytes, sizeInBytes);
            return count;
        }

        public int ReadBuffer<T>(T[] buffer, int typeSizeInBytes) {
            // The byte count is the element count times the element size, so a ushort[3] takes 6
            // bytes. Bytes are read into a temporary array and block-copied raw, so the element
            // type must be primitive.
            int sizeInBytes = buffer.Length * typeSizeInBytes;
            byte[] dst = new byte[sizeInBytes];
            int count = Read(dst, sizeInBytes);
            Buffer.BlockCopy(dst, 0, buffer, 0, sizeInBytes);
            return count;
        }

        /// <summary>
        /// Returns the number of bytes actually delivered, which can be less than size at the end
        /// of the data.
        /// </summary>
        public int Read(byte[] buffer, int size) {
            int allSize = size;
            int copied = 0;
            int chunk = 0;

            if (m_cache != null) {
                // Copies what the cache holds, refills it when more is wanted, and stops once size
                // is satisfied or a refill brings nothing. Example: with a 4-byte cache holding 3
                // unread bytes and a 10-byte request, it copies 3, then 4 after a refill, then 3
                // after another.
                do {
                    // clamp to available
                    chunk = Math.Min(size, m_cacheAvailable);

                    // transfer
                    if (chunk > 0) {
                        Buffer.BlockCopy(m_cache, m_cachePos, buffer, copied, chunk);

                        copied += chunk;
                        size -= chunk;
                        m_cachePos += chunk;
                        m_cacheAvailable -= chunk;
                    }

                    // continue?
                    if (size != 0 && m_cacheAvailable <= 0) {
                        FillCache();
                    }

                    if (size <= 0) break;
                } while (m_cacheAvailable > 0);
            } else {
                // Uncached path: one stream read into the start of buffer, which may deliver fewer
                // bytes than requested.
                size -= m_stream.Read(buffer, 0, size);
            }

            return (allSize - size);
        }

        public long FTell() {
            if (m_stream != null) {
                // Stream position minus unread cached bytes. After a 512-byte fill with 200 bytes
                // consumed, the stream is at 512 and 312 remain, so the position is 200.
                return m_stream.Position - m_cacheAvailable;
            } else if (m_cache != null) {
                // Only a full cache without a stream remains, where the cache index is the file
                // position.
                return m_cachePos;
            }
            return 0;
        }
        public void FSeek(uint offset) {
            FSeek(offset, 0);
        }
        public void FSeek(uint offset, uint start_offset) {
            uint position = start_offset + offset;
            if (m_stream != null) {
                // Discards cached bytes so the next read refills from the new stream position;
                // FillCache resets m_cachePos to 0.
                m_cacheAvailable = 0;
                m_stream.Seek(position, SeekOrigin.Begin);
            } else {
                // In cache-only mode, moves within the loaded file and recomputes how many bytes
                // remain after the new position.
                m_cachePos = (int)position;
                m_cacheAvailable = (int)m_length - m_cachePos;
            }
        }
        public int Skip(int value) {
            if (value <= 0) {
                return 0;
            }

            // Consumes cached bytes first so only the remainder needs a stream seek. The return
            // value is always 0.
            if (m_cacheAvailable > 0) {
                int skipped = Math.Min(value, m_cacheAvailable);
                m_cacheAvailable -= skipped;
                m_cachePos += skipped;
                value -= skipped;
            }

            if (value > 0) {
                m_stream.Seek(value, SeekOrigin.Current);
            }
            return 0;
        }

        public void FillCache() {
            // The bytes left in the file from the logical position, capped at the cache length,
            // are read into the cache from index 0.
            long size = m_length - (this.FTell());
            long amount = Math.Min(m_cache.Length, size);

            // Nothing is read once the stream is gone or at its end, which leaves the cache empty.
            if (m_stream != null && m_stream.Position != m_length) {
                m_cachePos = 0;
                m_cacheAvailable = m_stream.Read(m_cache, 0, (int)amount);
            } else {
                m_cacheAvailable = 0;
            }
        }

        public int GetLength() {
            return (int)m_length;
        }
    }
}
