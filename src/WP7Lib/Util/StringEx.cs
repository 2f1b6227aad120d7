/*
 * Converts between strings and UTF-8 bytes through one shared UTF8Encoding created in the static
 * constructor; GetString decodes the whole array.
 */
using System.Text;

namespace WP7Lib.Util
{
    public static class StringEx
    {
        public static System.Text.UTF8Encoding UTF8EncodingInstance;
        static StringEx()
        {
            UTF8EncodingInstance = new System.Text.UTF8Encoding();
        }
        public static string GetString(byte[] str)
        {
            return UTF8EncodingInstance.GetString(str, 0, str.Length);
        }
        public static byte[] GetBytes(string s)
        {
            return UTF8EncodingInstance.GetBytes(s);
        }

    }
}
