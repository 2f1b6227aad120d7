/*
 * Defines the decoder contract for sound streams and a PCM implementation for WAV data. The base
 * class's query methods return -1 as an error value unless overridden. CSoundDecoderPCM reads the
 * data header at construction and remembers where the samples begin; Decode then copies raw bytes
 * into the caller's buffer, duplicating mono samples into stereo when the library config asks for
 * it, and rewinds to the start when looping.
 */
using WP7Lib;

namespace WP7Lib.Sound
{
	abstract class CSoundDecoder
	{
		public abstract int Decode(byte[] outbuf, int nbSample, bool loop);
		
		// in frames (1 frame = 1 sample * nChannels)
		public virtual int GetNumSamplesPerDecode(int neededSamplesPerDecode) { return neededSamplesPerDecode; }
	    
		/// - 1 if error
	    public virtual int GetSamplingRate() { return -1; }

		/// - 1 if error
	    public virtual int GetChannel() { return -1; }
	    
		/// - 1 if error
	    public virtual int GetPCMSize() { return -1; }
	    
		/// - 1 if error
	    public virtual int GetNbEffectiveSamples() { return -1; }

		/// total number of samples contained in this stream
		public virtual int GetTotalSamples() { return -1; }
		
		public virtual int GetBitsNo() { return -1; }
		
	    public abstract void GoTo(int sample);
	    
	    public virtual void CacheFile() {}
	}
	
	// used for WAV
	class CSoundDecoderPCM : CSoundDecoder
	{
		protected ISoundReader m_file;
		
		protected uint m_baseOffset;
		protected sbyte[] m_readBuffer;
		protected int m_readBufferSize;
		
		protected RiffHeader m_rh;
		protected FormatHeader m_formh;
		protected DataHeader m_dh;
		
		protected uint m_totalDataBytesRead;

		/// - 1 if error
	    public override int GetSamplingRate() { return (int)m_formh.sampleRate; }

		/// - 1 if error
	    public override int GetChannel()
		{
			if (WP7CGame.LibConfig.Sound_DecodeForceStereo)
				return 2;
			
			return m_formh.numChannels;
		}
	    
		/// - 1 if error
	    public override int GetPCMSize()
	    {
	    	if (WP7CGame.LibConfig.Sound_DecodeForceStereo && m_formh.numChannels == 1)
			{
				// Forced-stereo output doubles every mono byte, so a 1000-byte data chunk reports
				// 2000.
				return (int)(m_dh.chunkSize << 1);
			}
			
	    	return (int)(m_dh.chunkSize);
		}
	    
		/// - 1 if error
	    public override int GetNbEffectiveSamples() { return (int)(m_dh.chunkSize / m_formh.blockAlign); }

		/// total number of samples contained in this stream
		public override int GetTotalSamples() { return (int)(m_dh.chunkSize / m_formh.blockAlign); }
		
		public CSoundDecoderPCM(ISoundReader file, ref RiffHeader rh, ref FormatHeader formh)
	    {
	        m_file = file;
			m_baseOffset = 0;
			
			m_readBufferSize = 512;
			m_readBuffer = null;

			m_rh = rh;
			m_formh = formh;
			
			m_totalDataBytesRead = 0;
			
			m_readBuffer = new sbyte[m_readBufferSize];
			m_dh = DataHeader.FromFile(m_file);
	        // Taken after the data header has been read, so it is the file position of the first
	        // sample byte, which GoTo seeks back to.
	        m_baseOffset = (uint)m_file.FTell();
	    }
	    
	    ~CSoundDecoderPCM()
	    {
	        m_readBuffer = null;
	    }
		
		public override int Decode(byte[] outbuf, int nbSample, bool loop)
	    {
			int nbBytesToDecode = nbSample * m_formh.blockAlign;
	        // Clamps the request to what is left in the chunk; e.g. chunk 1000 bytes with 900
	        // already read, 256 samples at blockAlign 2 asks for 512 and is cut to 100.
	        if (nbBytesToDecode + m_totalDataBytesRead >= m_dh.chunkSize)
			    nbBytesToDecode = unchecked((int)(m_dh.chunkSize - m_totalDataBytesRead));
			
			// Rounds up to whole reads of the 512-byte buffer: 1300 bytes gives 2, then 3;
			// loopCount, not nbBytesToDecode, ends the loop below.
			int loopCount = nbBytesToDecode / m_readBufferSize;
			
			if (loopCount * m_readBufferSize < nbBytesToDecode)
  			    loopCount += 1;
			
	        int nbSampleRead = 0;
			
	        if (WP7CGame.LibConfig.Sound_DecodeForceStereo && m_formh.numChannels == 1)
			{
			    int outOffset = 0;
				
			    // outOffset increases the output buffer by 2 bytes per sample read for each interation
			    
			    while (loopCount > 0)
			    {
			        int bytesToRead = m_readBufferSize;

			        if (m_readBufferSize > nbBytesToDecode)
			            bytesToRead = nbBytesToDecode;
			
				    nbBytesToDecode -= m_readBufferSize;
					
					int bytesRead = m_file.Read<sbyte>(m_readBuffer, bytesToRead);

					m_totalDataBytesRead += unchecked((uint)bytesRead);
			        
			        int samplesRead = bytesRead / m_formh.blockAlign;
			
			        nbSampleRead += samplesRead;

	                // Each input byte goes to two places blockAlign apart; for 16-bit mono
	                // (blockAlign 2) bytes 0,1,2,3 land at 0/2, 1/3, 4/6, 5/7, so every sample is
	                // written as left then right. The output buffer must hold twice the bytes
	                // read.
	                for (int i = 0; i < bytesRead; i++)
	                    outbuf[outOffset + (2 * i) - i % m_formh.blockAlign] = outbuf[outOffset + (2 * i) - i % m_formh.blockAlign + m_formh.blockAlign] = (byte)m_readBuffer[i];

	                outOffset += 2 * bytesRead;
	                loopCount--;
			    }
			}
			else
			{
		       	int bytesRead = m_file.Read<byte>(outbuf, nbBytesToDecode);

		       	m_totalDataBytesRead += (uint)bytesRead;
		       	nbSampleRead = bytesRead / m_formh.blockAlign;
			}

	        // A short read with loop set rewinds for the next call; the returned count still
	        // covers only the samples read this time.
	        if (loop && nbSampleRead < nbSample)
	            GoTo(0);
	       
	        return nbSampleRead;
	    }
	    
	    public override void GoTo(int sample)
	    {
	    	// The sample argument is not used: the stream always returns to the first data byte
	    	// and the read counter restarts at zero.
	    	m_file.FSeek(m_baseOffset, 0);
			m_totalDataBytesRead = 0;
	    }
	}
}
