using System;
using System.Collections.Generic;
using System.Reflection;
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
        /// <summary>
        /// The anchor sits mid-target so negative offsets still land inside it. Every transformed
        /// pixel must end up within -16..15 of At, or Expect indexes outside px.
        /// </summary>
        private const int Size = 32, At = 16;
        // frame 0: module 0 at (-2, -1), module 1 at (2, 0) turned 90 degrees and flipped X (flags 5)
        private static readonly int[] FModules = { 0, -2, -1, 0, 1, 2, 0, 5 };
        // animation 0: frame 0 flipped Y and moved by (1, -2) for 2 ticks, then frame 0 moved by (-1, -2) for 3
        private static readonly int[] AFrames = { 0, 2, 1, -2, 2, 0, 3, -1, -2, 0 };
        /// <summary>
        /// Each entry is x, y, w, h in the 8 x 4 image. Module 1 reaches x 5 and y 3, just inside
        /// it.
        /// </summary>
        private static readonly int[][] Modules = { new[] { 0, 0, 3, 2 }, new[] { 4, 1, 2, 3 } };

        private readonly GameFixture m_fixture;

        public SpriteTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        // Extern image 8 x 4: every pixel a different colour (R from x, G from y)
        private static int Argb(int x, int y)
        {
            // R is 20 + 25x and G is 20 + 50y, so the 8 x 4 image stays inside a byte per channel
            // and no two pixels match. For example, (7, 3) gives R 195, G 170, B 128.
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
            w.AddFrame(0, 3, 1, 0x10 | 2);                        // frame 1: frame 0 as a hyper frame module, flipped Y
            w.AddAnim(AFrames);
            return w.Load(BSpriteWriter.MakeImage(8, 4, Argb));
        }

        /// <summary>Flip X, flip Y, then turn 90 degrees clockwise, in a w x h box (0 x 0: about the origin).</summary>
        private static void T(int f, ref int x, ref int y, int w, int h)
        {
            if ((f & 1) != 0) x = w - 1 - x;
            if ((f & 2) != 0) y = h - 1 - y;
            // Flips run before the turn. With a 2 x 3 box and flag 4, (0, 0) goes to (2, 0) and
            // the box becomes 3 x 2.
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
                            // A 0 x 0 box flips about the anchor itself, so a flip X maps x to -1
                            // - x. Inside an aframe the flip comes before its own offset, and the
                            // sprite flags come last, around the anchor.
                            T(aframe[4], ref x, ref y, 0, 0);
                            x += aframe[2];
                            y += aframe[3];
                        }
                        T(flags, ref x, ref y, 0, 0);
                        // The colour comes from the untransformed source pixel, so a pixel landing
                        // in the wrong place shows up as a colour mismatch.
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
            // PaintModule turns the module within its own box, with no fmodule offset.
            Color[] expected = Expect(new[] { 1, 0, 0, flags }, 0, null);
            Assert.Equal(expected, module);
            // Fmodule 1 of frame 0 keeps its own offset (2, 0) and flags 5, and the outer flags
            // apply around the anchor.
            Assert.Equal(Expect(new[] { 1, 2, 0, 5 }, flags, null), Render(g => sprite.PaintFModule(g, 0, 1, At, At, flags)));
            Assert.Equal(Expect(FModules, flags, null), Render(g => sprite.PaintFrame(g, 0, At, At, flags)));
            // Frame 1 is frame 0 placed by a hyper frame module, so it must match frame 0 moved by
            // (3, 1) and flipped Y, as if it were an aframe.
            Assert.Equal(Expect(FModules, flags, new[] { 0, 0, 3, 1, 2 }), Render(g => sprite.PaintFrame(g, 1, At, At, flags)));
            Assert.Equal(Expect(FModules, flags, new[] { 0, 2, 1, -2, 2 }), Render(g => sprite.PaintAFrame(g, 0, 0, At, At, flags)));
            Assert.Equal(Expect(FModules, flags, new[] { 0, 3, -1, -2, 0 }), Render(g => sprite.PaintAFrame(g, 0, 1, At, At, flags)));
        }

        [Theory]
        [InlineData(BSpriteWriter.DefaultFlags)]
        [InlineData(0x02)]                                                     // x, y, w, h and offsets as bytes
        [InlineData(0x02 | ASprite.BS_NFM_SHORT | ASprite.BS_NAF_SHORT | ASprite.BS_AF_INDEX_SHORT | ASprite.BS_SKIP_FRAME_RC)]
        public void LoadsTheShortAndByteVariants(int flags)
        {
            ASprite sprite = MakeSprite(flags);
            Assert.Equal(2, sprite.GetFModules(0));
            Assert.Equal(2, sprite.GetFrameModulesCount(0));
            Assert.Equal(2, sprite.GetAFrames(0));
            // This is the time of aframe 1 in AFrames, read back from each encoding.
            Assert.Equal(3, sprite.GetAFrameTime(0, 1));
            Assert.Equal(Expect(FModules, 0, new[] { 0, 2, 1, -2, 2 }), Render(g => sprite.PaintAFrame(g, 0, 0, At, At, 0)));
            if (flags == 0x02)
            {
                // byte offsets kept as bytes, or all in one array, are read back signed
                using (BSpriteWriter.Config("sprite_useAfOffShort", false))
                {
                    ASprite bytes = MakeSprite(flags);
                    Assert.Equal(Expect(FModules, 0, new[] { 0, 3, -1, -2, 0 }), Render(g => bytes.PaintAFrame(g, 0, 1, At, At, 0)));
                }
                using (BSpriteWriter.Config("sprite_useSingleArrayForFMAF", true))
                using (BSpriteWriter.Config("sprite_useTransMappings", false))
                {
                    ASprite single = MakeSprite(flags);
                    Assert.Equal(Expect(FModules, 0, new[] { 0, 3, -1, -2, 0 }), Render(g => single.PaintAFrame(g, 0, 1, At, At, 0)));
                }
            }
        }
            /// <summary>One shape module painted by PaintModule at (4, 4) with the flags; the pixels of a 24 x 24 target.</summary>
        private Color[] Shape(byte kind, int color, int w, int h, int flags, params int[] extra)
        {
            BSpriteWriter bs = new BSpriteWriter();
            bs.AddShape(kind, color, w, h, extra);
            // Shape modules take their colour from the module data, so no image is given.
            ASprite sprite = bs.Load(null);
            return m_fixture.Render(24, 24, g => sprite.PaintModule(g, 0, 4, 4, flags));
        }

        private static Color At24(Color[] px, int x, int y)
        {
            return px[y * 24 + x];
        }

        /// <summary>The pixels of colour c are exactly those of the rectangle (x, y, w, h), or of its outline.</summary>
        private static void AssertRect(Color[] px, Color c, int x, int y, int w, int h, bool outline)
        {
            for (int i = 0; i < px.Length; i++)
            {
                // 24 is the width of the target that Shape renders to.
                int u = i % 24 - x, v = i / 24 - y;
                bool inside = u >= 0 && v >= 0 && u < w && v < h;
                bool edge = u == 0 || v == 0 || u == w - 1 || v == h - 1;
                // Pixels of c must match the rectangle exactly, so a stray pixel or a missing one
                // both fail.
                Assert.True((px[i] == c) == (inside && (!outline || edge)), "pixel " + (i % 24) + ", " + (i / 24));
            }
        }

        [Fact]
        public void PaintsEachModuleType()
        {
            // colour rectangle, turned 90 degrees by the flags
            AssertRect(Shape(BSpriteWriter.MD_FILL_RECT, unchecked((int)0xFFFF0000), 4, 3, 0), Color.Red, 4, 4, 4, 3, false);
            // Flag 4 turns the 4 x 3 box into 3 x 4.
            AssertRect(Shape(BSpriteWriter.MD_FILL_RECT, unchecked((int)0xFFFF0000), 4, 3, 4), Color.Red, 4, 4, 3, 4, false);
            // rectangle outline of w x h pixels
            AssertRect(Shape(BSpriteWriter.MD_RECT, unchecked((int)0xFF00FF00), 5, 4, 0), new Color(0, 255, 0), 4, 4, 5, 4, true);
            // filled arc: a full disc inside its box; arc outline: the centre stays empty
            Color[] disc = Shape(BSpriteWriter.MD_FILL_ARC, unchecked((int)0xFF0000FF), 8, 8, 0, 0, 360);
            Assert.Equal(Color.Blue, At24(disc, 8, 8));
            Assert.Equal(Color.Transparent, At24(disc, 4, 4));
            Color[] arc = Shape(BSpriteWriter.MD_ARC, unchecked((int)0xFF0000FF), 8, 8, 0, 0, 360);
            Assert.Equal(Color.Transparent, At24(arc, 8, 8));
            // Both points are 4 from the centre (8, 8) of the box that starts at (4, 4).
            Assert.Equal(Color.Blue, At24(arc, 12, 8));
            Assert.Equal(Color.Blue, At24(arc, 8, 4));
            // a 45-degree pie from 3 o'clock, mirrored by flip X: it ends at 9 o'clock
            Color[] pie = Shape(BSpriteWriter.MD_FILL_ARC, unchecked((int)0xFF0000FF), 8, 8, 1, 0, 45);
            // Around the centre (8, 8), (4, 6) lies about 27 degrees above the left horizontal,
            // inside the mirrored 45-degree wedge. (6, 4), at about 63 degrees, is outside it.
            Assert.Equal(Color.Blue, At24(pie, 4, 6));
            Assert.Equal(Color.Transparent, At24(pie, 6, 4));
            // triangles from (4, 4) to (10, 4) and (4, 10)
            Color[] tri = Shape(BSpriteWriter.MD_FILL_TRIANGLE, unchecked((int)0xFFFFFF00), 0, 0, 0, 6, 0, 0, 6);
            Assert.Equal(Color.Yellow, At24(tri, 5, 5));
            // Offsets 5 + 5 exceed 6, so the point is past the hypotenuse.
            Assert.Equal(Color.Transparent, At24(tri, 9, 9));
            Color[] edges = Shape(BSpriteWriter.MD_TRIANGLE, unchecked((int)0xFFFFFF00), 0, 0, 0, 6, 0, 0, 6);
            Assert.Equal(Color.Yellow, At24(edges, 4, 4));
            Assert.Equal(Color.Yellow, At24(edges, 10, 4));
            Assert.Equal(Color.Yellow, At24(edges, 4, 10));
            // Offsets 2 + 2 lie strictly inside the triangle, so an outline leaves this point
            // empty.
            Assert.Equal(Color.Transparent, At24(edges, 6, 6));
            // line across its box, from the other corner when flipped X
            Color[] line = Shape(BSpriteWriter.MD_LINE, unchecked((int)0xFFFF00FF), 6, 3, 0);
            Assert.Equal(Color.Magenta, At24(line, 4, 4));
            // The line runs from the box's corner (4, 4) to (4 + 6, 4 + 3), so both end points are
            // painted.
            Assert.Equal(Color.Magenta, At24(line, 10, 7));
            line = Shape(BSpriteWriter.MD_LINE, unchecked((int)0xFFFF00FF), 6, 3, 1);
            Assert.Equal(Color.Magenta, At24(line, 10, 4));
            Assert.Equal(Color.Magenta, At24(line, 4, 7));
            Assert.Equal(Color.Transparent, At24(line, 4, 4));
            // gradient left to right (dir 0), its colours swapped when flipped X
            Color[] grad = Shape(BSpriteWriter.MD_GRADIENT, unchecked((int)0xFF0000FF), 5, 2, 0, unchecked((int)0xFFFF0000), 0);
            // Only the first column is pure blue, so the blend starts right after it.
            AssertRect(grad, Color.Blue, 4, 4, 1, 2, false);
            Assert.Equal(Color.Red, At24(grad, 8, 5));
            // Column 2 of 0..4 is halfway, so red 255 * 2 / 4 truncates to 127 and blue gets the
            // remaining 128.
            Assert.Equal(new Color(127, 0, 128), At24(grad, 6, 4));
            grad = Shape(BSpriteWriter.MD_GRADIENT, unchecked((int)0xFF0000FF), 5, 2, 1, unchecked((int)0xFFFF0000), 0);
            Assert.Equal(Color.Red, At24(grad, 4, 4));
            Assert.Equal(Color.Blue, At24(grad, 8, 4));
        }
            [Fact]
        public void UseDrawFunctionQueuesModulesThatDrawPendingDraws()
        {
            ASprite sprite = MakeSprite(BSpriteWriter.DefaultFlags);
            // This makes paints queue onto WP7CGame.DrawFunctionList instead of drawing.
            sprite.UseDrawFunction = true;
            // The list is static and shared with other tests, so it starts empty here.
            WP7CGame.DrawFunctionList.Clear();
            Color[] queued = Render(g =>
            {
                g.PushClip(new Rectangle(0, 0, At + 1, Size));    // kept with each queued module
                sprite.PaintFrame(g, 0, At, At, 3);
                g.PopClip();
            });
            // Frame 0 has two fmodules, so two entries are queued and nothing reaches the target
            // yet.
            Assert.Equal(2, WP7CGame.DrawFunctionList.Count);
            Assert.All(queued, p => Assert.Equal(Color.Transparent, p));

            Color[] drawn = Render(g => m_fixture.Game.DrawPending());
            Color[] expected = Expect(FModules, 3, null);
            for (int i = 0; i < expected.Length; i++)
            {
                // The clip kept with the queued modules leaves columns 0 to At, so every pixel to
                // the right must stay empty after DrawPending.
                Assert.Equal(i % Size <= At ? expected[i] : Color.Transparent, drawn[i]);
            }
            Assert.Empty(WP7CGame.DrawFunctionList);
        }

        /// <summary>CopyArea (tileset pixels) copies the part of the area inside the source to its place in the target.</summary>
        [Fact]
        public void CopyAreaClipsAtTheRightAndBottom()
        {
            // This is private and static, so a rename or a change of parameters breaks the test
            // only at run time.
            MethodInfo copy = typeof(ASprite).GetMethod("CopyArea", BindingFlags.NonPublic | BindingFlags.Static);
            int[] dst = new int[6];
            // A 3 x 2 area at (1, 1) of a 3 x 2 source keeps only its row 1, columns 1 and 2,
            // which hold 5 and 6. The rest of dst stays 0.
            copy.Invoke(null, new object[] { new[] { 1, 2, 3, 4, 5, 6 }, 3, 2, dst, 0, 3, 1, 1, 3, 2 });
            Assert.Equal(new[] { 5, 6, 0, 0, 0, 0 }, dst);
        }

        [Fact]
        public void LoadsModuleImagesWithPalettes()
        {
            int[][] palettes =
            {
                new[] { 0, unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00), unchecked((int)0xFF0000FF) },
                new[] { 0, unchecked((int)0xFFFFFF00), unchecked((int)0xFF00FFFF), unchecked((int)0xFFFF00FF) },
            };
            byte[] indices = { 1, 2, 3, 0, 3, 1 };                       // module 0: 3 x 2 pixels, one index each
            BSpriteWriter w = new BSpriteWriter().WithModuleImages(palettes, ASprite.ENCODE_FORMAT_I256, indices);
            w.AddModule(0, 0, 3, 2);
            using (BSpriteWriter.Config("sprite_ModuleMapping_useModuleImages", true))
            {
                ASprite sprite = w.Load(null);
                for (int pal = 0; pal < 2; pal++)
                {
                    sprite.SetCurrentPalette(pal);
                    foreach (int flags in new[] { 0, 5 })
                    {
                        Color[] px = Render(g => sprite.PaintModule(g, 0, At, At, flags));
                        Color[] expected = new Color[Size * Size];
                        for (int i = 0; i < indices.Length; i++)
                        {
                            int x = i % 3, y = i / 3;
                            T(flags, ref x, ref y, 3, 2);
                            // Only the current palette changes between passes; the same loaded
                            // sprite is painted again.
                            expected[(At + y) * Size + At + x] = WP7Lib.Util.Converter.GetColor(palettes[pal][indices[i]]);
                        }
                        Assert.Equal(expected, px);
                    }
                }
            }
        }

        /// <summary>
        /// Dynamic PNG (modules become PNG8 images): a 0888 sprite with int module sizes, its palette 0 not wanted, loads with
        /// palette 1's colours; with precomputed CRCs a painted module's PNG has the CRCs that a build computes itself.
        /// </summary>
        [Fact]
        public void DynamicPngModulesLoadWithTheirPaletteAndCrcs()
        {
            int red = unchecked((int)0xFFFF0000), green = unchecked((int)0xFF00FF00), blue = unchecked((int)0xFF0000FF), yellow = unchecked((int)0xFFFFFF00);
            using (BSpriteWriter.Config("sprite_ModuleMapping_useModuleImages", true))
            using (BSpriteWriter.Config("sprite_useDynamicPng", true))
            using (BSpriteWriter.Config("sprite_useCreateRGB", false))
            using (BSpriteWriter.Config("sprite_useTransfFlip", false))
            using (BSpriteWriter.Config("sprite_usePixelFormat0888", true))
            {
                // ASprite's static constructor ran with the switch off; a game's build has it on from the start
                typeof(ASprite).GetMethod("InitCrcTable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                BSpriteWriter w = new BSpriteWriter { PixelFormat = unchecked((short)0x8808) };
                w.Flags |= ASprite.BS_IMAGE_SIZE_INT;
                w.AddModule(0, 0, 3, 1);
                w.AddModule(0, 0, 2, 1);
                w.WithModuleImages(new[] { new[] { red, green }, new[] { blue, yellow } }, ASprite.ENCODE_FORMAT_I256, new byte[] { 0, 1, 1 }, new byte[] { 1, 0 });
                ASprite sprite = new ASprite();
                sprite.Load(w.Build(), 0, 2, 1, null);
                sprite.SetCurrentPalette(1);
                Color[] px = m_fixture.Render(5, 1, g =>
                {
                    sprite.PaintModule(g, 0, 0, 0, 0);
                    sprite.PaintModule(g, 1, 3, 0, 0);
                });
                // Palette 1 maps indices 0, 1, 1 to blue, yellow, yellow, and module 1, painted at
                // x 3, maps 1, 0 to yellow, blue.
                Assert.Equal(Array.ConvertAll(new[] { blue, yellow, yellow, yellow, blue }, WP7Lib.Util.Converter.GetColor), px);

                BSpriteWriter b = new BSpriteWriter();
                b.AddModule(0, 0, 3, 1);
                b.WithModuleImages(new[] { new[] { red, green } }, ASprite.ENCODE_FORMAT_I256, new byte[] { 0, 1, 1 });
                byte[] computed = PaintedPng(b);                        // built by Load, CRCs computed
                using (BSpriteWriter.Config("sprite_usePrecomputedCRC", true))
                {
                    b.Flags |= ASprite.BS_PNG_CRC;
                    // Each value is read from the PNG built with computed CRCs, so the second
                    // build only equals it if it writes exactly these values.
                    b.PngCrcs = new[] { ChunkEnd(computed, "PLTE", 0), 0, ChunkEnd(computed, "IHDR", 0), ChunkEnd(computed, "IDAT", -4), ChunkEnd(computed, "IDAT", 0) };
                    Assert.Equal(computed, PaintedPng(b));          // built by the paint from the packed CRCs
                }
            }
        }

        /// <summary>The last PNG built by loading the sprite and painting its module 0.</summary>
        private byte[] PaintedPng(BSpriteWriter w)
        {
            ASprite sprite = w.Load(null);
            m_fixture.Render(3, 1, g => sprite.PaintModule(g, 0, 0, 0, 0));
            // These are static fields, so they hold whatever PNG the most recent paint built.
            FieldInfo png = typeof(ASprite).GetField("_png_result", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo size = typeof(ASprite).GetField("_png_size", BindingFlags.NonPublic | BindingFlags.Static);
            // The buffer can be longer than the PNG, so it is cut to the recorded size.
            return ((byte[])png.GetValue(null))[..(int)size.GetValue(null)];
        }

        /// <summary>The big-endian int at the end of a PNG chunk's data plus at: 0 its CRC, -4 its last 4 data bytes.</summary>
        private static int ChunkEnd(byte[] png, string type, int at)
        {
            // ASCII turns each byte into one char, so a char index is a byte index. Only the first
            // occurrence of the type is found.
            int k = System.Text.Encoding.ASCII.GetString(png).IndexOf(type);
            // The 4 bytes before the type hold the data length. Data starts right after the type,
            // so adding the length lands on the CRC.
            int i = k + 4 + ((png[k - 4] << 24) | (png[k - 3] << 16) | (png[k - 2] << 8) | png[k - 1]) + at;
            // This reads big-endian, so a high top bit gives a negative int.
            return (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
        }

        [Fact]
        public void BadVersionAssertsAndEmptySpriteLoadsNothing()
        {
            BSpriteWriter bad = new BSpriteWriter();
            bad.Version = 0x05DE;
            bad.AddModule(0, 0, 1, 1);
            // With this switch a failed assert throws AssertException, which the test catches.
            using (BSpriteWriter.Config("exitOnFailedAssert", true))
            {
                Exception e = Assert.Throws<WP7Lib.Exceptions.AssertException>(() => bad.Load(null));
                Assert.Contains("Invalid BSprite version", e.Message);
                e = Assert.Throws<WP7Lib.Exceptions.AssertException>(() => new ASprite().Load(null, 0, 1, 1, null));
                Assert.Contains("file[] is null", e.Message);
                ASprite empty = new BSpriteWriter().Load(null);
                // A writer with nothing added still loads, with zero frames.
                Assert.Equal(0, empty.GetFrameCount());
            }
        }
    }
}
