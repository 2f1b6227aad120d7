/*
 * One shared TestGame, built from TestConfig and stepped one frame at construction so the device
 * and its Graphics exist, serves every test in the "Game" collection. Render binds a fresh render
 * target and runs a drawing callback against the game's Graphics. RunFrame sets TestGame.Target so
 * that a whole game frame, from the clear in BeginDraw to whatever OnGameDraw adds, lands there.
 * Both then unbind the target and read its pixels back. Tests add frame drawing through OnGameDraw
 * and must reset it afterwards, since the game outlives each test.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WP7Lib;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Tests that need the GraphicsDevice share one real WP7CGame, stepped on one thread.</summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    public class TestConfig : WP7LibConfig
    {
        public override int BackbufferWidth { get { return 32; } }
        public override int BackbufferHeight { get { return 16; } }
        public override bool UsePendingDrawList { get { return true; } }
        /// <summary>
        /// Frame tests expect every undrawn pixel of a RunFrame result to be this colour, and mask
        /// Navy out when comparing.
        /// </summary>
        public override Color GraphicsClearColor { get { return Color.Navy; } }
        public override bool Debug_GCCalls { get { return true; } }
    }

    /// <summary>The real game; each frame draws into Target when one is set, so that its pixels can be read.</summary>
    public class TestGame : WP7CGame
    {
        /// <summary>
        /// Null draws to the default target; RunFrame sets it only for the duration of one frame.
        /// </summary>
        public RenderTarget2D Target;
        public Action<GameTime> OnGameDraw;
        public int GameDrawCount;
        public int TombstoneActivatedCount, TombstoneDeactivatedCount, FASActivatedCount;

        public TestGame(WP7LibConfig config) : base(config)
        {
        }

        public Graphics Graphics { get { return m_graphics; } }
        public RenderTarget2D Backbuffer { get { return m_backbuffer; } }

        protected override bool BeginDraw()
        {
            // Bound before base.BeginDraw so the frame, from its clear onward, is drawn into
            // Target.
            GraphicsDevice.SetRenderTarget(Target);
            return base.BeginDraw();
        }

        protected override void EndDraw()
        {
            // Unbound first, because XNA does not allow reading a render target's data while it is
            // still set on the device.
            GraphicsDevice.SetRenderTarget(null);
            base.EndDraw();
        }

        public override void Tombstone_Activated() { TombstoneActivatedCount++; }
        public override void Tombstone_Deactivated() { TombstoneDeactivatedCount++; }
        public override void FAS_Activated() { FASActivatedCount++; }

        protected override void GameDraw(GameTime gameTime)
        {
            GameDrawCount++;
            if (OnGameDraw != null)
            {
                OnGameDraw(gameTime);
            }
        }
    }

    public class GameFixture : IDisposable
    {
        public readonly TestGame Game;

        public GameFixture()
        {
            Game = new TestGame(new TestConfig());
            Game.RunOneFrame();
        }

        public GraphicsDevice Device { get { return Game.GraphicsDevice; } }

        /// <summary>Runs draw on a cleared render target and returns its pixels.</summary>
        public Color[] Render(int width, int height, Action<Graphics> draw)
        {
            using (RenderTarget2D target = new RenderTarget2D(Device, width, height))
            {
                Device.SetRenderTarget(target);
                Device.Clear(Color.Transparent);
                draw(Game.Graphics);
                Device.SetRenderTarget(null);
                // Sized to the target, which GetData fills row by row from the top-left.
                Color[] pixels = new Color[width * height];
                target.GetData(pixels);
                return pixels;
            }
        }

        /// <summary>Runs one frame of the game into a render target and returns its pixels.</summary>
        public Color[] RunFrame(int width, int height)
        {
            using (RenderTarget2D target = new RenderTarget2D(Device, width, height))
            {
                Game.Target = target;
                Game.RunOneFrame();
                Game.Target = null;
                Color[] pixels = new Color[width * height];
                target.GetData(pixels);
                return pixels;
            }
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }
}
