using System;

namespace WP7Lib
{
    /// <summary>
    /// Provide a C like pointer arithmetic
    /// This implmentation could be better in terms of performance,
    /// by taking pointer instead of array and index
    /// The code is safe, but for performance issue, it could be done
    /// </summary>
    /// <typeparam name="T">An array/value type</typeparam>
    public class ArrayPointer<T>
    {
        /// <summary>Array of T</summary>
        private T[] m_array;
        
        /// <summary>Index inside the array</summary>
        private int m_index;
        
        /// <summary>Index accessor</summary>
        public int Index
        {
            get { return m_index; }
        }

        /// <summary>General constructor, should NOT EVER EVER EVER be used</summary>
        public ArrayPointer()
        {
            m_array = null;
            m_index = 0;
        }
        
        /// <summary>Copy constructor</summary>
        /// <param name="baseObj">Object to be copied</param>
        public ArrayPointer(ArrayPointer<T> baseObj)
        {
            // Only the array reference is copied, so the copy and baseObj read and write the same
            // elements.
            m_index = baseObj.m_index;
            m_array = baseObj.m_array;
        }

        /// <summary>Create our own internal array </summary>
        /// <param name="size">Size of the internal array</param>
        public ArrayPointer(int size)
            : this(new T[size], 0)
        {
        }

        /// <summary>Working on the given array</summary>
        /// Index will be automatically set to zero
        /// <param name="array">Array used</param>
        public ArrayPointer(T[] array)
            :this(array, 0)
        {
        }

        /// <summary>Working on the given array</summary>
        /// <param name="array">Array used</param>
        /// <param name="startIndex">Initial index</param>
        public ArrayPointer(T[] array, int startIndex)
        {
            m_array = array;
            m_index = startIndex;
        }

        /// <summary>Index accessor to the underlying array.</summary>
        /// It's has a L value, so it works like an Array
        /// <param name="index"></param>
        /// <returns></returns>
        public T this[int index]
        {
            get
            {
                // The subscript is relative to the current position, so after a01 + 3, a01[10]
                // reads or writes m_array[13]; only the array's own bounds are checked.
                return m_array[m_index + index];
            }
            set
            {
                m_array[m_index + index] = value;
            }
        }

        /// <summary>
        /// Do we have to practice arithmetic on T?
        /// I hope not
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static ArrayPointer<T> operator +(ArrayPointer<T> obj, int index)
        {
            // Returns a new pointer over the same array and leaves obj where it was; writes
            // through either one are seen by both.
            return new ArrayPointer<T>(obj.m_array, obj.m_index + index);
        }

        public static ArrayPointer<T> operator ++(ArrayPointer<T> obj)
        {
            // Builds a new object rather than moving obj, so other references to the old pointer
            // keep their position.
            return new ArrayPointer<T>(obj.m_array, obj.m_index + 1);
        }

        /// <summary>
        /// Test example
        /// </summary>
        public static void test()
        {
            // just like an array em?
            ArrayPointer<float> a01 = new ArrayPointer<float>(100);
            a01 = a01 + 3;
            a01[10] = 2;

            // inline me, I am a array ?
            ArrayPointer<float> a02 = new ArrayPointer<float>(a01);
            // a02 starts at a01's index 3, so after + 2 the write below lands in m_array[5].
            a02 = a02 + 2;

            a02[0] = 4;
        }
    }
}
