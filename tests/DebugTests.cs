/*
 * Renders the library's debug overlay and the drawable console through the shared game fixture and
 * reads the drawn text back from pixels with XnbFont.Line. Both tests change game-wide or static
 * state (the DebugInfo component, DebugInfo.Custom, the console buffer, Location, Width, Height)
 * and restore it in finally blocks, because other tests in the "Game" collection run on the same
 * game.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using WP7Lib;
using Xunit;

namespace WP7Lib.Tests
{
    [Collection("Game")]
    public class DebugTests
    {
        private readonly GameFixture m_fixture;

        public DebugTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void DebugInfoDrawsCountersProcessCustomAndConsoleUntilRemoved()
        {
            TestGame game = m_fixture.Game;
            XnbFont.Write("DebugInfoFont");
            try
            {
                game.SetDebugInfo(true, "Content/DebugInfoFont");
                // Turning debug info on twice must still leave exactly one DebugInfo component,
                // which Single on the next line checks.
                game.SetDebugInfo(true, "Content/DebugInfoFont");
                DebugInfo info = game.Components.OfType<DebugInfo>().Single();
                info.Flags = DebugFlags.FPS | DebugFlags.Process | DebugFlags.Lib2D | DebugFlags.Custom;
                DebugInfo.Custom = "custom text";
                DrawableConsole.Init(WP7CGame.LibConfig.Debug_BufferLength);
                DrawableConsole.WriteLine("console");

                // fps and memory are measured once a second of game time
                for (int i = 0; i < 40; i++)
                {
                    game.RunOneFrame();
                }
                // GC.Collect between the two reads must raise GCCount by exactly one after a
                // single frame, so the overlay picks up a collection within one frame.
                int gcCount = DebugInfo.GCCount;
                GC.Collect();
                game.RunOneFrame();
                Assert.Equal(gcCount + 1, DebugInfo.GCCount);

                // the 2D counters hold the last frame's draws
                game.OnGameDraw = t => { game.Graphics.fillRect(0, 700, 1, 1); game.Graphics.fillRect(0, 700, 1, 1); };
                game.RunOneFrame();
                game.RunOneFrame();
                Color[] pixels = m_fixture.RunFrame(480, 800);

                // The overlay rows are read at y 0, 2, 4 and 6 of the 480-wide frame; this regex
                // captures fps and the U, D and GC values from row 0.
                Match fps = Regex.Match(XnbFont.Line(pixels, 480, 0, 0), @"^fps = (\d+) PL = \w+ U = (\d+) D = (\d+) GC = (\d+)$");
                Assert.True(fps.Success, XnbFont.Line(pixels, 480, 0, 0));
                // The fps range 1 to 40 matches the 40-frame loop above, and U and D must be above
                // 40 because more frames than that have run by now.
                Assert.InRange(int.Parse(fps.Groups[1].Value), 1, 40);
                Assert.InRange(int.Parse(fps.Groups[2].Value), 41, int.MaxValue);
                Assert.InRange(int.Parse(fps.Groups[3].Value), 41, int.MaxValue);
                Assert.Equal(DebugInfo.GCCount.ToString(), fps.Groups[4].Value);
                Assert.Matches(@"^Process: TM = [\d.,]+M CM = [\d.,]+M PM = [\d.,]+M$", XnbFont.Line(pixels, 480, 0, 2));
                Assert.Equal("2D: I = 0 R = 0 P = 2", XnbFont.Line(pixels, 480, 0, 4));
                Assert.Equal("custom text", XnbFont.Line(pixels, 480, 0, 6));
                Assert.Equal("console", XnbFont.Line(pixels, 480, 0, (int)DrawableConsole.Location.Y));

                game.SetDebugInfo(false);
                Assert.Empty(game.Components.OfType<DebugInfo>());
                pixels = m_fixture.RunFrame(8, 8);
                // With the component removed, every pixel of an 8x8 frame must be
                // GraphicsClearColor, so no overlay text is left behind.
                Assert.All(pixels, p => Assert.Equal(WP7CGame.LibConfig.GraphicsClearColor, p));
            }
            finally
            {
                // Runs even after a failed assert, so the draw callback, the overlay and the font
                // file do not leak into later tests.
                game.OnGameDraw = null;
                game.SetDebugInfo(false);
                XnbFont.Delete("DebugInfoFont");
            }
        }

        [Fact]
        public void ConsoleKeepsTheLastCharactersAndWrapsAtWidthAndCutsAtHeight()
        {
            TestGame game = m_fixture.Game;
            // Location, Width and Height are static; they are saved here and restored in finally,
            // together with the default buffer length.
            Vector2 location = DrawableConsole.Location;
            int width = DrawableConsole.Width, height = DrawableConsole.Height;
            XnbFont.Write("ConsoleFont");
            using (ContentManager content = new ContentManager(game.Services, "Content"))
            using (SpriteBatch batch = new SpriteBatch(game.GraphicsDevice))
            {
                SpriteFont font = content.Load<SpriteFont>("ConsoleFont");
                Func<string[]> draw = () =>
                {
                    // Renders the console into an 8x8 target and reads rows 1, 3, 5 and 7 from x
                    // 1, matching Location = (1, 1).
                    Color[] px = m_fixture.Render(8, 8, g => { batch.Begin(); DrawableConsole.Draw(batch, font, Color.White); batch.End(); });
                    return new[] { 0, 2, 4, 6 }.Select(y => XnbFont.Line(px, 8, 1, 1 + y)).ToArray();
                };
                try
                {
                    DrawableConsole.Location = Vector2.One;
                    DrawableConsole.Width = 4;
                    DrawableConsole.Height = 100;

                    // a ring of 8 holds the last 7 characters
                    DrawableConsole.Init(8);
                    // Ten characters go into the ring of 8; the last seven, "defghij", wrap at
                    // Width 4 into "defg" and "hij".
                    DrawableConsole.Write("abcdef");
                    DrawableConsole.Write("ghij");
                    Assert.Equal(new[] { "defg", "hij", "", "" }, draw());
                    DrawableConsole.Write("0123456789ABCDEFGHIJ");
                    Assert.Equal(new[] { "DEFG", "HIJ", "", "" }, draw());

                    // lines restart the width; a line reaching Height is not drawn
                    DrawableConsole.Height = 5;
                    DrawableConsole.Init(32);
                    DrawableConsole.WriteLine("ab");
                    DrawableConsole.Write("cdefghijkl");
                    // After the line "ab", "cdefghijkl" wraps at 4 into "cdef", "ghij" and "kl";
                    // only "cdef" is drawn before Height 5 cuts the rest.
                    Assert.Equal(new[] { "ab", "cdef", "", "" }, draw());
                }
                finally
                {
                    DrawableConsole.Location = location;
                    DrawableConsole.Width = width;
                    DrawableConsole.Height = height;
                    DrawableConsole.Init(WP7CGame.LibConfig.Debug_BufferLength);
                    XnbFont.Delete("ConsoleFont");
                }
            }
        }
    }
}
