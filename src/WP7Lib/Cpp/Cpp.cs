/*
 * C-style memory helpers for code ported from C++. New and Realloc build arrays whose new slots
 * each hold a freshly constructed T, and the Memcpy overloads copy raw bytes through
 * Buffer.BlockCopy, either between primitive arrays or between a primitive array and a single
 * primitive value. Offsets are counted in elements of the array they index, while the length is a
 * byte count. Each overload turns its element offsets into byte offsets by multiplying by the
 * element size, which the typed overloads write as a shift. No value conversion takes place: bytes
 * are reinterpreted as they lie in memory, so mixed-width results follow the platform's byte
 * order.
 */
using System;

namespace WP7Lib.Cpp
    {
    public static class Cpp
        {
        /// <summary>
        /// Unlike new T[size], which leaves reference-type slots null, every slot gets its own
        /// instance from the parameterless constructor, so for a class T no two elements share an
        /// object. A size of 0 yields an empty array, and a negative size makes the array creation
        /// throw.
        /// </summary>
        public static T[] New<T>(int size)
            where T : new()
            {
            T[] buff = new T[size];
            for ( int i = 0; i < size; ++i )
                {
                buff[i] = new T();
                }
            return buff;
            }
        //-------------------------------------------------------------------------
        // realloc
        public static T[] Realloc<T>(T[] buff, int size)
            where T : new()
            {
            // A null input acts as a fresh allocation, the way realloc treats a null pointer in C.
            if ( buff == null )
                return New<T>(size);
            // An equal length returns the very same array, not a copy, so writes through either
            // reference are visible through the other.
            if ( size == buff.Length )
                return buff;

            // Growing or shrinking always allocates a new array and leaves buff itself untouched.
            T[] tmp = new T[size];
            int i = 0;
            // Copies the first min(buff.Length, size) slots. For class types the references are
            // copied, so the old and new arrays share those elements. Example: with buff of length
            // 3 and size 5, slots 0 to 2 are copied; with size 2, slots 0 and 1 are copied and the
            // rest are dropped.
            for ( i = 0; i < buff.Length && i < size; ++i )
                tmp[i] = buff[i];

            // i continues from where the copy stopped, so only slots beyond the old length get new
            // instances; when shrinking, this loop does not run at all.
            for ( ; i < size; ++i )
                {
                tmp[i] = new T();
                }

            return tmp;
            }
        //-------------------------------------------------------------------------
        // memory copy implementation (all possibilities)
        //-------------------------------------------------------------------------
        #region memcpy
        public static void Memcpy(Array dst, int dstOffset, int dstTypeSizeInBytes,
            Array src, int srcOffset, int srcTypeSizeInBytes, int sizeInBytes)
            {
            // Generic form for callers that only hold an Array, scaling each offset by the element
            // size passed in. Example: dstOffset 3 with dstTypeSizeInBytes 4 starts writing at
            // byte 12. BlockCopy accepts only arrays of primitive types and throws when either
            // byte range runs past the end of its array.
            Buffer.BlockCopy(src, srcOffset * srcTypeSizeInBytes, dst, dstOffset * dstTypeSizeInBytes, sizeInBytes);              
            }
        //-------------------------------------------------------------------------
        #region -> byte
        public static void Memcpy(byte[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // The source offset counts floats, so srcOffset << 2 multiplies it by four bytes per
            // float, while a byte destination needs no scaling. Example: srcOffset 2, dstOffset 5
            // and sizeInBytes 8 copy the raw bytes of src[2] and src[3] into dst[5] through
            // dst[12].
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(byte[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            // The int values are not converted; the four bytes of each one are laid out in dst as
            // they are stored in memory.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(byte[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(byte[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            // Two-byte elements use << 1. Example: srcOffset 3 starts at byte 6 of src, and
            // sizeInBytes 4 copies src[3] and src[4].
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(byte[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(byte[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            // Both sides are one byte per element, so the offsets pass through unscaled and this
            // acts like an element copy of sizeInBytes elements.
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(byte[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            // Copying sbyte to byte keeps the bit pattern: -1 arrives as 255 and -56 as 200.
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        #region -> sbyte
        public static void Memcpy(sbyte[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // An sbyte destination is also one byte per element, so only the source offset is
            // scaled, just as in the byte region above.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(sbyte[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(sbyte[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(sbyte[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(sbyte[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(sbyte[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            // Copying byte to sbyte reinterprets the bits: 200 becomes -56 and 255 becomes -1.
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(sbyte[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        #region -> short
        public static void Memcpy(short[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // Both offsets are scaled from here on: four bytes per source float, two per
            // destination short. Example: srcOffset 1, dstOffset 2 and sizeInBytes 4 copy the
            // bytes of src[1] into dst[2] and dst[3], split across the two shorts in platform byte
            // order.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(short[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(short[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(short[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            // In a same-type copy sizeInBytes is still a byte count, so copying n shorts needs n *
            // 2, not n.
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(short[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            // short and ushort share a bit layout, so -1 arrives as 65535.
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(short[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            // A byte source stays unscaled while the destination is scaled: dstOffset 2 means byte
            // 4 of dst. An odd sizeInBytes fills only one byte of the last short it reaches,
            // leaving that short's other byte as it was.
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(short[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 1, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        #region -> ushort
        public static void Memcpy(ushort[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // The scaling matches the short region; ushort differs from short only in how the
            // copied bits are read back.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(ushort[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(ushort[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(ushort[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(ushort[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(ushort[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 1, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(ushort[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 1, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        #region -> int
        public static void Memcpy(int[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // Float bits land in the int unconverted: 1.0f arrives as 1065353216, not as 1.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(int[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            // For a same-type copy, pass count * 4 as sizeInBytes.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(int[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(int[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            // Mixed widths: the source offset counts two-byte shorts and the destination offset
            // counts four-byte ints, so one int receives the bytes of two consecutive shorts.
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(int[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(int[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            // A sizeInBytes that is not a multiple of four leaves the remaining bytes of the last
            // int it reaches unchanged.
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(int[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 2, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        #region -> uint
        public static void Memcpy(uint[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // The uint region mirrors the int region and only reads the resulting bits
            // differently; for example, int -1 arrives as 4294967295.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(uint[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(uint[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(uint[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(uint[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(uint[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(uint[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 2, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        #region -> float
        public static void Memcpy(float[] dst, int dstOffset, float[] src, int srcOffset, int sizeInBytes)
            {
            // For float destinations, int or uint sources deliver bit patterns: int 1065353216
            // arrives as 1.0f, while int 1 arrives as a tiny denormal rather than 1.0f.
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(float[] dst, int dstOffset, int[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(float[] dst, int dstOffset, uint[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 2, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(float[] dst, int dstOffset, short[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(float[] dst, int dstOffset, ushort[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset << 1, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(float[] dst, int dstOffset, byte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 2, sizeInBytes);
            }
        //-------------------------------------------------------------------------
        public static void Memcpy(float[] dst, int dstOffset, sbyte[] src, int srcOffset, int sizeInBytes)
            {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset << 2, sizeInBytes);
            }
        #endregion
        //-------------------------------------------------------------------------
        public static void Memcpy<T>(ref T dst, Array src, int srcOffset, int srcTypeSizeInBytes, int sizeInBytes)
            {
            // The single destination value is wrapped in a one-element array because BlockCopy
            // works only on arrays, so T must be a primitive type or BlockCopy throws.
            T[] tmp = new T[1];
            // Seeding the array with the current value keeps any bytes beyond sizeInBytes: copying
            // 2 bytes into an int replaces only its first two bytes in memory and keeps the other
            // two.
            tmp[0] = dst;
            // srcOffset counts source elements of srcTypeSizeInBytes each. A sizeInBytes larger
            // than the size of T throws, since the temporary array holds exactly one T.
            Buffer.BlockCopy(src, srcOffset * srcTypeSizeInBytes, tmp, 0, sizeInBytes);
            // Writes the result back through ref; without this step the caller's variable would
            // not change.
            dst = tmp[0];
            }

        // other version
        public static void Memcpy<T>(ref T dst, byte[] src, int srcOffset, int sizeInBytes)
        {
            // Same round trip as above, but the source scaling is fixed per overload: byte sources
            // are unscaled, two-byte sources shift by 1 and four-byte sources shift by 2.
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            Buffer.BlockCopy(src, srcOffset, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        /// <summary>
        /// Reading from sbyte data yields exactly the same bytes as reading from byte data; only
        /// the array type differs.
        /// </summary>
        public static void Memcpy<T>(ref T dst, sbyte[] src, int srcOffset, int sizeInBytes)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            Buffer.BlockCopy(src, srcOffset, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        public static void Memcpy<T>(ref T dst, short[] src, int srcOffset, int sizeInBytes)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            // srcOffset counts shorts, so srcOffset 3 starts reading at byte 6; reading 4 bytes
            // into an int T combines src[3] and src[4].
            Buffer.BlockCopy(src, srcOffset << 1, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        public static void Memcpy<T>(ref T dst, ushort[] src, int srcOffset, int sizeInBytes)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            Buffer.BlockCopy(src, srcOffset << 1, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        public static void Memcpy<T>(ref T dst, int[] src, int srcOffset, int sizeInBytes)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            // Reading into a float T from int data reinterprets the bits; for example, int
            // 1065353216 yields 1.0f.
            Buffer.BlockCopy(src, srcOffset << 2, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        public static void Memcpy<T>(ref T dst, uint[] src, int srcOffset, int sizeInBytes)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            Buffer.BlockCopy(src, srcOffset << 2, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        public static void Memcpy<T>(ref T dst, float[] src, int srcOffset, int sizeInBytes)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = dst;
            // To pull a whole value out of the buffer, sizeInBytes should equal the size of T, for
            // example 4 for an int or float T.
            Buffer.BlockCopy(src, srcOffset << 2, tmpArray, 0, sizeInBytes);
            dst = tmpArray[0];
        }

        // -------------------------------------------------------------------------
        public static void Memcpy<T>(Array dst, int dstOffset, int dstTypeSizeInBytes, ref T src, int byteCount)
            {
            // Copies one value out into an array. src is passed by ref but is only read, never
            // changed.
            T[] tmp = new T[1];
            tmp[0] = src;

            // dstOffset counts destination elements of dstTypeSizeInBytes each. A byteCount larger
            // than the size of T throws because tmp holds exactly one T, while a smaller count
            // writes only the value's first bytes in memory order.
            Buffer.BlockCopy(tmp, 0, dst, dstOffset * dstTypeSizeInBytes, byteCount);
            }

        public static void Memcpy<T>(byte[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            // For byte destinations, index is unscaled: index 10 starts writing at dst[10].
            Buffer.BlockCopy(tmpArray, 0, dst, index, byteCount);
        }

        public static void Memcpy<T>(sbyte[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            Buffer.BlockCopy(tmpArray, 0, dst, index, byteCount);
        }

        public static void Memcpy<T>(short[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            // index counts shorts: index 3 starts at byte 6 of dst, so a 4-byte int value fills
            // dst[3] and dst[4].
            Buffer.BlockCopy(tmpArray, 0, dst, index << 1, byteCount);
        }

        public static void Memcpy<T>(ushort[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            Buffer.BlockCopy(tmpArray, 0, dst, index << 1, byteCount);
        }

        public static void Memcpy<T>(int[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            // index counts ints, so index 2 starts at byte 8; writing a float T stores its bits,
            // so 1.0f lands as 1065353216.
            Buffer.BlockCopy(tmpArray, 0, dst, index << 2, byteCount);
        }

        public static void Memcpy<T>(uint[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            Buffer.BlockCopy(tmpArray, 0, dst, index << 2, byteCount);
        }

        public static void Memcpy<T>(float[] dst, int index, ref T src, int byteCount)
        {
            T[] tmpArray = new T[1]; tmpArray[0] = src;
            // Float destinations use the same four-byte scaling as the int and uint overloads.
            Buffer.BlockCopy(tmpArray, 0, dst, index << 2, byteCount);
        }
        #endregion
        }
    }
