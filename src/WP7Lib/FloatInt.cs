/*
 * Overlays a float and an int on the same four bytes to reinterpret one's bit pattern as the
 * other.
 */
namespace WP7Lib
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Explicit)]
    public struct FloatInt
    {
        [FieldOffset(0)]
        public float ValueF;
        [FieldOffset(0)]
        public int ValueI;
    }
}
