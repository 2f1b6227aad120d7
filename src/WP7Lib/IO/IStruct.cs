/*
 * Types that serialize themselves through the library's stream writer and reader.
 */
namespace WP7Lib.IO
{
    public interface IStruct
    {
        void Write(CStreamWriter writer);

        void Read(CStreamReader reader);
    }
}
