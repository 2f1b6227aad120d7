/*
 * Static methods named and shaped after OpenGL ES calls, taking the same kinds of enum, count and
 * array arguments. Every one of the eleven bodies is empty, so calls compile and return without
 * effect and no state is kept between them.
 */
using System;

namespace WP7Lib.OpenGL
{
    public class  OpenGL
    {
        public static void glBindTexture(UInt32 target, UInt32 texture)
        {

        }

        public static void glBlendFunc(UInt32 sfactor, UInt32 dfactor)
        {

        }

        public static void glDisable(UInt32 cap)
        {

        }

        public static void glDisableClientState(UInt32 cap)
        {

        }

        public static void glDrawElements(UInt32 mode, int count, UInt32 type, object indices)
        {

        }

        public static void glEnable(UInt32 cap)
        {

        }

        public static void glEnableClientState(UInt32 cap)
        {

        }

        public static void glNormalPointer(UInt32 type, int stride, Array ptr)
        {

        }

        public static void glTexCoordPointer(Int32 size, UInt32 type, int stride, Array ptr)
        {

        }

        public static void glTexEnvx(UInt32 target, UInt32 pname, Int32 param)
        {

        }

        public static void glVertexPointer(Int32 size, UInt32 type, int stride, Array ptr)
        {

        }
    }
}
