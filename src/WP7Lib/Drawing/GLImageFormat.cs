/*
 * Texture pixel formats, each value a distinct single bit.
 */
namespace WP7Lib.Drawing
{
    public enum GLImageFormat : byte
    {
        RGBA8888 = 16,//0x10
        RGBA4444 = 2,
        RGBA5551 = 4,
        RGBA565 = 8,//0x8
        ALPHA = 32,//0x20
    }
}
