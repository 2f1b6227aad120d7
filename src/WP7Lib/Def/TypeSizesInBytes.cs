/*
 * Byte sizes of primitive types, kept as compile-time constants. CHAR is 2 because a C# char is
 * one UTF-16 code unit, and LONG is 8 like a 64-bit integer.
 */
namespace WP7Lib.Def
{
    public static class TypeSizesInBytes
    {
        public const int BOOL = 1;
        public const int BYTE = 1;
        public const int SBYTE = 1;
        public const int CHAR = 2;//sizeof(uint16_t)
        public const int SHORT = 2;
        public const int USHORT = 2;
        public const int INT = 4;//sizeof(int32_t)
        public const int UINT = 4;//sizeof(uint32_t)
        public const int LONG = 8;//sizeof(int64_t)
        public const int FLOAT = 4;
    }
}
