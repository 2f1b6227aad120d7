/*
 * Gives sprite code asserts, a nested-event profiler, fixed point shifts and thin wrappers over
 * Image and Graphics. It also has routines that build ARGB int arrays and hand them to
 * Graphics.drawRGB. TransformRGB turns the flip and rotate bits of a sprite flag into a rearranged
 * copy of a pixel block, and DrawRGB, PFX_ProcessSpriteEffects and PFX_ProcessPixelEffect all go
 * through it. Effects are chosen beforehand as bits of one static mask, with a parameter row per
 * effect. PFX_ProcessSpriteEffects reports its output size and alpha through static fields, and
 * DrawRect and DrawGradientRect draw on the static g, which must be set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WP7Lib.Drawing;
using WP7Lib.Lib2D;

namespace WP7Lib
{
    /// <summary>
    /// The RalvaTor members ASprite calls: asserts, fixed point math, images, drawing through
    /// Graphics, and the sprite pixel effects (PFX).
    /// </summary>
    public static partial class RalvaTor
    {
        /// <summary>The game's Graphics (set where WP7CGame.LoadContent makes it).</summary>
        public static Graphics g;

        //-------- Sprite flags as Sprite.TRANS_* transforms (flip first, then rotate 90 clockwise)
        public const int BS_AFLAG_TRANSFORM_NONE = Sprite.TRANS_NONE;
        public const int BS_AFLAG_TRANSFORM_FLIP_X = Sprite.TRANS_MIRROR;
        public const int BS_AFLAG_TRANSFORM_FLIP_Y = Sprite.TRANS_MIRROR_ROT180;
        public const int BS_AFLAG_TRANSFORM_FLIP_X_Y = Sprite.TRANS_ROT180;
        public const int BS_AFLAG_TRANSFORM_ROT_90 = Sprite.TRANS_ROT90;
        public const int BS_AFLAG_TRANSFORM_ROT_90_FLIP_X = Sprite.TRANS_MIRROR_ROT90;
        public const int BS_AFLAG_TRANSFORM_ROT_90_FLIP_Y = Sprite.TRANS_MIRROR_ROT270;
        public const int BS_AFLAG_TRANSFORM_ROT_90_FLIP_X_Y = Sprite.TRANS_ROT270;

        //-------- Debug
        public static void Assert(bool condition, string message)
        {
            // A passing check returns at once. A failing one is always printed, but it throws only
            // when RalvaTorConfig.exitOnFailedAssert is set; otherwise the caller carries on past
            // the failure.
            if (condition)
                return;
            Console.WriteLine("ASSERT: " + message);
            if (RalvaTorConfig.exitOnFailedAssert)
                throw new WP7Lib.Exceptions.AssertException(message);
        }

        public static void Dbg(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Begin pushes a name with its start timestamp and End pops the latest one, so nested
        /// events close innermost first and an outer total includes the inner events' time; totals
        /// are Stopwatch ticks.
        /// </summary>
        private static readonly Stack<KeyValuePair<string, long>> s_profEvents = new Stack<KeyValuePair<string, long>>();
        /// <summary>Total ticks spent in each named event (with RalvaTorConfig.time_prof_enabled).</summary>
        public static readonly Dictionary<string, long> s_profTimes = new Dictionary<string, long>();

        public static void Profiler_BeginNamedEvent(string name)
        {
            if (RalvaTorConfig.time_prof_enabled)
                s_profEvents.Push(new KeyValuePair<string, long>(name, Stopwatch.GetTimestamp()));
        }

        public static void Profiler_EndNamedEvent()
        {
            if (!RalvaTorConfig.time_prof_enabled || s_profEvents.Count == 0)
                return;
            KeyValuePair<string, long> ev = s_profEvents.Pop();
            long total;
            // TryGetValue leaves total at 0 for a name not seen yet, so the first End stores just
            // its elapsed ticks and later ones add to it.
            s_profTimes.TryGetValue(ev.Key, out total);
            s_profTimes[ev.Key] = total + Stopwatch.GetTimestamp() - ev.Value;
        }

        //-------- Fixed point math
        public static int s_math_F_1
        {
            // One in fixed point: with a base of 8 this is 256, so 1.5 is written 384.
            get { return 1 << RalvaTorConfig.math_fixedPointBase; }
        }

        public static int Math_IntToFixedPoint(int value)
        {
            // With base 8, 3 becomes 768; bits shifted past bit 31 are lost, since shifts never
            // raise overflow.
            return value << RalvaTorConfig.math_fixedPointBase;
        }

        public static int Math_FixedPointToInt(int value)
        {
            // The arithmetic shift rounds down, not toward zero: with base 8, -128 (-0.5) gives -1
            // and 383 gives 1.
            return value >> RalvaTorConfig.math_fixedPointBase;
        }

        public static int Math_Abs(int value)
        {
            // int.MinValue has no positive counterpart and, under unchecked arithmetic, comes back
            // unchanged and negative.
            return value < 0 ? -value : value;
        }

        //-------- Screen and images
        public static Graphics GetGraphics(Image img)
        {
            return img.getGraphics();
        }

        public static int GetScreenWidth()
        {
            return GraphicsDevice.PresentationParameters.BackBufferWidth;
        }

        public static int GetScreenHeight()
        {
            return GraphicsDevice.PresentationParameters.BackBufferHeight;
        }

        public static Image CreateImage(int w, int h)
        {
            return Image.createImage(w, h);
        }

        public static Image CreateImage(byte[] data, int offset, int length)
        {
            return Image.createImage(data, offset, length);
        }

        public static Image CreateImage(byte[] data, int offset, int length, int w, int h, GLImageFormat format)
        {
            return Image.createImage<byte>(data, offset, length, w, h, format);
        }

        public static Image CreateRGBImage(int[] rgb, int w, int h, bool alpha)
        {
            return Image.createRGBImage(rgb, w, h, alpha);
        }

        public static void GetRGB(Image img, int[] rgb, int offset, int scanlength, int x, int y, int w, int h)
        {
            img.getRGB(rgb, offset, scanlength, x, y, w, h);
        }

        /// <summary>The colour a 24-bit display shows for <paramref name="color"/> (its RGB part).</summary>
        public static int GetDisplayColor(int color)
        {
            return color & 0x00FFFFFF;
        }

        //-------- Clip
        public static bool IsClipValid(Graphics gr)
        {
            return gr != null && gr.getClipWidth() > 0 && gr.getClipHeight() > 0;
        }

        public static int GetClipX(Graphics gr) { return gr.getClipX(); }
        public static int GetClipY(Graphics gr) { return gr.getClipY(); }
        public static int GetClipWidth(Graphics gr) { return gr.getClipWidth(); }
        public static int GetClipHeight(Graphics gr) { return gr.getClipHeight(); }

        //-------- Drawing
        public static void FillRect(Graphics gr, int x, int y, int w, int h)
        {
            gr.fillRect(x, y, w, h);
        }

        public static void DrawRect(int x, int y, int w, int h)
        {
            g.drawRect(x, y, w, h);
        }

        public static void DrawLine(Graphics gr, int x1, int y1, int x2, int y2)
        {
            gr.drawLine(x1, y1, x2, y2);
        }

        private static int s_alphaRectColor;
        /// <summary>
        /// One scratch array is shared by AlphaRect_Draw and DrawGradientRect. It only grows, and
        /// entries past the current w * h may hold old pixels.
        /// </summary>
        private static int[] s_alphaBuffer;

        private static int[] GetAlphaBuffer(int size)
        {
            if (s_alphaBuffer == null || s_alphaBuffer.Length < size)
                s_alphaBuffer = new int[size];
            return s_alphaBuffer;
        }

        public static void AlphaRect_SetColor(int argb)
        {
            s_alphaRectColor = argb;
        }

        /// <summary>Fills the rectangle with the ARGB colour of AlphaRect_SetColor, blended.</summary>
        public static void AlphaRect_Draw(Graphics gr, int x, int y, int w, int h)
        {
            if (w <= 0 || h <= 0)
                return;
            int[] buf = GetAlphaBuffer(w * h);
            // Every one of the w * h entries is rewritten because the shared buffer may still hold
            // another rectangle's pixels.
            for (int i = w * h - 1; i >= 0; i--)
                buf[i] = s_alphaRectColor;
            gr.drawRGB(buf, 0, w, x, y, w, h, true);
        }

        /// <summary>The outline drawRect would draw (w + 1 by h + 1 pixels), in an ARGB colour.</summary>
        public static void DrawAlphaRect(Graphics gr, int x, int y, int w, int h, int argb)
        {
            AlphaRect_SetColor(argb);
            // The edges match drawRect's size. For w = 3, h = 2, the top row spans x to x + 3 at y
            // and the bottom row the same at y + 2. The side columns cover only y + 1, so corners
            // are not blended twice. With h <= 0 only the top row is drawn, and with w <= 0 the
            // right column would lie on the left one.
            AlphaRect_Draw(gr, x, y, w + 1, 1);
            if (h <= 0)
                return;
            AlphaRect_Draw(gr, x, y + h, w + 1, 1);
            AlphaRect_Draw(gr, x, y + 1, 1, h - 1);
            if (w > 0)
                AlphaRect_Draw(gr, x + w, y + 1, 1, h - 1);
        }

        /// <summary>
        /// Fills the rectangle with a gradient from color1 to color2: dir 4 left to right, 8 right to left,
        /// 16 top to bottom, 32 bottom to top. As for colour modules, an alpha byte of 0 means opaque.
        /// </summary>
        public static void DrawGradientRect(int x, int y, int w, int h, int color1, int color2, int dir)
        {
            if (w <= 0 || h <= 0)
                return;
            // An alpha byte of 0 is taken as opaque, so 0x00FF0000 becomes 0xFFFF0000 and a fully
            // transparent end colour cannot be asked for.
            if ((color1 & unchecked((int)0xFF000000)) == 0) color1 |= unchecked((int)0xFF000000);
            if ((color2 & unchecked((int)0xFF000000)) == 0) color2 |= unchecked((int)0xFF000000);
            // Any dir other than 4 or 8 draws vertically; 8 and 32 only swap the colours so the
            // same ramp runs the other way.
            bool horizontal = dir == 4 || dir == 8;
            if (dir == 8 || dir == 32)
            {
                int swap = color1;
                color1 = color2;
                color2 = swap;
            }
            // steps is the last index along the ramp, so the first pixel gets color1 and the last
            // exactly color2. A ramp one pixel long has steps 0 and takes color1 without dividing
            // by zero.
            int steps = (horizontal ? w : h) - 1;
            int[] buf = GetAlphaBuffer(w * h);
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int k = horizontal ? i : j;
                    // For w = 5 horizontal with red going from 0 to 255, steps is 4 and column 2
                    // gets 255 * 2 / 4 = 127.
                    buf[j * w + i] = steps <= 0 ? color1 : LerpColor(color1, color2, k, steps);
                }
            }
            g.drawRGB(buf, 0, w, x, y, w, h, true);
        }

        /// <summary>
        /// Each of the four bytes, alpha included, is interpolated on its own. Integer division
        /// truncates toward zero, so both rising and falling channels round toward c1.
        /// </summary>
        private static int LerpColor(int c1, int c2, int k, int n)
        {
            int c = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                int a = (c1 >> shift) & 0xFF;
                int b = (c2 >> shift) & 0xFF;
                c |= ((a + (b - a) * k / n) & 0xFF) << shift;
            }
            return c;
        }

        public static void DrawRGB(Graphics gr, int[] rgb, int offset, int scanlength, int x, int y, int w, int h, bool alpha)
        {
            gr.drawRGB(rgb, offset, scanlength, x, y, w, h, alpha);
        }

        public static void DrawRGB(Graphics gr, int[] rgb, int offset, int scanlength, int x, int y, int w, int h, bool alpha, bool multiAlpha, int flags)
        {
            // With none of the low three flag bits set, the pixels are drawn as given, without a
            // transformed copy.
            if ((flags & 7) == 0)
            {
                gr.drawRGB(rgb, offset, scanlength, x, y, w, h, alpha);
                return;
            }
            int tw, th;
            int[] t = TransformRGB(rgb, offset, scanlength, w, h, flags, out tw, out th);
            gr.drawRGB(t, 0, tw, x, y, tw, th, alpha);
        }

        /// <summary>As above; the pixels already carry their alpha, so the palette's transparent index adds nothing.</summary>
        public static void DrawRGB(Graphics gr, int[] rgb, int offset, int scanlength, int x, int y, int w, int h, bool alpha, bool multiAlpha, int flags, int transparentIndex)
        {
            DrawRGB(gr, rgb, offset, scanlength, x, y, w, h, alpha, multiAlpha, flags);
        }

        /// <summary>
        /// w x h source pixels, flipped (flags 1: X, 2: Y) and then turned 90 degrees clockwise (flags 4),
        /// as the sprite module flags ask.
        /// </summary>
        internal static int[] TransformRGB(int[] rgb, int offset, int scanlength, int w, int h, int flags, out int tw, out int th)
        {
            // Each source pixel is first flipped within the w x h block, then turned clockwise to
            // (h - 1 - fy, fx). For w = 3, h = 2 with a turn only, tw = 2 and th = 3, and source
            // (0, 0) lands at (1, 0), the top right. The result is a new packed array each call.
            bool rot = (flags & BS_AFLAG_TRANSFORM_ROT_90) != 0;
            tw = rot ? h : w;
            th = rot ? w : h;
            int[] t = new int[w * h];
            for (int sy = 0; sy < h; sy++)
            {
                for (int sx = 0; sx < w; sx++)
                {
                    int fx = (flags & BS_AFLAG_TRANSFORM_FLIP_X) != 0 ? w - 1 - sx : sx;
                    int fy = (flags & BS_AFLAG_TRANSFORM_FLIP_Y) != 0 ? h - 1 - sy : sy;
                    int dx = rot ? h - 1 - fy : fx;
                    int dy = rot ? fx : fy;
                    t[dy * tw + dx] = rgb[offset + sy * scanlength + sx];
                }
            }
            return t;
        }

        //-------- Sprite pixel effects (PFX); ids as ASprite uses them
        private const int PFX_GRAYSCALE = 7;
        private const int PFX_BLEND = 10;
        private const int PFX_SCALE = 11;
        private const int PFX_STENCIL = 12;
        private const int PFX_MAX = 16;
        private const int PFX_MAX_PARAMS = 4;

        private static int s_PFX_enabled;
        private static readonly int[][] s_PFX_params = NewParams();
        /// <summary>
        /// These hold the output of the last PFX_ProcessSpriteEffects call that returned pixels; a
        /// call returning null leaves them as they were.
        /// </summary>
        public static int s_PFX_sizeX;
        public static int s_PFX_sizeY;
        public static bool s_PFX_hasAlpha;

        private static int[][] NewParams()
        {
            int[][] p = new int[PFX_MAX][];
            for (int i = 0; i < PFX_MAX; i++)
                p[i] = new int[PFX_MAX_PARAMS];
            return p;
        }

        /// <summary>True when the configuration compiles in any sprite effect.</summary>
        public static bool pfx_useSpriteEffects
        {
            get
            {
                return RalvaTorConfig.pfx_useSpriteEffectAdditive || RalvaTorConfig.pfx_useSpriteEffectMultiplicative
                    || RalvaTorConfig.pfx_useSpriteEffectGrayscale || RalvaTorConfig.pfx_useSpriteEffectShine
                    || RalvaTorConfig.pfx_useSpriteEffectBlend || RalvaTorConfig.pfx_useSpriteEffectScale
                    || RalvaTorConfig.pfx_useSpriteEffectStencil || RalvaTorConfig.pfx_useSpriteEffectReflection;
            }
        }

        public static bool PFX_IsEffectEnabled(int effect)
        {
            return (s_PFX_enabled & (1 << effect)) != 0;
        }

        public static void PFX_EnableEffect(int effect)
        {
            s_PFX_enabled |= 1 << effect;
        }

        public static void PFX_DisableEffect(int effect)
        {
            s_PFX_enabled &= ~(1 << effect);
        }

        public static int PFX_GetParam(int effect, int param)
        {
            return s_PFX_params[effect][param];
        }

        public static void PFX_SetParam(int effect, int param, int value)
        {
            s_PFX_params[effect][param] = value;
        }

        /// <summary>The enabled effects that ProcessSpriteEffects applies to sprite pixels.</summary>
        public static int PFX_GetEnabledSpriteEffectsMask()
        {
            // Only grayscale, blend, scale and stencil are applied by PFX_ProcessSpriteEffects;
            // other enabled bits are left out of this mask.
            return s_PFX_enabled & ((1 << PFX_GRAYSCALE) | (1 << PFX_BLEND) | (1 << PFX_SCALE) | (1 << PFX_STENCIL));
        }

        public static int PFX_GetGrayscaleColor(int argb)
        {
            int red = (argb >> 16) & 0xFF, green = (argb >> 8) & 0xFF, blue = argb & 0xFF;
            // The weights add to 256, so after >> 8 white stays 255 and black stays 0. Alpha is
            // kept; only the colour turns grey.
            int luma = (red * 77 + green * 151 + blue * 28) >> 8;
            return (argb & unchecked((int)0xFF000000)) | (luma << 16) | (luma << 8) | luma;
        }

        public static int[] PFX_ProcessSpriteEffects(Graphics gr, Image img, int x, int y, int w, int h, int flags, bool alpha, bool multiAlpha)
        {
            int[] rgb = new int[w * h];
            GetRGB(img, rgb, 0, w, 0, 0, w, h);
            return PFX_ProcessSpriteEffects(gr, rgb, x, y, w, h, flags, alpha, multiAlpha);
        }

        /// <summary>
        /// The w x h pixels with the flags' transform and the enabled effects applied (scale, grayscale,
        /// stencil colour, blend alpha); the result's size and alpha go to s_PFX_sizeX/Y and s_PFX_hasAlpha.
        /// </summary>
        public static int[] PFX_ProcessSpriteEffects(Graphics gr, int[] rgb, int x, int y, int w, int h, int flags, bool alpha, bool multiAlpha)
        {
            if (rgb == null || w <= 0 || h <= 0)
                return null;
            int tw, th;
            // The flags' transform comes first, so scaling and colour effects work on the turned
            // tw x th block.
            int[] t = TransformRGB(rgb, 0, w, w, h, flags, out tw, out th);
            if (PFX_IsEffectEnabled(PFX_SCALE))
            {
                // Parameter 1 of the scale effect is a percentage, sampled nearest-neighbour. For
                // example, 40 x 20 at 150 gives 60 x 30, and destination column 59 reads source
                // column 59 * 40 / 60 = 39. A scale that leaves no whole pixel returns null.
                int scale = PFX_GetParam(PFX_SCALE, 1);
                int sw = tw * scale / 100, sh = th * scale / 100;
                if (sw <= 0 || sh <= 0)
                    return null;
                int[] s = new int[sw * sh];
                for (int j = 0; j < sh; j++)
                    for (int i = 0; i < sw; i++)
                        s[j * sw + i] = t[(j * th / sh) * tw + i * tw / sw];
                t = s;
                tw = sw;
                th = sh;
            }
            bool gray = PFX_IsEffectEnabled(PFX_GRAYSCALE);
            bool stencil = PFX_IsEffectEnabled(PFX_STENCIL);
            bool blend = PFX_IsEffectEnabled(PFX_BLEND);
            int blendAlpha = PFX_GetParam(PFX_BLEND, 1);
            // Only the RGB of the stencil colour is used, so a stencilled pixel keeps its own
            // alpha and shape.
            int stencilColor = PFX_GetParam(PFX_STENCIL, 0) & 0x00FFFFFF;
            for (int i = 0; i < t.Length; i++)
            {
                int c = t[i];
                if (!alpha)
                    c |= unchecked((int)0xFF000000);
                // Stencil replaces the colour after grayscale, so with both enabled grayscale
                // shows nothing. Blend runs last and touches only alpha.
                if (gray)
                    c = PFX_GetGrayscaleColor(c);
                if (stencil)
                    c = (c & unchecked((int)0xFF000000)) | stencilColor;
                if (blend)
                    c = (c & 0x00FFFFFF) | ((((c >> 24) & 0xFF) * blendAlpha / 255) << 24);
                t[i] = c;
            }
            s_PFX_sizeX = tw;
            s_PFX_sizeY = th;
            s_PFX_hasAlpha = alpha || blend;
            return t;
        }

        /// <summary>
        /// Source pixels (transformed by flag) put on the w x h destination pixels of buffer: added,
        /// multiplied, or alpha blended; keepSourceAlpha keeps the source's alpha, else the result is opaque.
        /// </summary>
        public static int[] PFX_ProcessPixelEffect(Graphics gr, int[] source, int[] buffer, int x, int y, int w, int h, int flag, bool additive, bool multiplicative, bool keepSourceAlpha)
        {
            int tw, th;
            bool rot = (flag & BS_AFLAG_TRANSFORM_ROT_90) != 0;
            // With a turn, source is read as an h-wide, w-tall block so that, once turned, it
            // matches the w x h buffer pixel for pixel.
            int[] s = TransformRGB(source, 0, rot ? h : w, rot ? h : w, rot ? w : h, flag, out tw, out th);
            int[] result = new int[w * h];
            for (int i = 0; i < result.Length; i++)
            {
                int sc = s[i], dc = buffer[i];
                // Source alpha weights every mode. With destination 200, source 100 and source
                // alpha 255: additive gives 255 (capped), multiplicative gives 200 * 100 / 255 =
                // 78, and blend gives 100. At source alpha 0 all three leave 200, and if both
                // flags are true, additive wins.
                int sa = (sc >> 24) & 0xFF;
                int c = 0;
                for (int shift = 0; shift < 24; shift += 8)
                {
                    int a = (sc >> shift) & 0xFF, b = (dc >> shift) & 0xFF, v;
                    if (additive)
                        v = Math.Min(255, b + a * sa / 255);
                    else if (multiplicative)
                        v = b - (b - b * a / 255) * sa / 255;
                    else
                        v = b + (a - b) * sa / 255;
                    c |= v << shift;
                }
                // The destination's alpha is never read: the result is either opaque or carries
                // the source alpha.
                result[i] = c | (keepSourceAlpha ? sc & unchecked((int)0xFF000000) : unchecked((int)0xFF000000));
            }
            return result;
        }

        /// <summary>
        /// Fades the pixels' alpha from alphaStart to alphaEnd (0-255) along direction (0 top to bottom,
        /// 1 bottom to top, 2 left to right, 3 right to left) over the first (100 + percent)% when percent
        /// is 0 or less (percent% otherwise); pixels past that become transparent.
        /// </summary>
        public static void PFX_ApplyAlphaGradient(int[] rgb, int w, int h, int direction, int alphaStart, int alphaEnd, int percent, int offset)
        {
            // Directions 0 and 1 run along rows and any other value along columns; only 1 and 3
            // are reversed.
            bool vertical = direction < 2;
            int len = vertical ? h : w;
            // A percent of 0 or less counts back from 100: -20 fades over 80% of the length, and 0
            // over all of it.
            int filled = len * (percent <= 0 ? 100 + percent : percent) / 100;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int k = vertical ? j : i;
                    if (direction == 1 || direction == 3)
                        k = len - 1 - k;
                    // For h = 10, direction 0, percent 50 and alpha 255 to 0, filled is 5: rows 0
                    // to 4 get 255, 192, 128, 64, 0 and rows 5 to 9 get 0. Above 100 percent,
                    // filled exceeds the length and alphaEnd is never reached. A filled of 1 or
                    // less uses alphaStart without dividing by zero.
                    int a = k >= filled ? 0 : (filled <= 1 ? alphaStart : alphaStart + (alphaEnd - alphaStart) * k / (filled - 1));
                    int p = offset + j * w + i;
                    // The new alpha multiplies the pixel's own: an opaque pixel at 128 ends at
                    // 128, and a pixel at 128 ends at 64.
                    rgb[p] = (rgb[p] & 0x00FFFFFF) | ((((rgb[p] >> 24) & 0xFF) * a / 255) << 24);
                }
            }
        }
    }
}
