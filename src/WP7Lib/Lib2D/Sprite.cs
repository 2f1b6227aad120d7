/*
 * Named integer codes for the eight combinations of mirroring and quarter-turn rotation applied to
 * a sprite image; the class holds no other members.
 */
using WP7Lib;
using WP7Lib.Util;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WP7Lib.Lib2D
{
    public class Sprite
    {
        public const int
            TRANS_NONE             = 0,
            TRANS_ROT90            = 4,
            TRANS_ROT180           = 3,
            TRANS_ROT270           = 7,
            TRANS_MIRROR           = 1,
            TRANS_MIRROR_ROT90     = 5,
            TRANS_MIRROR_ROT180    = 2,
            TRANS_MIRROR_ROT270    = 6;
    }
}
