/*
 * Holds one lazily created instance per type argument; the static constructor runs once per closed
 * type, and GetInstance returns the same object as Instance.
 */
namespace WP7Lib.Util
{
    public class Singleton<T> where T : new()
    {

        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        public static readonly T Instance;

        public static T GetInstance()
        { 
            return Instance;
        }

        static Singleton()
        {
            // For a value type, default(T) is non-null and is used as it is; for a reference type
            // it is null, so new T() is called.
            Instance = (default(T) != null) ? default(T) : new T();
        }

    }
}
