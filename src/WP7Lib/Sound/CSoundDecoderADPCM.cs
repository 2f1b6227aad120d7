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
                m_samplesPerBlock = (((((uint)m_formh.blockAlign - (uint)m_preambleSize) << 1)) + 1);
            } else {
                m_samplesPerBlock = (((uint)m_formh.blockAlign - (uint)m_preambleSize) + 1);
            }

	        UInt32 blocks = (UInt32)(m_dh.chunkSize / m_formh.blockAlign);
            m_pcmSize = (UInt32)(blocks * m_samplesPerBlock) * 2 * m_formh.numChannels;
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
            int end = (int)((nbSample / m_samplesPerBlock) * m_formh.blockAlign);
            if (end + m_totalDataBytesRead >= m_dh.chunkSize) end = (int)(m_dh.chunkSize - m_totalDataBytesRead);
            int nif = (end / m_readBufferSize);
            if (nif * m_readBufferSize < end) nif += 1;
            int samplesRead = 0;
            int j = 0;
            int j1 = j + 1;
            int i, Bytesread;
            int amp, nbytesread;

            for (; nif > 0 ; nif--) {
                i = m_readBufferSize;
                if (m_readBufferSize > end) i = end;
                end -= m_readBufferSize;
                Bytesread = m_file.Read(m_readBuffer, i);
                m_totalDataBytesRead += (uint)Bytesread;
                int k = 0;
                amp = (Bytesread / m_formh.blockAlign);
                samplesRead += (int)(m_samplesPerBlock * amp);
                if (m_formh.numChannels == 1) {
                    for (nbytesread = amp * ((int)m_formh.blockAlign - (int)m_preambleSize + 1); nbytesread > 0 ; nbytesread--) {
                        if ((m_flags & ProcessControl.k_needToProcessPreamble) != 0) {
                            m_stateLeft = new AdpcmState(m_readBuffer, k);
                            WriteShort(outbuf, j++, m_stateLeft.GetPrevSample());
                            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) {
                                outbuf[j * 2] = outbuf[j * 2 - 2];
                                outbuf[j * 2 + 1] = outbuf[j * 2 - 1];
                                j++;
                            }
                            k += m_preambleSize;
                            m_curByteInBlock = m_preambleSize;
                            m_flags &= ~ProcessControl.k_needToProcessPreamble;
                        } else {
                            WriteShort(outbuf, j++, AdpcmDecoder.DecodeAdpcm(m_readBuffer[k] & 0x0F, m_stateLeft));
                            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) {
                                outbuf[j * 2] = outbuf[j * 2 - 2];
                                outbuf[j * 2 + 1] = outbuf[j * 2 - 1];
                                j++;
                            }
                            WriteShort(outbuf, j++, AdpcmDecoder.DecodeAdpcm(m_readBuffer[k] >> 4 & 0x0F, m_stateLeft));
                            if (WP7CGame.LibConfig.Sound_DecodeForceStereo) {
                                outbuf[j * 2] = outbuf[j * 2 - 2];
                                outbuf[j * 2 + 1] = outbuf[j * 2 - 1];
                                j++;
                            }
                            k ++;
                            if(++m_curByteInBlock >= m_formh.blockAlign) {
                                m_flags |= ProcessControl.k_needToProcessPreamble;
                            }
                        }
                    }
                } else {
                    int j2 = 4;
                    for (nbytesread = (int)(m_samplesPerBlock * amp); nbytesread > 0 ; nbytesread--) {
                        if ((m_flags & ProcessControl.k_needToProcessPreamble) != 0) {
                            m_stateLeft = new AdpcmState(m_readBuffer, k);
                            m_stateRight = new AdpcmState(m_readBuffer, k + 4);
                            WriteShort(outbuf, j, m_stateLeft.GetPrevSample());
                            j += 2;
                            WriteShort(outbuf, j1, m_stateRight.GetPrevSample());
                            j1 += 2;
                            k += m_preambleSize;
                            m_curByteInBlock = m_preambleSize;
                            m_flags &= ~ProcessControl.k_needToProcessPreamble;
                        } else {
                            if (m_curSampleInChunk < j2) {
                                WriteShort(outbuf, j, AdpcmDecoder.DecodeAdpcm(m_readBuffer[k] & 0x0F, m_stateLeft));
                                j += 2;
                                WriteShort(outbuf, j, AdpcmDecoder.DecodeAdpcm(m_readBuffer[k] >> 4 & 0x0F, m_stateLeft));
                                j += 2;
                            }
                            else {
                                WriteShort(outbuf, j1, AdpcmDecoder.DecodeAdpcm(m_readBuffer[k] & 0x0F, m_stateRight));
                                j1 += 2;
                                WriteShort(outbuf, j1, AdpcmDecoder.DecodeAdpcm(m_readBuffer[k] >> 4 & 0x0F, m_stateRight));
                                j1 += 2;
                            }
                            k ++;
                            m_curSampleInChunk ++;
                            m_curByteInBlock++;
                            if(m_curSampleInChunk >= SAMPLES_PER_CHUNK) {
                                m_curSampleInChunk = 0;
                                if(m_curByteInBlock >= m_formh.blockAlign) {
                                    m_flags |= ProcessControl.k_needToProcessPreamble;
                                }
                            }
                        }
                    }
                }
            }
            int read;
            if (loop && (m_totalDataBytesRead == m_dh.chunkSize)) {
                /* If loop activated rewind sound */
                this.GoTo(0);
                read = (int)(m_facth.factData % nbSample);
                if (read == 0) read = samplesRead;
            } else {
                read = samplesRead;
            }
            return (int)read;
        }
        public override void GoTo(int sample) {
		    m_file.FSeek((uint)m_baseOffset, 0);
		    /* Reset state */
		    m_flags |= ProcessControl.k_needToProcessPreamble;
		    m_totalDataBytesRead = 0;
        }
	    public override int GetNumSamplesPerDecode(int neededSamplesPerDecode) {

            int rest = (int)(neededSamplesPerDecode % m_samplesPerBlock);
            if (rest != 0) {
                neededSamplesPerDecode += ((int)m_samplesPerBlock - rest);
            }
		    return (int)neededSamplesPerDecode;
	    }
	}
}
