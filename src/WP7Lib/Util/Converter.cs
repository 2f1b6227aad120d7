/*
 * Converts raw bytes and packed ARGB integers into XNA values, and formats byte counts as
 * megabytes.
 */
using Microsoft.Xna.Framework;

namespace WP7Lib.Util
{
    /// <summary>
    /// class used to convert values
    /// </summary>
    public class Converter
    {
        public static short GetShort(byte[] data)
        {
            return GetShort(data, 0);
        }

        /// <summary>
        /// Little-endian: the byte at offset is the low byte, so {0x34, 0x12} gives 0x1234.
        /// offset+1 must be inside data.
        /// </summary>
        public static short GetShort(byte[] data, int offset)
        {
            return (short)(((data[offset] & 0xFF)) |
                ((data[offset + 1] & 0xFF) << 8));                   
        }

        /// <summary>
        /// Unpacks AARRGGBB. 0xFF000000 is a uint, so the &amp; is done in long; with a negative
        /// color the top byte still yields 0..255, and 0x80FF0000 gives red 255 and alpha 128.
        /// </summary>
        public static Color GetColor(int color)
        {
            return new Color(
                (color & 0x00FF0000) >> 16,
                (color & 0x0000FF00) >> 8,
                (color & 0x000000FF),
                (int)((color & 0xFF000000) >> 24));
        }

        /// <summary>
        /// The top byte of color is ignored, and alpha is used instead.
        /// </summary>
        public static Color GetColor(int color, int alpha)
        {
            return new Color(
                (color & 0x00FF0000) >> 16,
                (color & 0x0000FF00) >> 8,
                (color & 0x000000FF),
                alpha);
        }

        public static Color GetColor(uint color)
        {
            return new Color(
                ((int)color & 0x00FF0000) >> 16,
                ((int)color & 0x0000FF00) >> 8,
                ((int)color & 0x000000FF),
                (int)((color & 0xFF000000) >> 24));
        }

        /// <summary>
        /// BytesToMegaBytes
        /// </summary>
        public static string BytesToMegaBytes(long bytes)
        {
            // Divides by 1024 twice, and the trailing M is copied literally: 1572864 becomes
            // "1.50M".
            return (bytes / 1024f / 1024f).ToString("0.00M");
        }

    }
}
