using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WP7Lib;

namespace WP7Lib.Tests
{
    /// <summary>Sound settings a test may change; put in force by ConfigScope.</summary>
    public class SoundConfig : TestConfig
    {
        public bool LoadOnPlay, OneMusic, ForceStereo;
        public int MaxMusic = 1;
        public string SoundPath = string.Empty, VoicePath = string.Empty;

        public override bool Sound_LoadSoundOnPlay { get { return LoadOnPlay; } }
        public override bool Sound_OneMusicLoaded { get { return OneMusic; } }
        public override bool Sound_DecodeForceStereo { get { return ForceStereo; } }
        public override int Sound_MaxMusicPlaying { get { return MaxMusic; } }
        public override string Sound_BasePath { get { return SoundPath; } }
        public override string Voice_BasePath { get { return VoicePath; } }
    }

    /// <summary>Puts a config in WP7CGame.LibConfig (read by the sound code) and restores the game's own.</summary>
    public sealed class ConfigScope : IDisposable
    {
        private static readonly FieldInfo s_field = typeof(WP7CGame).GetField("s_libConfig", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object m_saved;

        public ConfigScope(WP7LibConfig config)
        {
            m_saved = s_field.GetValue(null);
            s_field.SetValue(null, config);
        }

        public void Dispose()
        {
            s_field.SetValue(null, m_saved);
        }
    }

    /// <summary>WAV files and uncompressed SoundEffect .xnb files written the way their readers read them.</summary>
    public sealed class SoundFiles : IDisposable
    {
        public static readonly string ContentDir = Path.Combine(AppContext.BaseDirectory, "Content");
        private readonly List<string> m_paths = new List<string>();

        public static byte[] PcmWav(short[] samples, int channels, int rate)
        {
            byte[] data = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            return Wav(1, channels, rate, rate * channels * 2, channels * 2, 16, new byte[0], null, data);
        }

        /// <summary>IMA ADPCM WAV: fmt of 20 bytes (cbSize, samples per block), fact chunk, then the blocks.</summary>
        public static byte[] AdpcmWav(byte[] blocks, int channels, int rate, int blockAlign, int samplesPerBlock, int factSamples)
        {
            byte[] extra = { 2, 0, (byte)samplesPerBlock, (byte)(samplesPerBlock >> 8) };
            return Wav(0x11, channels, rate, rate * blockAlign / samplesPerBlock, blockAlign, 4, extra, factSamples, blocks);
        }

        private static byte[] Wav(int format, int channels, int rate, int byteRate, int blockAlign, int bits, byte[] fmtExtra, int? fact, byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray());
            w.Write(0);
            w.Write("WAVEfmt ".ToCharArray());
            w.Write(16 + fmtExtra.Length);
            w.Write((short)format);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(byteRate);
            w.Write((short)blockAlign);
            w.Write((short)bits);
            w.Write(fmtExtra);
            if (fact.HasValue)
            {
                w.Write("fact".ToCharArray());
                w.Write(4);
                w.Write(fact.Value);
            }
            w.Write("data".ToCharArray());
            w.Write(data.Length);
            w.Write(data);
            w.Seek(4, SeekOrigin.Begin);
            w.Write((int)ms.Length - 8);
            return ms.ToArray();
        }

        /// <summary>Writes bytes as Content/name; removed on Dispose.</summary>
        public string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(ContentDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            m_paths.Add(path);
            return path;
        }

        /// <summary>Writes Content/asset.xnb holding a 16-bit PCM SoundEffect of the given length (a ramp).</summary>
        public void WriteSoundEffect(string asset, int milliseconds, int channels = 1, int rate = 8000)
        {
            int blockAlign = channels * 2;
            byte[] data = new byte[rate * milliseconds / 1000 * blockAlign];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)i;
            }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(new byte[] { (byte)'X', (byte)'N', (byte)'B', (byte)'w', 5, 0 });
            w.Write(0);
            w.Write7BitEncodedInt(1);
            w.Write("Microsoft.Xna.Framework.Content.SoundEffectReader");
            w.Write(0);
            w.Write7BitEncodedInt(0);
            w.Write7BitEncodedInt(1);
            w.Write(18);                                // WAVEFORMATEX
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * blockAlign);
            w.Write((short)blockAlign);
            w.Write((short)16);
            w.Write((short)0);
            w.Write(data.Length);
            w.Write(data);
            w.Write(0);                                 // loop start
            w.Write(data.Length / blockAlign);          // loop length
            w.Write(milliseconds);
            w.Seek(6, SeekOrigin.Begin);
            w.Write((int)ms.Length);
            Write(asset + ".xnb", ms.ToArray());
        }

        public void Dispose()
        {
            foreach (string path in m_paths)
            {
                File.Delete(path);
                string dir = Path.GetDirectoryName(path);
                while (dir.Length > ContentDir.Length && Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
        }
    }
}
