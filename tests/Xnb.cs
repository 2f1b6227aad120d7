using System;
using System.Collections.Generic;
using System.IO;

namespace WP7Lib.Tests
{
    /// <summary>Writes small uncompressed .xnb files (the content pipeline cannot run here).</summary>
    public static class Xnb
    {
        /// <summary>Writes an .xnb whose type readers are <paramref name="readers"/>; body writes the primary object's data.</summary>
        public static void Write(string path, string[] readers, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter w = new BinaryWriter(data);
            w.Write7BitEncodedInt(readers.Length);
            foreach (string reader in readers)
            {
                w.Write(reader);
                // Each type reader is followed by its version, 0.
                w.Write(0);
            }
            w.Write7BitEncodedInt(0);   // shared resources
            // Type ids are reader index plus one, 0 being null.
            w.Write7BitEncodedInt(1);   // primary object, read by the first reader
            body(w);
            w.Flush();

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (BinaryWriter file = new BinaryWriter(File.Create(path)))
            {
                // Magic, platform and version bytes, then flags 0 for an uncompressed body.
                file.Write(new byte[] { (byte)'X', (byte)'N', (byte)'B', (byte)'w', 5, 0 });
                // The size field counts the whole file: 6 header bytes and this 4-byte int make
                // 10, plus the body.
                file.Write((int)(10 + data.Length));
                file.Write(data.ToArray());
            }
        }

        /// <summary>Writes a List&lt;string&gt; asset.</summary>
        public static void WriteStringList(string path, IList<string> items)
        {
            Write(path, new[] { "Microsoft.Xna.Framework.Content.ListReader`1[[System.String, mscorlib]]",
                                "Microsoft.Xna.Framework.Content.StringReader" }, w =>
            {
                w.Write(items.Count);
                foreach (string item in items)
                {
                    // Each string element carries type id 2, the StringReader.
                    w.Write7BitEncodedInt(2);
                    w.Write(item);
                }
            });
        }
    }
}
