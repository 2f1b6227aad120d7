namespace WP7Lib.Sound
{
    /// <summary>
    /// The values are explicit and not contiguous, so they must not be used as indices.
    /// </summary>
    public enum SoundCompression : int
    {
        PCM = 0x0001, //-pcm/pc/rsnd wav
        ADPCM = 0x0011//-ima4/ios   caf
    }
}
