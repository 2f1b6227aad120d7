using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using WP7Lib;

namespace WP7Lib.Lib2D
{
    /// <summary>
    /// Defines alignment anchors
    /// </summary>
    public class GRPH
    {
        /// <summary>Align to the left for the x coordinate</summary>
        public const int LEFT = 1 << 2;

        /// <summary>Align to the horizontal center for the x coordinate</summary>
        public const int HCENTER = 1 << 0;

        /// <summary>Align to the right for the x coordinate</summary>
        public const int RIGHT = 1 << 3;

        /// <summary>Align to the top for the y coordinate</summary>
        public const int TOP = 1 << 4;

        /// <summary>Align to the vertical center for the y coordinate</summary>
        public const int VCENTER = 1 << 1;

        /// <summary>Align to the bottom for the y coordinate</summary>
        public const int BOTTOM = 1 << 5;

        /// <summary>Top left corner, x = left and y = top (20=4|16)</summary>
        public const int LEFT_TOP = LEFT | TOP;

        /// <summary>Middle left (6=4|2)</summary>
        public const int LEFT_VCENTER = LEFT | VCENTER;

        /// <summary>Bottom left (36=4|32)</summary>
        public const int LEFT_BOTTOM = LEFT | BOTTOM;


        /// <summary>Middle top (17=1|16)</summary>
        public const int HCENTER_TOP = HCENTER | TOP;

        /// <summary>Center (3=1|2)</summary>
        public const int HCENTER_VCENTER = HCENTER | VCENTER;

        /// <summary>Center bottom (33=1|32)</summary>
        public const int HCENTER_BOTTOM = HCENTER | BOTTOM;

        /// <summary>
        /// Top right (24=8|16). The horizontal bits (1, 4, 8) and vertical bits (2, 16, 32) never
        /// overlap, so one of each can be OR'd together.
        /// </summary>
        public const int RIGHT_TOP = RIGHT | TOP;

        /// <summary>
        /// Middle right (10=8|2)
        /// </summary>
        public const int RIGHT_VCENTER = RIGHT | VCENTER;

        /// <summary>
        /// Bottom right (40=8|32). Combining two bits from the same axis, such as LEFT|RIGHT, gives
        /// a value that matches none of these constants.
        /// </summary>
        public const int RIGHT_BOTTOM = RIGHT | BOTTOM;
    }
}
