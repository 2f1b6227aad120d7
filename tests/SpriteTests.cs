using System;
using Microsoft.Xna.Framework;
using WP7Lib;
using WP7Lib.Drawing;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    [Collection("Game")]
    public class SpriteTests
    {
        private readonly GameFixture m_fixture;

        public SpriteTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        // Extern image 8 x 4: every pixel a different colour (R from x, G from y)
        private static int Argb(int x, int y)
        {
            return unchecked((int)0xFF000080) | ((20 + x * 25) << 16) | ((20 + y * 50) << 8);
        }

        private static Color Pixel(int x, int y)
        {
            return new Color(20 + x * 25, 20 + y * 50, 0x80);
        }

        [Fact]
        public void PaintModuleDrawsItsRegion()
        {
            Image image = BSpriteWriter.MakeImage(8, 4, Argb);
            BSpriteWriter w = new BSpriteWriter();
            w.AddModule(0, 0, 3, 2);
            w.AddModule(4, 1, 2, 3);
            ASprite sprite = w.Load(image);
            Assert.Equal(3, sprite.GetModuleWidth(0));
            Color[] px = m_fixture.Render(10, 10, g => sprite.PaintModule(g, 1, 5, 6, 0));
            for (int y = 0; y < 10; y++)
            {
                string line = "";
                for (int x = 0; x < 10; x++) line += px[y * 10 + x].PackedValue.ToString("X8") + " ";
                Console.WriteLine(line);
            }
            Assert.Equal(Pixel(4, 1), px[6 * 10 + 5]);
            Assert.Equal(Pixel(5, 3), px[8 * 10 + 6]);
        }
    }
}
