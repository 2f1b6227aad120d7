namespace WP7Lib.Sound {
    using Microsoft.Xna.Framework.Audio;
    
    public class CSoundDecoderMSWAV  {
        public CSoundDecoderMSWAV() {
        }

        public SoundEffect LoadSound(ISoundReader pFile, uint StartOffset, out int ByteCount) {
            pFile.FSeek(StartOffset, 0);
            
            RiffHeader mRiffHeader = RiffHeader.FromFile(pFile);
            FormatHeader mFmtHeader = FormatHeader.FromFile(pFile);

            CSoundDecoder decoder = null;
            byte[] compressedData = null;
            ByteCount = 0;

            switch (mFmtHeader.compressionCode) {
                case 1:
                    decoder = new CSoundDecoderPCM(pFile, ref mRiffHeader, ref mFmtHeader);
                    break;
                case 17:
                    decoder = new CSoundDecoderADPCM(pFile, ref mRiffHeader, ref mFmtHeader);
                    break;
                default: return null;
            }

            ByteCount = decoder.GetPCMSize();
            compressedData = new byte[decoder.GetPCMSize()];
            decoder.Decode(compressedData, decoder.GetNumSamplesPerDecode(decoder.GetNbEffectiveSamples()), false);
            
            return new SoundEffect(compressedData, (int)mFmtHeader.sampleRate, decoder.GetChannel() == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
        }
    }
}
