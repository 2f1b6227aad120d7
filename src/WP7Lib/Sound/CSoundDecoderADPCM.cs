/*
 * Decodes block-based 4-bit ADPCM WAV data into 16-bit little-endian PCM, mono or interleaved
 * stereo. The constructor reads the fact and data chunk headers, records where sample data begins,
 * and derives samples per block and PCM size. Decode reads whole blocks through the reader and
 * restarts each channel's AdpcmState from every block's header. It expands each data byte into two
 * samples through AdpcmDecoder. The preamble flag and byte counters persist between calls, and
 * GoTo rewinds to the data start for looping.
 */
namespace WP7Lib.Sound {
    using System;

    class CSoundDecoderADPCM : CSoundDecoder {
        public enum ProcessControl {
		    k_needToProcessPreamble		= (1 << 0),
	    };
        private const int SAMPLES_PER_CHUNK =			8;

        protected AdpcmState m_stateLeft;
        protected AdpcmState m_stateRight;
        protected ISoundReader m_file;

        protected SByte[] m_readBuffer;
        protected int m_readBufferSize;
        protected UInt32 m_curBlockRemaining;
        protected UInt32 m_curSampleInChunk;
        protected UInt32 m_curByteInBlock;

        protected RiffHeader m_rh;
        protected FormatHeader m_formh;
        protected FactHeader m_facth;
        protected DataHeader m_dh;

        protected UInt32 m_pcmSize;
        protected UInt32 m_effectiveNbSamples;
        protected UInt32 m_samplesPerBlock;
        protected byte m_preambleSize;
        protected UInt32 m_totalDataBytesRead;

        protected int m_baseOffset;
        protected ProcessControl m_flags;

        public override int GetSamplingRate() {
            return (int)m_formh.sampleRate;
        }
        public override int GetChannel() {
            // Forced stereo reports two channels, and GetPCMSize doubles mono output, because
            // Decode duplicates each mono sample.
            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) return 2;
            return m_formh.numChannels;
        }
        public override int GetPCMSize() {
            if (WP7CGame.LibConfig.Sound_DecodeForceStereo && m_formh.numChannels==1) return (int)(m_pcmSize*2);
            return (int)m_pcmSize;
        }

        public override int GetNbEffectiveSamples() {
            return (int)m_effectiveNbSamples;
        }
        public override int GetTotalSamples(){
            return (int)((m_dh.chunkSize / m_formh.blockAlign) * m_samplesPerBlock);
        }

        public CSoundDecoderADPCM(ISoundReader file, ref RiffHeader rh, ref FormatHeader formh) {
            m_file = file;
            m_baseOffset = 0;
            m_readBuffer = null;
            m_curSampleInChunk = 0;
            m_curByteInBlock = 0;

            m_rh = rh;
            m_formh = formh;

            m_flags = ProcessControl.k_needToProcessPreamble;
            m_totalDataBytesRead = 0;

		    // Largest multiple of blockAlign not above 4096, but at least one block: blockAlign
		    // 1024 gives 4096, 1500 gives 3000, and 5000 gives 5000.
		    m_readBufferSize = Math.Max(1, 4096 / m_formh.blockAlign) * m_formh.blockAlign;
            m_readBuffer = new SByte[m_readBufferSize];

            m_baseOffset = (int)m_file.FTell();

            /* Advance to fact chunk (except is the fact chunk is retarded after the PCM chunk */
		    if ( m_formh.chunkDataSize > 16 ) m_file.FSeek(((uint)m_baseOffset + (m_formh.chunkDataSize - 16)), 0);

            m_facth = FactHeader.FromFile(m_file);
		    m_dh = DataHeader.FromFile(m_file);

            m_baseOffset = (int)m_file.FTell();

            m_preambleSize = (byte)(AdpcmState.Size * m_formh.numChannels);
            
            if (m_formh.numChannels == 1) {
                // Mono: each data byte after the 4-byte header holds two samples, plus the
                // header's own sample. blockAlign 256 gives 252 × 2 + 1 = 505.
                m_samplesPerBlock = (((((uint)m_formh.blockAlign - (uint)m_preambleSize) << 1)) + 1);
            } else {
                // Stereo: each byte holds two samples of one channel, so the data bytes give one
                // frame per byte plus the header frame. blockAlign 512 gives 504 + 1 = 505.
                m_samplesPerBlock = (((uint)m_formh.blockAlign - (uint)m_preambleSize) + 1);
            }

	        UInt32 blocks = m_dh.chunkSize / m_formh.blockAlign;
            // Bytes of 16-bit PCM: 10 mono blocks of 505 samples give 10 × 505 × 2 = 10100 bytes.
            m_pcmSize = blocks * m_samplesPerBlock * 2 * m_formh.numChannels;
            m_effectiveNbSamples = m_facth.factData;
	    }

