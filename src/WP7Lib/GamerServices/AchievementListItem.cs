/*
 * Pairs an achievement with a texture decoded from its picture stream on the given graphics
 * device; the stream is disposed once decoding finishes.
 */
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace WP7Lib.GamerServices
{
    public class AchievementListItem
    {
        public readonly Texture2D AchievementPicture;
        public readonly Achievement InnerAchievement;
        
        public AchievementListItem(GraphicsDevice device, Achievement innerAchievement)
        {
            InnerAchievement = innerAchievement;
            using (Stream picture = InnerAchievement.GetPicture())
            {
                AchievementPicture = Texture2D.FromStream(device, picture);
            }
        }
    }
}
