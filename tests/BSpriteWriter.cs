using System.Collections.Generic;
using System.IO;
using WP7Lib.Drawing;
using WP7Lib.Lib2D;

namespace WP7Lib.Tests
{
    /// <summary>
    /// Writes a BSprite (version 0x05DF) the way ASprite.Load reads it (interlaced readers of src/WP7Lib/Lib2D/ASprite.Loading.cs,
    /// module images of src/WP7Lib/Lib2D/ASprite.LoadingModuleImages.cs). Flags pick the short/byte variants; by default there is no
    /// image data (the extern image gives the modules' pixels). WithModuleImages adds palettes + pixel data.
    /// </summary>
    public class BSpriteWriter
    {
        // Module kinds, as the first byte of a module (LoadModules)
        public const byte MD_IMAGE = 0x00, MD_RECT = 0xFF, MD_FILL_RECT = 0xFE, MD_MARKER = 0xFD, MD_ARC = 0xFC,
            MD_FILL_ARC = 0xFB, MD_TRIANGLE = 0xFA, MD_FILL_TRIANGLE = 0xF9, MD_LINE = 0xF8, MD_GRADIENT = 0xF7;

        /// <summary>
        /// Module x, y and w, h are written as shorts, as are fmodule and aframe offsets. Indices
        /// and counts stay bytes unless their own flags are added.
        /// </summary>
        public const int DefaultFlags = ASprite.BS_MODULES_XY_SHORT | ASprite.BS_MODULES_WH_SHORT
            | ASprite.BS_FM_OFF_SHORT | ASprite.BS_AF_OFF_SHORT;

        public short Version = 0x05DF;
        public int Flags = DefaultFlags;
        /// <summary>Palette pixel format: 0x8888 (4 bytes a colour) or 0x8808 (0888, 3 bytes).</summary>
        public short PixelFormat = unchecked((short)0x8888);
        /// <summary>With BS_PNG_CRC: the packed CRCs written after the module data (PLTE, tRNS per palette, IHDR, IDAT Adler, IDAT per module).</summary>
        public int[] PngCrcs;

        /// <summary>
        /// A shape module leaves x and y at 0, because Build writes x, y only for image modules.
        /// </summary>
        private readonly List<int[]> m_modules = new List<int[]>();      // kind, color, x, y, w, h, extra...
        private readonly List<int[]> m_frames = new List<int[]>();       // module, ox, oy, flags per fmodule
        private readonly List<int[]> m_anims = new List<int[]>();        // frame, time, ox, oy, flags per aframe
        private int[][] m_palettes;
        private byte[][] m_moduleData;
        private short m_dataFormat;
        private int[] m_raw;
        private int m_rawW;

        /// <summary>An image module: the region x, y, w, h of the sprite's image.</summary>
        public int AddModule(int x, int y, int w, int h)
        {
            m_modules.Add(new int[] { MD_IMAGE, 0, x, y, w, h });
            return m_modules.Count - 1;
        }

        /// <summary>A shape module. extra: arcs start, angle; triangles ax, ay, bx, by; gradients color2, dir.</summary>
        public int AddShape(byte kind, int color, int w, int h, params int[] extra)
        {
            // The extra values must suit the kind. A gradient needs at least two, or Build throws
            // on m[6] or m[7].
            int[] m = new int[6 + extra.Length];
            m[0] = kind; m[1] = color; m[4] = w; m[5] = h;
            extra.CopyTo(m, 6);
            m_modules.Add(m);
            return m_modules.Count - 1;
        }

        /// <summary>fmodules: module, ox, oy, flags for each frame module.</summary>
        public int AddFrame(params int[] fmodules)
        {
            m_frames.Add(fmodules);
            return m_frames.Count - 1;
        }

        /// <summary>aframes: frame, time, ox, oy, flags for each animation frame.</summary>
        public int AddAnim(params int[] aframes)
        {
            m_anims.Add(aframes);
            return m_anims.Count - 1;
        }

        /// <summary>Palettes of 0xAARRGGBB (pixel format 8888) and one encoded data block per module (null: none).</summary>
        public BSpriteWriter WithModuleImages(int[][] palettes, short dataFormat, params byte[][] moduleData)
        {
            Flags |= ASprite.BS_MODULE_IMAGES;
            m_palettes = palettes;
            m_dataFormat = dataFormat;
            m_moduleData = moduleData;
            return this;
        }

        /// <summary>One RAW 8888 image (w x h pixels 0xAARRGGBB) for all modules (LoadData_useRAW, single image).</summary>
        public BSpriteWriter WithRawImage(int w, int[] argb)
        {
            // Build writes the raw block whenever m_raw is set, whatever the flags. So the flags
            // and the data are both set here to keep them in step.
            Flags |= 0x08 | ASprite.BS_SINGLE_IMAGE;
            m_raw = argb;
            m_rawW = w;
            return this;
        }

