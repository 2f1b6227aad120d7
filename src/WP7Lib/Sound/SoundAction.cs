/*
 * Byte-sized sound commands, where None is zero and so the default value.
 */
namespace WP7Lib.Sound
{
    public enum SoundAction: byte
    {
        None,

        Stop,
        StopSfx,
        StopMusic,
        StopVoice,

        Pause,

        Resume,

        SetPitch,
        SetPan
    }
}
