/*
 * Flips and rotates int and short pixel arrays, builds per-frame palette index tables, and draws
 * frames in software: scaled by a percentage, or stretched into a quadrilateral with vertical
 * sides. Both drawing paths fill the pixel buffer returned by GetPixelBuffer_int(null) and then
 * hand it to RalvaTor.DrawRGB. Each frame is read from _frame_data when its index table exists,
 * and from GetFrameRGB otherwise. DrawYPerspective builds the table itself before reading it. The
 * rest of the code manages a list of tint colours, measures frame bounds through PaintFrame with
 * the static _operation switch, frees module data and exposes raw data arrays.
 */
using System;
using System.Collections.Generic;
using WP7Lib.Util;

using Vector = Microsoft.Xna.Framework.Vector2;
using Microsoft.Xna.Framework;

namespace WP7Lib.Lib2D
{
	public partial class ASprite
	{
        /// <summary>
        /// Returns a flipped or rotated copy of image_data chosen by the low three bits of flags;
        /// zero returns the same array. For cases 1 to 3 the source is sizeX wide and sizeY tall.
        /// For cases 4 to 7 the source is sizeY wide and sizeX tall, and the output is sizeX wide
        /// and sizeY tall. Example source [a b c; d e f] with sizeX=2, sizeY=3: case 4 gives [d a;
        /// e b; f c], case 5 [f c; e b; d a], case 6 [a d; b e; c f], and case 7 [c f; b e; a d].
        /// </summary>
        private static int[] TransformRGB(int[] image_data, int sizeX, int sizeY, int flags)
        {
            if ((flags & 7) == 0)
            {
                return image_data;
            }
            // The output comes from GetPixelBuffer_int, which can return a shared buffer, so the
            // result may be overwritten by the next transform or draw.
            int[] output = ASprite.GetPixelBuffer_int(image_data, sizeX, sizeY);
            int dst = 0;
            int src = 0;
            switch (flags & 7)
            {
                // Mirrors each row. Reading starts at the last source row and writing runs
                // backwards from the end, so [a b; c d] becomes [b a; d c].
                case 1:
                    dst = sizeX * sizeY;
                    src = sizeX * (sizeY - 1);
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        for (int j = sizeX; (j = j - 1) >= 0;)
                        {
                            output[dst = dst - 1] = image_data[src++];
                        }
                        // After one row, src has moved sizeX past that row's start, so subtracting
                        // 2*sizeX lands it on the start of the row above.
                        src -= sizeX << 1;
                    }
                    break;
                // Mirrors vertically by copying whole rows with Array.Copy: source row 0 goes to
                // the last output row and then upwards, so [a b; c d] becomes [c d; a b].
                case 2:
                    dst = (sizeY - 1) * sizeX;
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        System.Array.Copy(image_data, src, output, dst, sizeX);
                        dst -= sizeX;
                        src += sizeX;
                    }
                    break;
                // Reverses the whole array, which is both flips together: [a b; c d] becomes [d c;
                // b a].
                case 3:
                    for (src = sizeX * sizeY - 1; src >= 0;)
                    {
                        output[dst++] = image_data[src--];
                    }
                    break;
                // Source stride is sizeY. Each outer pass walks one source column top to bottom
                // and writes one output row right to left, starting with the last output row,
                // which gives a clockwise quarter turn.
                case 4:
                    dst = sizeX * sizeY;
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        src = i;
                        int j = sizeX;
                        while ((j = j - 1) >= 0)
                        {
                            output[dst = dst - 1] = image_data[src];
                            src += sizeY;
                        }
                    }
                    break;
                // Same walk as case 4, but starting from source column 0, so the output is case 4
                // turned upside down.
                case 5:
                    dst = sizeX * sizeY;
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        src = sizeY - 1 - i;
                        int j = sizeX;
                        while ((j = j - 1) >= 0)
                        {
                            output[dst = dst - 1] = image_data[src];
                            src += sizeY;
                        }
                    }
                    break;
                // Starts at the last source element and steps up a column by subtracting sizeY,
                // while writing backwards. Each source column becomes an output row in the same
                // order, which is a transpose.
                case 6:
                    {
                        dst = sizeX * sizeY;
                        int srcStart = dst - 1;
                        for (int i = sizeY; (i = i - 1) >= 0;)
                        {
                            src = srcStart--;
                            int j = sizeX;
                            while ((j = j - 1) >= 0)
                            {
                                output[dst = dst - 1] = image_data[src];
                                src -= sizeY;
                            }
                        }
                        break;
                    }
                // Starts at the first element of the last source row and walks each column
                // upwards, which gives a counter-clockwise quarter turn.
                case 7:
                    {
                        dst = sizeX * sizeY;
                        int srcStart = dst - sizeY;
                        for (int i = sizeY; (i = i - 1) >= 0;)
                        {
                            src = srcStart++;
                            int j = sizeX;
                            while ((j = j - 1) >= 0)
                            {
                                output[dst = dst - 1] = image_data[src];
                                src -= sizeY;
                            }
                        }
                        break;
                    }
            }
            return output;
        }

        /// <summary>
        /// Chooses the destination array for TransformRGB. With sprite_useDynamicTransformBuffer
        /// set, it uses the shared buffer from GetPixelBuffer_int(null). If that shared buffer is
        /// the input array itself, a fresh w*h array is allocated so the transform never reads and
        /// writes the same storage. Otherwise the choice is left to the one-argument overload.
        /// </summary>
        private static int[] GetPixelBuffer_int(int[] buffer, int w, int h)
        {
            int[] result = null;
            if (RalvaTorConfig.sprite_useDynamicTransformBuffer)
            {
                result = ASprite.GetPixelBuffer_int(null);
                if (result == buffer)
                {
                    result = new int[w * h];
                }
            }
            else
            {
                result = ASprite.GetPixelBuffer_int(buffer);
            }
            return result;
        }

        /// <summary>
        /// Short-pixel twin of the int TransformRGB, with the same seven cases and the same source
        /// and output layouts. It takes its destination from GetPixelBuffer_short, so the same
        /// sharing rules apply.
        /// </summary>
        private static short[] TransformRGB(short[] image_data, int sizeX, int sizeY, int flags)
        {
            if ((flags & 7) == 0)
            {
                return image_data;
            }
            short[] output = ASprite.GetPixelBuffer_short(image_data, sizeX, sizeY);
            int dst = 0;
            int src = 0;
            switch (flags & 7)
            {
                case 1:
                    dst = sizeX * sizeY;
                    src = sizeX * (sizeY - 1);
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        for (int j = sizeX; (j = j - 1) >= 0;)
                        {
                            output[dst = dst - 1] = image_data[src++];
                        }
                        src -= sizeX << 1;
                    }
                    break;
                case 2:
                    dst = (sizeY - 1) * sizeX;
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        System.Array.Copy(image_data, src, output, dst, sizeX);
                        dst -= sizeX;
                        src += sizeX;
                    }
                    break;
                case 3:
                    for (src = sizeX * sizeY - 1; src >= 0;)
                    {
                        output[dst++] = image_data[src--];
                    }
                    break;
                case 4:
                    dst = sizeX * sizeY;
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        src = i;
                        int j = sizeX;
                        while ((j = j - 1) >= 0)
                        {
                            output[dst = dst - 1] = image_data[src];
                            src += sizeY;
                        }
                    }
                    break;
                case 5:
                    dst = sizeX * sizeY;
                    for (int i = sizeY; (i = i - 1) >= 0;)
                    {
                        src = sizeY - 1 - i;
                        int j = sizeX;
                        while ((j = j - 1) >= 0)
                        {
                            output[dst = dst - 1] = image_data[src];
                            src += sizeY;
                        }
                    }
                    break;
                case 6:
                    {
                        dst = sizeX * sizeY;
                        int srcStart = dst - 1;
                        for (int i = sizeY; (i = i - 1) >= 0;)
                        {
                            src = srcStart--;
                            int j = sizeX;
                            while ((j = j - 1) >= 0)
                            {
                                output[dst = dst - 1] = image_data[src];
                                src -= sizeY;
                            }
                        }
                        break;
                    }
                case 7:
                    {
                        dst = sizeX * sizeY;
                        int srcStart = dst - sizeY;
                        for (int i = sizeY; (i = i - 1) >= 0;)
                        {
                            src = srcStart++;
                            int j = sizeX;
                            while ((j = j - 1) >= 0)
                            {
                                output[dst = dst - 1] = image_data[src];
                                src -= sizeY;
                            }
                        }
                        break;
                    }
            }
            return output;
        }

        /// <summary>
        /// Same selection as GetPixelBuffer_int, for short pixels: shared buffer when dynamic
        /// transform buffers are on, or a new w*h array if the shared one is the input.
        /// </summary>
        private static short[] GetPixelBuffer_short(short[] buffer, int w, int h)
        {
            short[] result = null;
            if (RalvaTorConfig.sprite_useDynamicTransformBuffer)
            {
                result = ASprite.GetPixelBuffer_short(null);
                if (result == buffer)
                {
                    result = new short[w * h];
                }
            }
            else
            {
                result = ASprite.GetPixelBuffer_short(buffer);
            }
            return result;
        }

        /// <summary>
        /// Builds the index table for one frame by passing it as both the start and end of the
        /// range.
        /// </summary>
        private void BuildFrameIndexTable(int frame)
        {
            this.BuildFrameIndexTable(frame, frame);
        }

        /// <summary>
        /// Turns frames startFrame..endFrame (endFrame -1 means up to the last frame) into byte
        /// arrays of palette indices stored in _frame_data. The indices refer to an extra palette:
        /// the last palette if one already exists, else a newly allocated one.
        /// </summary>
        private void BuildFrameIndexTable(int startFrame, int endFrame)
        {
            int pal = this.IsExtraPaletteExist() ? (this._palettes - 1) : this.AllocateExtraIndexPalette();
            this._isExtraPaletteExist = true;
            // The RGB cache is switched on only while the byte frames are built and switched off
            // again at the end, so this call leaves it off.
            this.SetUseCacheRGB(true);

            // The outer array is created once, with one slot per frame. Later calls only fill
            // slots, so tables built earlier are kept.
            if (_frame_data == null)
            {
                _frame_data = new byte[GetFrameCount()][];
            }

            // Records which entry of palette 0 is transparent before the byte frames are built.
            this.InitPalTransparentIndex(0);
            this.BuildByteCacheFrames(pal, startFrame, endFrame);
            int lastFrame = ((endFrame == -1) ? (this.GetFrameCount() - 1) : endFrame);
            for (int i = startFrame; i <= lastFrame; i++)
            {
                _frame_data[i] = this.BuildByteFrameRGB(i, pal, null, true);
            }
            this.SetUseCacheRGB(false);
        }

        /// <summary>
        /// Returns the raw index table for a frame. It fails if no table has been allocated, and
        /// returns null for a frame that was never built.
        /// </summary>
        private byte[] GetFrameIndexTable(int frame)
        {
            return _frame_data[frame];
        }

        /// <summary>
        /// True as soon as any frame's table exists. Use the frame overload to check a specific
        /// frame.
        /// </summary>
        private bool IsFrameIndexTableBuild()
        {
            return _frame_data != null;
        }

        private bool IsFrameIndexTableBuild(int frame)
        {
            return _frame_data != null && _frame_data[frame] != null;
        }

        /// <summary>
        /// Draws with flip moving and frame offsets both enabled.
        /// </summary>
        private void PaintFrameScaledA6(Graphics g, int frame, int x, int y, int flags, int zoomW, int zoomH)
        {
            this.PaintFrameScaledA6(g, frame, x, y, flags, zoomW, zoomH, false, false);
        }

        /// <summary>
        /// Draws a frame scaled by zoomW and zoomH percent. Pixels are written into the shared
        /// pixel buffer, one packed line of lineWidth pixels per visible row, and then passed to
        /// DrawRGB. Flags bit 1 mirrors horizontally and bit 2 vertically. Clipping is done against
        /// 0 and the clip width and height of g.
        /// </summary>
        private void PaintFrameScaledA6(Graphics g, int frame, int x, int y, int flags, int zoomW, int zoomH, bool disableFlipMoving, bool skipFrameOffset)
        {
            int currentPalette = this.GetCurrentPalette();
            int[] buffer = ASprite.GetPixelBuffer_int(null);
            int[] palette = null;
            byte[] indexData = null;
            int[] rgbData = null;
            // Palette indices are used when the frame has an index table; otherwise the cached RGB
            // frame is read directly.
            bool hasIndexTable = _frame_data != null && _frame_data[frame] != null;
            palette = this._pal_int[currentPalette];

            if (hasIndexTable)
            {
                indexData = _frame_data[frame];
            }
            else
            {
                rgbData = this.GetFrameRGB(frame);
            }

            int frameWidth = this.GetFrameWidth(frame);
            int frameHeight = this.GetFrameHeight(frame);
            int frameMinX = this.GetFrameMinX(frame);
            int frameMinY = this.GetFrameMinY(frame);
            int clipLeft = 0;
            int clipTop = 0;
            int clipRight = 0;
            int clipBottom = 0;
            // Frame bounds are scaled by integer division. Example: frameMinX=-10, frameWidth=40,
            // zoomW=150 gives minX=-15, maxX=45 and width=60.
            int minX = frameMinX * zoomW / 100;
            int minY = frameMinY * zoomH / 100;
            int maxX = (frameWidth + frameMinX) * zoomW / 100;
            int maxY = (frameHeight + frameMinY) * zoomH / 100;
            int width = maxX - minX;
            int height = maxY - minY;
            // Width and height are taken before this, so skipping the offset moves the image
            // without changing its size.
            if (skipFrameOffset)
            {
                minX = 0;
                minY = 0;
            }
            if (width == 0) return;
            if (height == 0) return;
            int startX = 0;
            int startY = 0;
            int curX = 0;
            int curY = 0;
            int stepX = 0;
            int stepY = 0;
            int endX = 0;
            int endY = 0;
            int clipWidth = g.getClipWidth();
            int clipHeight = g.getClipHeight();
            // Unflipped: the image covers x+minX to x+maxX. The parts beyond the clip width and
            // left of 0 are counted as clipRight and clipLeft, and output columns run forward from
            // clipLeft.
            if ((flags & 1) == 0)
            {
                if (x + maxX > clipWidth)
                {
                    clipRight = x + maxX - clipWidth;
                }
                if (x + minX < 0)
                {
                    clipLeft = -(x + minX);
                    x += clipLeft;
                }
                startX = clipLeft;
                endX = width - clipRight;
                stepX = 1;
                x += minX;
            }
            else
            {
                // Flipped with disableFlipMoving: the image is placed at x+minX like an unflipped
                // one, and no horizontal clipping is computed.
                if (disableFlipMoving)
                {
                    x += minX;
                }
                else
                {
                    // Flipped: the image covers x-maxX to x-minX, so the roles of the two edges
                    // swap when the clipped amounts are measured.
                    if (x - minX > clipWidth)
                    {
                        clipLeft = x - minX - clipWidth;
                    }
                    if (x - maxX < 0)
                    {
                        clipRight = -(x - maxX);
                        x += clipRight;
                    }
                    x -= maxX;
                }
                // Columns are walked backwards, from the last unclipped one down to clipLeft. The
                // loop stops when col reaches endX, which is one past the final column.
                startX = width - 1 - clipRight;
                endX = clipLeft - 1;
                stepX = -1;
            }
            // Vertical placement mirrors the horizontal logic, with bit 2 of flags selecting the
            // flipped branch.
            if ((flags & 2) == 0)
            {
                if (y + maxY > clipHeight)
                {
                    clipBottom = y + maxY - clipHeight;
                }
                if (y + minY < 0)
                {
                    clipTop = -(y + minY);
                    y += clipTop;
                }
                startY = clipTop;
                endY = height - clipBottom;
                stepY = 1;
                y += minY;
            }
            else
            {
                if (disableFlipMoving)
                {
                    y += minY;
                }
                else
                {
                    if (y - minY > clipHeight)
                    {
                        clipTop = y - minY - clipHeight;
                    }
                    if (y - maxY < 0)
                    {
                        clipBottom = -(y - maxY);
                        y += clipBottom;
                    }
                    y -= maxY;
                }
                startY = height - 1 - clipBottom;
                endY = clipTop - 1;
                stepY = -1;
            }
            // The visible area must be strictly smaller than the shared buffer; otherwise nothing
            // is drawn.
            if ((width - clipLeft - clipRight) * (height - clipTop - clipBottom) >= buffer.Length)
            {
                return;
            }
            // Nothing is drawn when clipping has removed the whole width or height.
            if (width - clipLeft - clipRight <= 0 || height - clipTop - clipBottom <= 0)
            {
                return;
            }
            curX = startX;
            curY = startY;
            // Source step per output pixel, as the fixed-point reciprocal of the zoom. Taking
            // s_math_F_1 as one source pixel, zoomW=200 gives half a pixel per output pixel, so
            // each source column appears twice.
            int srcStepX = RalvaTor.s_math_F_1 * RalvaTor.s_math_F_1 / (RalvaTor.Math_IntToFixedPoint(zoomW) / 100);
            int srcStepY = RalvaTor.s_math_F_1 * RalvaTor.s_math_F_1 / (RalvaTor.Math_IntToFixedPoint(zoomH) / 100);
            int srcStartX;
            if (stepX > 0)
            {
                srcStartX = curX * srcStepX;
            }
            else
            {
                // When flipped, sampling starts at the last source column, moves back over the
                // columns clipped on the right, and adds s_math_F_1-1 so the position sits at the
                // far edge of that pixel.
                srcStartX = RalvaTor.Math_IntToFixedPoint(frameWidth - 1) - clipRight * srcStepX + RalvaTor.s_math_F_1 - 1;
            }
            int srcY;
            if (stepY > 0)
            {
                srcY = curY * srcStepY;
            }
            else
            {
                srcY = RalvaTor.Math_IntToFixedPoint(frameHeight - 1) - clipBottom * srcStepY + RalvaTor.s_math_F_1 - 1;
            }
            // Giving the steps the walk direction lets the inner loops always add them.
            srcStepX *= stepX;
            srcStepY *= stepY;
            int dst = 0;
            int lineWidth = width - clipLeft - clipRight;
            int skippedRows = 0;
            // One output row per pass. dst is reset to the row start plus lineWidth after each
            // pass, so buffer rows stay lineWidth apart however many pixels were written.
            while (curY != endY)
            {
                // Source row for this output row, taken from the integer part of the fixed-point
                // srcY.
                int row = RalvaTor.Math_FixedPointToInt(srcY);
                if (hasIndexTable)
                {
                    int srcX = srcStartX;
                    int rowOffset = row * frameWidth;
                    int lineStart = dst;
                    // Only source rows inside the frame are sampled. Rows at or past frameHeight
                    // are counted so the drawn height can be reduced by that number.
                    if (row >= 0 && row < frameHeight)
                    {
                        int col = curX;
                        while (col != endX)
                        {
                            int column = srcX >> RalvaTorConfig.math_fixedPointBase;
                            if (indexData[column + rowOffset] != -1)
                            {
                                // The byte is masked to 0..255 before it selects a palette colour.
                                buffer[dst] = palette[indexData[column + rowOffset] & 255];
                            }
                            dst++;
                            srcX += srcStepX;
                            col += stepX;
                        }
                    }
                    else if (row >= 0)
                    {
                        skippedRows++;
                    }
                    dst = lineStart;
                    dst += lineWidth;
                }
                else
                {
                    int srcX = srcStartX;
                    int rowOffset = row * frameWidth;
                    int lineStart = dst;
                    if (row >= 0 && row < frameHeight)
                    {
                        int col = curX;
                        while (col != endX)
                        {
                            int column = srcX >> RalvaTorConfig.math_fixedPointBase;
                            buffer[dst] = rgbData[column + rowOffset];
                            dst++;
                            srcX += srcStepX;
                            col += stepX;
                        }
                    }
                    else if (row >= 0)
                    {
                        skippedRows++;
                    }
                    dst = lineStart;
                    dst += lineWidth;
                }
                srcY += srcStepY;
                curY += stepY;
            }
            // Draws the packed block at the adjusted x and y, with lineWidth as both scan length
            // and width, and the height reduced by skippedRows.
            RalvaTor.DrawRGB(g, buffer, 0, width - clipLeft - clipRight, x, y, width - clipLeft - clipRight, height - clipTop - clipBottom - skippedRows, true);
        }

        /// <summary>
        /// Drops the references to the module, frame-module and frame layout arrays so they can be
        /// garbage-collected. _warpTextInfo is static, so clearing it affects every ASprite.
        /// </summary>
        private void FreeModuleData()
        {
            this._modules_x_byte = null;
            this._modules_y_byte = null;
            this._modules_x_short = null;
            this._modules_y_short = null;
            this._modules_w_scaled = null;
            this._modules_h_scaled = null;
            this._modules_w_short = null;
            this._modules_h_short = null;
            this._modules_w_byte = null;
            this._modules_h_byte = null;
            this._modules_extra_info = null;

            this._modules_extra_pointer = null;
            this._frames_nfm_byte = null;
            this._frames_nfm_short = null;
            this._frames_fm_start = null;
            this._frame_image_intAAA = null;
            this._fmodules_id_byte = null;
            this._fmodules_id_short = null;
            this._fmodules_flags = null;
            this._fmodules_ox_byte = null;
            this._fmodules_oy_byte = null;
            this._fmodules_ox_short = null;
            this._fmodules_oy_short = null;
            this._modules_data = null;
            this._modules_data_array = null;
            this._modules_data_off_int = null;
            this._modules_data_off_short = null;
            this._module_types = null;
            this._module_colors_int = null;
            this._module_colors_byte = null;
            ASprite._warpTextInfo = null;
        }

        /// <summary>
        /// Draws a frame stretched between a left edge at x1 running from y1 to y4 and a right edge
        /// at x2 running from y2 to y3. Each screen column samples one source column, scaled
        /// vertically between the top and bottom edges interpolated for that column. The result is
        /// built column by column in the shared pixel buffer, with a row stride of the clipped
        /// width.
        /// </summary>
        public void DrawYPerspective(Graphics g, int frame, int x1, int x2, int y1, int y2, int y3, int y4, int flags)
        {
            // Rejects an empty width and edges whose bottom lies above their top.
            if (x2 <= x1 || y4 < y1 || y3 < y2)
            {
                return;
            }
            int clipX = 0;
            int clipY = 0;
            int screenWidth = RalvaTorConfig.screenWidth;
            int screenHeight = RalvaTorConfig.screenHeight;
            if (x2 <= clipX || x1 >= screenWidth)
            {
                return;
            }
            int currentPalette = this.GetCurrentPalette();
            
            int frameWidth = this.GetFrameWidth(frame);
            int frameHeight = this.GetFrameHeight(frame);
            int width = x2 - x1;
            int fullWidth = width;
            int fixedFrameWidth = RalvaTor.Math_IntToFixedPoint(frameWidth);
            // Source columns advanced per screen column, in fixed point. A 50-pixel frame drawn
            // over 100 columns steps half a source column each time.
            int srcStep = fixedFrameWidth / fullWidth;
            int srcX = 0;
            // Horizontal flip: start on the last source column and walk backwards.
            if ((flags & 1) != 0)
            {
                srcX = fixedFrameWidth - srcStep;
                srcStep = -srcStep;
            }
            // Per-column change of the top and bottom edges. Example: x1=0, x2=100, y1=0, y2=20,
            // y3=80, y4=100 gives a topStep of 0.2 and a bottomStep of -0.2 in fixed point.
            int topStep = RalvaTor.Math_IntToFixedPoint(y2 - y1) / fullWidth;
            int bottomStep = RalvaTor.Math_IntToFixedPoint(y3 - y4) / fullWidth;
            int columnsPerRow = 0;
            // Columns needed for the top edge to move one row (fixed(fullWidth)/|y2-y1|, so 5 in
            // the example above). It stays 0 for a flat top edge, so the row-based cuts below
            // remove nothing in that case.
            if (y2 != y1)
            {
                columnsPerRow = RalvaTor.Math_IntToFixedPoint(fullWidth) / RalvaTor.Math_Abs(y2 - y1);
            }
            int topY = RalvaTor.Math_IntToFixedPoint(y1);
            int bottomY = RalvaTor.Math_IntToFixedPoint(y4);
            // Columns left of 0 are cut off. The source position and both edge positions are
            // advanced by the same number of columns, and the function returns if the source
            // column falls outside the frame.
            if (x1 < clipX)
            {
                int cut = clipX - x1;
                width -= cut;
                srcX += srcStep * cut;
                if (srcX < 0 || srcX >= fixedFrameWidth)
                {
                    return;
                }
                topY += topStep * cut;
                bottomY += bottomStep * cut;
                y1 = RalvaTor.Math_FixedPointToInt(topY);
                y4 = RalvaTor.Math_FixedPointToInt(bottomY);
                x1 = clipX;
            }
            int srcColumn = RalvaTor.Math_FixedPointToInt(srcX);
            if (srcColumn < 0 || srcColumn >= frameWidth || width <= 0)
            {
                return;
            }
            // Columns past the screen width are cut off the right end, and y2 and y3 are pulled
            // back to their values at the new right edge.
            if (x2 > screenWidth)
            {
                int cut = x2 - screenWidth;
                width -= cut;
                y2 = RalvaTor.Math_FixedPointToInt(RalvaTor.Math_IntToFixedPoint(y2) - topStep * cut);
                y3 = RalvaTor.Math_FixedPointToInt(RalvaTor.Math_IntToFixedPoint(y3) - bottomStep * cut);
                x2 = screenWidth;
            }
            // When the top-left corner starts at or below the bottom of the screen, the columns
            // whose top edge is still off-screen are skipped. Their count is rows*columnsPerRow,
            // converted from fixed point.
            if (y1 >= screenHeight)
            {
                int rows = y1 - screenHeight + 1;
                int cut = RalvaTor.Math_FixedPointToInt(rows * columnsPerRow);
                width -= cut;
                x1 += cut;
                srcX += srcStep * cut;
                if (srcX < 0 || srcX >= fixedFrameWidth)
                {
                    return;
                }
                bottomY += bottomStep * cut;
                y4 = RalvaTor.Math_FixedPointToInt(bottomY);
                y1 = screenHeight - 1;
                topY = RalvaTor.Math_IntToFixedPoint(y1);
            }
            // Likewise, columns at the right where the top edge is below the screen are trimmed.
            if (y2 >= screenHeight)
            {
                int rows = y2 - screenHeight + 1;
                int cut = RalvaTor.Math_FixedPointToInt(rows * columnsPerRow);
                width -= cut;
                x2 = x1 + width;
                y3 = RalvaTor.Math_FixedPointToInt(RalvaTor.Math_IntToFixedPoint(y3) - bottomStep * cut);
                y2 = screenHeight - 1;
            }
            if (width <= 0)
            {
                return;
            }
            // The drawn block spans from the highest top corner to the lowest bottom corner,
            // clamped to 0 and to the screen height.
            int minY = System.Math.Min(y1, y2);
            if (minY < clipY)
            {
                minY = clipY;
            }
            int maxY = System.Math.Max(y3, y4);
            if (maxY > screenHeight)
            {
                maxY = screenHeight;
            }
            int height = maxY - minY;
            if (height <= 0)
            {
                return;
            }
            int[] buffer = ASprite.GetPixelBuffer_int(null);
            // The check uses fullWidth, which is at least the clipped width used as the stride, so
            // passing it also covers the rows actually written.
            if (fullWidth * height > buffer.Length)
            {
                System.Console.WriteLine(string.Concat(new object[]
			    {
				    "DrawYPerspective: Temp buffer is not large enough to hold result! Exiting!! Size needed ",
				    fullWidth * height,
				    " while size is ",
				    buffer.Length
			    }));
                return;
            }
            // The index table for this frame is built on first use and reused by later calls.
            if (!IsFrameIndexTableBuild(frame))
            {
                BuildFrameIndexTable(frame);
            }
            int[] palette = null;
            byte[] indexData = null;
            int[] rgbData = null;
            bool hasIndexTable = _frame_data != null && _frame_data[frame] != null;
            palette = this._pal_int[currentPalette];
            if (hasIndexTable)
            {
                indexData = _frame_data[frame];
            }
            else
            {
                rgbData = this.GetFrameRGB(frame);
            }
            int top = RalvaTor.Math_FixedPointToInt(topY);
            int bottom = RalvaTor.Math_FixedPointToInt(bottomY);
            Array.Clear(buffer, 0, width * height);     // columns wholly above or below the visible rows stay clear
            if (hasIndexTable)
            {
                // The index-table path. It computes each column's pixels from the current
                // fixed-point edges and source column, then advances all three at the end of the
                // pass.
                for (int i = x1; i < x2; i++)
                {
                    // Only columns that overlap the block vertically are drawn.
                    if (bottom >= minY && top < maxY)
                    {
                        int dst = i - x1;
                        // Zeroes the cells above the top edge (top-minY of them) and, next, the
                        // cells below the bottom edge.
                        int count = top - minY - 1;
                        while (count >= 0)
                        {
                            buffer[dst] = 0;
                            dst += width;
                            count--;
                        }
                        dst = (height - 1) * width + i - x1;
                        count = maxY - bottom - 1;
                        while (count >= 0)
                        {
                            buffer[dst] = 0;
                            dst -= width;
                            count--;
                        }
                        // stepY spreads the frame height over the column height. Example:
                        // frameHeight 50 over 100 rows gives half a source row per screen row.
                        if (top < bottom)
                        {
                            int dstPos = i - x1;
                            int srcY = 0;
                            int lastRow = 0;
                            int srcIndex = srcColumn;
                            int stepY = RalvaTor.Math_IntToFixedPoint(frameHeight) / (bottom - top);
                            // When the top edge is above the block, the source row start is
                            // advanced by the clipped rows; otherwise drawing begins at row
                            // top-minY of the buffer.
                            if (top < minY)
                            {
                                dst = stepY * (minY - top);
                                srcY += dst;
                                top = minY;
                            }
                            else
                            {
                                dstPos += width * (top - minY);
                            }
                            if (bottom > maxY)
                            {
                                bottom = maxY;
                            }
                            // The colour is looked up once per source row and reused until the
                            // integer source row changes. srcIndex then moves down by whole frame
                            // widths.
                            int index = indexData[srcIndex] & 255;
                            int color = palette[index];
                            while (top < bottom)
                            {
                                int row = srcY >> RalvaTorConfig.math_fixedPointBase;
                                if (lastRow != row)
                                {
                                    srcIndex += (row - lastRow) * frameWidth;
                                    index = indexData[srcIndex] & 255;
                                    color = palette[index];
                                    lastRow = row;
                                }
                                buffer[dstPos] = color;
                                dstPos += width;
                                srcY += stepY;
                                top++;
                            }
                        }
                    }
                    // The edge and source positions advance by one column. Their integer parts are
                    // recomputed with shifts for the next pass.
                    topY += topStep;
                    bottomY += bottomStep;
                    srcX += srcStep;
                    top = topY >> RalvaTorConfig.math_fixedPointBase;
                    bottom = bottomY >> RalvaTorConfig.math_fixedPointBase;
                    srcColumn = srcX >> RalvaTorConfig.math_fixedPointBase;
                }
            }
            else
            {
                // Same per-column stretch as the index-table path, reading colours straight from
                // the RGB frame.
                for (int i = x1; i < x2; i++)
                {
                    if (bottom >= minY && top < maxY)
                    {
                        int dst = i - x1;
                        int count = top - minY - 1;
                        while (count >= 0)
                        {
                            buffer[dst] = 0;
                            dst += width;
                            count--;
                        }
                        dst = (height - 1) * width + i - x1;
                        count = maxY - bottom - 1;
                        while (count >= 0)
                        {
                            buffer[dst] = 0;
                            dst -= width;
                            count--;
                        }
                        if (top < bottom)
                        {
                            int dstPos = i - x1;
                            int srcY = 0;
                            int lastRow = 0;
                            int srcIndex = srcColumn;
                            int stepY = RalvaTor.Math_IntToFixedPoint(frameHeight) / (bottom - top);
                            if (top < minY)
                            {
                                dst = stepY * (minY - top);
                                srcY += dst;
                                top = minY;
                            }
                            else
                            {
                                dstPos += width * (top - minY);
                            }
                            if (bottom > maxY)
                            {
                                bottom = maxY;
                            }
                            int color = rgbData[srcIndex];
                            while (top < bottom)
                            {
                                int row = srcY >> RalvaTorConfig.math_fixedPointBase;
                                if (lastRow != row)
                                {
                                    srcIndex += (row - lastRow) * frameWidth;
                                    color = rgbData[srcIndex];
                                    lastRow = row;
                                }
                                buffer[dstPos] = color;
                                dstPos += width;
                                srcY += stepY;
                                top++;
                            }
                        }
                    }
                    topY += topStep;
                    bottomY += bottomStep;
                    srcX += srcStep;
                    top = topY >> RalvaTorConfig.math_fixedPointBase;
                    bottom = bottomY >> RalvaTorConfig.math_fixedPointBase;
                    srcColumn = srcX >> RalvaTorConfig.math_fixedPointBase;
                }
            }
            // Draws the block at x1 and the top of the block, using the clipped width as both
            // stride and width.
            RalvaTor.DrawRGB(g, buffer, 0, width, x1, minY, width, height, true);
        }

        /// <summary>
        /// The short count array is read when short counts are forced, or when they are allowed and
        /// this sprite sets BS_NFM_SHORT. Otherwise the byte array is read, which holds counts
        /// 0..255.
        /// </summary>
        public int GetFrameModulesCount(int frame)
        {
            if (RalvaTorConfig.sprite_forceShortNumOfFModules || (RalvaTorConfig.sprite_allowShortNumOfFModules && (this._bs_flags & BS_NFM_SHORT) != 0))
            {
                return this._frames_nfm_short[frame];
            }
            return this._frames_nfm_byte[frame];
        }

        /// <summary>
        /// Finds the first entry of palette pal whose top eight bits are zero. If no entry matches,
        /// _palTransparencyIndex keeps its previous value.
        /// </summary>
        public void InitPalTransparentIndex(int pal)
        {
            for (int i = 0; i < this._pal_int[pal].Length; i++)
            {
                // The int is widened to long with its sign, so the 64-bit mask test is zero
                // exactly when bits 24 to 31 of the colour are all zero.
                if ((this._pal_int[pal][i] & -16777216L) == 0L)
                {
                    this._palTransparencyIndex = i;
                    return;
                }
            }
        }

        public ASprite()
        {
		}

        /// <summary>
        /// Checks are made only when sprite_useBSpriteFlags is set. Each assert fails when the
        /// sprite sets a format bit whose matching config switch is off, or when
        /// sprite_alwaysBsSkipFrameRc is on and BS_SKIP_FRAME_RC is missing.
        /// </summary>
        private static void AssertFlags(int flags)
        {
            if (RalvaTorConfig.sprite_useBSpriteFlags)
            {
                RalvaTor.Assert((RalvaTorConfig.sprite_useModuleXY || (flags & 2) == 0), "Sprite Flag Error: Using BS_MODULES_XY but sprite_useModuleXY is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useModuleWHShort || (flags & BS_MODULES_WH_SHORT) == 0), "Sprite Flag Error: Using BS_MODULES_WH_SHORT but sprite_useModuleWHShort is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useModuleXYShort || (flags & BS_MODULES_XY_SHORT) == 0), "Sprite Flag Error: Using BS_MODULES_XY_SHORT but sprite_useModuleXYShort is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useModuleUsageFromSprite || (flags & BS_MODULES_USAGE) == 0), "Sprite Flag Error: Using BS_MODULES_USAGE but sprite_useModuleUsageFromSprite is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useFMOffShort || (flags & BS_FM_OFF_SHORT) == 0), "Sprite Flag Error: Using BS_FM_OFF_SHORT but sprite_useFMOffShort is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useFrameCollRC || (flags & BS_FRAME_COLL_RC) == 0), "Sprite Flag Error: Using BS_FRAME_COLL_RC but sprite_useFrameCollRC is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useFMPalette || (flags & BS_FM_PALETTE) == 0), "Sprite Flag Error: Using BS_FM_PALETTE but sprite_useFMPalette is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useFrameRects || (flags & BS_FRAME_RECTS) == 0), "Sprite Flag Error: Using BS_FRAME_RECTS but sprite_useFrameRects is FALSE!");
                RalvaTor.Assert((RalvaTorConfig.sprite_useAfOffShort || (flags & BS_AF_OFF_SHORT) == 0), "Sprite Flag Error: Using BS_AF_OFF_SHORT but sprite_useAfOffShort is FALSE!");
                RalvaTor.Assert((!RalvaTorConfig.sprite_alwaysBsSkipFrameRc || (flags & BS_SKIP_FRAME_RC) != 0), "Sprite Flag Error: sprite_alwaysBsSkipFrameRc is TRUE but this sprite does not have BS_SKIP_FRAME_RC set!");
                // Bit 8 of the flags marks the RAW format, checked against sprite_allowRAWSprites.
                RalvaTor.Assert((RalvaTorConfig.sprite_allowRAWSprites || (flags & 8) == 0), "Sprite Flag Error: sprite has RAW format but this is not enabled, please set sprite_allowRAWSprites to TRUE");
                RalvaTor.Assert((RalvaTorConfig.sprite_forceShortIndexForFModules || RalvaTorConfig.sprite_allowShortIndexForFModules || (flags & BS_FM_INDEX_SHORT) == 0), "Sprite Flag Error: sprite has BS_FM_INDEX_SHORT flag set but this is not enabled, please set sprite_forceShortIndexForFModules or sprite_allowShortIndexForFModules to TRUE");
                RalvaTor.Assert((!RalvaTorConfig.sprite_allowShortIndexForFModules || RalvaTorConfig.sprite_useBSpriteFlags), "Sprite Flag Error: configuration does not support bsprite flags but you are using sprite_allowShortIndexForFModules! Either enable bsprite flags or use sprite_forceShortIndexForFModules instead.");
                RalvaTor.Assert((RalvaTorConfig.sprite_forceShortNumOfFModules || RalvaTorConfig.sprite_allowShortNumOfFModules || (flags & BS_NFM_SHORT) == 0), "Sprite Flag Error: sprite has BS_NFM_SHORT flag set but this is not enabled, please set sprite_forceShortNumOfFModules or sprite_allowShortNumOfFModules to TRUE");
                RalvaTor.Assert((!RalvaTorConfig.sprite_allowShortNumOfFModules || RalvaTorConfig.sprite_useBSpriteFlags), "Sprite Flag Error: configuration does not support bsprite flags but you are using sprite_allowShortNumOfFModules! Either enable bsprite flags or use sprite_forceShortNumOfFModules instead.");
                RalvaTor.Assert((RalvaTorConfig.sprite_forceShortIndexForAFrames || RalvaTorConfig.sprite_allowShortIndexForAFrames || (flags & BS_AF_INDEX_SHORT) == 0), "Sprite Flag Error: sprite has BS_AF_INDEX_SHORT flag set but this is not enabled, please set sprite_forceShortIndexForAFrames or sprite_allowShortIndexForAFrames to TRUE");
                RalvaTor.Assert((!RalvaTorConfig.sprite_allowShortIndexForAFrames || RalvaTorConfig.sprite_useBSpriteFlags), "Sprite Flag Error: configuration does not support bsprite flags but you are using sprite_allowShortIndexForAFrames! Either enable bsprite flags or use sprite_forceShortIndexForAFrames instead.");
                RalvaTor.Assert((RalvaTorConfig.sprite_forceShortNumOfAFrames || RalvaTorConfig.sprite_allowShortNumOfAFrames || (flags & BS_NAF_SHORT) == 0), "Sprite Flag Error: sprite has BS_NAF_SHORT flag set but this is not enabled, please set sprite_forceShortNumOfAFrames or sprite_allowShortNumOfAFrames to TRUE");
                RalvaTor.Assert((!RalvaTorConfig.sprite_allowShortNumOfAFrames || RalvaTorConfig.sprite_useBSpriteFlags), "Sprite Flag Error: configuration does not support bsprite flags but you are using sprite_allowShortNumOfAFrames! Either enable bsprite flags or use sprite_forceShortNumOfAFrames instead.");
            }
        }

        public bool UseDrawFunction
        {
            get
            {
                return m_useDrawFunction;
            }
            set
            {
                m_useDrawFunction = value;
            }
        }

        /// <summary>
        /// This variable controls if the sprite will use only color palettes (i.e. don't change pixels colors, yes potentially faster).
        /// By default is false, i.e. the pixels are changed to match the palette r,g,b value.
        /// </summary>
        public bool UseOnlyColorPalettes
        {
            get
            {
                return m_useOnlyColorPalettes;
            }
            set
            {
                m_useOnlyColorPalettes = value;
            }
        }

        /// <summary>
        /// ScaleX and ScaleY are static, so the values apply to every sprite.
        /// </summary>
        public static void SetGlobalScale(int scaleX, int scaleY)
        {
            ASprite.ScaleX = scaleX;
            ASprite.ScaleY = scaleY;
        }

        /// <summary>
        /// This method will add a new color palette.
        /// </summary>
        public void AddPalette(Color pltColor)
        {
            // -1 makes SetPalette append. On a fresh sprite the list starts as [White], so the
            // first added colour lands at index 1.
            SetPalette(-1, pltColor);
        }

        /// <summary>
        /// Stores a tint colour in _paletteColors. The list is created on first use with White at
        /// index 0. -1 appends, and gaps up to index are padded with White. Example: on an empty
        /// list, SetPalette(3, c) gives [White, White, White, c]. Any other negative index is not
        /// padded and makes the final assignment throw.
        /// </summary>
        public void SetPalette(int index, Color pltColor)
        {
            if (_paletteColors == null)
            {
                _paletteColors = new List<Color>();
                _paletteColors.Add(Color.White);
            }

            if (index == -1) index = _paletteColors.Count;

            while (_paletteColors.Count <= index)
            {
                _paletteColors.Add(Color.White);
            }

            _paletteColors[index] = pltColor;
        }

        /// <summary>
        /// Sets palette, with or without corresponding RGB palette.
        /// </summary>
        /// <param name="pal">Palette index.</param>
        /// <param name="useColorPalette">if true use respective index in _paletteColors.</param>
        public void SetCurrentPalette(int pal, bool useColorPalette)
        {
            // false forwards to the index-palette overload. true changes only the colour index,
            // and an index outside the list is ignored with the old selection kept.
            if (useColorPalette == false)
            {
                SetCurrentPalette(pal);
                return;
            }

            if (pal >= 0 && _paletteColors != null && pal < _paletteColors.Count)
                _crt_pal_color = pal;
        }

        public Color GetCurrentPaletteColor()
        {
            // Returns White when no colours were added or the selected index is past the list.
            if (_paletteColors == null || _crt_pal_color >= _paletteColors.Count)
                return Color.White;

            return _paletteColors[_crt_pal_color];
        }

        
        /// <summary>
        /// Gets current palette index, with or without corresponding RGB palette.
        /// </summary>
        /// <param name="useColorPalette">if true index refers to _paletteColors.</param>
        public int GetCurrentPalette(bool useColorPalette)
        {
            // Returns the index-palette selection or the colour-list selection, with no range
            // check.
            if (useColorPalette == false) return _crt_pal;

            return _crt_pal_color;
        }

        /// <summary>
        /// hx and hy are ignored; the rectangle is the same as for the five-argument overload.
        /// </summary>
        public void GetFrameRect(ref Rectangle rc, int frame, int posX, int posY, int flags, int hx, int hy)
        {
            GetFrameRect(ref rc, frame, posX, posY, flags);
        }

        /// <summary>
        /// Measures a frame without drawing. The bounds are set to inverted extremes, and
        /// PaintFrame runs with a null Graphics while the static _operation is 1. The _rect fields
        /// it leaves behind are then read back.
        /// </summary>
        public void GetFrameRect(ref Rectangle rc, int frame, int posX, int posY, int flags)
        {
            Graphics g = null;
            _rectX1 = Integer.MAX_VALUE;
            _rectY1 = Integer.MAX_VALUE;
            _rectX2 = Integer.MIN_VALUE;
            _rectY2 = Integer.MIN_VALUE;
            // _operation is static, so during this call every sprite's PaintFrame is in the
            // measuring mode, until it is reset to 0 below.
            ASprite._operation = 1;
            PaintFrame(g, frame, posX, posY, flags);
            ASprite._operation = 0;

            // Width and height are the differences of the collected extremes, so they are in the
            // same units as posX and posY.
            rc.X = _rectX1;
            rc.Y = _rectY1;
            rc.Width = _rectX2 - _rectX1;
            rc.Height = _rectY2 - _rectY1;
        }

        /// <summary>
        /// Looks up the module used by that frame module and returns its type from _module_types.
        /// </summary>
        public byte GetFrameModuleType(int frame, int fmodule)
        {
            return this._module_types[this.GetFrameModule(frame, fmodule)];
        }

        /// <summary>
        /// This accessor and the ones after it return the sprite's own arrays, not copies, so
        /// changes made by a caller are seen by the sprite.
        /// </summary>
        public int[] GetModuleColorsInt()
        {
            return this._module_colors_int;
        }

        public byte[] GetModuleColorsByte()
        {
            return this._module_colors_byte;
        }

        public short[] GetAnimsNafShort()
        {
            return this._anims_naf_short;
        }

        public byte[] GetAnimsNafByte()
        {
            return this._anims_naf_byte;
        }

        public byte[] GetFramesRC()
        {
            return this._frames_rc;
        }

        public short[] GetFramesRCShort()
        {
            return this._frames_rc_short;
        }

		/// <summary>
		/// The casts truncate fractional coordinates and width toward zero before the integer
		/// drawing is used.
		/// </summary>
		public void DrawPage(Graphics g, string s, float x, float y, float width, int anchor)
		{
			// WraptextB runs first and DrawPageB is then given this._sizes, so the two calls must
			// stay in this order.
			this.WraptextB(s, (int)width, 0);
			this.DrawPageB(g, s, this._sizes, (int)x, (int)y, 0, -1, anchor);
		}

		public void DrawPage(Graphics g, string s, int x, int y, int width, int anchor)
		{
			this.WraptextB(s, width, 0);
			this.DrawPageB(g, s, this._sizes, x, y, 0, -1, anchor);
		}

		/// <summary>
		/// The scale is pushed on g only around the module draw and popped right after, so later
		/// drawing uses the previous scale.
		/// </summary>
		public void PaintModule(Graphics g, int module, int posX, int posY, int flags, float scaleX, float scaleY)
		{
			g.PushScale(scaleX, scaleY);
			this.PaintModule(g, module, posX, posY, flags);
			g.PopScale();
		}
	}
}
