using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using WP7Lib;
using WP7Lib.Drawing;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Jobs 9 and 10: BSprites built by BSpriteWriter, loaded and painted through the game's Graphics.</summary>
    [Collection("Game")]
    public class SpriteTests
    {
        private const int Size = 32, At = 16;
        // frame 0: module 0 at (-2, -1), module 1 at (2, 0) turned 90 degrees and flipped X (flags 5)
        private static readonly int[] FModules = { 0, -2, -1, 0, 1, 2, 0, 5 };
        // animation 0: frame 0 flipped Y and moved by (1, -2) for 2 ticks, then frame 0 as it is for 3
        private static readonly int[] AFrames = { 0, 2, 1, -2, 2, 0, 3, 0, 0, 0 };
        private static readonly int[][] Modules = { new[] { 0, 0, 3, 2 }, new[] { 4, 1, 2, 3 } };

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

        private ASprite MakeSprite(int flags)
        {
            BSpriteWriter w = new BSpriteWriter();
            w.Flags = flags;
            foreach (int[] m in Modules)
            {
                w.AddModule(m[0], m[1], m[2], m[3]);
            }
            w.AddFrame(FModules);
            w.AddAnim(AFrames);
            return w.Load(BSpriteWriter.MakeImage(8, 4, Argb));
        }

        /// <summary>Flip X, flip Y, then turn 90 degrees clockwise, in a w x h box (0 x 0: about the origin).</summary>
        private static void T(int f, ref int x, ref int y, int w, int h)
        {
            if ((f & 1) != 0) x = w - 1 - x;
            if ((f & 2) != 0) y = h - 1 - y;
            if ((f & 4) != 0) { int t = x; x = h - 1 - y; y = t; }
        }

        /// <summary>The pixels the model says: fmodules (module, ox, oy, flags) of a frame, then the aframe, then flags.</summary>
        private static Color[] Expect(int[] fmodules, int flags, int[] aframe)
        {
            Color[] px = new Color[Size * Size];
            for (int i = 0; i < fmodules.Length; i += 4)
            {
                int[] m = Modules[fmodules[i]];
                for (int v = 0; v < m[3]; v++)
                {
                    for (int u = 0; u < m[2]; u++)
                    {
                        int x = u, y = v;
                        T(fmodules[i + 3], ref x, ref y, m[2], m[3]);
                        x += fmodules[i + 1];
                        y += fmodules[i + 2];
                        if (aframe != null)
                        {
                            T(aframe[4], ref x, ref y, 0, 0);
                            x += aframe[2];
                            y += aframe[3];
                        }
                        T(flags, ref x, ref y, 0, 0);
                        px[(At + y) * Size + At + x] = WP7Lib.Util.Converter.GetColor(Argb(m[0] + u, m[1] + v));
                    }
                }
            }
            return px;
        }

        private Color[] Render(Action<Graphics> draw)
        {
            return m_fixture.Render(Size, Size, draw);
        }

        [Theory]
        [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)]
        [InlineData(4)] [InlineData(5)] [InlineData(6)] [InlineData(7)]
        public void PaintsModuleFModuleFrameAndAFrameFlippedAndRotated(int flags)
        {
            ASprite sprite = MakeSprite(BSpriteWriter.DefaultFlags);
            // module 1 alone: its own box turned about its top left corner at (At, At)
            Color[] module = Render(g => sprite.PaintModule(g, 1, At, At, flags));
            Color[] expected = Expect(new[] { 1, 0, 0, flags }, 0, null);
            Assert.Equal(expected, module);
            Assert.Equal(Expect(new[] { 1, 2, 0, 5 }, flags, null), Render(g => sprite.PaintFModule(g, 0, 1, At, At, flags)));
            Assert.Equal(Expect(FModules, flags, null), Render(g => sprite.PaintFrame(g, 0, At, At, flags)));
            Assert.Equal(Expect(FModules, flags, new[] { 0, 2, 1, -2, 2 }), Render(g => sprite.PaintAFrame(g, 0, 0, At, At, flags)));
            Assert.Equal(Expect(FModules, flags, new[] { 0, 3, 0, 0, 0 }), Render(g => sprite.PaintAFrame(g, 0, 1, At, At, flags)));
        }

        [Theory]
        [InlineData(BSpriteWriter.DefaultFlags)]
        [InlineData(0x02)]                                                     // x, y, w, h and offsets as bytes
        [InlineData(0x02 | ASprite.BS_NFM_SHORT | ASprite.BS_NAF_SHORT | ASprite.BS_AF_INDEX_SHORT | ASprite.BS_SKIP_FRAME_RC)]
        public void LoadsTheShortAndByteVariants(int flags)
        {
            ASprite sprite = MakeSprite(flags);
            Assert.Equal(2, sprite.GetFModules(0));
            Assert.Equal(2, sprite.GetAFrames(0));
            Assert.Equal(3, sprite.GetAFrameTime(0, 1));
            Assert.Equal(Expect(FModules, 0, new[] { 0, 2, 1, -2, 2 }), Render(g => sprite.PaintAFrame(g, 0, 0, At, At, 0)));
        }
    }
}