	    ~CSoundDecoderADPCM() {
            m_readBuffer = null;
	    }

        private void WriteShort(byte[] outbuf, int shortIndex, short value) {
            outbuf[shortIndex * 2] = (byte)(value & 0xFF);
            outbuf[shortIndex * 2 + 1] = (byte)((value & 0xFF00) >> 8);
        }

        public override int Decode(byte[] outbuf, int nbSample, bool loop) {
            // Only whole blocks are decoded, since integer division drops a partial block. The
            // byte count is then clamped to the data left in the chunk.
            int bytesToDecode = (int)((nbSample / m_samplesPerBlock) * m_formh.blockAlign);
            if (bytesToDecode + m_totalDataBytesRead >= m_dh.chunkSize) bytesToDecode = (int)(m_dh.chunkSize - m_totalDataBytesRead);
            // Number of reads of at most the buffer size, rounded up: 10000 bytes with a 4096-byte
            // buffer take 3 passes.
            int loopCount = (bytesToDecode / m_readBufferSize);
            if (loopCount * m_readBufferSize < bytesToDecode) loopCount += 1;
            int samplesRead = 0;
            int outIndex = 0;
            // Output positions restart at 0 on each call. In stereo, left samples go to even slots
            // and right samples to odd slots.
            int rightIndex = outIndex + 1;
            int bytesToRead, bytesRead;
            int blocksRead, remaining;

            for (; loopCount > 0 ; loopCount--) {
                bytesToRead = m_readBufferSize;
                if (m_readBufferSize > bytesToDecode) bytesToRead = bytesToDecode;
                bytesToDecode -= m_readBufferSize;
                bytesRead = m_file.Read(m_readBuffer, bytesToRead);
                m_totalDataBytesRead += (uint)bytesRead;
                int readPos = 0;
                blocksRead = (bytesRead / m_formh.blockAlign);
                samplesRead += (int)(m_samplesPerBlock * blocksRead);
                if (m_formh.numChannels == 1) {
                    // One iteration for the block header plus one per data byte, so a 256-byte
                    // block takes 256 − 4 + 1 = 253.
                    for (remaining = blocksRead * (m_formh.blockAlign - m_preambleSize + 1); remaining > 0 ; remaining--) {
                        if ((m_flags & ProcessControl.k_needToProcessPreamble) != 0) {
                            m_stateLeft = new AdpcmState(m_readBuffer, readPos);
                            WriteShort(outbuf, outIndex++, m_stateLeft.GetPrevSample());
                            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) {
                                // Forced stereo copies the two bytes just written into the next
                                // slot, turning each mono sample into a left/right pair.
                                outbuf[outIndex * 2] = outbuf[outIndex * 2 - 2];
                                outbuf[outIndex * 2 + 1] = outbuf[outIndex * 2 - 1];
                                outIndex++;
                            }
                            readPos += m_preambleSize;
                            m_curByteInBlock = m_preambleSize;
                            m_flags &= ~ProcessControl.k_needToProcessPreamble;
                        } else {
                            // Low nibble first, then high nibble. Masking after the shift drops
                            // the sign bits the sbyte brings, so 0xA3 yields 3, then 10.
                            WriteShort(outbuf, outIndex++, AdpcmDecoder.DecodeAdpcm(m_readBuffer[readPos] & 0x0F, m_stateLeft));
                            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) {
                                outbuf[outIndex * 2] = outbuf[outIndex * 2 - 2];
                                outbuf[outIndex * 2 + 1] = outbuf[outIndex * 2 - 1];
                                outIndex++;
                            }
                            WriteShort(outbuf, outIndex++, AdpcmDecoder.DecodeAdpcm(m_readBuffer[readPos] >> 4 & 0x0F, m_stateLeft));
                            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) {
                                outbuf[outIndex * 2] = outbuf[outIndex * 2 - 2];
                                outbuf[outIndex * 2 + 1] = outbuf[outIndex * 2 - 1];
                                outIndex++;
                            }
                            readPos ++;
                            // The header counted as the first bytes of the block, so reaching
                            // blockAlign means the next byte starts a new block header.
                            if(++m_curByteInBlock >= m_formh.blockAlign) {
                                m_flags |= ProcessControl.k_needToProcessPreamble;
                            }
                        }
                    }
                } else {
                    // Stereo data comes in groups of 8 bytes: 4 bytes of left-channel samples,
                    // then 4 bytes of right-channel samples. m_curSampleInChunk counts bytes
                    // within the group.
                    int channelBytesInChunk = 4;
                    for (remaining = (int)(m_samplesPerBlock * blocksRead); remaining > 0 ; remaining--) {
                        if ((m_flags & ProcessControl.k_needToProcessPreamble) != 0) {
                            m_stateLeft = new AdpcmState(m_readBuffer, readPos);
                            m_stateRight = new AdpcmState(m_readBuffer, readPos + 4);
                            WriteShort(outbuf, outIndex, m_stateLeft.GetPrevSample());
                            outIndex += 2;
                            WriteShort(outbuf, rightIndex, m_stateRight.GetPrevSample());
                            rightIndex += 2;
                            readPos += m_preambleSize;
                            m_curByteInBlock = m_preambleSize;
                            m_flags &= ~ProcessControl.k_needToProcessPreamble;
                        } else {
                            if (m_curSampleInChunk < channelBytesInChunk) {
                                WriteShort(outbuf, outIndex, AdpcmDecoder.DecodeAdpcm(m_readBuffer[readPos] & 0x0F, m_stateLeft));
                                outIndex += 2;
                                WriteShort(outbuf, outIndex, AdpcmDecoder.DecodeAdpcm(m_readBuffer[readPos] >> 4 & 0x0F, m_stateLeft));
                                outIndex += 2;
                            }
                            else {
                                WriteShort(outbuf, rightIndex, AdpcmDecoder.DecodeAdpcm(m_readBuffer[readPos] & 0x0F, m_stateRight));
                                rightIndex += 2;
                                WriteShort(outbuf, rightIndex, AdpcmDecoder.DecodeAdpcm(m_readBuffer[readPos] >> 4 & 0x0F, m_stateRight));
                                rightIndex += 2;
                            }
                            readPos ++;
                            m_curSampleInChunk ++;
                            m_curByteInBlock++;
                            if(m_curSampleInChunk >= SAMPLES_PER_CHUNK) {
                                m_curSampleInChunk = 0;
                                // A new block header is only looked for at the end of an 8-byte
                                // group.
                                if(m_curByteInBlock >= m_formh.blockAlign) {
                                    m_flags |= ProcessControl.k_needToProcessPreamble;
                                }
                            }
                        }
                    }
                }
            }
            int result;
            // When looping and all data has been read, the source is rewound and the result is the
            // sample count of the final partial pass. factData 1000 with nbSample 505 gives 495;
            // an exact multiple returns samplesRead instead.
            if (loop && (m_totalDataBytesRead == m_dh.chunkSize)) {
                /* If loop activated rewind sound */
                this.GoTo(0);
                result = (int)(m_facth.factData % nbSample);
                if (result == 0) result = samplesRead;
            } else {
                result = samplesRead;
            }
            return result;
        }
        public override void GoTo(int sample) {
		    // The sample argument is not used. Playback restarts at the data start, and the next
		    // block header is processed again.
		    m_file.FSeek((uint)m_baseOffset, 0);
		    /* Reset state */
		    m_flags |= ProcessControl.k_needToProcessPreamble;
		    m_totalDataBytesRead = 0;
        }
	    public override int GetNumSamplesPerDecode(int neededSamplesPerDecode) {

            // Rounds up to whole blocks: 1000 with 505 samples per block gives 1010.
            int rest = (int)(neededSamplesPerDecode % m_samplesPerBlock);
            if (rest != 0) {
                neededSamplesPerDecode += ((int)m_samplesPerBlock - rest);
            }
		    return neededSamplesPerDecode;
	    }
	}
}
