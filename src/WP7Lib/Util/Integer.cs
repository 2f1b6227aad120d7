/*
 * Static integer helpers: Int32 limits exposed as properties and lowercase hexadecimal formatting.
 */
namespace WP7Lib.Util
{
    using System;

    public static class Integer
    {
        public static int MAX_VALUE { get { return Int32.MaxValue; } }
        public static int MIN_VALUE { get { return Int32.MinValue; } }

        public static String toHexString(int value)
        {
            // For example, -1 formats as ffffffff.
            return value.ToString("x");
        }
    }
}
