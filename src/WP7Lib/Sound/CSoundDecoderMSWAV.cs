/*
 * Loads a whole RIFF/WAV sound into an XNA SoundEffect. After reading the RIFF and format headers,
 * it picks the PCM or ADPCM decoder by compression code and decodes all samples into one PCM
 * buffer in a single call.
 */
namespace WP7Lib.Sound {
    using Microsoft.Xna.Framework.Audio;
    
    public class CSoundDecoderMSWAV  {
        public CSoundDecoderMSWAV() {
        }

        public SoundEffect LoadSound(ISoundReader pFile, uint StartOffset, out int ByteCount) {
            pFile.FSeek(StartOffset, 0);
            
            RiffHeader riffHeader = RiffHeader.FromFile(pFile);
            FormatHeader fmtHeader = FormatHeader.FromFile(pFile);

            CSoundDecoder decoder = null;
            byte[] pcmData = null;
            ByteCount = 0;

            switch (fmtHeader.compressionCode) {
                case (ushort)SoundCompression.PCM:
                    decoder = new CSoundDecoderPCM(pFile, ref riffHeader, ref fmtHeader);
                    break;
                case (ushort)SoundCompression.ADPCM:
                    decoder = new CSoundDecoderADPCM(pFile, ref riffHeader, ref fmtHeader);
                    break;
                // Other compression codes return null with ByteCount left at 0.
                default: return null;
            }

            ByteCount = decoder.GetPCMSize();
            pcmData = new byte[decoder.GetPCMSize()];
            // Rounding the effective sample count up to whole blocks lets the single Decode cover
            // the last block. Looping is off, so there is no rewind.
            decoder.Decode(pcmData, decoder.GetNumSamplesPerDecode(decoder.GetNbEffectiveSamples()), false);
            
            return new SoundEffect(pcmData, (int)fmtHeader.sampleRate, decoder.GetChannel() == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
        }
    }
}
