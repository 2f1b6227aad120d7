namespace WP7Lib.Sound
{
    /// <summary>
    /// Sound categories as int values, where default(SoundType) is Music.
    /// </summary>
    public enum SoundType : int
    {
        Music,
        Sfx,
        Voice,
        Engine,
        Custom1,
        Custom2,
        Custom3
    }
}
