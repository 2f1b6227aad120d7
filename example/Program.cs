using WP7Lib;

namespace WP7Lib.Example
{
    /// <summary>
    /// The start: the real WP7CGame with the default WP7LibConfig, a 480x800 window cleared each frame.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (WP7CGame game = new WP7CGame(new WP7LibConfig()))
            {
                game.Run();
            }
        }
    }
}