        /// <summary>
        /// The writing order is fixed and must match the loader: header, modules, fmodules, frames,
        /// aframes, anims, module images, raw image. BinaryWriter writes every multi-byte value
        /// little-endian.
        /// </summary>
        public byte[] Build()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Version);
            w.Write(Flags);

            w.Write((short)m_modules.Count);
            foreach (int[] m in m_modules)
            {
                byte kind = (byte)m[0];
                w.Write(kind);
                // With flag 0x04, an image module carries one zero byte after its kind.
                if (kind == MD_IMAGE && Has(0x04))
                {
                    w.Write((byte)0);
                }
                // Image and marker modules carry no colour.
                if (kind != MD_IMAGE && kind != MD_MARKER)
                {
                    w.Write(m[1]);
                }
                // A gradient writes its second colour as an int and its direction as one byte.
                if (kind == MD_GRADIENT)
                {
                    w.Write(m[6]);
                    w.Write((byte)m[7]);
                }
                // Only image modules carry x, y, and only when one of these two flags is set.
                // Otherwise the loader gets no position at all.
                if (kind == MD_IMAGE && (Has(ASprite.BS_MODULES_XY_SHORT) || Has(0x02)))
                {
                    Pair(w, m[2], m[3], Has(ASprite.BS_MODULES_XY_SHORT));
                }
                // Triangles have no width or height. Their points come from the extra values
                // below.
                if (kind != MD_TRIANGLE && kind != MD_FILL_TRIANGLE)
                {
                    Pair(w, m[4], m[5], Has(ASprite.BS_MODULES_WH_SHORT));
                }
                // Every extra of an arc or triangle is written as a short. Extras of other kinds,
                // apart from the gradient's, are never written.
                if (kind == MD_ARC || kind == MD_FILL_ARC || kind == MD_TRIANGLE || kind == MD_FILL_TRIANGLE)
                {
                    for (int i = 6; i < m.Length; i++)
                    {
                        w.Write((short)m[i]);
                    }
                }
            }
            if (Has(ASprite.BS_MODULES_USAGE))
            {
                // One byte per module, all zero.
                w.Write(new byte[m_modules.Count]);                         // module usage: none marked
            }

            // Frames hold 4 ints per fmodule. A length that is not a multiple of 4 makes the loop
            // below read past the end.
            int nFModules = 0;
            foreach (int[] f in m_frames)
            {
                nFModules += f.Length / 4;
            }
            // Counts are written as shorts, so a count above 32767 wraps.
            w.Write((short)nFModules);
            foreach (int[] f in m_frames)
            {
                for (int i = 0; i < f.Length; i += 4)
                {
                    Index(w, f[i], Has(ASprite.BS_FM_INDEX_SHORT));
                    Pair(w, f[i + 1], f[i + 2], Has(ASprite.BS_FM_OFF_SHORT));
                    // The palette byte comes before the flags byte.
                    if (Has(ASprite.BS_FM_PALETTE))
                    {
                        w.Write((byte)0);
                    }
                    w.Write((byte)f[i + 3]);
                }
            }

            // Each frame writes its fmodule count, then the index of its first fmodule. Frames of
            // 2 and 3 fmodules give (2, 0) and (3, 2).
            w.Write((short)m_frames.Count);
            int start = 0;
            foreach (int[] f in m_frames)
            {
                Index(w, f.Length / 4, Has(ASprite.BS_NFM_SHORT));
                w.Write((short)start);
                start += f.Length / 4;
            }
            // Zero-filled rects, 8 bytes a frame with short offsets or 4 without. They are skipped
            // entirely when there are no frames.
            if (m_frames.Count > 0 && !Has(ASprite.BS_SKIP_FRAME_RC))
            {
                w.Write(new byte[m_frames.Count * (Has(ASprite.BS_FM_OFF_SHORT) ? 8 : 4)]);   // frame rects, skipped
            }

            int nAFrames = 0;
            foreach (int[] a in m_anims)
            {
                nAFrames += a.Length / 5;
            }
            w.Write((short)nAFrames);
            foreach (int[] a in m_anims)
            {
                for (int i = 0; i < a.Length; i += 5)
                {
                    Index(w, a[i], Has(ASprite.BS_AF_INDEX_SHORT));
                    // Time is a single byte, so values above 255 are truncated.
                    w.Write((byte)a[i + 1]);
                    Pair(w, a[i + 2], a[i + 3], Has(ASprite.BS_AF_OFF_SHORT));
                    w.Write((byte)a[i + 4]);
                }
            }

            // Same layout as the frame table, counting aframes in groups of 5 ints.
            w.Write((short)m_anims.Count);
            start = 0;
            foreach (int[] a in m_anims)
            {
                Index(w, a.Length / 5, Has(ASprite.BS_NAF_SHORT));
                w.Write((short)start);
                start += a.Length / 5;
            }

