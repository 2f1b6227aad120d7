/*
 * Builds small sprites in memory with BSpriteWriter and loads them as ASprite. It then either
 * queries their geometry and palettes or paints them through the shared GameFixture and compares
 * the pixels that come back. Indexed, Pack and Encode produce module pixel data, the indexed
 * formats all from one index table. AssertRow, AssertPixel and Box read the rendered pixels row by
 * row, at index y times width plus x. Configuration switches are turned on inside using blocks, so
 * they go off again even when an assert throws. Some tests also set static ASprite state, such as
 * the operation mode, the cache pool, the single module cache and the scaling values.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using WP7Lib;
using WP7Lib.Drawing;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>
    /// ASprite geometry (job 11), palettes (12), caches and encodings (13), scaled painting (part of 10).
    /// Default RalvaTorConfig unless a test turns on the switch its path is compiled under (Config).
    /// </summary>
    [Collection("Game")]
    public class SpritePaletteCacheTests
    {
        /// <summary>
        /// Colours are ARGB ints. The unchecked casts are needed because values with the top bit
        /// set do not fit a positive int. Clear has an alpha byte of 0, so AssertPixel treats it as
        /// an empty pixel whatever its RGB bits are.
        /// </summary>
        private const int Red = unchecked((int)0xFFFF0000), Green = unchecked((int)0xFF00FF00), Blue = unchecked((int)0xFF0000FF);
        private const int Yellow = unchecked((int)0xFFFFFF00), Clear = 0x00FF00FF;
        /// <summary>
        /// Shared by every test in the "Game" collection. Its Render paints into an image of the
        /// given size and returns the pixels in the row order the helpers assume.
        /// </summary>
        private readonly GameFixture m_fixture;

        public SpritePaletteCacheTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>Turns on a RalvaTorConfig switch (internal, set by a game's build) until disposed.</summary>
        private static IDisposable On(string name)
        {
            // Callers hold the result in a using block, so the switch is turned off again when the
            // block ends, whether it ends normally or by an exception.
            return BSpriteWriter.Config(name, true);
        }

        private const string ModuleImages = "sprite_ModuleMapping_useModuleImages";
        /// <summary>
        /// Covers both static and instance members, so one value serves every GetMethod and
        /// GetField lookup of non-public members below.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>A sprite of indexed modules (I256, w x 1 each), one frame and one animation over module 0.</summary>
        private static ASprite Indexed(int[][] palettes, params byte[][] modules)
        {
            // Each module is cut at (0, 0), as wide as its byte array and one pixel high. Its
            // pixels come from WithModuleImages, so Load gets no extern image.
            BSpriteWriter w = new BSpriteWriter();
            foreach (byte[] m in modules)
            {
                w.AddModule(0, 0, m.Length, 1);
            }
            w.AddFrame(0, 1, 0, 0);
            w.AddAnim(0, 1, 0, 0, 0);
            return w.WithModuleImages(palettes, ASprite.ENCODE_FORMAT_I256, modules).Load(null);
        }

        private static void AssertPixel(int argb, Color c)
        {
            // For a transparent expectation only the alpha is compared. Both Clear and 0 therefore
            // mean "nothing painted here".
            if (((argb >> 24) & 0xFF) == 0)
            {
                Assert.Equal(0, c.A);
                return;
            }
            // The expected alpha is forced to FF, so an expectation of -1 (0xFFFFFFFF) means
            // opaque white.
            Assert.Equal(Util.Converter.GetColor(argb | unchecked((int)0xFF000000)), c);
        }

        private void AssertRow(Action<Graphics> paint, params int[] expected)
        {
            // The render target is one row, as wide as the number of expected pixels.
            Color[] px = m_fixture.Render(expected.Length, 1, paint);
            for (int i = 0; i < expected.Length; i++)
            {
                AssertPixel(expected[i], px[i]);
            }
        }

        //-------- Job 11: geometry

        // Extern image 8 x 4, opaque, every pixel different
        private static int Pix(int x, int y)
        {
            // The blue byte is fixed at 0x80. Red runs 20 + 25x (20..195 for x 0..7) and green
            // runs 20 + 50y (20..170 for y 0..3), so all 32 pixels differ and every channel fits
            // in a byte.
            return unchecked((int)0xFF000080) | ((20 + x * 25) << 16) | ((20 + y * 50) << 8);
        }

        private static BSpriteWriter GeometrySprite()
        {
            // Shared by the three geometry tests. Modules 0 and 1 are cut from the 8 x 4 image
            // built by Pix, and the marker shape module carries no pixels.
            BSpriteWriter w = new BSpriteWriter();
            w.AddModule(0, 0, 4, 2);                                    // 0
            w.AddModule(4, 0, 2, 3);                                    // 1
            w.AddShape(BSpriteWriter.MD_MARKER, 0, 0, 0);               // 2
            w.AddFrame(0, 1, 2, 0, 1, -3, 0, 0);                        // frame 0: rect (-3, 0)-(5, 4)
            w.AddFrame(2, 5, 6, 0, 2, -1, 2, 0, 0, 0, 0, 0);            // frame 1: two markers
            w.AddAnim(0, 3, 2, -1, 0, 0, 5, 0, 0, 1);                   // aframe 1 flipped in X
            return w;
        }

        [Fact]
        public void GeometryCountsSizesRectsMarkersAndTimes()
        {
            ASprite s = GeometrySprite().Load(BSpriteWriter.MakeImage(8, 4, Pix));
            Assert.Equal(2, s.GetFrameCount());
            Assert.Equal(2, s.GetFModules(0));
            Assert.Equal(2, s.GetAFrames(0));
            Assert.Equal(new[] { 4, 0, 2, 3 }, new[] { s.GetModuleX(1), s.GetModuleY(1), s.GetModuleWidth(1), s.GetModuleHeight(1) });
            Assert.Equal(new[] { 1, -3, 0, 2, 3 }, new[] { s.GetFrameModule(0, 1), s.GetFrameModuleX(0, 1), s.GetFrameModuleY(0, 1),
                s.GetFrameModuleWidth(0, 1), s.GetFrameModuleHeight(0, 1) });
            // Width 8 is 5 - (-3) and height 4 is 4 - 0, which matches the rectangle noted for
            // frame 0.
            Assert.Equal(new[] { 8, 4, -3, 0 }, new[] { s.GetFrameWidth(0), s.GetFrameHeight(0), s.GetFrameMinX(0), s.GetFrameMinY(0) });
            Assert.Equal(new[] { 0, 3, 5 }, new[] { s.GetAnimFrame(0, 1), s.GetAFrameTime(0, 0), s.GetAFrameTime(0, 1) });

            int[] rc = new int[4];
            s.GetAFrameRect(rc, 0, 0, 10, 10, 0);
            // Traced: x1 = 10 - 3 + 2 = 9, y1 = 10 + 0 - 1 = 9, x2 = 9 + 8 = 17, y2 = 9 + 4 = 13.
            Assert.Equal(new[] { 9, 9, 17, 13 }, rc);                   // aframe offset (2, -1)
            s.GetAFrameRect(rc, 0, 1, 10, 10, 0);
            // Mirroring the span -3..5 in X gives -5..3, so at x 10 the rectangle runs from 5 to
            // 13.
            Assert.Equal(new[] { 5, 10, 13, 14 }, rc);                  // frame flipped by the aframe
            Rectangle r = new Rectangle();
            s.GetFrameRect(ref r, 0, 10, 20, 0);
            // The Rectangle overload returns the position and size: x = 10 - 3 = 7, with width 8
            // and height 4.
            Assert.Equal(new Rectangle(7, 20, 8, 4), r);
            s.UseDrawFunction = true;                                   // computing a rect queues nothing
            int queued = WP7CGame.DrawFunctionList.Count;
            s.GetFrameRect(rc, 0, 0, 0, 0);
            Assert.Equal(new[] { -3, 0, 5, 4 }, rc);
            Assert.Equal(queued, WP7CGame.DrawFunctionList.Count);

            // Frame 1 holds two markers, at (5, 6) and (-1, 2), as the flat x, y array asserted
            // below shows.
            Assert.Equal(2, s.GetNumFrameMarkers(1, -1));
            Assert.True(s.IsMarkerInFrame(1, 2));
            Assert.False(s.IsMarkerInFrame(1, 0));
            Assert.Equal(new[] { 5, 6, -1, 2 }, s.GetFrameMarkers(1));
            Assert.Equal(new[] { 5, 6, 2, 0, -1, 2, 2, 1 }, s.GetFrameMarkers(1, null, 1, 2));
        }

        /// <summary>The rectangle of a frame painted with each flip/rotate flag is the box of the pixels it paints.</summary>
        [Theory]
        [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)]
        [InlineData(4)] [InlineData(5)] [InlineData(6)] [InlineData(7)]
        public void FrameRectOfFlippedFrameBoundsItsPixels(int flags)
        {
            ASprite s = GeometrySprite().Load(BSpriteWriter.MakeImage(8, 4, Pix));
            int[] rc = new int[4];
            // Painting at (12, 12) in a 24 x 24 target keeps every flipped or rotated 8 x 4
            // rectangle inside the target, so no pixel is clipped before it is counted.
            s.GetFrameRect(rc, 0, 12, 12, flags);
            Color[] px = m_fixture.Render(24, 24, g => s.PaintFrame(g, 0, 12, 12, flags));
            Assert.Equal(rc, Box(px, 24));
            // 14 is the area of module 0 (4 x 2) plus module 1 (2 x 3). The count changes if
            // modules overlap or pixels are lost.
            Assert.Equal(4 * 2 + 2 * 3, Array.FindAll(px, c => c.A != 0).Length);
        }

        /// <summary>x1, y1, x2, y2 (exclusive) of the painted pixels.</summary>
        private static int[] Box(Color[] px, int w)
        {
            // If nothing is painted, the box stays {99, 99, -1, -1}, which matches no real
            // rectangle and so fails the comparison.
            int[] box = { 99, 99, -1, -1 };
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i].A != 0)
                {
                    box[0] = Math.Min(box[0], i % w);
                    box[1] = Math.Min(box[1], i / w);
                    box[2] = Math.Max(box[2], i % w + 1);
                    box[3] = Math.Max(box[3], i / w + 1);
                }
            }
            return box;
        }

        /// <summary>Precomputed frame rects (computed at load for BS_SKIP_FRAME_RC) with byte offsets keep their sign.</summary>
        [Fact]
        public void PrecomputedFrameRectsMatchComputedOnes()
        {
            using (On("sprite_usePrecomputedFrameRect"))
            {
                BSpriteWriter w = GeometrySprite();
                // Clearing BS_FM_OFF_SHORT makes frame module offsets byte-sized, so the -3 of
                // frame 0 must come back from a single signed byte.
                w.Flags = (w.Flags & ~ASprite.BS_FM_OFF_SHORT) | ASprite.BS_SKIP_FRAME_RC;
                ASprite s = w.Load(BSpriteWriter.MakeImage(8, 4, Pix));
                Assert.Equal(new[] { -3, 0, 8, 4 }, new[] { s.GetFrameMinX(0), s.GetFrameMinY(0), s.GetFrameWidth(0), s.GetFrameHeight(0) });
                // With LEFT | TOP the frame's minimum corner is placed at (10, 10), instead of the
                // frame origin, which would start at x 7.
                Color[] px = m_fixture.Render(24, 24, g => s.PaintFrame(g, 0, 10, 10, 0, 0, 0, GRPH.LEFT | GRPH.TOP));
                Assert.Equal(new[] { 10, 10, 18, 14 }, Box(px, 24));
            }
        }

        //-------- Job 12: palettes

        [Fact]
        public void PaintingWithPaletteNGivesItsColours()
        {
            using (On(ModuleImages))
            {
                // Module 0 holds indices 0, 1 and 2. Each palette has three entries, with Clear at
                // index 2.
                ASprite s = Indexed(new[] { new[] { Red, Green, Clear }, new[] { Blue, Yellow, Clear } }, new byte[] { 0, 1, 2 });
                Assert.Equal(2, s.GetNumPalettes());
                Assert.Equal(3, s.GetNumColors());
                Action<Graphics> paint = g => s.PaintModule(g, 0, 0, 0, 0);
                AssertRow(paint, Red, Green, 0);
                s.SetCurrentPalette(1);
                AssertRow(paint, Blue, Yellow, 0);
                s.SetCurrentPalette(2);                                 // no such palette: kept
                Assert.Equal(1, s.GetCurrentPalette(false));
                s.InitPalTransparentIndex(1);
                // After it is initialised from palette 1, the reported transparent index is 2,
                // which is where Clear sits in that palette.
                Assert.Equal(2, s.GetPalTransparentIndex());
                byte[] bgra = new byte[12];                             // module 0 decoded into the caller's array
                // Decodes with the current palette 1 into four bytes per pixel in B, G, R, A
                // order.
                typeof(ASprite).GetMethod("DecodeImageToByteArray", Private).Invoke(s, new object[] { bgra, 0, true, false });
                // Traced: Blue 0xFF0000FF gives 255, 0, 0, 255; Yellow 0xFFFFFF00 gives 0, 255,
                // 255, 255; Clear 0x00FF00FF gives 255, 0, 255, 0.
                Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 255, 255, 255, 0, 255, 0 }, bgra);
                // The first argument is the source and the second the destination. The current
                // palette 1 now paints palette 0's colours.
                s.CopyPalette(0, 1);
                AssertRow(paint, Red, Green, 0);
            }
        }

        /// <summary>Generated palettes (4444 to 8888, blend with black) and ModifyPalette (8888 and 4444) keep each channel and the alpha.</summary>
        [Fact]
        public void GeneratedAndModifiedPalettesKeepEachChannel()
        {
            // The 4444 value 0xF84C widens by repeating each nibble: F to FF, 8 to 88, 4 to 44, C
            // to CC, giving 0xFF8844CC.
            Assert.Equal(new[] { unchecked((int)0xFF8844CC) },
                typeof(ASprite).GetMethod("GenPaletteAsInt", Private).Invoke(null, new object[] { -1, new[] { unchecked((short)0xF84C) } }));
            using (BSpriteWriter.Config("sprite_useGenPalette", 1 << 5))
            {
                MethodInfo gen = typeof(ASprite).GetMethod("GenPalette", Private, null, new[] { typeof(int), typeof(short[]), typeof(short[]) }, null);
                // With this switch value and mode 5, each colour nibble of 0xFFFF becomes 3 and
                // the alpha nibble F is kept.
                Assert.Equal(new[] { unchecked((short)0xF333) }, gen.Invoke(null, new object[] { 5, new[] { unchecked((short)0xFFFF) }, new short[1] }));
            }
            MethodInfo modify = typeof(ASprite).GetMethod("ModifyPalette", Private);
            using (On(ModuleImages))
            {
                ASprite s = Indexed(new[] { new[] { Red, Clear, Blue } }, new byte[] { 0, 1, 2 });
                // The opaque entries take the new RGB, while the entry with alpha 0 still paints
                // nothing.
                modify.Invoke(s, new object[] { 0, Green });
                AssertRow(g => s.PaintModule(g, 0, 0, 0, 0), Green, 0, Green);
                using (On("sprite_useNokiaUI"))
                {
                    s = Indexed(new[] { new[] { Red, unchecked((int)0x80123456) } }, new byte[] { 0, 1 });
                    // In the 4444 palette each entry gets the top nibbles 2, 4 and C of 0x2040C0.
                    // The alpha nibble stays F for Red and 8 for the 0x80 alpha, giving 0xF24C and
                    // 0x824C.
                    modify.Invoke(s, new object[] { 0, 0x2040C0 });
                    short[][] pal = (short[][])typeof(ASprite).GetField("_pal_short", Private).GetValue(s);
                    Assert.Equal(new[] { unchecked((short)0xF24C), unchecked((short)0x824C) }, pal[0]);
                }
            }
        }

        /// <summary>Colour palettes (AddPalette, SetPalette) tint the extern image.</summary>
        [Fact]
        public void ColourPalettesTintTheModules()
        {
            BSpriteWriter w = new BSpriteWriter();
            w.AddModule(0, 0, 2, 1);
            // The extern image is opaque white (-1), so a tint shows as exactly the tint colour.
            ASprite s = w.Load(BSpriteWriter.MakeImage(2, 1, (x, y) => -1));
            Action<Graphics> paint = g => s.PaintModule(g, 0, 0, 0, 0);
            s.AddPalette(new Color(255, 0, 0));
            s.SetCurrentPalette(1, true);
            Assert.Equal(1, s.GetCurrentPalette(true));
            // White tinted by the added red palette paints pure red.
            AssertRow(paint, Red, Red);
            s.SetPalette(1, Color.Blue);
            AssertRow(paint, Blue, Blue);
            s.UseOnlyColorPalettes = true;
            s.SetCurrentPalette(0);
            // With only colour palettes in use, palette 0 paints the image untinted, as white.
            AssertRow(paint, -1, -1);
        }

        //-------- Job 13: caches

        /// <summary>RAW single image (default configuration): the image cache is built, freed, and rebuilt by the next paint.</summary>
        [Fact]
        public void FreedSingleImageCacheIsRebuiltOnNextPaint()
        {
            BSpriteWriter w = new BSpriteWriter();
            w.AddModule(0, 0, 2, 1);
            w.AddModule(2, 0, 2, 1);
            ASprite s = w.WithRawImage(4, new[] { Red, Green, Blue, Yellow }).Load(null);
            // Module 1 covers image pixels 2 and 3, so it paints Blue then Yellow.
            Action<Graphics> paint = g => s.PaintModule(g, 1, 0, 0, 0);
            s.BuildCacheImages(0, 0, -1, -1);
            Assert.True(s.DoesPaletteHaveImageCache(0));
            s.FreeModuleImage(0, -1);
            Assert.False(s.DoesPaletteHaveImageCache(0));
            // The paint rebuilt the freed cache, as the next assert shows.
            AssertRow(paint, Blue, Yellow);
            Assert.True(s.DoesPaletteHaveImageCache(0));
            s.FreeCacheData();                                          // the pixel data; the cache stays
            // Module 0 (Red, Green, 2 x 1) turned by flag 4 lies down the first column, so row 0
            // shows Red at x 0 and nothing at x 1.
            AssertRow(g => s.PaintModule(g, 0, 0, 0, 4), Red, 0);       // turned 90 degrees: one column
            AssertRow(paint, Blue, Yellow);
        }

        /// <summary>BuildCacheImages of a module range, copied from another palette, SetCache, FreeModuleImage.</summary>
        [Fact]
        public void ModuleCachesKeepTheirPixelsUntilFreed()
        {
            using (On(ModuleImages))
            {
                // Two modules of 2 x 1, all index 0. Palette 0 is Red and palette 1 is Blue.
                ASprite s = Indexed(new[] { new[] { Red }, new[] { Blue } }, new byte[2], new byte[2]);
                Action<Graphics> paint = g =>
                {
                    s.PaintModule(g, 0, 0, 0, 0);
                    // Module 1 is painted at x 2, so the row reads module 0 then module 1.
                    s.PaintModule(g, 1, 2, 0, 0);
                };
                s.BuildCacheImages(0, 0, 0, -1);                        // module 0 only
                // Copies the Blue palette 1 over palette 0. From here on only modules that are
                // decoded again show Blue.
                s.CopyPalette(1, 0);
                AssertRow(paint, Red, Red, Blue, Blue);                 // module 0 cached, module 1 decoded
                s.BuildCacheImages(1, 0, -1, 0);                        // palette 1 takes palette 0's images
                s.SetCurrentPalette(1);
                AssertRow(paint, Red, Red, Blue, Blue);
                s.SetCurrentPalette(0);
                s.FreeModuleImage(0, 0);
                s.SetCache(new[] { Green, Yellow }, 2, 1, 0, 1);
                // Module 0 was freed and is decoded again with the Blue palette, while module 1
                // paints the Green and Yellow pixels given to SetCache.
                AssertRow(paint, Blue, Blue, Green, Yellow);
            }
        }

        /// <summary>Modules marked by painting in OPERATION_MARK are the ones BuildCacheImages caches.</summary>
        [Fact]
        public void MarkedModulesAreTheCachedOnes()
        {
            using (On(ModuleImages))
            using (On("sprite_useOperationMark"))
            using (On("sprite_useModuleUsageFromSprite"))
            {
                BSpriteWriter w = new BSpriteWriter();
                // Lets the sprite record which modules are used, which OPERATION_MARK painting
                // relies on under these switches.
                w.Flags |= ASprite.BS_MODULES_USAGE;
                for (int m = 0; m < 3; m++)
                {
                    w.AddModule(0, 0, 1, 1);
                }
                // Frame 0 uses modules 0 and 2, so module 1 is never marked.
                w.AddFrame(0, 0, 0, 0, 2, 0, 0, 0);
                ASprite s = w.WithModuleImages(new[] { new[] { Red }, new[] { Blue } }, ASprite.ENCODE_FORMAT_I256,
                    new byte[1], new byte[1], new byte[1]).Load(null);
                ASprite.SetOperationMode(ASprite.OPERATION_MARK);
                // In mark mode the frame is only recorded, so no Graphics is needed. The mode goes
                // back to 0 before caching, so the cache build and later paints run normally.
                s.PaintFrame(null, 0, 0, 0, 0);
                ASprite.SetOperationMode(0);
                s.BuildCacheImages(0, 0, -1, -1);
                // After the palette turns Blue, the cached modules 0 and 2 stay Red and the
                // uncached module 1 decodes Blue.
                s.CopyPalette(1, 0);
                AssertRow(g =>
                {
                    for (int m = 0; m < 3; m++)
                    {
                        s.PaintModule(g, m, m, 0, 0);
                    }
                }, Red, Blue, Red);
            }
        }

        /// <summary>A pool of 2 keeps the last 2 modules decoded; the oldest is freed for a new one.</summary>
        [Fact]
        public void CachePoolKeepsTheLastModules()
        {
            using (On(ModuleImages))
            using (On("sprite_useCachePool"))
            {
                ASprite s = Indexed(new[] { new[] { Red }, new[] { Blue } }, new byte[1], new byte[1], new byte[1]);
                // One pool holding two modules. The pool is static, so it is reset at the end of
                // the test.
                ASprite.InitCachePool(1);
                ASprite.InitPoolSize(0, 2);
                s.SetPool(0);
                int[] order = { 0, 1, 2 };
                Action<Graphics> paint = g =>
                {
                    foreach (int m in order)
                    {
                        s.PaintModule(g, m, m, 0, 0);
                    }
                };
                // Painting 0, 1, 2 leaves modules 1 and 2 in the pool, because module 0, the
                // oldest, was dropped for module 2.
                AssertRow(paint, Red, Red, Red);
                s.CopyPalette(1, 0);
                // Modules 1 and 2 are painted first, so they come from the pool before module 0 is
                // decoded again. Painting 0 first would push module 1 out and make it Blue too.
                order = new[] { 1, 2, 0 };
                AssertRow(paint, Blue, Red, Red);                       // module 0 had left the pool
                ASprite.ResetCachePool(0);
            }
        }

        /// <summary>The single frame-module cache reuses the last decoded module until reset (PaintFrame resets it).</summary>
        [Fact]
        public void SingleFrameModuleCacheReusesTheLastDecode()
        {
            using (On(ModuleImages))
            using (On("sprite_useSingleFModuleCache"))
            {
                ASprite s = Indexed(new[] { new[] { Red }, new[] { Blue } }, new byte[1]);
                // The switch is static, so the finally block turns it off for the other tests in
                // the collection.
                ASprite.EnableSingleFModuleCache(true);
                try
                {
                    Assert.True(ASprite.IsSingleFModuleCacheEnabled());
                    Action<Graphics> paint = g => s.PaintModule(g, 0, 0, 0, 0);
                    AssertRow(paint, Red);
                    s.CopyPalette(1, 0);
                    // The last decode is reused, so the palette change does not show until the
                    // cache is reset.
                    AssertRow(paint, Red);
                    ASprite.ResetSingleFModuleCache();
                    AssertRow(paint, Blue);
                    s.CopyPalette(1, 0);
                    AssertRow(g => s.PaintFrame(g, 0, -1, 0, 0), Blue);
                }
                finally
                {
                    ASprite.EnableSingleFModuleCache(false);
                }
            }
        }

        /// <summary>The reflection cache (BCI) is an extra cache of the modules with an alpha gradient.</summary>
        [Fact]
        public void ReflectionCacheFadesTheModules()
        {
            // ASprite copies this switch once, when the class is first used; a game's build has it on from the start.
            FieldInfo supports = typeof(ASprite).GetField("s_BCI_supportsCacheEffects", BindingFlags.NonPublic | BindingFlags.Static);
            // The old value is restored in the finally block, because the field is static and is
            // only read once by ASprite.
            object old = supports.GetValue(null);
            using (On(ModuleImages))
            using (On("sprite_useCacheEffectReflection"))
            try
            {
                supports.SetValue(null, true);
                BSpriteWriter w = new BSpriteWriter();
                w.AddModule(0, 0, 4, 1);
                ASprite s = w.WithModuleImages(new[] { new[] { Red } }, ASprite.ENCODE_FORMAT_I256, new byte[4]).Load(null);
                ASprite.BCI_EnableReflectionCache(true, -1, 2, 255, 0, 100, 0, -1);
                s.BuildCacheImages(0, 0, -1, -1);
                int id = ASprite.BCI_GetReflectionCacheID();
                ASprite.BCI_DisableCacheParams();
                // The reflection cache is added as a new palette, 1, after the sprite's single
                // palette 0.
                Assert.Equal(1, id);
                Assert.Equal(2, s.GetNumPalettes());
                s.SetCurrentPalette(id);
                Color[] px = m_fixture.Render(4, 1, g => s.PaintModule(g, 0, 0, 0, 0));
                // Red falls by 85 per pixel across the four pixels: 255, 170, 85, 0, that is 255
                // times (3 - x) / 3.
                Assert.Equal(new[] { 255, 170, 85, 0 }, Array.ConvertAll(px, c => (int)c.R));    // red times alpha
            }
            finally
            {
                supports.SetValue(null, old);
            }
        }

        //-------- Job 13: encodings of module pixel data

        // 4 x 2 module: index 1 red, index 0 transparent (palette alpha 0, or pixel alpha 0 in the A formats)
        private static readonly int[] s_indices = { 1, 1, 1, 0, 0, 1, 0, 1 };
        private static readonly byte[] s_alphaRle = { 254, 3, 255, 254, 2, 0, 255, 0, 255 };

        /// <summary>Values of bits each, first value in the high bits, as the I2/I4/I16/A256_I64/A256_I128 decoders read them.</summary>
        private static byte[] Pack(int bits, params byte[] tail)
        {
            // The length rounds the bits up to whole bytes and adds room for the tail: 8 values of
            // 6 bits take 6 bytes, plus 8 alpha bytes.
            byte[] data = new byte[(s_indices.Length * bits + 7) / 8 + tail.Length];
            for (int i = 0; i < s_indices.Length * bits; i++)
            {
                // Bit i belongs to value i / bits, counted from its high bit, and is placed from
                // the high bit of byte i / 8. For 1 bit the indices 1,1,1,0,0,1,0,1 give the byte
                // 0xE5.
                data[i / 8] |= (byte)(((s_indices[i / bits] >> (bits - 1 - i % bits)) & 1) << (7 - i % 8));
            }
            // The tail, such as the alpha bytes of A256_I64 and A256_I128, goes at the very end,
            // after the packed indices.
            tail.CopyTo(data, data.Length - tail.Length);
            return data;
        }

        private static byte[] Cat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }

        private static byte[] Encode(string format)
        {
            byte[] i256 = Array.ConvertAll(s_indices, v => (byte)v);
            byte[] alpha = Array.ConvertAll(s_indices, v => (byte)(v * 255));
            byte[] i64rle = { 5, 2, 1, 0, 1 }, i127rle = { 131, 1, 130, 0, 1, 0, 1 };
            switch (format)
            {
                case "I2": return Pack(1);
                case "I4": return Pack(2);
                case "I16": return Pack(4);
                case "I256": return i256;
                case "I64RLE": return i64rle;
                case "I127RLE": return i127rle;
                // Converts a copy, so i256 stays as built whatever the converter does to the array
                // it is given.
                case "I256RLE": return ASprite.ConvertEncoding_I256_I256RLE((byte[])i256.Clone());
                case "A256_I64RLE": return Cat(i64rle, s_alphaRle);
                case "A256_I127RLE": return Cat(i127rle, s_alphaRle);
                case "A256_I256RLE": return Cat(new byte[] { 3, 1, 2, 0, 131, 1, 0, 1 }, s_alphaRle);
                case "A256_I64": return Pack(6, alpha);
                case "A256_I128": return Pack(7, alpha);
                case "A256_I256":
                    byte[] pairs = new byte[16];                        // alpha, index for each pixel
                    for (int i = 0; i < 8; i++)
                    {
                        pairs[2 * i] = alpha[i];
                        pairs[2 * i + 1] = i256[i];
                    }
                    return pairs;
                // The A8_I32 and A32_I8 formats store index 0 as byte 0 and index 1 as 0xE1 or
                // 0xF9 respectively.
                default: return Array.ConvertAll(s_indices, v => (byte)(v * (format == "A8_I32" ? 0xE1 : 0xF9)));
            }
        }

        /// <summary>Every encoding decodes to the same pixels (opaque is the most alpha the format holds).</summary>
        [Theory]
        [InlineData("I2", 255)] [InlineData("I4", 255)] [InlineData("I16", 255)] [InlineData("I256", 255)]
        [InlineData("I64RLE", 255)] [InlineData("I127RLE", 255)] [InlineData("I256RLE", 255)]
        [InlineData("A256_I64RLE", 255)] [InlineData("A256_I127RLE", 255)] [InlineData("A256_I256RLE", 255)]
        [InlineData("A256_I64", 255)] [InlineData("A256_I128", 255)] [InlineData("A256_I256", 255)]
        [InlineData("A8_I32", 0xE0)] [InlineData("A32_I8", 0xF8)]
        public void EachEncodingDecodesToTheSamePixels(string format, int opaque)
        {
            using (On(ModuleImages))
            {
                // GetField with no binding flags finds public members only, so each format name in
                // the data must match a public ENCODE_FORMAT_ constant.
                short code = (short)typeof(ASprite).GetField("ENCODE_FORMAT_" + format).GetValue(null);
                BSpriteWriter w = new BSpriteWriter();
                w.AddModule(0, 0, 4, 2);
                // Index 0 maps to Clear and index 1 to Red, which matches s_indices.
                ASprite s = w.WithModuleImages(new[] { new[] { Clear, Red } }, code, Encode(format)).Load(null);
                Action check = () =>
                {
                    Color[] px = m_fixture.Render(4, 2, g => s.PaintModule(g, 0, 0, 0, 0));
                    for (int i = 0; i < px.Length; i++)
                    {
                        // Red must be within 1 of index times opaque: about 0 for index 0, and
                        // opaque (255, 0xE0 or 0xF8) for index 1.
                        Assert.InRange(px[i].R, s_indices[i] * opaque - 1, s_indices[i] * opaque + 1);
                        // All three terms are non-negative, so the sum is 0 only if green and blue
                        // are 0 everywhere and alpha is 0 wherever the index is 0.
                        Assert.Equal(0, px[i].G + px[i].B + (1 - s_indices[i]) * px[i].A);
                    }
                };
                check();
                if (format == "I256")
                {
                    s.ConvertCompressedData_I256_I256RLE(false);        // the sprite's I256 data becomes I256RLE
                    check();
                }
            }
        }

        /// <summary>The short (4444) palette mode colours the unpacked indices of A256_I64 and A256_I128.</summary>
        [Theory]
        [InlineData("A256_I64")] [InlineData("A256_I128")]
        public void ShortPaletteModeDecodesThePackedIndices(string format)
        {
            using (On(ModuleImages))
            using (On("sprite_useNokiaUI"))
            using (BSpriteWriter.Config("sprite_useCreateRGB", false))
            {
                short code = (short)typeof(ASprite).GetField("ENCODE_FORMAT_" + format).GetValue(null);
                BSpriteWriter w = new BSpriteWriter();
                w.AddModule(0, 0, 4, 2);
                ASprite s = w.WithModuleImages(new[] { new[] { Clear, Red } }, code, Encode(format)).Load(null);
                // The returned array may be longer than the module, so only its first 8 values are
                // compared.
                short[] px = (short[])typeof(ASprite).GetMethod("DecodeImage_short", Private).Invoke(s, new object[] { 0 });
                // Red 0xFFFF0000 reduces to the 4444 value 0xFF00, and Clear 0x00FF00FF reduces to
                // 0x0F0F.
                Assert.Equal(Array.ConvertAll(s_indices, v => v == 1 ? unchecked((short)0xFF00) : (short)0x0F0F), px[..8]);
            }
        }

        //-------- Job 10 (scaled part)

        [Fact]
        public void ScaledPaintModuleAndPaintAFrameScaled()
        {
            BSpriteWriter w = new BSpriteWriter();
            w.AddModule(0, 0, 2, 1);
            ASprite ext = w.Load(BSpriteWriter.MakeImage(2, 1, (x, y) => x == 0 ? Red : Blue));
            // The 2 x 1 module at x 1, doubled, covers x 1..4. Red and Blue take two pixels each,
            // and x 0 and x 5 stay clear.
            AssertRow(g => ext.PaintModule(g, 0, 1, 0, 0, 2f, 2f), 0, Red, Red, Blue, Blue, 0);
            using (On(ModuleImages))
            using (On("pfx_useSpriteEffectScale"))
            {
                ASprite s = Indexed(new[] { new[] { Red, Blue } }, new byte[] { 0, 1 });
                Color[] px = m_fixture.Render(6, 3, g => s.PaintAFrameScaled(g, 0, 0, 0, 0, 0, 200));
                Assert.Equal(new[] { 2, 0, 6, 2 }, Box(px, 6));             // frame module offset 1 -> 2, module 2 x 1 -> 4 x 2
                // These pixels are in row 1, at x 3 and x 4, so the check also proves the module
                // was doubled in height.
                AssertPixel(Red, px[6 + 3]);
                AssertPixel(Blue, px[6 + 4]);
            }
        }

        /// <summary>
        /// DrawYPerspective stretches a frame over x1..x2, its top edge from y1 to y2, its bottom edge from y4 to y3, through
        /// the frame's index table (built by the first paint): transparent colours and holes stay clear; flags 1 flips it.
        /// </summary>
        [Fact]
        public void DrawYPerspectiveStretchesTheFrameBetweenItsEdges()
        {
            using (On(ModuleImages))
            {
                BSpriteWriter w = new BSpriteWriter();
                w.AddModule(0, 0, 2, 1);
                w.AddModule(0, 0, 1, 1);
                // Module 1 sits at (1, 1), so the cell at (0, 1) is a hole with no module in it.
                w.AddFrame(0, 0, 0, 0, 1, 1, 1, 0);                     // 2 x 2: red, clear / hole, blue
                ASprite s = w.WithModuleImages(new[] { new[] { Red, Clear, Blue } }, ASprite.ENCODE_FORMAT_I256,
                    new byte[] { 0, 1 }, new byte[] { 2 }).Load(null);
                m_fixture.Render(1, 1, g => s.DrawYPerspective(g, 0, 0, 4, 0, 2, 6, 8, 0));   // drawing into an image clears this target
                // Each string is the 4 x 8 target read row by row, four characters per row: R is
                // red, B is blue, and a dot is clear.
                string[] expected = { "RR..RR..RR..RR.....B..BB..B.....", "......RR..RR..RRBBR.BB..BB..B..." };
                for (int flags = 0; flags < 2; flags++)
                {
                    Color[] px = m_fixture.Render(4, 8, g => s.DrawYPerspective(g, 0, 0, 4, 0, 2, 6, 8, flags));
                    for (int i = 0; i < px.Length; i++)
                    {
                        AssertPixel(expected[flags][i] == 'R' ? Red : (expected[flags][i] == 'B' ? Blue : 0), px[i]);
                    }
                }
                // columns 0 and 1 lie wholly above the target: they stay clear, and the edges still step on to columns 2 and 3
                Color[] above = m_fixture.Render(4, 8, g => s.DrawYPerspective(g, 0, 0, 4, -8, 0, 8, -4, 0));
                for (int i = 0; i < above.Length; i++)
                {
                    AssertPixel("..B...B....B...B...B............"[i] == 'B' ? Blue : 0, above[i]);
                }
            }
        }

        /// <summary>Global scaling resizes the cached modules and their positions; scaleX/scaleY by shifts or by ratio.</summary>
        [Fact]
        public void GlobalScalingResizesModules()
        {
            using (On(ModuleImages))
            using (On("sprite_useResize"))
            {
                ASprite.InitGlobalScaling(1, 1, 1, 1, true);
                // With shifts of 1, each value doubles: 3 becomes 6.
                Assert.Equal(new[] { 6, 6 }, new[] { ASprite.scaleX(3), ASprite.scaleY(3) });
                ASprite s = Indexed(new[] { new[] { Red, Blue } }, new byte[] { 0, 1 });
                s.BuildCacheImages(0, 0, -1, -1);
                Color[] px = m_fixture.Render(6, 3, g => s.PaintModule(g, 0, 1, 0, 0));
                // Position 1 doubles to 2 and the 2 x 1 module grows to 4 x 2, so the box runs
                // from 2 to 6 across and 0 to 2 down.
                Assert.Equal(new[] { 2, 0, 6, 2 }, Box(px, 6));
                AssertPixel(Blue, px[6 + 4]);
                ASprite.InitGlobalScaling(2, 4, 6, 2, false);
                // Without shifts the four values act as a ratio. scaleX(2) becomes 6, which no bit
                // shift of 2 can give.
                Assert.Equal(new[] { 6, 1 }, new[] { ASprite.scaleX(2), ASprite.scaleY(2) });
            }
        }

        /// <summary>The software double buffer is scaled up by shifts, or to a size, and drawn.</summary>
        [Fact]
        public void BufferScalingBlitsTheScaledBuffer()
        {
            using (On("useSoftwareDoubleBuffer"))
            using (On("useSoftwareDoubleBufferScaling"))
            {
                int sw = RalvaTor.GetScreenWidth(), sh = RalvaTor.GetScreenHeight();
                // Column 0 is Red, column 2 is Green and every other column is Blue.
                Image buffer = BSpriteWriter.MakeImage(sw, sh, (x, y) => x == 0 ? Red : (x == 2 ? Green : Blue));
                ASprite.InitBufferScaling(1, 1, true);
                // Doubled by a shift of 1, source columns 0, 1 and 2 fill destination pixels 0..1,
                // 2..3 and 4..5, so the first row reads Red, Red, Blue, Blue, Green.
                AssertRow(g => ASprite.ScaleAndBlitBuffer(g, buffer), Red, Red, Blue, Blue, Green);
                ASprite.InitBufferScaling(sw / 2, sh / 2, false);
                // At half the screen size every other source column is kept, so destination x 0
                // and x 1 show source columns 0 (Red) and 2 (Green).
                AssertRow(g => ASprite.ScaleAndBlitBuffer(g, buffer), Red, Green);
            }
        }
    }
}
