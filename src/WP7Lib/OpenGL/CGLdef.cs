/*
 * OpenGL ES enum values as C# constants, so GL calls can use the standard names. The boolean and
 * zero/one constants are bytes, GL_MODULATE is an int, and the rest are unsigned. Three array
 * constants take their values from _GLenum.
 */
namespace WP7Lib.OpenGL
{
    using System;

    public static class GLdef
    {
        public const byte GL_FALSE = 0x0;
        public const byte GL_TRUE = 0x1;
        public const byte GL_ZERO = 0x0;
        public const byte GL_ONE = 0x1;
        #region Type constants

        public const uint GL_UNSIGNED_SHORT = 0x1403;
        public const uint GL_FIXED = 0x140C;

        #endregion

        #region Draw mode constants
        /// <summary>
        /// Triangle: draw triangles.
        /// </summary>
        public const uint GL_TRIANGLES = 0x0004;
        #endregion

        #region Array constants

        /// <summary>
        /// Cast from _GLenum, so the constant and the enum member always hold the same number.
        /// </summary>
        public const uint GL_VERTEX_ARRAY = (uint)_GLenum.GL_VERTEX_ARRAY;//0x8074,
        public const uint GL_NORMAL_ARRAY = (uint)_GLenum.GL_NORMAL_ARRAY; //0x8075,
        public const uint GL_COLOR_ARRAY = 0x8076;
        public const uint GL_TEXTURE_COORD_ARRAY = (uint)_GLenum.GL_TEXTURE_COORD_ARRAY; //0x8078,

        #endregion

        #region constants

        public const uint GL_COLOR_MATERIAL = 0x0B57;
        public const uint GL_NORMALIZE = 0x0BA1;

        public const uint GL_BLEND = 0x0BE2;
        public const uint GL_SRC_ALPHA = 0x0302;
        public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;

        public const uint GL_TEXTURE_2D = 0x0DE1;

        public const uint GL_TEXTURE_ENV = 0x2300;
        /// <summary>
        /// GL_TEXTURE_ENV_MODE set to GL_MODULATE multiplies the texture colour by the incoming
        /// fragment colour.
        /// </summary>
        public const uint GL_TEXTURE_ENV_MODE = 0x2200;
        public const int GL_MODULATE = 0x2100;
        #endregion
    }

    /// <summary>
    /// Typed enum form of some client-state array names.
    /// </summary>
    public enum _GLenum : uint
    {
        GL_VERTEX_ARRAY = 0x8074,
        GL_NORMAL_ARRAY = 0x8075,
        GL_TEXTURE_COORD_ARRAY = 0x8078
    }
}