            if (Has(ASprite.BS_MODULE_IMAGES))
            {
                w.Write(PixelFormat);
                // The colour count comes from palette 0, so every palette must have that length.
                // An empty palette array throws here.
                w.Write((byte)m_palettes.Length);
                w.Write((byte)m_palettes[0].Length);
                foreach (int[] pal in m_palettes)
                {
                    foreach (int c in pal)
                    {
                        // Colours go out low byte first. In 8888 format, 0x80FF0000 becomes 00 00
                        // FF 80; in 8808 format, only the first three bytes are written.
                        w.Write(new byte[] { (byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)(c >> 24) }, 0, PixelFormat == unchecked((short)0x8808) ? 3 : 4);
                    }
                }
                w.Write(m_dataFormat);
                for (int i = 0; i < m_modules.Count; i++)
                {
                    // Every module gets a block, shape modules included. A missing or null entry
                    // becomes a zero-length block.
                    byte[] data = (m_moduleData != null && i < m_moduleData.Length ? m_moduleData[i] : null) ?? new byte[0];
                    if (Has(ASprite.BS_IMAGE_SIZE_INT))
                    {
                        w.Write(data.Length);
                    }
                    else
                    {
                        w.Write((short)data.Length);
                    }
                    w.Write(data);
                }
                // The CRCs sit inside the module-image block, so without BS_MODULE_IMAGES they are
                // never written.
                foreach (int crc in PngCrcs ?? new int[0])
                {
                    w.Write(crc);
                }
            }
            if (m_raw != null)
            {
                // The height is the pixel count divided by the width, rounded down. A width of 0
                // throws.
                w.Write(unchecked((short)0x8888));
                w.Write((short)0);                                          // rgb_len, alpha_len
                w.Write((byte)0);                                           // image index
                w.Write((short)m_rawW);
                w.Write((short)(m_raw.Length / m_rawW));
                foreach (int c in m_raw)
                {
                    // Raw pixels go out high byte first, the reverse of palette colours:
                    // 0x80FF0000 becomes 80 FF 00 00.
                    w.Write(new byte[] { (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c });
                }
            }
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>Loads the built bytes into a new ASprite, as a game does.</summary>
        public ASprite Load(Image image)
        {
            ASprite sprite = new ASprite();
            // Calls Build afresh, so changes to the writer after an earlier Load are picked up.
            sprite.Load(Build(), 0, 1, 1, image);
            return sprite;
        }

        /// <summary>A w x h image of 0xAARRGGBB pixels argb(x, y), for the extern image.</summary>
        public static Image MakeImage(int w, int h, System.Func<int, int, int> argb)
        {
            int[] data = new int[w * h];
            for (int i = 0; i < data.Length; i++)
            {
                // Row-major: index i is pixel (i % w, i / w).
                data[i] = argb(i % w, i / w);
            }
            return Image.createRGBImage(data, w, h, true);
        }

        /// <summary>The same image as PNG bytes (needs the game's GraphicsDevice).</summary>
        public static byte[] MakePng(int w, int h, System.Func<int, int, int> argb)
        {
            MemoryStream ms = new MemoryStream();
            MakeImage(w, h, argb).Texture.SaveAsPng(ms, w, h);
            return ms.ToArray();
        }

        /// <summary>Sets a switch of the internal RalvaTorConfig until the result is disposed.</summary>
        public static System.IDisposable Config(string field, object value)
        {
            // The config type is internal, so it is reached through reflection in RalvaTor's
            // assembly. The field must be static. Not disposing the result leaves the switch
            // changed for later tests.
            System.Reflection.FieldInfo f = typeof(RalvaTor).Assembly.GetType("WP7Lib.RalvaTorConfig").GetField(field);
            object old = f.GetValue(null);
            f.SetValue(null, value);
            return new Restore(() => f.SetValue(null, old));
        }

        private sealed class Restore : System.IDisposable
        {
            private readonly System.Action m_undo;
            public Restore(System.Action undo) { m_undo = undo; }
            public void Dispose() { m_undo(); }
        }

        private bool Has(int flag)
        {
            return (Flags & flag) != 0;
        }

        /// <summary>
        /// Values are truncated to short or byte without any range check.
        /// </summary>
        private static void Pair(BinaryWriter w, int a, int b, bool asShort)
        {
            if (asShort)
            {
                w.Write((short)a);
                w.Write((short)b);
            }
            else
            {
                w.Write((byte)a);
                w.Write((byte)b);
            }
        }

        private static void Index(BinaryWriter w, int v, bool asShort)
        {
            if (asShort)
            {
                w.Write((short)v);
            }
            else
            {
                w.Write((byte)v);
            }
        }
    }
}
