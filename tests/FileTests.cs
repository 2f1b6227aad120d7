/*
 * Checks the library's binary stream writer and reader, opening files from the content folder and
 * from isolated user storage, and game save slots. WriteAll produces one fixed byte layout, and
 * the read test consumes it in the same order. Reader tests run once per cache mode, plus an
 * explicit 5-byte cache, and check that values, positions and end-of-stream agree in all of them.
 * Each test deletes the files it creates in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using WP7Lib;
using WP7Lib.IO;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Jobs 17-19: streams, content and user files, saves. DEFAULT_CACHE and content paths read WP7CGame's config.</summary>
    [Collection("Game")]
    public class FileTests
    {
        const string UserFile = "wp7lib_test_user.dat";
        const string SaveFile = "wp7lib_test_save.dat";
        const string ObjectFile = "wp7lib_test_object.xml";

        /// <summary>
        /// Reports a reader cache size of 0; ContentFilesAndUserFiles installs it through
        /// ConfigScope to check how the default cache mode behaves then.
        /// </summary>
        class NoCacheConfig : TestConfig
        {
            public override int IO_StreamReaderCacheSize { get { return 0; } }
        }

        public FileTests(GameFixture fixture)
        {
        }

        /// <summary>
        /// Forty ints from -7 to 38993 (i * 1000 - 7), 160 bytes in all, ten times the 16-byte
        /// buffer WriteAll is given.
        /// </summary>
        static int[] Big()
        {
            int[] big = new int[40];
            for (int i = 0; i < big.Length; i++)
            {
                big[i] = i * 1000 - 7;
            }
            return big;
        }

        /// <summary>Every typed write; bufferSize 0 writes straight to the stream.</summary>
        static byte[] WriteAll(int bufferSize)
        {
            // This sequence of writes fixes the byte layout that ReadsBackEachTypeInEveryCacheMode
            // reads back in the same order, so a change here needs the same change there.
            MemoryStream ms = new MemoryStream();
            CStreamWriter w = new CStreamWriter();
            w.SetStream(ms, bufferSize);
            w.WriteByte(200);
            w.WriteBool(true);
            w.WriteShort(-1234);
            w.WriteInt(-123456789);
            w.WriteUInt(4000000000);
            w.WriteFloat(1.5f);
            w.Write<ushort>(65000, sizeof(ushort));
            w.Write<char>('Z', sizeof(char));
            w.Write<sbyte>(-5, sizeof(sbyte));
            w.Write(new byte[] { 1, 2, 3 });
            w.Write(new short[] { -2, 3 });
            w.Write(new bool[] { true, false });
            w.Write(new int[,] { { 1, 2 }, { 3, 4 } }, 2, 2, sizeof(int));
            w.Write(Big());     // larger than the buffer: goes to the stream after what is buffered
            w.CloseStream();
            return ms.ToArray();
        }

        /// <summary>
        /// Checks FileExists before each delete, so cleanup also works for names a test never got
        /// to create.
        /// </summary>
        static void DeleteUserFiles(params string[] names)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string name in names)
                {
                    if (store.FileExists(name))
                    {
                        store.DeleteFile(name);
                    }
                }
            }
        }

        [Fact]
        public void BufferedWritesGiveTheSameBytesAndSeekAndPositionAgree()
        {
            // A 16-byte buffer must produce exactly the bytes of unbuffered writing, including the
            // array that is larger than the buffer.
            Assert.Equal(WriteAll(0), WriteAll(16));

            MemoryStream ms = new MemoryStream();
            CStreamWriter w = new CStreamWriter();
            w.SetStream(ms, 16);
            w.WriteInt(1);
            w.WriteInt(2);
            Assert.Equal(8, w.Position);
            // Seeking back to 2 while bytes are still buffered makes the short overwrite bytes 2
            // and 3 of the first int, turning 1, 0, 0, 0 into 1, 0, 255, 255. Position then reads
            // 4, not the 8 already written.
            w.FSeek(2);
            Assert.Equal(2, w.Position);
            w.WriteShort(-1);
            Assert.Equal(4, w.Position);
            w.CloseStream();
            Assert.Equal(new byte[] { 1, 0, 255, 255, 2, 0, 0, 0 }, ms.ToArray());

            byte[] data = new byte[6];      // a buffer and no stream: what does not fit throws, what is there stays
            w = new CStreamWriter();
            w.SetBuffer(data);
            w.WriteInt(-1);
            w.WriteShort(3);
            Assert.Equal(6, w.Position);
            // After -1 (4 bytes) and 3 (2 bytes) the 6-byte buffer is full, so one more byte
            // throws and the data stays as written.
            Assert.ThrowsAny<ArgumentException>(() => w.WriteByte(1));
            Assert.Equal(new byte[] { 255, 255, 255, 255, 3, 0 }, data);
            // SetBuffer again restarts at position 0, so six zero bytes fill the same array
            // exactly.
            w.SetBuffer(data);
            w.Write(new byte[6]);           // as long as the buffer
            Assert.Equal(new byte[6], data);
        }

        /// <summary>
        /// The explicit size 5 is a tiny cache, so reads such as the 160-byte array must span many
        /// refills.
        /// </summary>
        [Theory]
        [InlineData(CStreamReader.NO_CACHE)]
        [InlineData(CStreamReader.FULL_CACHE)]
        [InlineData(CStreamReader.DEFAULT_CACHE)]
        [InlineData(5)]
        public void ReadsBackEachTypeInEveryCacheMode(int cacheSize)
        {
            CStreamReader r = new CStreamReader();
            // The third argument is the starting offset: 0 here, 3 in the seek test.
            r.SetStream(new MemoryStream(WriteAll(16)), cacheSize, 0);
            Assert.False(r.EndOfStream);
            Assert.Equal(200, r.ReadByte());
            Assert.True(r.ReadBool());
            Assert.Equal(-1234, r.ReadShort());
            int i;
            r.ReadInt(out i);
            Assert.Equal(-123456789, i);
            Assert.Equal(4000000000u, r.ReadUInt());
            Assert.Equal(1.5f, r.ReadFloat());
            Assert.Equal(65000, r.ReadUShort());
            Assert.Equal('Z', r.ReadChar());
            sbyte sb;
            r.ReadSByte(out sb);
            Assert.Equal(-5, sb);
            Assert.Equal(new byte[] { 1, 2, 3 }, r.Read(3));
            short[] shorts = new short[2];
            r.Read(shorts);
            Assert.Equal(new short[] { -2, 3 }, shorts);
            bool[] bools = new bool[2];
            r.Read(bools);
            Assert.Equal(new[] { true, false }, bools);
            int[,] grid = new int[2, 2];
            r.Read(grid, 2, 2);
            Assert.Equal(new int[,] { { 1, 2 }, { 3, 4 } }, grid);
            int[] big = new int[40];
            // ReadBuffer returns the number of bytes it filled: 40 ints of 4 bytes give 160, after
            // which the stream ends exactly.
            Assert.Equal(160, r.ReadBuffer(big, sizeof(int)));
            Assert.Equal(Big(), big);
            Assert.True(r.EndOfStream);
            r.Release();
        }

        [Theory]
        [InlineData(CStreamReader.NO_CACHE)]
        [InlineData(CStreamReader.FULL_CACHE)]
        [InlineData(CStreamReader.DEFAULT_CACHE)]
        [InlineData(5)]
        public void SeekAndTellAgreeInEveryCacheMode(int cacheSize)
        {
            // Each byte equals its own offset, so any value read shows where the reader was.
            byte[] data = new byte[100];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)i;
            }
            CStreamReader r = new CStreamReader();
            // Starting at offset 3, FTell reports 3 and the first byte read is 3, while Length
            // still covers all 100 bytes.
            r.SetStream(new MemoryStream(data), cacheSize, 3);
            Assert.Equal(100, r.Length);
            Assert.Equal(3, r.FTell());
            Assert.Equal(3, r.ReadByte());
            r.FSeek(10);
            Assert.Equal(10, r.Position);
            Assert.Equal(BitConverter.ToInt32(data, 10), r.ReadInt());
            Assert.Equal(14, r.FTell());
            r.Skip(6);
            Assert.Equal(20, r.FTell());
            Assert.Equal(20, r.ReadByte());
            // The two-argument seek lands at 30 + 40 = 70.
            r.FSeek(30, 40);
            Assert.Equal(70, r.FTell());
            short be;
            r.ReadShortBE(out be);
            // The big-endian read of bytes 70 and 71 gives 70 * 256 + 71 = 17991.
            Assert.Equal((70 << 8) | 71, be);
            r.FSeek(97);
            // At 97 three bytes remain, so the stream has not ended until they are read.
            Assert.False(r.EndOfStream);
            Assert.Equal(new byte[] { 97, 98, 99 }, r.Read(3));
            Assert.Equal(100, r.FTell());
            Assert.True(r.EndOfStream);
            r.Release();
        }

        [Fact]
        public void ContentFilesAndUserFiles()
        {
            // The content file is written to the Content folder under the test's base directory,
            // where CReadFile.Open finds it by name alone.
            string content = Path.Combine(AppContext.BaseDirectory, "Content", "wp7lib_test_file.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(content));
            File.WriteAllBytes(content, new byte[] { 9, 8, 7, 6, 5 });
            try
            {
                CReadFile rf = CReadFile.Open("wp7lib_test_file.bin");
                Assert.Equal(new byte[] { 9, 8, 7, 6, 5 }, rf.Read(5));
                Assert.True(rf.EndOfStream);
                CReadFile.Close(rf);
                // NO_CACHE with start offset 2 skips 9 and 8, so the first byte read is 7.
                rf = CReadFile.Open("wp7lib_test_file.bin", CStreamReader.NO_CACHE, 2);
                Assert.Equal(7, rf.ReadByte());
                CReadFile.Close(rf);
                using (new ConfigScope(new NoCacheConfig()))
                {
                    rf = CReadFile.Open("wp7lib_test_file.bin");    // DEFAULT_CACHE with a cache size of 0: no cache
                    Assert.Equal(9, rf.ReadByte());
                    Assert.Equal(new byte[] { 8, 7 }, rf.Read(2));
                    CReadFile.Close(rf);
                }
                // A missing file gives null rather than throwing, both as content and, with true,
                // as a user file.
                Assert.Null(CReadFile.Open("wp7lib_test_missing.bin"));
                Assert.Null(CReadFile.Open("wp7lib_test_missing.bin", true));
                Assert.Null(CWriteFile.Open(UserFile, false));     // only user files are written

                // Opening for writing with only the user flag clears the file: later, one short
                // written this way leaves a length of 2.
                CWriteFile wf = CWriteFile.Open(UserFile, true);
                wf.WriteInt(11);
                wf.WriteInt(22);
                wf.Close();
                Assert.True(CReadFile.UserFileExists(UserFile));

                // clear = false keeps what is there; the writer starts at 0 and can seek to the end
                wf = CWriteFile.Open(UserFile, true, false);
                wf.FSeek((uint)wf.Stream.Length);
                wf.WriteInt(33);
                wf.Close();
                rf = CReadFile.Open(UserFile, true);
                // Three ints, the two original ones and the appended one, make 12 bytes.
                Assert.Equal(12, rf.Length);
                Assert.Equal(new[] { 11, 22, 33 }, new[] { rf.ReadInt(), rf.ReadInt(), rf.ReadInt() });
                Assert.True(rf.EndOfStream);
                CReadFile.Close(rf);

                wf = CWriteFile.Open(UserFile, true);
                wf.WriteShort(44);
                wf.Close();
                rf = new CReadFile(UserFile, true);
                Assert.Equal(2, rf.Length);
                Assert.Equal(44, rf.ReadShort());
                CReadFile.Close(rf);
            }
            finally
            {
                File.Delete(content);
                DeleteUserFiles(UserFile);
            }
        }

        /// <summary>
        /// Marked for data-contract serialization, so Level and Names round-trip through SaveObject
        /// and ReadObject.
        /// </summary>
        [DataContract]
        public class SaveData
        {
            [DataMember] public int Level;
            [DataMember] public List<string> Names;
        }

        [Fact]
        public void GameSaveSlotsAndObjects()
        {
            GameSave save = WP7CGame.GameSave;
            // Slot 0 of the save now names SaveFile, so Exists(0) and the static Exists(SaveFile)
            // refer to the same file.
            save.SetUserFiles(new[] { SaveFile });
            try
            {
                // The finally block removed SaveFile on the last run, so Delete returns true even
                // with no file there, and BeginRead then gives null.
                Assert.True(save.Delete());
                Assert.False(save.Exists());
                Assert.Null(save.BeginRead());

                CStreamWriter w = save.BeginWrite();
                w.WriteInt(5);
                w.WriteFloat(2.5f);
                save.EndWrite();
                // EndWrite clears Writer, as EndRead later clears Reader.
                Assert.Null(save.Writer);
                Assert.True(save.Exists(0));
                Assert.True(GameSave.Exists(SaveFile));

                CStreamReader r = save.BeginRead(0);
                Assert.Same(r, save.Reader);
                Assert.Equal(5, r.ReadInt());
                Assert.Equal(2.5f, r.ReadFloat());
                save.EndRead();
                Assert.Null(save.Reader);

                save.BeginWrite().WriteByte(1);      // a second write replaces the file
                save.EndWrite();
                // Length 1 shows that the second write replaced the earlier 8 bytes instead of
                // appending to them.
                Assert.Equal(1, save.BeginRead().Length);
                save.EndRead();
                Assert.True(save.Delete());
                Assert.False(GameSave.Exists(SaveFile));

                // A missing object file reads as null, and SaveObject returns true when it has
                // written the object.
                Assert.Null(GameSave.ReadObject<SaveData>(ObjectFile));
                Assert.True(GameSave.SaveObject(new SaveData { Level = 3, Names = new List<string> { "a", "b" } }, ObjectFile));
                SaveData back = GameSave.ReadObject<SaveData>(ObjectFile);
                Assert.Equal(3, back.Level);
                Assert.Equal(new[] { "a", "b" }, back.Names);
            }
            finally
            {
                DeleteUserFiles(SaveFile, ObjectFile);
            }
        }
    }
}
