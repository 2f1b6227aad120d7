/*
 * Ordered set in the style of C++ std::set, backed by a List kept ascending under
 * Comparer<T>.Default with no duplicate keys. Lookups, inserts and erases scan from the front and
 * stop early once the probe sorts below the current key, so each is linear. The nested iterator is
 * just an index into that list: begin is index 0, end is index Count, and find walks iterators
 * between them.
 */
using System;
using System.Collections.Generic;
using WP7Lib.Cpp.std;

namespace WP7Lib.Cpp.std
{
    public class set<T>
    {
        public class iterator : WP7Lib.Cpp.std.iterator<T>
        {
            public T Value
            {
                get { return m_set.keys[m_index]; }
                // Writes straight into the backing list without re-sorting, so the ascending order
                // holds only if the new value sorts into the same position.
                set { m_set.keys[m_index] = value; }
            }

            protected int m_index;
            protected set<T> m_set;
            
            public iterator(set<T> set)
                : this(set, 0)
            { }

            public iterator(set<T> set, int index)
            {
                m_set = set;
                m_index = index;
            }
            
            public int CompareTo(object obj)
            {
                // Returns the index difference, so zero is how the range insert detects that it
                // has reached last; the other iterator's set is not checked.
                return m_index - ((iterator)obj).m_index;
            }

            public object Clone()
            {
                return new iterator(m_set, m_index);
            }

            public void advance(int distance)
            {
                m_index += distance;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is iterator))
                    return false;
                
                iterator rhs = (iterator)obj;
                
                // Equals requires the same set as well as the same index, whereas the == and !=
                // operators below compare indexes only.
                return m_index == rhs.m_index && m_set == rhs.m_set;
            }

            public static implicit operator T(iterator i)
            {
                return i.m_set.keys[i.m_index];
            }

            public static iterator operator ++(iterator i)
            {
                // Mutates this iterator in place and returns it, so the loop in find advances its
                // own iterator; + and - instead return new iterators.
                i.m_index++;
                
                return i;
            }
            
            public static iterator operator +(iterator i, int value)
            {
                return new iterator(i.m_set, i.m_index + value);
            }

            public static iterator operator -(iterator i, int value)
            {
                return new iterator(i.m_set, i.m_index - value);
            }

            public static bool operator ==(iterator i1, iterator i2)
            {
                return i1.m_index == i2.m_index;
            }

            public static bool operator !=(iterator i1, iterator i2)
            {
                return i1.m_index != i2.m_index;
            }
        }

        private List<T> keys;
        private IComparer<T> comparer;

        public set()
        {
            keys = new List<T>();
            comparer = Comparer<T>.Default;
        }

        public override string ToString()
        {
            // Each key is preceded by a space; an empty set yields an empty string.
            string str = string.Empty;

            for (int i = 0; i < keys.Count; i++)
            {
                str += " " + keys[i];
            }

            return str;
        }

        public void clear()
        {
            keys.Clear();
        }

        public int size()
        {
            return keys.Count;
        }

        public int count(T key)
        {
            int cmp;

            // Because keys are ascending, a key that compares below the current entry cannot
            // appear later, so the scan stops and reports 0.
            for (int i = 0; i < keys.Count; i++)
            {
                cmp = comparer.Compare(key, keys[i]);

                if (cmp == 0)
                {
                    return 1;
                }
                else if (cmp < 0)
                    break;
            }
            
            return 0;
        }

        public void insert(T newkey)
        {
            int cmp;

            // Walks to the first key greater than the new one and inserts before it; e.g. keys
            // [2,5,9] with 6: 6 is above 2 and 5 and below 9, so it goes in at index 2 giving
            // [2,5,6,9]. An equal key returns without change.
            for (int i = 0; i < keys.Count; i++)
            {
                cmp = comparer.Compare(newkey, keys[i]);

                if (cmp < 0)
                {
                    keys.Insert(i, newkey);
                    return;
                }
                else if (cmp == 0)
                {
                    return;
                }                
            }

            // Reached when the new key is above every stored key or the set is empty.
            keys.Add(newkey);
        }
        
        public void insert<I>(I first, I last)
            where I : WP7Lib.Cpp.std.iterator<T>
        {
            if (first.CompareTo(last) == 0)
                return;
            do
            {
                insert(first.Value);
                first.advance(1);
            }
            while (first.CompareTo(last) != 0);
        }

        public int erase(T key)
        {
            int cmp;

            for (int i = 0; i < keys.Count; i++)
            {
                cmp = comparer.Compare(key, keys[i]);

                if (cmp == 0)
                {
                    // Returns 1 on removal and 0 when absent, matching the 0-or-1 result of count.
                    keys.RemoveAt(i);
                    return 1;
                }
                else if (cmp < 0)
                    break;
            }

            return 0;
        }

        public iterator find(T key)
        {
            iterator i = begin();
            iterator end = this.end();
            
            for ( ; i != end; i++)
                if (comparer.Compare(i, key) == 0)
                    break;

            return i;
        }

        public iterator begin()
        {
            return new iterator(this);
        }

        public iterator end()
        {
            return new iterator(this, keys.Count);
        }
    }
}
