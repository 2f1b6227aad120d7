/*
 * Builds a SpriteFont .xnb in which every printable ASCII glyph is one pixel of a 95x1 texture,
 * with red holding the character code and green 255, blue 0 marking a glyph. Write emits the font
 * body through Xnb.Write using the reader table below, PathOf places it under Content beside the
 * test binary, and Line turns a row of rendered pixels back into text.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;

namespace WP7Lib.Tests
{
    /// <summary>
    /// Writes an uncompressed SpriteFont .xnb (MonoGame's SpriteFontReader layout) whose glyphs for ' '..'~'
    /// are single pixels coloured (code, 255, 0): drawn text can be read back from a render target.
    /// </summary>
    public static class XnbFont
    {
        public const int LineSpacing = 2;
        /// <summary>
        /// Glyphs cover character codes 32 through 126.
        /// </summary>
        const int First = 32, Count = 95;

        /// <summary>
        /// The body refers to these readers by 1-based position, so reordering this list breaks the
        /// indices written below.
        /// </summary>
        static readonly string[] s_readers =
        {
            "Microsoft.Xna.Framework.Content.SpriteFontReader",
            "Microsoft.Xna.Framework.Content.Texture2DReader",
            "Microsoft.Xna.Framework.Content.ListReader`1[[Microsoft.Xna.Framework.Rectangle]]",
            "Microsoft.Xna.Framework.Content.RectangleReader",
            "Microsoft.Xna.Framework.Content.ListReader`1[[System.Char]]",
            "Microsoft.Xna.Framework.Content.CharReader",
            "Microsoft.Xna.Framework.Content.ListReader`1[[Microsoft.Xna.Framework.Vector3]]",
            "Microsoft.Xna.Framework.Content.Vector3Reader",
        };

        public static string PathOf(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Content", name + ".xnb");
        }

        /// <summary>Writes Content/name.xnb beside the test binary.</summary>
        public static void Write(string name)
        {
            Xnb.Write(PathOf(name), s_readers, w =>
            {
                // Reader 2 is Texture2DReader; then come surface format 0 (Color, four bytes per
                // pixel), width 95, height 1, one mip level and its byte count, 380.
                w.Write7BitEncodedInt(2);
                w.Write(0);
                w.Write(Count);
                w.Write(1);
                w.Write(1);
                w.Write(Count * 4);
                for (int i = 0; i < Count; i++)
                {
                    // Pixel i holds R = 32 + i, so each glyph's colour encodes its own character.
                    w.Write(new byte[] { (byte)(First + i), 255, 0, 255 });
                }
                // First the glyph bounds at column i of the texture, then the cropping rectangles,
                // all 0,0,1,1; both are Rectangle lists read through reader 3.
                for (int pass = 0; pass < 2; pass++)
                {
                    w.Write7BitEncodedInt(3);
                    w.Write(Count);
                    for (int i = 0; i < Count; i++)
                    {
                        w.Write(pass == 0 ? i : 0);
                        w.Write(0);
                        w.Write(1);
                        w.Write(1);
                    }
                }
                // Reader 5 reads the character map, in the same order as the glyph rectangles.
                w.Write7BitEncodedInt(5);
                w.Write(Count);
                for (int i = 0; i < Count; i++)
                {
                    w.Write((char)(First + i));
                }
                // Line spacing, then zero extra spacing between characters.
                w.Write(LineSpacing);
                w.Write(0f);
                // Reader 7 reads per-glyph kerning as bearing, width, bearing, so each character
                // advances exactly one pixel.
                w.Write7BitEncodedInt(7);
                w.Write(Count);
                for (int i = 0; i < Count; i++)
                {
                    w.Write(0f);
                    w.Write(1f);
                    w.Write(0f);
                }
                // A present default character, '?', for characters outside the map.
                w.Write(true);
                w.Write('?');
            });
        }

        public static void Delete(string name)
        {
            File.Delete(PathOf(name));
        }

        /// <summary>Reads the text line drawn from (x, y): glyph pixels until the first other pixel.</summary>
        public static string Line(Color[] pixels, int width, int x, int y)
        {
            StringBuilder line = new StringBuilder();
            // Stops at the row end or at the first pixel that is not green 255 with blue 0, so the
            // background must not match that pattern.
            for (; x < width && pixels[y * width + x].G == 255 && pixels[y * width + x].B == 0; x++)
            {
                line.Append((char)pixels[y * width + x].R);
            }
            return line.ToString();
        }
    }
}
