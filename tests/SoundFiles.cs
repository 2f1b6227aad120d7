/*
 * Test helpers for the sound tests: a settable sound config, a scope that swaps it in as the
 * game's library config, and writers for WAV and sound .xnb files under Content. SoundConfig's
 * overrides read its public fields on every call, so a test can change a field while a ConfigScope
 * holding it is active and the sound code sees the new value. SoundFiles builds PCM and IMA ADPCM
 * WAV bytes in memory and writes SoundEffect and Song assets. It records each path so that Dispose
 * deletes the files and any subfolders they leave empty.
 */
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
        /// <summary>
        /// All false by default, so a fresh SoundConfig turns off load on play, the one-music rule,
        /// forced stereo and MediaPlayer music.
        /// </summary>
        public bool LoadOnPlay, OneMusic, ForceStereo, MediaPlayer;
        /// <summary>
        /// Music slots allowed at once: 1 unless a test raises it.
        /// </summary>
        public int MaxMusic = 1;
        /// <summary>
        /// With empty base paths, asset names resolve directly under Content.
        /// </summary>
        public string SoundPath = string.Empty, VoicePath = string.Empty;

        /// <summary>
        /// Each override returns the field as it is when read, so a change made during a
        /// ConfigScope takes effect at once.
        /// </summary>
        public override bool Sound_LoadSoundOnPlay { get { return LoadOnPlay; } }
        public override bool Sound_UseMediaPlayer { get { return MediaPlayer; } }
        public override bool Sound_OneMusicLoaded { get { return OneMusic; } }
        public override bool Sound_DecodeForceStereo { get { return ForceStereo; } }
        public override int Sound_MaxMusicPlaying { get { return MaxMusic; } }
        public override string Sound_BasePath { get { return SoundPath; } }
        public override string Voice_BasePath { get { return VoicePath; } }
    }

    /// <summary>Puts a config in WP7CGame.LibConfig (read by the sound code) and restores the game's own.</summary>
    public sealed class ConfigScope : IDisposable
    {
        /// <summary>
        /// The private static s_libConfig field of WP7CGame; GetField returns null if no such field
        /// exists, and the constructor would then throw NullReferenceException.
        /// </summary>
        private static readonly FieldInfo s_field = typeof(WP7CGame).GetField("s_libConfig", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object m_saved;

        public ConfigScope(WP7LibConfig config)
        {
            // The saved config is put back by Dispose. The field is static, so the swap affects
            // every game and test until then, and nested scopes must be disposed in reverse order,
            // as nested using blocks do.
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
            // Two bytes per sample; BlockCopy copies them in the host's byte order, which gives
            // WAV's little-endian samples on a little-endian machine.
            byte[] data = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            // Tag 1 is PCM, and byte rate and block align follow from 2 bytes per sample per
            // channel: mono at 8000 Hz gives 16000 bytes a second and blocks of 2.
            return Wav(1, channels, rate, rate * channels * 2, channels * 2, 16, new byte[0], null, data);
        }

        /// <summary>IMA ADPCM WAV: fmt of 20 bytes (cbSize, samples per block), fact chunk, then the blocks.</summary>
        public static byte[] AdpcmWav(byte[] blocks, int channels, int rate, int blockAlign, int samplesPerBlock, int factSamples)
        {
            // cbSize is fixed at 2 because one two-byte field follows: samples per block, written
            // low byte first.
            byte[] extra = { 2, 0, (byte)samplesPerBlock, (byte)(samplesPerBlock >> 8) };
            // Tag 0x11 at 4 bits a sample; the byte rate uses integer division, e.g. 8000 * 8 / 9
            // = 7111 for the 8-byte mono block.
            return Wav(0x11, channels, rate, rate * blockAlign / samplesPerBlock, blockAlign, 4, extra, factSamples, blocks);
        }

        private static byte[] Wav(int format, int channels, int rate, int byteRate, int blockAlign, int bits, byte[] fmtExtra, int? fact, byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // Chunk ids go out as char arrays, one byte each under BinaryWriter's default UTF-8,
            // because Write(string) would add a length prefix.
            w.Write("RIFF".ToCharArray());
            // Placeholder for the RIFF size, patched once the total length is known.
            w.Write(0);
            w.Write("WAVEfmt ".ToCharArray());
            // fmt chunk size: 16 for the fixed fields plus any extra bytes.
            w.Write(16 + fmtExtra.Length);
            w.Write((short)format);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(byteRate);
            w.Write((short)blockAlign);
            w.Write((short)bits);
            w.Write(fmtExtra);
            // Only ADPCM files get a fact chunk with the decoded sample count; PcmWav passes null.
            if (fact.HasValue)
            {
                w.Write("fact".ToCharArray());
                w.Write(4);
                w.Write(fact.Value);
            }
            w.Write("data".ToCharArray());
            w.Write(data.Length);
            w.Write(data);
            // The RIFF size counts everything after the RIFF id and this field, hence length - 8.
            // A mono 400-sample PCM file is 12 + 24 + 808 = 844 bytes, so 836 goes here.
            w.Seek(4, SeekOrigin.Begin);
            w.Write((int)ms.Length - 8);
            return ms.ToArray();
        }

        /// <summary>
        /// Reader names are given short and get the XNA content namespace prepended before
        /// Xnb.Write puts them in the header; the path is recorded for Dispose.
        /// </summary>
        private void WriteXnb(string asset, string[] readers, Action<BinaryWriter> body)
        {
            string path = Path.Combine(ContentDir, asset + ".xnb");
            m_paths.Add(path);
            Xnb.Write(path, Array.ConvertAll(readers, r => "Microsoft.Xna.Framework.Content." + r), body);
        }

        /// <summary>Writes bytes as Content/name; removed on Dispose.</summary>
        public string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(ContentDir, name);
            // Makes any subfolder in the name; Dispose later removes such folders once they are
            // empty.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            m_paths.Add(path);
            return path;
        }

        /// <summary>Writes Content/asset.xnb holding a 16-bit PCM SoundEffect of the given length (a ramp).</summary>
        public void WriteSoundEffect(string asset, int milliseconds, int channels = 1, int rate = 8000)
        {
            // Whole frames only: rate * milliseconds / 1000 frames times blockAlign. 2000 ms of
            // mono at 8000 Hz gives 16000 frames and 32000 bytes; 3000 ms of stereo gives 96000
            // bytes.
            int blockAlign = channels * 2;
            byte[] data = new byte[rate * milliseconds / 1000 * blockAlign];
            // The cast makes byte i equal i mod 256, a repeating ramp.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)i;
            }
            // Written in the order the SoundEffect reader takes them: format size and the 18-byte
            // WAVEFORMATEX, data length and data, loop start and length in frames, then the
            // duration in milliseconds.
            WriteXnb(asset, new[] { "SoundEffectReader" }, w =>
            {
                w.Write(18);                                // WAVEFORMATEX
                w.Write((short)1);
                w.Write((short)channels);
                w.Write(rate);
                w.Write(rate * blockAlign);
                w.Write((short)blockAlign);
                w.Write((short)16);
                // cbSize 0: no extra format bytes.
                w.Write((short)0);
                w.Write(data.Length);
                w.Write(data);
                w.Write(0);                                 // loop start
                w.Write(data.Length / blockAlign);          // loop length
                // The duration is the milliseconds passed in, which agrees with the frame count
                // above; the manager tests expect durations such as 2000.0 from it.
                w.Write(milliseconds);
            });
        }

        /// <summary>One second of silence, Ogg Vorbis 8 kHz mono (oggenc -q -1), the format of Songs on DesktopGL.</summary>
        public static readonly byte[] SilenceOgg = Convert.FromBase64String(
            "T2dnUwACAAAAAAAAAAAHPT1LAAAAAPjY6gUBHgF2b3JiaXMAAAAAAUAfAAAAAAAAQB8AAAAAAACZAU9nZ1MAAAAAAAAAAAAABz09SwEAAABUnO"
            + "ceCkT//////////5ADdm9yYmlzNAAAAFhpcGguT3JnIGxpYlZvcmJpcyBJIDIwMjAwNzA0IChSZWR1Y2luZyBFbnZpcm9ubWVudCkAAAAAAQV2"
            + "b3JiaXMPQkNWAQAAAQAMUhQhJRlTSmMIlVJSKQUdY1BbRx1j1DlGIWQQU4hJGaV7TyqVWErIEVJYKUUdU0xTSZVSlilFHWMUU0ghU9YxZaFzFE"
            + "uGSQklbE2udBZL6JljljFGHWPOWkqdY9YxRR1jUlJJoXMYOmYlZBQ6RsXoYnwwOpWiQii+x95S6S2FiluKvdcaU+sthBhLacEIYXPttdXcSmrF"
            + "GGOMMcbF4lMogtCQVQAAAQAAQAQBQkNWAQAKAADCUAxFUYDQkFUAQAYAgAAURXEUx3EcR5IkywJCQ1YBAEAAAAIAACiO4SiSI0mSZFmWZVmWpn"
            + "mWqLmqL/uuLuuu7eq6DoSGrAQAgAAAGEahdUwqgxBDykOEFGPQM6MQQwxMxhxjTjSkDDKIM8WQMohbLC6oEAShISsCgCgAAMAYxBhiDDnnpGRS"
            + "IueYlE5KA52j1FHKKJUUS4wZpRJbiTGCzlHqKGWUQoylxYxSibHEVAAAQIADAECAhVBoyIoAIAoAgDAGKYWUQowp5hRziDHlHIMMMcYgZM4p6B"
            + "iTTkrlnJPOSYkYY84xB5VzTkrnpHLQScmkEwAAEOAAABBgIRQasiIAiBMAMEiSplmaJoqWpomiZ4qq6omiqlqeZ5qeaaqqZ5qqaqqq65qq6sqW"
            + "55mmZ5qq6pmmqoqm6rqmqrqup6q2bLqqLpuuatuu7Pq2a7u+7qmqbJuqK+um6sq66sq27rq27Uuep6qiqrquZ6quq7qubquua9uaasquqbqybb"
            + "quLbuybOuuLOu6ZqqubLqqLZuuLOuu7Nq2Ksu6L7qubquyrPuqLPu+bOu67tq68Iuua+uqLOu+Ksu+Mdu28Mu6LhyTJ6qqp6qu65mq66qua9uq"
            + "69q6ppqubLquLZuqK9uqLOu2K8u2rpmqLJuuK9um68qyKsu+78qybouu6+umLOu6KsvC7uq6Mcy2rfui6+q6Ksu6r8qyrru67vuybgu7pqq6bs"
            + "qyr5uyrPu2rgvLrNu6Mbqu76uyLfyqLAu/rvvCMus+Y3RdX1dtWRhW2fZ93feVY9Z1YVltW/ldW2e8vm4Mu278yq0Ly7LatrHMuq0sr68bwy7s"
            + "fFv4lZqq2rbpurpuyrKvy7outHXdV0bX9X3Vtn1flWXft4VfaRvDsIyuq/uqLOvCa8vKL+u6sOzCLyyrbSu/q+vKMNu6sNy+sCy/7gvLqtu+7+"
            + "q60rV1Zbl9n7Ert/ELAAAYcAAACDChDBQasiIAiBMAQBByDikGoWIKQgihpBBCKhVjUjLmpGTOSSmllBRKSa1iTErmnJTMMSmhlJZKKamEUloq"
            + "pcQUSmktpdZiSqnFUEprpaTWSkmtpZRiTK3FGDEmJXNOSuaclJJSayWV1jLnKGUOSuogpJRKKq2k1GLmnKQOOisdhNRKKjGVlGILqcRWSmqtpB"
            + "RjKzHV1FqOIaUYS0qxlZRabTHV1lqrNWJMSuaclMw5KiWl1koqrWXOSeogtNQ5KKmk1GIqKcXKOUkdhJQyyKiUlForqcQSUomttBRjKanF1GKu"
            + "KcUWQ0ktlpRaLKnE1mKMtbVUUyelxZJSjCWVGFusubbWagylxFZKi7GklFtrMdcWY46hpBZLK7GVlFpsteXYWss1tVRjSq3WFmONMeWUa609p9"
            + "ZiTTHV2lqsudWWW8y1505Ka6WUFktKMbbWYo0x5hxKaa2kFFspKcbWWq2txVxDKbGV0losqcTYYqy1xVZjaq3GFlutpbVaa629xlZbLq3V3GKs"
            + "PbWUa6y15lhTbQUAAAw4AAAEmFAGCg1ZCQBEAQAAxjDGGIRGKceck9Io5ZxzUirnIISQUuYchBBSypyDUEpLmXMQSkkplJJSaq2FUlJqrbUCAA"
            + "AKHAAAAmzQlFgcoNCQlQBAKgCAwXE0TRRV1XV9X7EsUVRV15Vt41csTRRVVXZtW/g1UVRV17Vt2xZ+TRRVVXZl2baFoqq6sm3bsm4Lw6iqrmvb"
            + "sm3rqK6r27qt27ovVF1Zlm1bt3Ud17Z13fZ1XfgZs23rtm7rvvAjDEff+CHk4/t0QggAAE9wAAAqsGF1hJOiscBCQ1YCABkAAIAxShmFGDNIMa"
            + "YYY0wxxpgAAIABBwCAABPKQKEhKwKAKAAAwDnnnHPOOeecc84555xzzjnnnHOOMcYYY4wxxhhjjDHGGGOMMcYYY4wxxhhjjDHGGGNMAMBOhAPA"
            + "ToSFUGjISgAgHAAAQAghKSmllFJKEVPOQUkppZRSqhSDjEpKKaWUUqQUdZRSSimllCKloKSSUkoppZRJSSmllFJKKaWMOkoppZRSSimllFJKKa"
            + "WUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimlVEoppZRSSimllFJKKaUUAGDy4AAAlWDjDCtJ"
            + "Z4WjwYWGrAQAcgMAAIUYgxBCaa2kVFJKJVXOQSgllJRKSimVlFKqmIMQSiqppZJSSim10kEooZRQSikllFJKKCWEEEoJoZRUQiuphFJKB6GEEk"
            + "IpoYRUSikllM5BKCGFDkJJpZTUQkgddFRSKSGVUkopJaWUOgihlJJSSy2VUlpKqXQSUimpldRSaqm1klIJoaRWSkklpdJaSSW1EkpJJaWUUksp"
            + "hVRSSSWEklIqJbWWWkqptdZSSKmVlFJKqaXUUkolpZBKSqmUklJqJZWUUmohlZRKSSmk1EoppaRUQkmppVJaSi21lEpJqbRUUkmllJRKSSmlUk"
            + "pLKaUSSkqppZRaSSmFklJKKZWSUksltVRKCiWllFJJqbSUUksplZJSAQBABw4AAAFGVFqInWZceQSOKGSYgAIAAEAAQIAJIDBAUDAKQYAwAgEA"
            + "AAAAwAAAHwAARwEQEdGcwQFCgsICQ4PDAwAAAAAAAAAAAAAAgE9nZ1MABEAfAAAAAAAABz09SwIAAAAzpsbEIQEBAQEBAQEBAQEBAQEBAQEBAQ"
            + "EBAQEBAQEBAQEBAQEBAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==");

        /// <summary>Writes Content/asset.ogg and Content/asset.xnb, a Song (SongReader: file name, Int32 duration).</summary>
        public void WriteSong(string asset, int milliseconds)
        {
            // The .ogg goes beside the .xnb, in any subfolder the asset name has.
            Write(asset + ".ogg", SilenceOgg);
            WriteXnb(asset, new[] { "SongReader", "Int32Reader" }, w =>
            {
                // The name is stored without the asset's folder, and the .ogg sits in the same
                // folder as the .xnb; Write(string) adds the length prefix BinaryReader.ReadString
                // expects.
                w.Write(Path.GetFileName(asset) + ".ogg");
                // The XNB type-reader index for the duration object that follows: 2 is the second
                // reader listed, Int32Reader.
                w.Write7BitEncodedInt(2);
                w.Write(milliseconds);
            });
        }

        public void Dispose()
        {
            foreach (string path in m_paths)
            {
                File.Delete(path);
                string dir = Path.GetDirectoryName(path);
                // After each delete, climbs out of folders left empty, stopping at ContentDir.
                // Deleting Content/sfx/a.xnb as the last file removes Content/sfx, and the climb
                // stops at Content because that path is not longer than ContentDir.
                while (dir.Length > ContentDir.Length && Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
        }
    }
}
