/*
 * Builds an XNA Game that configures the graphics device, creates the content and resource
 * managers, starts sound, creates save data and takes the shared texture manager, publishing
 * itself and several of these through static fields. The constructor copies a WP7LibConfig into
 * static state. LoadContent builds the SpriteBatch and Graphics wrapper and hands them to
 * RalvaTor. Draw optionally clears, resets debug counters and calls the overridable GameDraw.
 * Subclasses draw in GameDraw, may call DrawPending to run queued IDrawFunction items, and may
 * call RenderBB to copy the optional off-screen target. The back button is latched in Update and
 * consumed once through getBackButtonState.
 */
namespace WP7Lib
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using WP7Lib.Drawing;
    using WP7Lib.IO;
    using WP7Lib.Lib2D;
    using WP7Lib.Sound;

    public class WP7CGame : Game
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed game;
        /// GetInstance returns it.
        /// </summary>
        public static WP7CGame Instance;
        public static GameSave GameSave;
        
        protected GraphicsDeviceManager m_graphicsDM;
        protected SpriteBatch m_spriteBatch;
        /// <summary>
        /// Bit set changed only through SetFlag.
        /// </summary>
        private int m_flags;
        protected DebugInfo m_debugComponent;
        /// <summary>
        /// Created only when Debug_GCCalls is set; Update polls it to count garbage collections.
        /// </summary>
        private WeakReference m_weakReference;
        protected TextureManager m_textureManager;

        protected Graphics m_graphics;
        protected static WP7LibConfig s_libConfig;

        /// <summary>
        /// Optional off-screen render target, created in Initialize only when both configured
        /// backbuffer dimensions are positive.
        /// </summary>
        protected RenderTarget2D m_backbuffer = null;

        /// <summary>
        /// Static and shared across instances; created only when UsePendingDrawList is on, and
        /// emptied by each DrawPending call.
        /// </summary>
        public static System.Collections.Generic.List<IDrawFunction> DrawFunctionList = null;

        public readonly ResourceManager RM;
        /// <summary>
        /// Set by Update when Back is pressed and cleared by getBackButtonState.
        /// </summary>
        private bool m_backButtonPressed = false;

        public static WP7LibConfig LibConfig
        {
            get
            {
                return s_libConfig;
            }
        }

        public TextureManager TextureManager
        {
            get
            {
                return m_textureManager;
            }
        }

        public WP7CGame(WP7LibConfig config)
        {
            // Stored first because the rest of the constructor reads the config through
            // s_libConfig and LibConfig.
            s_libConfig = config;
            Instance = this;

            m_graphicsDM = new GraphicsDeviceManager(this);
            InitializeGraphicsDM();

            // Must be set before the ResourceManagers below, which receive Content.RootDirectory.
            this.Content.RootDirectory = "Content";

            RM = new ResourceManager(Content.ServiceProvider, Content.RootDirectory);
            ResourceManager.Instance = RM;
            
            m_flags = 0;

            this.m_textureManager = Util.Singleton<TextureManager>.Instance;

            #region Sound Init
            CSoundManager.Init(RM);
            // With dedicated managers, each sound and music slot gets its own ResourceManager over
            // the same service provider and root, rather than sharing RM.
            if (s_libConfig.Sound_UseDedicatedContentManager)
            {
                for (int i = 0; i < CSoundManager.MAX_SOUND_CONTENT_MANAGER; i++)
                {
                    CSoundManager.s_soundContentManager[i] = new ResourceManager(this.Content.ServiceProvider, this.Content.RootDirectory);
                }
                for (int i = 0; i < CSoundManager.MAX_MUSIC_CONTENT_MANAGER; i++)
                {
                    CSoundManager.s_musicContentManager[i] = new ResourceManager(this.Content.ServiceProvider, this.Content.RootDirectory);
                }
            }
            CSoundManager.StartUp();
            #endregion

            GameSave = new GameSave(s_libConfig.IO_UserFileNumber);


            // The null check keeps an existing shared list when a second game is constructed.
            if (LibConfig.UsePendingDrawList && DrawFunctionList == null)
            {
                DrawFunctionList = new System.Collections.Generic.List<IDrawFunction>();
            }

            // Frame time is one second divided by FPS, in ticks: FPS 30 gives 10,000,000 / 30 =
            // 333,333 ticks with integer division. An FPS of zero throws a divide-by-zero
            // exception.
            this.TargetElapsedTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / s_libConfig.FPS);

            int height = s_libConfig.ScreenHeight;
            m_graphicsDM.PreferredBackBufferWidth = DrawableConsole.Width = s_libConfig.ScreenWidth;
            m_graphicsDM.PreferredBackBufferHeight = height;
            // The console covers the lower half of the screen: for a height of 800, height >> 1
            // gives 400 for both its top Y and its height.
            DrawableConsole.Location.Y = DrawableConsole.Height = height >> 1;
            DrawableConsole.Init(s_libConfig.Debug_BufferLength);

            m_graphicsDM.IsFullScreen = true;

            if (s_libConfig.Debug_GCCalls)
            {
                // The new object has no strong references, so once a collection reclaims it,
                // IsAlive turns false.
                m_weakReference = new WeakReference(new object());
            }

            // Routes tombstoning events to the virtual handlers at the end of this class.
            Tombstone.Activated += Tombstone_Activated;
            Tombstone.Deactivated += Tombstone_Deactivated;
            Tombstone.FASActivated += FAS_Activated;
        }
        
        /// <summary>
        /// Called from the constructor before the back-buffer size and full-screen flag are set; an
        /// override runs before the derived constructor body has executed.
        /// </summary>
        protected virtual void InitializeGraphicsDM()
        {
            m_graphicsDM.GraphicsProfile = GraphicsProfile.Reach;
            m_graphicsDM.PreferMultiSampling = false;
            m_graphicsDM.PreferredDepthStencilFormat = DepthFormat.Depth16;
            m_graphicsDM.SynchronizeWithVerticalRetrace = false;
        }
        
        protected override void Initialize()
        {
            // splash
            if (s_libConfig.FirstScreenEnabled)
            {
                // Clears and presents directly, before base.Initialize loads content, so a solid
                // colour shows during loading.
                GraphicsDevice.Clear(s_libConfig.FirstScreenColor);
                GraphicsDevice.Present();
            }

            base.Initialize();
            if (LibConfig.BackbufferWidth > 0 && LibConfig.BackbufferHeight > 0 && m_backbuffer == null)
            {
                m_backbuffer = new RenderTarget2D(GraphicsDevice, LibConfig.BackbufferWidth, LibConfig.BackbufferHeight);
            }
        }
        
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            m_spriteBatch = new SpriteBatch(GraphicsDevice);

            // m_graphics stays null until this point, so no drawing through it can happen earlier.
            m_graphics = new Graphics(GraphicsDevice, m_spriteBatch);

            // RalvaTor Initialisation
            RalvaTor.GraphicsDevice = GraphicsDevice;
            RalvaTor.Content = Content;
            RalvaTor.RM = RM;
            RalvaTor.g = m_graphics;
        }

        protected override void UnloadContent()
        {
            // n/a
        }

        protected override void Update(GameTime gameTime)
        {
            // A press only sets the latch, so it survives until getBackButtonState reads it, even
            // if the button is released in between.
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
            {
                m_backButtonPressed = true;
            }
            DebugInfo.UpdateCount++;
            
            // Once the weak target has been collected, count one collection and arm a new target
            // for the next.
            if (s_libConfig.Debug_GCCalls && !m_weakReference.IsAlive)
            {
                DebugInfo.GCCount++;
                m_weakReference = new WeakReference(new object());
            }

            base.Update(gameTime);
        }
        
        protected override void Draw(GameTime gameTime)
        {
            if (LibConfig.GraphicsClear)
            {
                GraphicsDevice.Clear(LibConfig.GraphicsClearColor);
            }

            // Counters are reset before GameDraw and DrawCount is bumped after it, so anything
            // counted during GameDraw belongs to this frame.
            DebugInfo.ResetCounters();
            GameDraw(gameTime);
            DebugInfo.DrawCount++;

            base.Draw(gameTime);
        }

        protected virtual void GameDraw(GameTime gameTime)
        {
            // virtual
        }
        
        protected virtual void DebugDraw(GameTime gameTime)
        {
            // virtual
        }

        /// <summary>
        /// Runs queued functions in insertion order, then empties the list. Does nothing when
        /// UsePendingDrawList is off. A Draw that adds to the list would modify it during
        /// enumeration and throw.
        /// </summary>
        public void DrawPending()
        {
            if (LibConfig.UsePendingDrawList)
            {
                foreach (IDrawFunction df in DrawFunctionList)
                {
                    df.Draw();
                }
                DrawFunctionList.Clear();
            }
        }

        /// <summary>
        /// Example: with m_flags 0b0101, SetFlag(0b0100, false) leaves 0b0001; a multi-bit mask
        /// sets or clears all its bits.
        /// </summary>
        public virtual void SetFlag(int flag, bool enable)
        {
            if (enable)
            {
                m_flags |= flag;
            }
            else
            {
                m_flags &= ~flag;
            }
        }

        public void SetDebugInfo(bool show)
        {
            SetDebugInfo(show, null);
        }

        /// <summary>
        /// Creates the component only when none exists and removes and disposes it only when one
        /// does, so repeating a call with the same value does nothing.
        /// </summary>
        public void SetDebugInfo(bool show, string fontPath)
        {
            if (show && m_debugComponent == null)
            {
                m_debugComponent = new DebugInfo(this, fontPath);
                Components.Add(m_debugComponent);
            }
            else if (!show && m_debugComponent != null)
            {
                Components.Remove(m_debugComponent);
                m_debugComponent.Dispose();
                m_debugComponent = null;
            }
        }

        protected override void OnExiting(Object sender, EventArgs args)
        {
            CSoundManager.ShutDown();
            base.OnExiting(sender, args);
        }

        protected override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);
        }

        protected override void OnDeactivated(object sender, EventArgs args)
        {
            base.OnDeactivated(sender, args);
        }

        /// <summary>
        /// Draws the off-screen target at the origin untinted. toScreen first switches rendering
        /// back to the back buffer; otherwise it draws into whatever target is current. Does
        /// nothing when no target exists.
        /// </summary>
        public virtual void RenderBB(bool toScreen)
        {
            if (m_backbuffer != null)
            {
                if (toScreen)
                {
                    GraphicsDevice.SetRenderTarget(null);
                }
                m_spriteBatch.Begin();
                m_spriteBatch.Draw(m_backbuffer, Vector2.Zero, Color.White);
                m_spriteBatch.End();
            }
        }

        public static WP7CGame GetInstance()
        {
            return Instance;
        }

        #region Big beach boy hardware buttons
        /// <summary>
        /// Returns true once per latched press, because the read clears the latch.
        /// </summary>
        public bool getBackButtonState()
        {
            if (m_backButtonPressed)
            {
                m_backButtonPressed = false;
                return true;
            }
            return false;
        }
        #endregion Big beach boy hardware buttons

        #region Big beach boy FAS
        public virtual void Tombstone_Deactivated()
        {
        }
        public virtual void Tombstone_Activated()
        {
        }
        public virtual void FAS_Activated()
        {
        }
        #endregion Big beach boy FAS
        
    }
}
