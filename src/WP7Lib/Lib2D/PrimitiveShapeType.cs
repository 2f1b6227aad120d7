/*
 * One-byte codes for basic 2D primitive shapes, numbered from zero.
 */
namespace WP7Lib.Lib2D
{
    public enum PrimitiveShapeType : byte
    {
        Line = 0x00,
        Triangle = 0x01,
        Rectangle = 0x02
    }
}
