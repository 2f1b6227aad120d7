using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using WP7Lib.IO;

namespace WP7Lib
{
    /// <summary>
    /// Core of the 2D library: the device, content and resource manager handed over by WP7CGame.LoadContent.
    /// </summary>
    public static partial class RalvaTor
    {
        /// <summary>
        /// Null until WP7CGame.LoadContent sets them; the screen size calls need GraphicsDevice set
        /// first.
        /// </summary>
        public static GraphicsDevice GraphicsDevice;
        public static ContentManager Content;
        public static ResourceManager RM;
    }
}
