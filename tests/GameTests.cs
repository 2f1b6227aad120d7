/*
 * These tests check the shared game: its device and timing match WP7CGame.LibConfig, one run frame
 * calls GameDraw once and shows only the clear colour, and RenderBB copies the 32 by 16 backbuffer
 * unscaled into a larger target.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WP7Lib;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    [Collection("Game")]
    public class GameTests
    {
        private readonly GameFixture m_fixture;

        public GameTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void RunsAFrameAtTheConfiguredSizeAndStep()
        {
            TestGame game = m_fixture.Game;
            WP7LibConfig config = WP7CGame.LibConfig;
            Assert.Equal(config.ScreenWidth, game.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(config.ScreenHeight, game.GraphicsDevice.PresentationParameters.BackBufferHeight);
            // One step is the integer tick count of a second divided by FPS; at 30 FPS that is
            // 10,000,000 / 30 = 333,333 ticks.
            Assert.Equal(TimeSpan.FromTicks(TimeSpan.TicksPerSecond / config.FPS), game.TargetElapsedTime);
            Assert.True(game.IsFixedTimeStep);

            int draws = game.GameDrawCount;
            Color[] pixels = m_fixture.RunFrame(4, 4);

            Assert.Equal(draws + 1, game.GameDrawCount);
            Assert.All(pixels, p => Assert.Equal(config.GraphicsClearColor, p));
            Assert.False(game.getBackButtonState());
        }

        [Fact]
        public void RenderBBCopiesTheBackbuffer()
        {
            TestGame game = m_fixture.Game;
            GraphicsDevice device = game.GraphicsDevice;
            Assert.Equal(32, game.Backbuffer.Width);
            Assert.Equal(16, game.Backbuffer.Height);

            device.SetRenderTarget(game.Backbuffer);
            device.Clear(Color.Red);
            Color[] pixels = m_fixture.Render(40, 20, g => game.RenderBB(false));

            Assert.Equal(Color.Red, pixels[0]);
            // 15 * 40 + 31 is the backbuffer's last pixel (31, 15); the next index checks that
            // (32, 16), just past it, stays clear.
            Assert.Equal(Color.Red, pixels[15 * 40 + 31]);
            Assert.Equal(Color.Transparent, pixels[16 * 40 + 32]);
        }
    }
}
