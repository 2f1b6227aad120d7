/*
 * Linear-time counterparts of a few C++ standard algorithms. They work on any iterator<T> that can
 * advance, compare its position through CompareTo, clone itself, and read or write Value. Ranges
 * are half-open, [first, last): each loop stops when CompareTo(last) returns 0. find and
 * lower_bound move the first argument forward with advance and return it, so the result equals
 * last when nothing matches, while sort and random_shuffle rearrange values in place. The Comparer
 * overloads wrap Comparer.Compare in the int-returning delegates and forward to them.
 */
using System;
using System.Collections.Generic;

namespace WP7Lib.Cpp.std
    {
    public class algorithm
        {
        #region algorithm::find
        public static I find<I, T>(I first, I last, T value, Comparer<T> comparer)
            where I : iterator<T>
            {
            return find<I, T, T>(first, last, value, new Compare<T, T>(comparer.Compare));
            }
        //--------------------------------------------------------------------------
        public static I find<I, T, T2>(I first, I last, T2 value, Compare<T, T2> compare)
            where I : iterator<T>
            {
            while ( first.CompareTo(last) != 0 )
                {
                // A match is a compare result of 0, so the delegate acts as an equality test;
                // value may have a type T2 that differs from the element type.
                if ( 0 == compare(first.Value, value) )
                    break;
                first.advance(1);
                }
            return first;
            }
        //--------------------------------------------------------------------------
        public static I find<I, T, T2>(I first, I last, T2 value, CompareB<T, T2> compare)
            where I : iterator<T>
            {
            while ( first.CompareTo(last) != 0 )
                {
                // Here the bool delegate decides the match itself, and the first element for which
                // it returns true is returned.
                if ( compare(first.Value, value) )
                    break;
                first.advance(1);
                }
            return first;
            }
        #endregion

        //--------------------------------------------------------------------------
        public static void iter_swap<I, T>(I left, I right)
            where I : iterator<T>
            {
            // The swap goes through the iterators' Value setters, so the elements change places
            // while the iterators stay where they are.
            T t = left.Value;
            left.Value = right.Value;
            right.Value = t;
            }
        //--------------------------------------------------------------------------
        #region algorithm::lower_bound

        public static I lower_bound<I, T>(I first, I last, T value, Comparer<T> comparer)
            where I : iterator<T>
            {
            return lower_bound<I, T>(first, last, value, new Compare<T, T>(comparer.Compare));
            }
        //--------------------------------------------------------------------------
        public static I lower_bound<I, T>(I first, I last, T value, Compare<T, T> compare)
            where I : iterator<T>
            {
            // This is a linear scan, not a binary search, so it also works on unsorted data but
            // costs one comparison per skipped element.
            while ( first.CompareTo(last) != 0 )
                {
                // Stops at the first element that is not less than value. Example: for elements 1,
                // 3, 3, 7, value 3 stops on the first 3, value 4 stops on 7 and value 9 reaches
                // last.
                if ( compare(value, first.Value) <= 0 )
                    break;
                first.advance(1);
                }
            return first;
            }
        //--------------------------------------------------------------------------
        public static I lower_bound<I, T>(I first, I last, T value, CompareB<T, T> compare)
            where I : iterator<T>
            {
            while ( first.CompareTo(last) != 0 )
                {
                // The bool delegate means less-than here: scanning continues while the element is
                // less than value and stops at the first element that is not.
                if ( !compare(first.Value, value) )
                    break;
                first.advance(1);
                }
            return first;
            }

        #endregion

        //--------------------------------------------------------------------------
        public static void random_shuffle<I, T>(I first, I last, Rand rand)
            where I : iterator<T>
            {
            int i;
            int n;
            // first stays anchored at the start of the range, left walks from the second element
            // onward, and i is always left's offset plus one.
            I left = (I)first.Clone();
            left.advance(1);
            i = 2;
            while ( left.CompareTo(last) != 0 )
                {
                // rand(i) must return a value from 0 to i - 1 so that first + n stays within the
                // elements already visited, left included. Example: with left at offset 3, i is 4,
                // and n = 2 swaps offsets 3 and 2.
                n = rand(i);
                first.advance(n);
                iter_swap<I, T>(left, first);
                // Moves first back to the start so the next offset is again measured from there.
                first.advance(-n);
                ++i;
                left.advance(1);
                }
            }
        //--------------------------------------------------------------------------
        #region sort
        public static void sort<I, T>(I first, I last, Comparer<T> comparer)
            where I : iterator<T>
            {
            sort<I, T>(first, last, new Compare<T>(comparer.Compare));
            }
        //--------------------------------------------------------------------------
        public static void sort<I, T>(I first, I last, Compare<T> compare)
            where I : iterator<T>
            {
            // second runs one step ahead of first, and each outer pass carries the smallest
            // remaining value into first's slot.
            I second = (I)first.Clone();
            second.advance(1);
            while ( first.CompareTo(last) != 0 )
                {
                T smallest = first.Value;
                T tmp;
                int n = 0;
                while ( second.CompareTo(last) != 0 )
                    {
                    tmp = second.Value;
                    // Each value smaller than the current smallest is swapped into first's slot at
                    // once, so after the pass first holds the minimum of the rest. Example: 3, 1,
                    // 2 becomes 1, 3, 2 after the first pass, and the next pass leaves 1, 2, 3.
                    if ( compare(tmp, smallest) < 0 )
                        {
                        first.Value = tmp;
                        second.Value = smallest;
                        smallest = tmp;
                        }
                    n++;
                    second.advance(1);
                    }
                first.advance(1);
                // n counts the steps second took to reach last, so moving back n - 1 places it one
                // past the new first. On the final pass n is 0, second moves once more, and the
                // outer loop ends as first reaches last.
                second.advance(1 - n);
                }
            }
        //--------------------------------------------------------------------------
        public static void sort<I, T>(I first, I last, CompareB<T> compare)
            where I : iterator<T>
            {
            I second = (I)first.Clone();
            second.advance(1);
            while ( first.CompareTo(last) != 0 )
                {
                T smallest = first.Value;
                T tmp;
                int n = 0;
                while ( second.CompareTo(last) != 0 )
                    {
                    tmp = second.Value;
                    // Equal elements are not swapped with each other, yet their relative order can
                    // still change; for example, 2a, 2b, 1 becomes 1, 2b, 2a.
                    if ( compare(tmp, smallest) )
                        {
                        first.Value = tmp;
                        second.Value = smallest;
                        smallest = tmp;
                        }
                    n++;
                    second.advance(1);
                    }
                first.advance(1);
                second.advance(1 - n);
                }
            }
        #endregion

        #region delegate
        //--------------------------------------------------------------------------
        private static Random rand = new Random();
        /// <summary>
        /// The bool forms are predicates for less-than or a match, the int forms return negative,
        /// zero or positive the way Comparer.Compare does, and Rand supplies the offsets for
        /// random_shuffle.
        /// </summary>
        public delegate bool CompareB<T>(T t1, T t2);
        public delegate bool CompareB<T1, T2>(T1 t1, T2 t2);
        public delegate int Compare<T>(T t1, T t2);
        public delegate int Compare<T1, T2>(T1 t1, T2 t2);
        public delegate int Rand(int max);
        #endregion
        }
    }
