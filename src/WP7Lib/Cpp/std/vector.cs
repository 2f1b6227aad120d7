/*
 * A List-backed imitation of the C++ std::vector. The lower-case public methods delegate to the
 * private list. Nested iterators hold the owning vector plus an integer index and read the list
 * live on each access. Because a position is only an index, an iterator stays usable after an
 * insert or erase, but it then points at whatever element has shifted into that slot.
 */
using System;
using System.Collections.Generic;

namespace WP7Lib.Cpp.std
{
	public class vector<T>
	{
		/// <summary>
		/// Iterators reach elements through this field on their vector, so when swap exchanges it
		/// they follow the exchange.
		/// </summary>
		List<T>	values	= new List<T>();
		public vector() {
		}
		public vector(int count) {
			resize(count, default(T));
		}
		public vector(int count, T value) {
			resize(count, value);
		}

		public T this[int i]
		{
			get
			{
				return values[i];
			}
			set
			{
				values[i] = value;
			}
		}
		/// <summary>
		/// Each element is preceded by a space, so [1, 2] gives " 1 2".
		/// </summary>
		public override string ToString()
		{
			string str = string.Empty;
			for (int i = 0; i < values.Count; ++i)
				str += " " + values[i];
			return str;
		}

		public void clear()
		{
			values.Clear();
		}
		public void resize(int count)
		{
			resize(count, default(T));
		}
		/// <summary>
		/// Shrinks by cutting the tail or grows by appending copies of value. With size 5,
		/// resize(3) removes two items from index 3, while resize(7, v) appends two copies of v. An
		/// equal count changes nothing.
		/// </summary>
		public void resize(int count, T value)
		{
			int actualCount = values.Count;
			if (actualCount > count)
			{
				values.RemoveRange(count, actualCount - count);
			}
			else
			{
				for (int i = actualCount; i < count; ++i)
				{
					values.Add(value);
				}
			}
		}
        public bool empty() {
            return values.Count == 0;
        }
        public int size() {
            return values.Count;
        }
		public iterator begin()
		{
			return new iterator(this);
		}
		public iterator end()
		{
			return new iterator(this, values.Count);
		}
		/// <summary>
		/// On an empty vector this returns default(T) instead of throwing as the indexer would;
		/// back behaves the same way.
		/// </summary>
		public T front()
		{
            T ret=default(T);
            if (values.Count > 0)
                ret = values[0];
			return ret;
		}
		public T back()
		{
            T ret = default(T);
            if (values.Count > 0)
                ret = values[values.Count-1];
			return ret;
		}
		public void push_back(T value)
		{
			values.Add(value);
		}
		public void pop_back()
		{
            if (values.Count > 0)
				values.RemoveAt(values.Count - 1);
		}
		public void add(T value)
		{
			values.Add(value);
		}
        public void insert(iterator where, T value) {
            values.Insert(where.m_index, value);
        }
		public void insert(iterator where, int count, T value)
		{
			// Inserting at the same index each time leaves count copies in front of the element
			// that was at where.
			while (count-->0)
				values.Insert(where.m_index, value);
		}
		/// <summary>
		/// Copies [first, last) in order because loc advances after each insert. The first iterator
		/// itself is advanced in place, so the caller's iterator ends equal to last.
		/// </summary>
		public void insert<I>(iterator where, I first, I last) where I : WP7Lib.Cpp.std.iterator<T>
		{
			int loc = where.m_index;
			while (first.CompareTo(last) != 0)
			{
				values.Insert(loc++, first.Value);
				first.advance(1);
			}
		}
		public iterator erase(iterator where)
		{
            values.RemoveAt(where.m_index);
			return where;
		}
		/// <summary>
		/// Removes the half-open range [first, last), so indexes 2 and 5 remove three items. The
		/// returned first then indexes the element that followed the range.
		/// </summary>
		public iterator erase(iterator first, iterator last)
		{
			int loc = first.m_index;
            values.RemoveRange(loc, last.m_index - loc);
			return first;
		}
        /// <summary>
        /// Exchanges the backing lists rather than the elements, so iterators created on either
        /// vector now read the other's former contents.
        /// </summary>
        public void swap(vector<T> right) {
            List<T> values = this.values;
            this.values = right.values;
            right.values = values;
        }
        public static void swap(vector<T> left, vector<T> right) {
            left.swap(right);
        }

		public class iterator : WP7Lib.Cpp.std.iterator<T>
		{
            protected internal vector<T> m_vector;
            protected internal int m_index;
			public T Value
			{
				get
				{
					return m_vector.values[m_index];
				}
				set
				{
					m_vector.values[m_index] = value;
				}
			}
			public iterator(vector<T> vector)
				: this(vector, 0)
			{

			}
            public iterator(vector<T> vector, int index) {
                m_vector = vector;
                m_index = index;
            }
            /// <summary>
            /// Orders iterators by index only; their owning vectors are not compared.
            /// </summary>
            public int CompareTo(object obj) {
                return m_index - ((iterator)obj).m_index;
            }
			public object Clone()
			{
				return new vector<T>.iterator(m_vector, m_index);
			}
			public void advance(int distance)
			{
				m_index += distance;
			}
		
			public static implicit operator T(vector<T>.iterator i)
			{
				return i.m_vector.values[i.m_index];
			}
			/// <summary>
			/// Increments this iterator in place and returns it, whereas + and - build new
			/// iterators.
			/// </summary>
			public static iterator operator ++ (iterator i)
			{
                i.m_index++;
                return i;
			}
			public static iterator operator + (iterator i, int value)
			{
				return new iterator(i.m_vector, i.m_index + value);
			}
			public static iterator operator - (iterator i, int value)
			{
				return new iterator(i.m_vector, i.m_index - value);
			}
            public static int operator - (iterator i, iterator t) {
                return i.m_index - t.m_index;
            }
		}
	}
}
