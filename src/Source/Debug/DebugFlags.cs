/*
 * Kinds of debug assertion, each stored in a single byte.
 */
namespace WP7Lib
{
    public enum DebugAssertType : byte
    {
        Default,
        ArgumentNull,
        InvalidOperation,
        NotSupported,
        Simple
    }
}
