/*
 * Pixels turns letter grids into Images or ARGB ints, and turns read-back pixels into the same
 * letter grid with rows joined by '|'. Each assertion then compares two strings, and a failure
 * prints the whole picture. GraphicsTests drives the J2ME-style Graphics of the shared game
 * through GameFixture.Render or RunFrame and checks transforms, anchors, primitive coverage, alpha
 * blending, clipping and the push/pop stacks. Because that Graphics object is shared, the
 * constructor resets its clip and colour before every test, and each test disposes the textures of
 * the images it made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using WP7Lib;
using WP7Lib.Drawing;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Pixels written as rows of letters: '.' transparent, R G B Y M C W K the opaque colours.</summary>
    public static class Pixels
    {
        private static readonly Dictionary<char, Color> s_colors = new Dictionary<char, Color>
        {
            { '.', Color.Transparent }, { 'R', Color.Red }, { 'G', Color.Lime }, { 'B', Color.Blue },
            { 'Y', Color.Yellow }, { 'M', Color.Magenta }, { 'C', Color.Cyan }, { 'W', Color.White }, { 'K', Color.Black },
        };

        public static Color ColorOf(char c)
        {
            return s_colors[c];
        }

        public static int ArgbOf(char c)
        {
            Color color = s_colors[c];
            // Packs the bytes as A, R, G, B; an opaque colour sets the top bit, so 'R' gives
            // 0xFFFF0000 as a negative int, and '.' gives 0.
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }

        /// <summary>An image made of the rows, through Image.createRGBImage.</summary>
        public static Image Make(params string[] rows)
        {
            int[] argb = new int[rows.Length * rows[0].Length];
            for (int i = 0; i < argb.Length; i++)
            {
                // Every row is taken to be as long as rows[0]; index i is row i / width, column i
                // % width, so for "GB", "YM" index 2 reads 'Y'.
                argb[i] = ArgbOf(rows[i / rows[0].Length][i % rows[0].Length]);
            }
            // The final true is J2ME's processAlpha, so '.' pixels stay transparent.
            return Image.createRGBImage(argb, rows[0].Length, rows.Length, true);
        }

        public static string Text(Color[] pixels, int width)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < pixels.Length; i++)
            {
                if (i > 0 && i % width == 0)
                {
                    text.Append('|');
                }
                // Any colour outside the table, such as a blended translucent pixel or the navy
                // clear, shows as '?' rather than failing the lookup.
                char found = '?';
                foreach (KeyValuePair<char, Color> pair in s_colors)
                {
                    if (pair.Value == pixels[i])
                    {
                        found = pair.Key;
                    }
                }
                text.Append(found);
            }
            return text.ToString();
        }

        public static string Text(int[] argb, int width)
        {
            Color[] pixels = new Color[argb.Length];
            for (int i = 0; i < argb.Length; i++)
            {
                pixels[i] = Util.Converter.GetColor(argb[i]);
            }
            return Text(pixels, width);
        }

        public static void Equal(Color[] pixels, params string[] rows)
        {
            // The width comes from the first expected row; the pixel array must hold exactly the
            // row count times that width for the strings to match.
            Assert.Equal(string.Join("|", rows), Text(pixels, rows[0].Length));
        }
    }

    [Collection("Game")]
    public class GraphicsTests
    {
        private readonly GameFixture m_fixture;

        public GraphicsTests(GameFixture fixture)
        {
            m_fixture = fixture;
            // xUnit builds a new instance per test but the Graphics is shared, so clip and colour
            // left by a previous test are reset here; later tests rely on red being current.
            Graphics g = fixture.Game.Graphics;
            g.setClip(0, 0, 480, 800);
            g.setColor(Color.Red);
        }

        /// <summary>Job 6: a game frame drawing J2ME primitives and an image through WP7CGame's Graphics.</summary>
        [Fact]
        public void GameFrameDrawsThroughGraphics()
        {
            TestGame game = m_fixture.Game;
            Image img = Pixels.Make("GB", "YM");
            game.OnGameDraw = t =>
            {
                Graphics g = game.Graphics;
                // The alpha byte is given, but getColor is expected to return only the RGB part,
                // and the drawn square comes out fully opaque red.
                g.setColor(0x7FFF0000);
                Assert.Equal(0xFF0000, g.getColor());
                g.fillRect(0, 0, 2, 2);
                g.setColor(0xFFFFFF);
                g.drawLine(3, 0, 5, 0);
                // RIGHT_BOTTOM at (5, 3) puts the 2 by 2 image's bottom-right corner there,
                // covering x 3..4 and y 1..2.
                g.drawImage(img, 5, 3, GRPH.RIGHT_BOTTOM);
            };
            try
            {
                Color[] pixels = m_fixture.RunFrame(6, 3);
                // The frame's navy clear is masked to '.' so only what OnGameDraw drew is
                // compared.
                Pixels.Equal(pixels.Select(p => p == Color.Navy ? Color.Transparent : p).ToArray(),
                    "RR.WWW",
                    "RR.GB.",
                    "...YM.");
            }
            finally
            {
                game.OnGameDraw = null;
                img.Texture.Dispose();
            }
        }

        /// <summary>Job 3: with UsePendingDrawList, DrawPending draws the RectDrawFunctions queued in DrawFunctionList in order, then empties it.</summary>
        [Fact]
        public void DrawPendingDrawsTheQueueInOrder()
        {
            TestGame game = m_fixture.Game;
            Graphics g = game.Graphics;
            // Later entries draw over earlier ones: the lime square covers red from (1, 1), and
            // blue covers lime at x 3.
            WP7CGame.DrawFunctionList.Add(new RectDrawFunction(g, 0, 0, 3, 3, Color.Red));
            WP7CGame.DrawFunctionList.Add(new RectDrawFunction(g, new Rectangle(1, 1, 3, 3), Color.Lime));
            // With false this is expected to draw as an outline, 3 by 3 at (3, 0), with its centre
            // (4, 1) left empty.
            WP7CGame.DrawFunctionList.Add(new RectDrawFunction(g, 3, 0, 2, 2, Color.Blue, false));
            game.OnGameDraw = t => game.DrawPending();
            try
            {
                Color[] pixels = m_fixture.RunFrame(6, 5);
                Pixels.Equal(pixels.Select(p => p == Color.Navy ? Color.Transparent : p).ToArray(),
                    "RRRBBB",
                    "RGGB.B",
                    "RGGBBB",
                    ".GGG..",
                    "......");
            }
            finally
            {
                game.OnGameDraw = null;
            }
            // DrawPending is expected to empty the queue and leave the Graphics colour as it found
            // it (red from the constructor).
            Assert.Empty(WP7CGame.DrawFunctionList);
            Assert.Equal(Color.Red, g.Color);
        }

        /// <summary>J2ME transforms: MIRROR flips about the vertical axis, ROTn turns clockwise, MIRROR_ROTn mirrors then turns.</summary>
        [Theory]
        [InlineData(Sprite.TRANS_NONE, ".....", ".RGB.", ".YMC.", ".....", ".....")]
        [InlineData(Sprite.TRANS_MIRROR, ".....", ".BGR.", ".CMY.", ".....", ".....")]
        [InlineData(Sprite.TRANS_ROT90, ".....", ".YR..", ".MG..", ".CB..", ".....")]
        [InlineData(Sprite.TRANS_ROT180, ".....", ".CMY.", ".BGR.", ".....", ".....")]
        [InlineData(Sprite.TRANS_ROT270, ".....", ".BC..", ".GM..", ".RY..", ".....")]
        [InlineData(Sprite.TRANS_MIRROR_ROT90, ".....", ".CB..", ".MG..", ".YR..", ".....")]
        [InlineData(Sprite.TRANS_MIRROR_ROT180, ".....", ".YMC.", ".RGB.", ".....", ".....")]
        [InlineData(Sprite.TRANS_MIRROR_ROT270, ".....", ".RY..", ".GM..", ".BC..", ".....")]
        public void DrawRegionAndCreateImageTransformLikeJ2me(int transform, params string[] expected)
        {
            // The white border lies outside the 3 by 2 region at (1, 1), so any white in the
            // result would show that the region was misread.
            Image src = Pixels.Make("WWWW", "WRGB", "WYMC", "WWWW");
            Image made = Image.createImage(src, 1, 1, 3, 2, transform);
            try
            {
                Pixels.Equal(m_fixture.Render(5, 5, g => g.drawRegion(src, 1, 1, 3, 2, transform, 1, 1, 0)), expected);
                Pixels.Equal(m_fixture.Render(5, 5, g => g.drawImage(made, 1, 1, GRPH.LEFT_TOP)), expected);

                // In J2ME the transforms with bit 4 set (ROT90, ROT270, MIRROR_ROT90,
                // MIRROR_ROT270) swap width and height.
                bool turned = (transform & 4) != 0;
                Assert.Equal(turned ? 2 : 3, made.getWidth());
                int[] argb = new int[made.getWidth() * made.getHeight()];
                made.getRGB(argb, 0, made.getWidth(), 0, 0, made.getWidth(), made.getHeight());
                // The made image holds only the region, so its expected pixels are expected rows
                // 1..height with the surrounding dots dropped; ROT90 gives "YR|MG|CB".
                string rows = string.Join("|", expected, 1, made.getHeight()).Replace(".", "");
                Assert.Equal(rows, Pixels.Text(argb, made.getWidth()));
            }
            finally
            {
                src.Texture.Dispose();
                made.Texture.Dispose();
            }
        }

        /// <summary>GRPH anchors place the transformed region: x - w, x - w/2 or x; y - h, y - h/2 or y (0 is LEFT_TOP).</summary>
        [Theory]
        [InlineData(0, Sprite.TRANS_NONE, 4, 4, 3, 2)]
        [InlineData(GRPH.LEFT_TOP, Sprite.TRANS_ROT90, 4, 4, 2, 3)]
        [InlineData(GRPH.HCENTER_VCENTER, Sprite.TRANS_NONE, 3, 3, 3, 2)]
        [InlineData(GRPH.HCENTER_BOTTOM, Sprite.TRANS_ROT270, 3, 1, 2, 3)]
        [InlineData(GRPH.RIGHT_TOP, Sprite.TRANS_MIRROR, 1, 4, 3, 2)]
        [InlineData(GRPH.RIGHT_BOTTOM, Sprite.TRANS_MIRROR_ROT90, 2, 1, 2, 3)]
        [InlineData(GRPH.LEFT_VCENTER, Sprite.TRANS_ROT90, 4, 3, 2, 3)]
        public void AnchorsPlaceTheTransformedRegion(int anchor, int transform, int x, int y, int w, int h)
        {
            Image src = Pixels.Make("RRR", "RRR");
            try
            {
                Color[] pixels = m_fixture.Render(8, 8, g => g.drawRegion(src, 0, 0, 3, 2, transform, 4, 4, anchor));
                for (int i = 0; i < pixels.Length; i++)
                {
                    // For example, HCENTER_BOTTOM with ROT270 turns 3 by 2 into 2 by 3, so x = 4 -
                    // 2 / 2 = 3 and y = 4 - 3 = 1.
                    bool inside = i % 8 >= x && i % 8 < x + w && i / 8 >= y && i / 8 < y + h;
                    Assert.True((pixels[i] == Color.Red) == inside, "pixel " + (i % 8) + "," + (i / 8));
                }
            }
            finally
            {
                src.Texture.Dispose();
            }
        }

        /// <summary>J2ME outlines cover w + 1 by h + 1, lines include both ends, fills cover w by h; 45 degrees points to the corner.</summary>
        [Theory]
        [InlineData("fillRect", "......", ".RRR..", ".RRR..", "......")]
        [InlineData("drawRect", ".....", ".RRRR", ".R..R", ".RRRR")]
        [InlineData("drawRectFlat", "....", ".RR.", "....")]
        [InlineData("drawLine", "......", ".R....", "..RR..", "....R.")]
        [InlineData("drawLineBack", "......", ".R....", "..RR..", "....R.")]
        [InlineData("drawLineUp", "..", ".R", ".R", ".R")]
        [InlineData("fillTriangle", "........", ".R......", ".RRR....", ".RRRRR..", ".RRRRR..", ".RRR....", ".R......", "........")]
        [InlineData("fillArc", "..RRRR..", ".RRRRRR.", "RRRRRRRR", "RRRRRRRR", "RRRRRRRR", "RRRRRRRR", ".RRRRRR.", "..RRRR..")]
        [InlineData("fillArcQuarter", "....RR..", "....RRR.", "....RRRR", "....RRRR", "........", "........", "........", "........")]
        [InlineData("fillArcWide", "................", "..........RRRRRR", "................", "................")]
        [InlineData("fillArcBack", "....RR..", "....RRR.", "....RRRR", "....RRRR", "........", "........", "........", "........")]
        public void PrimitivesCoverJ2mePixels(string shape, params string[] expected)
        {
            Color[] pixels = m_fixture.Render(expected[0].Length, expected.Length, g =>
            {
                switch (shape)
                {
                    case "fillRect": g.fillRect(1, 1, 3, 2); break;
                    // An outline of width 3 and height 2 covers 4 by 3 pixels.
                    case "drawRect": g.drawRect(1, 1, 3, 2); break;
                    case "drawRectFlat": g.drawRect(1, 1, 1, 0); break;
                    case "drawLine": g.drawLine(1, 1, 4, 3); break;
                    case "drawLineBack": g.drawLine(4, 3, 1, 1); break;
                    case "drawLineUp": g.drawLine(1, 3, 1, 1); break;
                    case "fillTriangle": g.fillTriangle(1, 1, 7, 4, 1, 7); break;
                    case "fillArc": g.fillArc(0, 0, 8, 8, 0, 360); break;
                    // Angles run counter-clockwise from 3 o'clock, so 0 to 90 fills the
                    // upper-right quarter.
                    case "fillArcQuarter": g.fillArc(0, 0, 8, 8, 0, 90); break;
                    case "fillArcWide": g.fillArc(0, 0, 16, 4, 0, 45); break;
                    // A negative arc sweeps clockwise, from 90 back to 0, giving the same quarter
                    // as fillArcQuarter.
                    case "fillArcBack": g.fillArc(0, 0, 8, 8, 90, -90); break;
                }
            });
            Pixels.Equal(pixels, expected);
        }

        /// <summary>Colours carry alpha; a flat outline blends each of its pixels once, as the fill of the same pixels.</summary>
        [Theory]
        [InlineData(1, 1, 2, 0, 1, 1, 3, 1)]
        [InlineData(1, 1, 0, 2, 1, 1, 1, 3)]
        [InlineData(1, 1, 0, 0, 1, 1, 1, 1)]
        public void TranslucentFlatOutlinesBlendOnce(int x, int y, int w, int h, int fx, int fy, int fw, int fh)
        {
            Color half = new Color(255, 0, 0, 128);
            // PushColor and PopColor keep the half-transparent colour from leaking into later
            // drawings on the shared Graphics.
            Color[] outline = m_fixture.Render(5, 5, g => { g.PushColor(half); g.drawRect(x, y, w, h); g.PopColor(); });
            Color[] fill = m_fixture.Render(5, 5, g => { g.PushColor(half); g.fillRect(fx, fy, fw, fh); g.PopColor(); });
            Assert.NotEqual(Color.Transparent, fill[fy * 5 + fx]);
            // A pixel blended twice would be more opaque than the fill's, so the arrays would
            // differ.
            Assert.Equal(fill, outline);
        }

        /// <summary>drawArc traces the ellipse inscribed in w + 1 by h + 1, counter-clockwise from 3 o'clock, each pixel once.</summary>
        [Fact]
        public void DrawArcTracesTheEllipseCounterClockwise()
        {
            Color[] circle = m_fixture.Render(10, 10, g => g.drawArc(0, 0, 8, 8, 0, 360));
            Color[] quarter = m_fixture.Render(10, 10, g => g.drawArc(0, 0, 8, 8, 0, 90));
            // 45 to 405 wraps the full circle, so start and end meet at the 45 degree point.
            Color[] half = m_fixture.Render(10, 10, g => { g.PushColor(new Color(255, 0, 0, 128)); g.drawArc(0, 0, 8, 8, 45, 360); g.PopColor(); });
            // Exactly one distinct drawn colour means no pixel, including where the ends meet, was
            // blended twice.
            Assert.Single(half.Distinct(), c => c != Color.Transparent);

            // The probes are 3, 12, 9 and 6 o'clock on the 9 by 9 box, then the centre; the
            // outline leaves the centre empty.
            Assert.Equal(new[] { true, true, true, true, false }, Probe(circle, 10, 8, 4, 4, 0, 0, 4, 4, 8, 4, 4));
            // The quarter reaches 3 and 12 o'clock only, showing that the sweep runs
            // counter-clockwise.
            Assert.Equal(new[] { true, true, false, false, false }, Probe(quarter, 10, 8, 4, 4, 0, 0, 4, 4, 8, 4, 4));
            for (int i = 0; i < 100; i++)
            {
                // Nothing lies past column 8 or row 8: the ellipse fits in w + 1 by h + 1.
                Assert.True(circle[i] == Color.Transparent || (i % 10 <= 8 && i / 10 <= 8));
            }
        }

        private static bool[] Probe(Color[] pixels, int width, params int[] xy)
        {
            bool[] set = new bool[xy.Length / 2];
            for (int i = 0; i < set.Length; i++)
            {
                set[i] = pixels[xy[2 * i + 1] * width + xy[2 * i]] != Color.Transparent;
            }
            return set;
        }

        /// <summary>drawRGB reads offset and scanlength; without processAlpha every pixel is opaque.</summary>
        [Theory]
        [InlineData(true, ".....", ".RGB.", ".YMW.", ".....")]
        [InlineData(false, ".....", ".RGB.", ".YMK.", ".....")]
        public void DrawRgbReadsScanlinesAndAlpha(bool processAlpha, params string[] expected)
        {
            // With offset 1 and scanlength 4, row 0 reads indices 1..3 (R, G, B) and row 1 reads
            // 5..7 (Y, M, 0); indices 0 and 4 are skipped.
            int[] argb = { 0, Pixels.ArgbOf('R'), Pixels.ArgbOf('G'), Pixels.ArgbOf('B'), 0, Pixels.ArgbOf('Y'), Pixels.ArgbOf('M'), 0 };
            Color[] pixels = m_fixture.Render(5, 4, g =>
            {
                g.PushColor(Color.White);
                // A white pixel under the last drawn position shows through only when the 0 entry
                // is treated as transparent; without processAlpha it becomes opaque black.
                g.fillRect(3, 2, 1, 1);
                g.PopColor();
                g.drawRGB(argb, 1, 4, 1, 1, 3, 2, processAlpha);
            });
            Pixels.Equal(pixels, expected);
        }

        /// <summary>Nothing is drawn outside the clip (nor counted in an empty one); PushClip/PopClip and clipRect change it as J2ME's setClip/clipRect.</summary>
        [Fact]
        public void ClipLimitsEveryDrawing()
        {
            Image img = Pixels.Make("GGGGGG", "GGGGGG", "GGGGGG");
            try
            {
                Color[] pixels = m_fixture.Render(6, 4, g =>
                {
                    // The clip covers x 1..3, y 1..2, so the 6 by 3 image at the origin shows only
                    // there.
                    g.setClip(1, 1, 3, 2);
                    Assert.Equal(new[] { 1, 1, 3, 2 }, new[] { g.getClipX(), g.getClipY(), g.getClipWidth(), g.getClipHeight() });
                    g.drawImage(img, 0, 0, 0);
                    // PushClip replaces the clip rather than intersecting it: only (5, 0), outside
                    // the earlier clip, is filled.
                    g.PushClip(new Rectangle(5, 0, 1, 1));
                    g.fillRect(0, 0, 6, 4);
                    g.PopClip();
                    Assert.Equal(new Rectangle(1, 1, 3, 2), g.Clip);
                    // clipRect intersects: (1, 1, 3, 2) with (3, 0, 5, 5) leaves column 3 of rows
                    // 1..2, so the line on row 2 marks just (3, 2).
                    g.clipRect(3, 0, 5, 5);
                    g.drawLine(0, 2, 5, 2);
                    // With an empty clip the draw must be skipped before it is counted, so both
                    // counters stay unchanged.
                    int regions = DebugInfo.Lib2DDrawRegionCount, images = DebugInfo.Lib2DDrawImageCount;
                    g.PushClip(Rectangle.Empty);
                    g.drawImage(img, 0, 0, 0);
                    g.PopClip();
                    Assert.Equal(new[] { regions, images }, new[] { DebugInfo.Lib2DDrawRegionCount, DebugInfo.Lib2DDrawImageCount });
                });
                Pixels.Equal(pixels,
                    ".....R",
                    ".GGG..",
                    ".GGR..",
                    "......");
            }
            finally
            {
                img.Texture.Dispose();
            }
        }

        /// <summary>PushColor/PopColor and PushScale/PopScale restore what was set; the scale sizes fills and images, not positions.</summary>
        [Fact]
        public void ColorAndScaleStacksRestore()
        {
            Image img = Pixels.Make("BG");
            try
            {
                Color[] pixels = m_fixture.Render(6, 5, g =>
                {
                    g.PushColor(Color.Yellow);
                    // Scale multiplies sizes only: the 1 by 1 fill becomes 2 by 2, and the image
                    // drawn at x 2 stays at x 2 but covers x 2..5.
                    g.PushScale(2, 2);
                    g.fillRect(0, 0, 1, 1);
                    g.drawImage(img, 2, 0, 0);
                    g.PopColor();
                    g.PushScale(1, 3);
                    g.PopScale();
                    g.fillRect(0, 2, 1, 1);
                    // This returns to the starting scale, so the last fill is one pixel.
                    g.PopScale();
                    g.fillRect(5, 4, 1, 1);
                });
                Pixels.Equal(pixels,
                    "YYBBGG",
                    "YYBBGG",
                    "RR....",
                    "RR....",
                    ".....R");
            }
            finally
            {
                img.Texture.Dispose();
            }
        }
    }
}
