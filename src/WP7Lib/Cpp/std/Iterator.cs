/*
 * Generic iterator contract: advance by an int distance, read or write the current value, compare
 * and clone.
 */
namespace WP7Lib.Cpp.std
{
    public interface iterator<T>
    {
        void advance(int distance);

        T Value
        {
            get;
            set;
        }

        int CompareTo(object obj);

        object Clone();
    }
}
