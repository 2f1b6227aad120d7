/*
 * Captures a rectangle, a colour and a fill choice at construction so the rectangle can be drawn
 * later through Graphics, as DrawPending in WP7CGame does for queued IDrawFunction items. All
 * constructors funnel into the seven-argument one, and those without a fill flag default to a
 * filled rectangle.
 */
namespace WP7Lib.Lib2D
{
    using Microsoft.Xna.Framework;
    using WP7Lib.Drawing;

    public class RectDrawFunction : IDrawFunction
    {
        Graphics m_graphics;
        int m_x;
        int m_y;
        int m_w;
        int m_h;
        Color m_color;
        bool m_fillRect;

        public RectDrawFunction(Graphics g, Rectangle r, Color color) : this(g, r.X, r.Y, r.Width, r.Height, color, true)
        {
        }

        public RectDrawFunction(Graphics g, Rectangle r, Color color, bool fillRect) : this(g, r.X, r.Y, r.Width, r.Height, color, fillRect)
        {
        }

        public RectDrawFunction(Graphics g, int x, int y, int w, int h, Color color) : this(g, new Rectangle(x, y, w, h), color, true)
        {
        }

        /// <summary>
        /// Stores the Graphics reference as given; it must be non-null by the time Draw runs.
        /// </summary>
        public RectDrawFunction(Graphics g, int x, int y, int w, int h, Color color, bool fillRect)
        {
            m_graphics = g;
            m_x = x;
            m_y = y;
            m_w = w;
            m_h = h;
            m_color = color;
            m_fillRect = fillRect;
        }

        public void Draw()
        {
            // PushColor and PopColor bracket both branches, so each push made here is matched by
            // exactly one pop.
            m_graphics.PushColor(m_color);
            if (m_fillRect)
            {
                m_graphics.fillRect(m_x, m_y, m_w, m_h);
            }
            else
            {
                m_graphics.drawRect(m_x, m_y, m_w, m_h);
            }
            m_graphics.PopColor();
        }
    }
}
