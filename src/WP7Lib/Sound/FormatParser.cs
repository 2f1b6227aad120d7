/*
 * Reads WAVE-file chunk headers from an ISoundReader, one struct per chunk kind. Each FromFile
 * consumes its fields in a fixed order from the reader's current position, so the calls must match
 * the order of the chunks in the stream. Each four-character chunk id is built by casting four
 * signed bytes to chars. The reader is left positioned just after the last field each method
 * reads.
 */
namespace WP7Lib.Sound
{
    struct RiffHeader
    {
        public string chunkId;
        public uint FileSize;
        public string riffType;

        /// <summary>
        /// Consumes 12 bytes: the chunk id, a 32-bit size, and a four-character form type.
        /// </summary>
        public static RiffHeader FromFile(ISoundReader pFile)
        {
            var header = new RiffHeader();
            var chars = new sbyte[4];

            header.chunkId = header.riffType = "";
            //riff tag
            pFile.Read(chars, 4);
            for (int i = 0; i != 4; ++i)
            {
                header.chunkId += ((char)chars[i]).ToString();
            }
            header.FileSize = pFile.ReadU32();
            pFile.Read(chars, 4);
            for (int i = 0; i != 4; ++i)
            {
                header.riffType += ((char)chars[i]).ToString();
            }

            return header;
        }
    }

    struct FormatHeader
    {
        public string chunkId;
        public uint chunkDataSize;
        public ushort compressionCode;
        public ushort numChannels;
        public uint sampleRate;
        public uint avgBytesPerSecond;
        public ushort blockAlign;
        public ushort significantBitsPerSample;

        /// <summary>
        /// Consumes a fixed 24 bytes: the id, the size, and 16 bytes of format fields, whatever
        /// chunkDataSize says.
        /// </summary>
        public static FormatHeader FromFile( ISoundReader pFile )
        {
            var header = new FormatHeader();
            var chars = new sbyte[4];
            header.chunkId = "";

            //format tag
            pFile.Read( chars, 4 );
            for (int i = 0; i != 4; ++i)
            {
                header.chunkId += ((char)chars[i]).ToString();
            }

            // The remaining fields follow the WAVE format chunk layout: codec, channels, sample
            // rate, byte rate, block alignment and bits per sample.
            header.chunkDataSize = pFile.ReadU32();
            header.compressionCode = pFile.ReadU16();
            header.numChannels = pFile.ReadU16();
            header.sampleRate = pFile.ReadU32();
            header.avgBytesPerSecond = pFile.ReadU32();
            header.blockAlign = pFile.ReadU16();
            header.significantBitsPerSample = pFile.ReadU16();

            return header;
        }
    }

    struct DataHeader
    {
        public string chunkId;
        public uint chunkSize;

        /// <summary>
        /// Consumes 8 bytes, the id and the size, leaving the reader at the first byte of the chunk
        /// body.
        /// </summary>
        public static DataHeader FromFile(ISoundReader pFile)
        {
            var header = new DataHeader();
            var chars = new sbyte[4];
            header.chunkId = "";

            pFile.Read(chars, 4);
            for (int i = 0; i != 4; ++i)
            {
                header.chunkId += ((char)chars[i]).ToString();
            }

            header.chunkSize = pFile.ReadU32();

            return header;
        }
    }

    struct FactHeader
    {
        public string chunkId;
        public uint chunkDataSize;
        public uint factData;

        /// <summary>
        /// Consumes 12 bytes: the id, the size and a single 32-bit value.
        /// </summary>
        public static FactHeader FromFile(ISoundReader pFile)
        {
            var header = new FactHeader();
            var chars = new sbyte[4];
            header.chunkId = "";

            pFile.Read(chars, 4);
            for (int i = 0; i != 4; ++i)
            {
                header.chunkId += ((char)chars[i]).ToString();
            }

            header.chunkDataSize = pFile.ReadU32();
            header.factData = pFile.ReadU32();

            return header;
        }
    }
}
