/*
 * Playback state of a sound, where the default value reads as Playing.
 */
namespace WP7Lib.Sound
{
    public enum SoundStatus : byte
    {
        Playing,
        Paused,
        Stopped
    }
}
