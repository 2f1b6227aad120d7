/*
 * Exercises the C++-style helpers (vector, set, algorithm, Cpp allocation and memcpy,
 * ArrayPointer) and the small numeric, colour, flag and text utilities, asserting exact results
 * from hand-traced inputs. Containers print with a space before each element, which the string
 * comparisons rely on. The Memcpy expectations read source bytes lowest first, that is,
 * little-endian.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;
using WP7Lib.Cpp.std;
using WP7Lib.Util;
using Xunit;
using CppLib = WP7Lib.Cpp.Cpp;

namespace WP7Lib.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// Empty reference type: New and Realloc are checked by object identity and non-null slots,
        /// not by contents.
        /// </summary>
        class Cell
        {
        }

        static vector<int> Vector(params int[] values)
        {
            vector<int> v = new vector<int>();
            foreach (int value in values)
            {
                v.push_back(value);
            }
            return v;
        }

        [Fact]
        public void AlgorithmsSortFindAndLowerBoundWithBothComparerKinds()
        {
            vector<int> v = Vector(5, 1, 4, 1, 3);
            // An int comparer is three-way like CompareTo, so a - b sorts ascending.
            algorithm.sort<vector<int>.iterator, int>(v.begin(), v.end(), (a, b) => a - b);
            Assert.Equal(" 1 1 3 4 5", v.ToString());
            // the bool comparer is C++'s "comes before": a < b sorts ascending, a > b descending
            vector<int> w = Vector(2, 9, 2, 7);
            algorithm.sort<vector<int>.iterator, int>(w.begin(), w.end(), (a, b) => a < b);
            Assert.Equal(" 2 2 7 9", w.ToString());
            algorithm.sort<vector<int>.iterator, int>(w.begin(), w.end(), (a, b) => a > b);
            Assert.Equal(" 9 7 2 2", w.ToString());

            // lower_bound returns the first position whose element is not less than the value: on
            // 1 1 3 4 5, both 3 and the absent 2 land at offset 2, and 6 lands at the end, offset
            // 5.
            Assert.Equal(2, algorithm.lower_bound(v.begin(), v.end(), 3, Comparer<int>.Default) - v.begin());
            Assert.Equal(2, algorithm.lower_bound<vector<int>.iterator, int>(v.begin(), v.end(), 2, (a, b) => a - b) - v.begin());
            Assert.Equal(0, algorithm.lower_bound<vector<int>.iterator, int>(v.begin(), v.end(), 1, (a, b) => a < b) - v.begin());
            Assert.Equal(2, algorithm.lower_bound<vector<int>.iterator, int>(v.begin(), v.end(), 3, (a, b) => a < b) - v.begin());
            Assert.Equal(5, algorithm.lower_bound<vector<int>.iterator, int>(v.begin(), v.end(), 6, (a, b) => a < b) - v.begin());

            Assert.Equal(3, algorithm.find(v.begin(), v.end(), 4, Comparer<int>.Default) - v.begin());
            Assert.Equal(2, algorithm.find<vector<int>.iterator, int, string>(v.begin(), v.end(), "3", (a, s) => a.ToString() == s) - v.begin());
            // With the int-returning comparer no element's text compares equal to "8", so find
            // returns the end, offset 5.
            Assert.Equal(5, algorithm.find<vector<int>.iterator, int, string>(v.begin(), v.end(), "8", (a, s) => a.ToString().CompareTo(s)) - v.begin());

            // Swaps the first and last elements of the sorted 1 1 3 4 5.
            algorithm.iter_swap<vector<int>.iterator, int>(v.begin(), v.begin() + 4);
            Assert.Equal(" 5 1 3 4 1", v.ToString());
            // each element in turn is swapped with the one rand picks before it
            algorithm.random_shuffle<vector<int>.iterator, int>(v.begin(), v.end(), max => 0);
            Assert.Equal(" 1 5 1 3 4", v.ToString());
        }

        [Fact]
        public void SetKeepsKeysOrderedAndUnique()
        {
            set<int> s = new set<int>();
            s.insert(3);
            s.insert(1);
            s.insert(2);
            // Inserting 3 again is ignored, keeping keys unique.
            s.insert(3);
            Assert.Equal(" 1 2 3", s.ToString());
            Assert.Equal(1, s.count(2));
            Assert.Equal(0, s.count(5));
            // The iterator converts to the element it points at.
            Assert.Equal(2, (int)s.find(2));
            Assert.True(s.find(9) == s.end());

            // erase by key returns how many were removed: 1, then 0 once the key is gone.
            Assert.Equal(1, s.erase(2));
            Assert.Equal(0, s.erase(2));
            vector<int> v = Vector(7, 1, 5);
            // Range insert from 7 1 5 adds only 7 and 5, since 1 is already present; the empty
            // range on the next line adds nothing.
            s.insert(v.begin(), v.end());
            s.insert(v.end(), v.end());
            Assert.Equal(" 1 3 5 7", s.ToString());
            Assert.Equal(4, s.size());
        }

        [Fact]
        public void CppNewReallocMemcpyAndArrayPointerKeepElementOffsets()
        {
            Cell[] cells = CppLib.New<Cell>(2);
            // Growing keeps the existing object references and fills the new slot with a fresh
            // object; shrinking keeps the leading ones.
            Cell[] grown = CppLib.Realloc(cells, 3);
            Assert.Same(cells[1], grown[1]);
            Assert.NotNull(grown[2]);
            Cell[] shrunk = CppLib.Realloc(grown, 1);
            Assert.Equal(new[] { cells[0] }, shrunk);

            // offsets count elements of each array's own type, sizes count bytes
            int[] ints = { 0x04030201, 0x08070605 };
            byte[] bytes = new byte[6];
            // ints[1] is 0x08070605, whose little-endian bytes 5 6 7 8 land at bytes[2..5].
            CppLib.Memcpy(bytes, 2, ints, 1, 4);
            Assert.Equal(new byte[] { 0, 0, 5, 6, 7, 8 }, bytes);
            short[] shorts = new short[4];
            // Six bytes from ints[0], 01 02 03 04 05 06, pair up into shorts 1 to 3.
            CppLib.Memcpy(shorts, 1, ints, 0, 6);
            Assert.Equal(new short[] { 0, 0x0201, 0x0403, 0x0605 }, shorts);
            uint[] uints = new uint[2];
            CppLib.Memcpy(uints, 1, bytes, 2, 4);
            Assert.Equal(0x08070605u, uints[1]);
            float[] floats = new float[2];
            // 0x3F800000 is the IEEE 754 bit pattern of 1.0f, so the copy moves raw bits rather
            // than converting the integer.
            CppLib.Memcpy(floats, 1, 4, new[] { 0, 0x3F800000 }, 1, 4, 4);
            Assert.Equal(1f, floats[1]);
            int value = 0;
            // Four bytes from shorts[1] are 01 02 03 04, read back as the int 0x04030201.
            CppLib.Memcpy(ref value, shorts, 1, 4);
            Assert.Equal(0x04030201, value);
            // Only the low two bytes of value, 01 02, are written, replacing shorts[2] with
            // 0x0201.
            CppLib.Memcpy(shorts, 2, ref value, 2);
            Assert.Equal(new short[] { 0, 0x0201, 0x0201, 0x0605 }, shorts);

            int[] array = new int[6];
            // Indexing is relative to the pointer's Index, so p[1] here writes array[2].
            ArrayPointer<int> p = new ArrayPointer<int>(array, 1);
            p[1] = 7;
            p = p + 2;
            // Postfix increment returns the pointer at 3 and moves p to 4; p[1] then writes
            // array[5].
            ArrayPointer<int> old = p++;
            p[1] = 9;
            Assert.Equal(3, old.Index);
            Assert.Equal(4, p.Index);
            // Adding an offset returns a new pointer; p itself stays at 4.
            Assert.Equal(9, (p + 1)[0]);
            Assert.Equal(4, p.Index);
            Assert.Equal(new[] { 0, 0, 7, 0, 0, 9 }, array);
        }

        [Fact]
        public void UtilitiesComputeBitsColoursRootsAndText()
        {
            // GetPOT rounds up to the next power of two and leaves an exact power unchanged.
            Assert.Equal(8, MathEx.GetPOT(5));
            Assert.Equal(16, MathEx.GetPOT(16));
            int clamped = 15;
            // Clamp both returns the limited value and writes it back through the ref.
            Assert.Equal(10, MathEx.Clamp(ref clamped, 0, 10));
            Assert.Equal(10, clamped);
            // The inverse square roots are approximations, hence ranges rather than exact values.
            Assert.InRange(MathEx.InvSqrt(4f), 0.495f, 0.505f);
            Assert.InRange(MathEx._InvSqrt(0.25f), 1.99f, 2.01f);
            Assert.InRange(MathEx.Sqrt(16f), 3.999f, 4.001f);
            Rectangle r = new Rectangle(0, 0, 10, 10);
            int x = 9, y = 9, w = 5, h = 5, x2 = 10;
            bool hit, miss;
            // A 5x5 box at 9,9 shares pixel 9,9 with the 10x10 rectangle; at x 10 it only touches
            // the right edge, which counts as a miss.
            MathEx.Intersects(ref r, ref x, ref y, ref w, ref h, out hit);
            MathEx.Intersects(ref r, ref x2, ref y, ref w, ref h, out miss);
            Assert.True(hit);
            Assert.False(miss);

            // Reads two little-endian bytes starting at offset 1: 0x34 then 0x12.
            Assert.Equal(0x1234, Converter.GetShort(new byte[] { 9, 0x34, 0x12 }, 1));
            // The packed int is ARGB, so its top byte 0x80 becomes alpha.
            Assert.Equal(new Color(0x11, 0x22, 0x33, 0x80), Converter.GetColor(unchecked((int)0x80112233)));
            Assert.Equal(new Color(0x11, 0x22, 0x33, 0x40), Converter.GetColor(0x112233, 0x40));
            Assert.Equal(new Color(0x11, 0x22, 0x33, 0xFF), Converter.GetColor(0xFF112233u));
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // 3*512*1024 bytes is 1.5 MiB; the invariant culture fixes the decimal separator as a
            // dot.
            Assert.Equal("1.50M", Converter.BytesToMegaBytes(3 * 512 * 1024));
            CultureInfo.CurrentCulture = culture;

            int flags = 0;
            // The flag argument is a mask: 0 | 6 = 6, clearing 2 leaves 4, and IsFlagOn needs
            // every bit of 6, so 4 fails.
            Flags.SetFlag(ref flags, 6, true);
            Flags.SetFlag(ref flags, 2, false);
            Assert.Equal(4, flags);
            Assert.False(Flags.IsFlagOn(ref flags, 6));
            short shortFlags = 1;
            short bit = 8;
            // Setting 8 on 1 gives 9, so the combined mask 9 is fully on.
            Flags.SetFlag(ref shortFlags, ref bit, true);
            Assert.True(Flags.IsFlagOn(ref shortFlags, (short)9));

            // The byte count matches UTF-8: é takes two bytes and ! one.
            Assert.Equal(3, StringEx.GetBytes("é!").Length);
            Assert.Equal("é€", StringEx.GetString(StringEx.GetBytes("é€")));
            Assert.Equal("ff", Integer.toHexString(255));
            Assert.Equal(int.MinValue, Integer.MIN_VALUE);
            Assert.Same(Singleton<StringBuilder>.Instance, Singleton<StringBuilder>.GetInstance());
            FloatInt bits = new FloatInt();
            // Writing the float field exposes its bits through the int field; 1.0f is 0x3F800000.
            bits.ValueF = 1f;
            Assert.Equal(0x3F800000, bits.ValueI);
        }
    }
}
