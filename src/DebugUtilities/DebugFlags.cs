using System;

namespace WP7Lib
{
    /// <summary>
    /// Members are single bits, so they combine with | and are tested with &amp;; None (0) means no
    /// logging.
    /// </summary>
    [Flags]
    public enum DebugFlags : int
    {
        None = 0,

        FPS = 1 << 0,
        Lib2D = 1 << 1,
        Process = 1 << 2,
        ResourceManager = 1 << 3,

        /// <summary>
        /// Flag for logging custom strings
        /// </summary>
        Custom = unchecked((int)0x80000000)
    }
}
