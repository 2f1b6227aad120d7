/*
 * Sets, clears and tests bit masks on int and short values. The object-typed overloads are marked
 * Obsolete with error set to true, so any call to them fails to compile. IsFlagOn returns true
 * only when every bit of the mask is set, so a zero mask always passes.
 */
using System;

namespace WP7Lib.Util
{
    public static class Flags
    {
        [Obsolete("This function should not be used anymore. Please use one of the specific type functions.", true)]
        public static object SetFlag(object flags, object flagToSet, bool enable)
        {
            // These unbox both arguments to int and return the result boxed again.
            if (enable)
                flags = (int)flags | (int)flagToSet;
            else
                flags = (int)flags & ~(int)flagToSet;

            return flags;
        }

        [Obsolete("This function should not be used anymore. Please use one of the specific type functions.", true)]
        public static bool IsFlagOn(object flags, object flagToCheck)
        {
            return (((int)flags & (int)flagToCheck) == (int)flagToCheck);
        }

        /// <summary>
        /// With flags 0b0110, setting 0b0001 gives 0b0111, and clearing 0b0010 gives 0b0100.
        /// </summary>
        public static void SetFlag(ref int flags, int flagToSet, bool enable)
        {
            if (enable)
                flags = flags | flagToSet;
            else
                flags = flags & ~flagToSet;
        }

        public static bool IsFlagOn(ref int flags, int flagToCheck)
        {
            // With flags 0b0110, a mask of 0b0010 gives true and 0b0011 gives false, because bit 0
            // is not set.
            return ((flags & flagToCheck) == flagToCheck);
        }

        /// <summary>
        /// The mask is only read; taking it by ref means callers must pass a variable, not a
        /// constant.
        /// </summary>
        public static void SetFlag(ref int flags, ref int flagToSet, bool enable)
        {
            if (enable)
                flags = flags | flagToSet;
            else
                flags = flags & ~flagToSet;
        }

        public static bool IsFlagOn(ref int flags, ref int flagToCheck)
        {
            return ((flags & flagToCheck) == flagToCheck);
        }

        public static void SetFlag(ref short flags, short flagToSet, bool enable)
        {
            // Bitwise operators promote short to int, so the result is cast back; ~flagToSet
            // clears only the bits of the mask.
            if (enable)
                flags = (short)(flags | flagToSet);
            else
                flags = (short)(flags & ~flagToSet);
        }

        public static bool IsFlagOn(ref short flags, short flagToCheck)
        {
            return ((flags & flagToCheck) == flagToCheck);
        }

        public static void SetFlag(ref short flags, ref short flagToSet, bool enable)
        {
            if (enable)
                flags = (short)(flags | flagToSet);
            else
                flags = (short)(flags & ~flagToSet);
        }

        public static bool IsFlagOn(ref short flags, ref short flagToCheck)
        {
            return ((flags & flagToCheck) == flagToCheck);
        }
    }
}
