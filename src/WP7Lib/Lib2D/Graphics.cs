using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
    /// <summary>
    /// J2ME-style drawing (javax.microedition.lcdui.Graphics) on XNA's SpriteBatch.
    /// Colours are 0xRRGGBB ints or XNA colours, anchors are GRPH values, transforms are Sprite.TRANS_* values.
    /// </summary>
    public class Graphics
    {
        public const int TRANS_NONE = Sprite.TRANS_NONE;

        /// <summary>
        /// SpriteBatch's default rasterizer state has no scissor test, so without this state the
        /// clip set in Begin would not limit drawing.
        /// </summary>
        private static readonly RasterizerState s_scissorState = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };

        private GraphicsDevice m_device;
        private SpriteBatch m_spriteBatch;
        private Texture2D m_pixel;
        private RenderTarget2D m_target;
        private RenderTargetBinding[] m_savedTargets;

        private Color m_color = Color.Black;
        private Rectangle m_clip;
        private Vector2 m_scale = Vector2.One;

        private Stack<Color> m_colorStack = new Stack<Color>();
        private Stack<Rectangle> m_clipStack = new Stack<Rectangle>();
        private Stack<Vector2> m_scaleStack = new Stack<Vector2>();

        public Graphics(GraphicsDevice device, SpriteBatch spriteBatch)
        {
            m_device = device;
            m_spriteBatch = spriteBatch;
            // A 1x1 white pixel, stretched and tinted with the current colour, draws every
            // primitive.
            m_pixel = new Texture2D(device, 1, 1);
            m_pixel.SetData(new Color[] { Color.White });
            m_clip = new Rectangle(0, 0, device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight);
        }

        /// <summary>Graphics drawing into a mutable image (Image.getGraphics): each drawing goes to target, then the device's targets come back.</summary>
        public Graphics(GraphicsDevice device, SpriteBatch spriteBatch, RenderTarget2D target) : this(device, spriteBatch)
        {
            m_target = target;
            // The clip starts at the target's size rather than the back buffer's.
            m_clip = new Rectangle(0, 0, target.Width, target.Height);
        }

        #region Colour, clip and scale
        public Color Color
        {
            get { return m_color; }
            set { m_color = value; }
        }

        /// <summary>Sets the colour as 0xRRGGBB; the alpha byte is ignored, as in J2ME.</summary>
        public void setColor(int rgb)
        {
            m_color = Util.Converter.GetColor(rgb, 0xFF);
        }

        public void setColor(int r, int g, int b)
        {
            // XNA's int Color constructor clamps each channel to 0..255, and alpha is opaque.
            m_color = new Color(r, g, b);
        }

        public void setColor(Color color)
        {
            m_color = color;
        }

        public int getColor()
        {
            // Alpha is dropped. R 0x12, G 0x34, B 0x56 gives 0x123456.
            return (m_color.R << 16) | (m_color.G << 8) | m_color.B;
        }

        public void PushColor(Color color)
        {
            m_colorStack.Push(m_color);
            m_color = color;
        }

        public void PopColor()
        {
            // Stack.Pop throws when empty, so every Pop needs an earlier Push.
            m_color = m_colorStack.Pop();
        }

        public Rectangle Clip
        {
            get { return m_clip; }
            set { m_clip = value; }
        }

        public void setClip(int x, int y, int width, int height)
        {
            m_clip = new Rectangle(x, y, width, height);
        }

        public void clipRect(int x, int y, int width, int height)
        {
            // No overlap yields an empty rectangle, and then every draw is skipped until the clip
            // is set again.
            m_clip = Rectangle.Intersect(m_clip, new Rectangle(x, y, width, height));
        }

        public int getClipX() { return m_clip.X; }
        public int getClipY() { return m_clip.Y; }
        public int getClipWidth() { return m_clip.Width; }
        public int getClipHeight() { return m_clip.Height; }

        public void PushClip(Rectangle clip)
        {
            m_clipStack.Push(m_clip);
            m_clip = clip;
        }

        public void PopClip()
        {
            m_clip = m_clipStack.Pop();
        }

        /// <summary>Scales the size of what is drawn next (images, regions, rectangles); positions stay.</summary>
        public void PushScale(float scaleX, float scaleY)
        {
            m_scaleStack.Push(m_scale);
            m_scale = new Vector2(scaleX, scaleY);
        }

        public void PopScale()
        {
            m_scale = m_scaleStack.Pop();
        }
        #endregion

        #region Batch
        /// <summary>
        /// Saves the device's targets before switching, so RestoreTarget can put them back. The
        /// viewport is read after SetRenderTarget because setting a target resets the viewport to
        /// that target's size, so the scissor never reaches past the surface being drawn on.
        /// </summary>
        private bool Begin()
        {
            if (m_target != null)
            {
                m_savedTargets = m_device.GetRenderTargets();
                m_device.SetRenderTarget(m_target);
            }
            Viewport viewport = m_device.Viewport;
            Rectangle scissor = Rectangle.Intersect(m_clip, new Rectangle(0, 0, viewport.Width, viewport.Height));
            // An empty clip draws nothing. The target is restored here and End is never reached,
            // so every caller must skip End when this returns false.
            if (scissor.Width <= 0 || scissor.Height <= 0)
            {
                RestoreTarget();
                return false;
            }
            m_device.ScissorRectangle = scissor;
            m_spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, null, s_scissorState);
            return true;
        }

        private void End()
        {
            m_spriteBatch.End();
            RestoreTarget();
        }

        private void RestoreTarget()
        {
            if (m_target != null)
            {
                m_device.SetRenderTargets(m_savedTargets);
            }
        }

        private void Span(int x, int y, int width, int height)
        {
            // Spans with a zero width or height draw nothing.
            m_spriteBatch.Draw(m_pixel, new Rectangle(x, y, width, height), m_color);
        }
        #endregion

        #region Primitives
        public void fillRect(int x, int y, int width, int height)
        {
            // Only the size is scaled, and it is truncated. Width 3 at scale 0.5 gives 1, and
            // width 1 gives 0, which draws nothing.
            width = (int)(width * m_scale.X);
            height = (int)(height * m_scale.Y);
            if (width <= 0 || height <= 0 || !Begin())
            {
                return;
            }
            Span(x, y, width, height);
            End();
            DebugInfo.Lib2DDrawPrimitiveCount++;
        }

        /// <summary>Outline covering width + 1 by height + 1 pixels, as in J2ME.</summary>
        public void drawRect(int x, int y, int width, int height)
        {
            width = (int)(width * m_scale.X);
            height = (int)(height * m_scale.Y);
            if (width < 0 || height < 0 || !Begin())
            {
                return;
            }
            // The top and bottom rows cover width + 1 pixels. The sides cover only the rows
            // between them, so no corner pixel is drawn twice. Width 0 with height 0 gives a
            // single pixel.
            Span(x, y, width + 1, 1);
            if (height > 0)
            {
                Span(x, y + height, width + 1, 1);
                Span(x, y + 1, 1, height - 1);
                // With width 0, the right column would fall on the left one.
                if (width > 0)
                {
                    Span(x + width, y + 1, 1, height - 1);
                }
            }
            End();
            DebugInfo.Lib2DDrawPrimitiveCount++;
        }

        /// <summary>Line from (x1, y1) to (x2, y2), both ends included.</summary>
        public void drawLine(int x1, int y1, int x2, int y2)
        {
            if (!Begin())
            {
                return;
            }
            // Integer Bresenham stepping, which covers every direction and ends exactly on (x2,
            // y2).
            int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
            int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                Span(x1, y1, 1, 1);
                if (x1 == x2 && y1 == y2)
                {
                    break;
                }
                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x1 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y1 += sy;
                }
            }
            End();
            DebugInfo.Lib2DDrawPrimitiveCount++;
        }

        public void fillTriangle(int x1, int y1, int x2, int y2, int x3, int y3)
        {
            if (!Begin())
            {
                return;
            }
            int minY = Math.Min(y1, Math.Min(y2, y3));
            int maxY = Math.Max(y1, Math.Max(y2, y3));
            for (int y = minY; y <= maxY; y++)
            {
                // Horizontal extent of the triangle on the centre line of row y.
                float yc = y + 0.5f;
                float left = float.MaxValue, right = float.MinValue;
                // Each edge crossing the row's centre line widens [left, right]. For example, the
                // edge (0,0)-(4,4) on row 2 gives x = 4 * 2.5 / 4 = 2.5.
                EdgeSpan(x1, y1, x2, y2, yc, ref left, ref right);
                EdgeSpan(x2, y2, x3, y3, yc, ref left, ref right);
                EdgeSpan(x3, y3, x1, y1, yc, ref left, ref right);
                if (left <= right)
                {
                    int xl = (int)Math.Round(left);
                    int xr = (int)Math.Round(right);
                    // A thin row still gets at least one pixel.
                    Span(xl, y, Math.Max(1, xr - xl), 1);
                }
            }
            End();
            DebugInfo.Lib2DDrawPrimitiveCount++;
        }

        private static void EdgeSpan(int xa, int ya, int xb, int yb, float y, ref float left, ref float right)
        {
            if (ya == yb)
            {
                // A horizontal edge only counts on its own row, since y here is that row's centre.
                if (Math.Abs(y - 0.5f - ya) < 0.01f)
                {
                    left = Math.Min(left, Math.Min(xa, xb));
                    right = Math.Max(right, Math.Max(xa, xb));
                }
                return;
            }
            if (y < Math.Min(ya, yb) || y > Math.Max(ya, yb))
            {
                return;
            }
            float x = xa + (xb - xa) * (y - ya) / (yb - ya);
            left = Math.Min(left, x);
            right = Math.Max(right, x);
        }

        /// <summary>
        /// Arc of the ellipse inscribed in (x, y, width, height), from startAngle, over arcAngle degrees,
        /// counter-clockwise from 3 o'clock.
        /// </summary>
        public void drawArc(int x, int y, int width, int height, int startAngle, int arcAngle)
        {
            if (width < 0 || height < 0 || !Begin())
            {
                return;
            }
            float rx = width / 2f, ry = height / 2f;
            float cx = x + rx, cy = y + ry;
            // Step count grows with the arc length. For example, 20 by 20 over 360 degrees gives
            // 360 * 20 / 90 + 1 = 81 steps, with at least 8.
            int steps = Math.Max(8, (int)(Math.Abs(arcAngle) * (rx + ry) / 90f) + 1);
            // Starting lastX at int.MinValue means the first point never counts as a repeat.
            int firstX = 0, firstY = 0, lastX = int.MinValue, lastY = 0;
            for (int i = 0; i <= steps; i++)
            {
                // Degrees become radians, and the sine is subtracted because screen y grows
                // downward, which keeps the sweep counter-clockwise.
                double a = (startAngle + arcAngle * (double)i / steps) * Math.PI / 180.0;
                // Clamping keeps the outline within width + 1 by height + 1 pixels, matching
                // drawRect.
                int px = Math.Min((int)Math.Round(cx + rx * Math.Cos(a)), x + width);
                int py = Math.Min((int)Math.Round(cy - ry * Math.Sin(a)), y + height);
                // Each pixel once (colours may be translucent): skip repeats and the end of a closed ellipse.
                if ((px != lastX || py != lastY) && (i == 0 || px != firstX || py != firstY))
                {
                    Span(px, py, 1, 1);
                }
                if (i == 0)
                {
                    firstX = px;
                    firstY = py;
                }
                lastX = px;
                lastY = py;
            }
            End();
            DebugInfo.Lib2DDrawPrimitiveCount++;
        }

        /// <summary>Filled pie of the ellipse inscribed in (x, y, width, height); angles as drawArc.</summary>
        public void fillArc(int x, int y, int width, int height, int startAngle, int arcAngle)
        {
            if (width <= 0 || height <= 0 || !Begin())
            {
                return;
            }
            float rx = width / 2f, ry = height / 2f;
            bool full = Math.Abs(arcAngle) >= 360;
            // A negative arcAngle becomes a positive sweep that starts at startAngle + arcAngle.
            double start = arcAngle >= 0 ? startAngle : startAngle + arcAngle;
            double sweep = Math.Abs(arcAngle);
            for (int py = 0; py < height; py++)
            {
                int run = -1;
                // The extra column at px == width is never inside, so it flushes a run that
                // reaches the row's end.
                for (int px = 0; px <= width; px++)
                {
                    bool inside = false;
                    if (px < width)
                    {
                        // Pixel centres are normalised to the unit circle, and y is flipped so
                        // angles run counter-clockwise.
                        double nx = (px + 0.5f - rx) / rx, ny = (ry - py - 0.5f) / ry;
                        if (nx * nx + ny * ny <= 1.0)
                        {
                            double angle = Math.Atan2(ny, nx) * 180.0 / Math.PI; // J2ME: 45 degrees points to the corner
                            // C# % keeps the sign of the dividend, so 360 is added and the
                            // remainder is taken again to land in [0, 360). For example, angle -30
                            // with start 300 gives 30.
                            inside = full || (((angle - start) % 360.0 + 360.0) % 360.0) <= sweep;
                        }
                    }
                    if (inside && run < 0)
                    {
                        run = px;
                    }
                    else if (!inside && run >= 0)
                    {
                        Span(x + run, y + py, px - run, 1);
                        run = -1;
                    }
                }
            }
            End();
            DebugInfo.Lib2DDrawPrimitiveCount++;
        }
        #endregion

        #region Images
        private static void Anchor(ref int x, ref int y, int width, int height, int anchor)
        {
            if ((anchor & GRPH.HCENTER) != 0)
            {
                // HCENTER takes precedence over RIGHT, and VCENTER over BOTTOM. The halving rounds
                // down, so width 5 moves x by 2.
                x -= width >> 1;
            }
            else if ((anchor & GRPH.RIGHT) != 0)
            {
                x -= width;
            }
            if ((anchor & GRPH.VCENTER) != 0)
            {
                y -= height >> 1;
            }
            else if ((anchor & GRPH.BOTTOM) != 0)
            {
                y -= height;
            }
        }

        public void drawImage(Image img, int x, int y, int anchor)
        {
            if (img == null || img.Texture == null)
            {
                return;
            }
            // drawRegion only increments its counter when it actually draws. That count is moved
            // over to images, so one image adds to one counter.
            int regions = DebugInfo.Lib2DDrawRegionCount;
            drawRegion(img, 0, 0, img.getWidth(), img.getHeight(), TRANS_NONE, x, y, anchor, Color.White);
            if (DebugInfo.Lib2DDrawRegionCount != regions)
            {
                DebugInfo.Lib2DDrawRegionCount--;
                DebugInfo.Lib2DDrawImageCount++;
            }
        }

        public void drawRegion(Image src, int x_src, int y_src, int width, int height, int transform, int x_dest, int y_dest, int anchor)
        {
            drawRegion(src, x_src, y_src, width, height, transform, x_dest, y_dest, anchor, Color.White);
        }

        /// <summary>
        /// Draws a region of an image, transformed (Sprite.TRANS_*), with the anchor applied to the
        /// transformed region, tinted by color.
        /// </summary>
        public void drawRegion(Image src, int x_src, int y_src, int width, int height, int transform, int x_dest, int y_dest, int anchor, Color color)
        {
            if (src == null || src.Texture == null || width <= 0 || height <= 0)
            {
                return;
            }
            // Transforms with bit 4 set turn the region by 90 or 270 degrees, so the destination
            // swaps width and height before the anchor is applied.
            bool swap = (transform & 4) != 0;
            float scaledWidth = width * m_scale.X, scaledHeight = height * m_scale.Y;
            int destWidth = (int)(swap ? scaledHeight : scaledWidth);
            int destHeight = (int)(swap ? scaledWidth : scaledHeight);
            Anchor(ref x_dest, ref y_dest, destWidth, destHeight, anchor);

            float rotation = 0;
            SpriteEffects effects = SpriteEffects.None;
            // Any other transform value, TRANS_NONE included, draws without rotation or flip.
            switch (transform)
            {
                case Sprite.TRANS_MIRROR: effects = SpriteEffects.FlipHorizontally; break;
                case Sprite.TRANS_MIRROR_ROT180: effects = SpriteEffects.FlipVertically; break;
                case Sprite.TRANS_ROT180: effects = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically; break;
                case Sprite.TRANS_ROT90: rotation = MathHelper.PiOver2; break;
                case Sprite.TRANS_ROT270: rotation = -MathHelper.PiOver2; break;
                case Sprite.TRANS_MIRROR_ROT90: rotation = MathHelper.PiOver2; effects = SpriteEffects.FlipHorizontally; break;
                case Sprite.TRANS_MIRROR_ROT270: rotation = -MathHelper.PiOver2; effects = SpriteEffects.FlipHorizontally; break;
            }

            // Arguments are checked before Begin, so a skipped draw never switches the render
            // target.
            if (!Begin())
            {
                return;
            }
            // Rotate about the region's centre, placed at the centre of the destination.
            Vector2 origin = new Vector2(width / 2f, height / 2f);
            // SpriteBatch measures origin in source pixels, so it stays unscaled. m_scale is
            // applied about it, before the rotation, so the result fills destWidth by destHeight.
            Vector2 position = new Vector2(x_dest + destWidth / 2f, y_dest + destHeight / 2f);
            m_spriteBatch.Draw(src.Texture, position, new Rectangle(x_src, y_src, width, height), color, rotation, origin, m_scale, effects, 0);
            End();
            DebugInfo.Lib2DDrawRegionCount++;
        }

        /// <summary>Draws width x height pixels of 0xAARRGGBB ints; without processAlpha they are opaque.</summary>
        public void drawRGB(int[] rgbData, int offset, int scanlength, int x, int y, int width, int height, bool processAlpha)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }
            // Rows are packed because scanlength may differ from width. Array.Copy throws if a row
            // runs past the end of rgbData.
            int[] pixels = new int[width * height];
            for (int row = 0; row < height; row++)
            {
                Array.Copy(rgbData, offset + row * scanlength, pixels, row * width, width);
            }
            Image img = Image.createRGBImage(pixels, width, height, processAlpha);
            drawImage(img, x, y, GRPH.LEFT_TOP);
            // The texture exists only for this call. It is disposed after drawImage returns, by
            // which point End has already flushed the batch.
            img.Texture.Dispose();
        }
        #endregion

        #region Called by ASprite
        /// <summary>drawRegion on a bare texture, as ASprite's precomputed frames call it.</summary>
        public void drawRegion(Texture2D src, int x_src, int y_src, int width, int height, int transform, int x_dest, int y_dest, int anchor)
        {
            // The wrapper is made on each call. The texture is not disposed here and stays with
            // the caller.
            Image img = new Image();
            img.SetTexture(src);
            drawRegion(img, x_src, y_src, width, height, transform, x_dest, y_dest, anchor);
        }
        #endregion
    }
}
