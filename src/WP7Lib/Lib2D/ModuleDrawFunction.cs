/*
 * Records one module paint call together with the Graphics clip in effect when the object is
 * created. Running it later through IDrawFunction.Draw applies that same clip, paints the sprite
 * module at the stored position with the stored flags, and then restores the previous clip.
 */
using WP7Lib.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WP7Lib.Lib2D
    {
    public class ModuleDrawFunction : IDrawFunction
        {
        private Graphics m_graphics = null;
        private Rectangle m_clip;

        private ASprite m_sprite;
        private int m_module;
        private int m_posX;
        private int m_posY;
        private int m_flags;
        //--------------------------------------------------------------------------
        public ModuleDrawFunction(Graphics g, ASprite sprite, int module, int posX, int posY, int flags)
            {
            m_graphics = g;
            m_clip = g.Clip;

            m_sprite = sprite;
            m_module = module;
            m_posX = posX;
            m_posY = posY;
            m_flags = flags;
            }
        //--------------------------------------------------------------------------
        public void Draw()
            {
            // PushClip and PopClip are paired around the paint so the graphics' previous clip is
            // restored for whatever is drawn next.
            m_graphics.PushClip(m_clip);
            m_sprite.PaintModule(m_graphics, m_module, m_posX, m_posY, m_flags, false);
            m_graphics.PopClip();
            }
        //--------------------------------------------------------------------------
        }
    }
