/*
 * Builds and draws a text overlay of debug figures: frame rate, update/draw/GC counts, device
 * memory, 2D draw counts and a free custom string, each section chosen by the Flags bits. The
 * counters are static and shared through the static properties, so any code can bump them without
 * holding an instance. Update adds up elapsed ticks and, once per second, takes the frame rate
 * from the Draw calls counted since the last roll-over and, with the Process flag, re-reads
 * memory. Every Update then rebuilds the text, and Draw renders the last text built, so the
 * overlay lags by at most one Update.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Info;

using WP7Lib.Util;

namespace WP7Lib
{
    public class DebugInfo : DrawableGameComponent
    {
        //(int because array */
        private const int COUNTER_2D_IMAGE = 0;
        private const int COUNTER_2D_REGION = 1;
        private const int COUNTER_2D_PRIMITIVE = 2;
        private const int COUNTER_UPDATE_COUNT = 3;
        private const int COUNTER_DRAW_COUNT = 4;
        private const int COUNTER_GC_COUNT = 5;
        private const int COUNTER_RM_TIME = 6;

        private const int COUNTER_COUNT = 7;
        private const string STR_KEY_VALUE = " = ";

        /// <summary>
        /// Static storage behind the counter properties, indexed by the COUNTER_ constants;
        /// COUNTER_COUNT must stay one more than the highest index or the array is too short.
        /// </summary>
        private static int[] m_counters = new int[COUNTER_COUNT];

        public static int Lib2DDrawImageCount {
            get { return m_counters[COUNTER_2D_IMAGE]; } 
            set { m_counters[COUNTER_2D_IMAGE] = value; } 
        }
        public static int Lib2DDrawRegionCount {
            get { return m_counters[COUNTER_2D_REGION]; }
            set { m_counters[COUNTER_2D_REGION] = value; }
        }
        public static int Lib2DDrawPrimitiveCount {
            get { return m_counters[COUNTER_2D_PRIMITIVE]; } 
            set { m_counters[COUNTER_2D_PRIMITIVE] = value; } 
        }
        public static int UpdateCount {
            get { return m_counters[COUNTER_UPDATE_COUNT]; } 
            set { m_counters[COUNTER_UPDATE_COUNT] = value; } 
        }
        public static int DrawCount {
            get { return m_counters[COUNTER_DRAW_COUNT];}
            set { m_counters[COUNTER_DRAW_COUNT] = value; } 
        }
        public static int GCCount {
            get { return m_counters[COUNTER_GC_COUNT]; } 
            set { m_counters[COUNTER_GC_COUNT] = value; } 
        }
        public static int RMLoadTime {
            get { return m_counters[COUNTER_RM_TIME]; } 
            set { m_counters[COUNTER_RM_TIME] = value; } 
        }

        private ContentManager m_content;
        private SpriteBatch m_spriteBatch;
        private SpriteFont m_spriteFont;

        private string m_deviceTotalMemory;
        private string m_applicationCurrentMemoryUsage;
        private string m_applicationPeakMemoryUsage;

        private long m_lApplicationCurrentMemoryUsage;
        private long m_lApplicationPeakMemoryUsage;

        private int m_frameRate;
        private int m_frameCounter;
        private long m_elapsedTime;

        private StringBuilder m_sBuilder;
        private string m_fontPath;
        private DebugFlags m_flags;
        public DebugFlags Flags
        {
            get { return m_flags; }
            set { m_flags = value; }
        }

        public static string Custom;

        /// <summary>
        /// A private ContentManager is used, so UnloadContent only unloads the font loaded here.
        /// Flags default to FPS alone.
        /// </summary>
        public DebugInfo(WP7CGame game, string fontPath) : base(game)
        {
            m_content = new ContentManager(game.Services);
            m_fontPath = fontPath;
            Flags = DebugFlags.FPS;
            
            //preallocate a big 300 chars string, that will be resized if needed
            m_sBuilder = new StringBuilder(300);
        }

        protected override void LoadContent()
        {
            m_spriteBatch = new SpriteBatch(GraphicsDevice);
            m_spriteFont = m_content.Load<SpriteFont>(m_fontPath);
        }

        protected override void UnloadContent()
        {
            m_content.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            // Ticks roll over with a remainder kept: an accumulated 10,200,000 ticks passes the
            // one-second test and leaves 200,000 toward the next second, so seconds do not drift.
            m_elapsedTime += gameTime.ElapsedGameTime.Ticks;
            //10,000,000 ticks = 1sec
            if (m_elapsedTime > TimeSpan.TicksPerSecond)
            {
                m_elapsedTime -= TimeSpan.TicksPerSecond;
                // m_frameCounter is raised in Draw, so the rate is the number of Draw calls in the
                // window that just ended.
                m_frameRate = m_frameCounter;
                m_frameCounter = 0;

                if ((m_flags & DebugFlags.Process) == DebugFlags.Process)
                {
                    // Memory is polled only when a second elapses, so the memory strings stay null
                    // during the first second and those fields show no value.
                    UpdateMemoryCounters();
                }
            }
            
            // Setting Length to zero reuses the builder's buffer rather than building a new string
            // each frame.
            m_sBuilder.Length = 0;
            if((m_flags & DebugFlags.FPS) == DebugFlags.FPS)
            {
                InternalSBAdd("fps", ref m_frameRate);
                InternalSBAdd(" PL", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
                InternalSBAdd(" U", ref m_counters[COUNTER_UPDATE_COUNT]);
                InternalSBAdd(" D", ref m_counters[COUNTER_DRAW_COUNT]);
                // The GC counter is listed only when the library configuration enables
                // Debug_GCCalls.
                if (WP7CGame.LibConfig.Debug_GCCalls)
                {
                    InternalSBAdd(" GC", ref m_counters[COUNTER_GC_COUNT]);
                }
            }
            
            if((m_flags & DebugFlags.Process) == DebugFlags.Process)
            {
                // Each section title starts with a new line, so when FPS is off the text begins
                // with an empty line.
                InternalSBAddTitle("Process");
                InternalSBAdd("TM", m_deviceTotalMemory);
                InternalSBAdd(" CM", m_applicationCurrentMemoryUsage);
                InternalSBAdd(" PM", m_applicationPeakMemoryUsage);
            }

            if((m_flags & DebugFlags.Lib2D) == DebugFlags.Lib2D)
            {
                InternalSBAddTitle("2D");
                InternalSBAdd("I", ref m_counters[COUNTER_2D_IMAGE]);
                InternalSBAdd(" R", ref m_counters[COUNTER_2D_REGION]);
                InternalSBAdd(" P", ref m_counters[COUNTER_2D_PRIMITIVE]);
            }
            
            if((m_flags & DebugFlags.Custom) == DebugFlags.Custom)
            {
                //No Title, because the custom text can be anything, it's
                //not constraint to be a pair of key/value
                InternalSBAddTitle(null);
                // With a null key only the value is appended; a null Custom appends nothing.
                InternalSBAdd(null, Custom);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // Counted before the empty check, so frames count toward the rate even when nothing is
            // shown.
            m_frameCounter++;

            // The text is empty only when no section flag is set; then neither the console nor the
            // overlay is drawn.
            if (m_sBuilder.Length > 0)
            {
                Color debugColor = WP7CGame.LibConfig.Debug_Color;
                m_spriteBatch.Begin();
                // The console is drawn first, so the debug text is drawn after it at the top-left
                // corner.
                DrawableConsole.Draw(m_spriteBatch, m_spriteFont, debugColor);
                m_spriteBatch.DrawString(m_spriteFont, m_sBuilder, Vector2.Zero, debugColor);
                m_spriteBatch.End();
            }
        }

        /// <summary>
        /// Zeroes every counter except update, draw and GC, which are cumulative; a new index added
        /// to the array is reset too unless it is excluded here.
        /// </summary>
        public static void ResetCounters()
        {
            for(int i=0;i<m_counters.Length;i++)
            {
                if (i != COUNTER_UPDATE_COUNT && i != COUNTER_DRAW_COUNT && i != COUNTER_GC_COUNT)
                {
                    m_counters[i] = 0;
                }                
            }
        }

        /// <summary>
        /// A null title gives only the line break, used for the custom section.
        /// </summary>
        private void InternalSBAddTitle(string title)
        {
            m_sBuilder.Append(Environment.NewLine);
            if (title != null)
            {
                m_sBuilder.Append(title);
                m_sBuilder.Append(": ");
            }
        }

        /// <summary>
        /// Both overloads write "key = value"; a null key writes only the value.
        /// </summary>
        private void InternalSBAdd(string key, ref int value)
        {
            if (key != null)
            {
                m_sBuilder.Append(key);
                m_sBuilder.Append(STR_KEY_VALUE);
            }
            m_sBuilder.Append(value);
        }
        
        private void InternalSBAdd(string key, string value)
        {
            if (key != null)
            {
                m_sBuilder.Append(key);
                m_sBuilder.Append(STR_KEY_VALUE);
            }
            m_sBuilder.Append(value);
        }

        /// <summary>
        /// Total memory is read once and kept once it is found. Current memory is re-formatted only
        /// when the byte count changes. Peak is queried only when current usage exceeds the last
        /// stored peak, so with an initial peak of zero the first nonzero reading triggers it.
        /// </summary>
        private void UpdateMemoryCounters()
        {
            //DeviceTotalMemory
            object resultMemory;
            if (m_deviceTotalMemory == null)
            {
                // If the property is not found the field stays null, so the query is retried on
                // the next one-second tick.
                DeviceExtendedProperties.TryGetValue("DeviceTotalMemory", out resultMemory);
                if (resultMemory != null)
                {
                    m_deviceTotalMemory = Converter.BytesToMegaBytes((long)resultMemory);
                }
            }

            //ApplicationCurrentMemoryUsage
            DeviceExtendedProperties.TryGetValue("ApplicationCurrentMemoryUsage", out resultMemory);
            if (resultMemory != null)
            {
                // Unboxing with (long) requires the stored object to be a boxed long.
                long lApplicationCurrentMemoryUsage = (long)resultMemory;
                if (lApplicationCurrentMemoryUsage != m_lApplicationCurrentMemoryUsage)
                {
                    m_lApplicationCurrentMemoryUsage = lApplicationCurrentMemoryUsage;
                    m_applicationCurrentMemoryUsage = Converter.BytesToMegaBytes(m_lApplicationCurrentMemoryUsage);
                }
            }

            // ApplicationPeakMemoryUsage 
            if (m_lApplicationCurrentMemoryUsage > m_lApplicationPeakMemoryUsage)
            {
                DeviceExtendedProperties.TryGetValue("ApplicationPeakMemoryUsage", out resultMemory);
                if (resultMemory != null)
                {
                    m_lApplicationPeakMemoryUsage = (long)resultMemory;
                    m_applicationPeakMemoryUsage = Converter.BytesToMegaBytes(m_lApplicationPeakMemoryUsage);
                }
            }
        }
    }
}
