namespace WP7Lib
{
    /// <summary>
    /// Tileset player constants that ASprite reads: the pixel effect a tileset layer is drawn with.
    /// The code gives no values; 0 is left for no effect.
    /// </summary>
    public static class RalvaTorPlayer
    {
        /// <summary>
        /// Distinct and non-zero, since 0 is left for no effect.
        /// </summary>
        public const int TILESET_EFFECT_ADDITIVE = 1;
        public const int TILESET_EFFECT_MULTIPLICATIVE = 2;
    }
}
