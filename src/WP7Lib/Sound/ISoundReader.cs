/*
 * Reads sound data: generic buffer reads sized in bytes, signed and unsigned 16- and 32-bit
 * integers, plus seeking and position queries.
 */
namespace WP7Lib.Sound
{
    public interface ISoundReader
    {
        int Read<T>(T[] buffer, int sizeInBytes);

        int Read<T>(T[] buffer, int offsetInBytes, int sizeInBytes);

        int ReadS32();

        uint ReadU32();

        short ReadS16();

        ushort ReadU16();

        void FSeek(uint offset);
        void FSeek(uint offset, uint start_offset);

        long FTell();
    }
}
