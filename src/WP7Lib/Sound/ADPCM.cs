/*
 * Holds one channel's ADPCM predictor state, the previous sample and index, read from the 4-byte
 * header at the start of each block. The header is a little-endian 16-bit sample, an index byte
 * and a padding byte.
 */
using System;

namespace WP7Lib.Sound
{
	internal class AdpcmState
	{
        public void SetPrevSample(short sample) {
            this.m_prevSample = sample;
        }
        public short GetPrevSample() {
            return this.m_prevSample;
        }

        public void SetPrevIndex(byte index) {
            this.m_prevIndex = index;
        }
        public byte GetPrevIndex() {
            return this.m_prevIndex;
        }

		public const int Size = 4;
		
		private short m_prevSample;
		private byte m_prevIndex;
		private byte _padding;

		public AdpcmState()
		{
		}
		
		public AdpcmState(SByte[] MemBuffer, int StartIndex)
		{
            // Each byte is cast to byte before shifting so a negative sbyte is not sign-extended:
            // bytes 0x34, 0x12 give 0x1234.
            m_prevSample = (short)((byte)MemBuffer[StartIndex + 1] << 8 | (byte)MemBuffer[StartIndex]);
            m_prevIndex = (byte)MemBuffer[StartIndex + 2];
            _padding = (byte)MemBuffer[StartIndex + 3];
		}
		
		protected AdpcmState( AdpcmState state )
		{
			_padding	= 0x00;
			m_prevSample		= -1;
			m_prevIndex			= 0xFF;
		}
	}
}
