/*
 * Draws sprite frames from caches, does clipped drawing into int ARGB buffers, and parses the
 * module, frame-module, frame, animation-frame and animation sections of a binary sprite.
 * PaintCachedFrame turns frame bounds and transform flags into a top-left corner, then draws a
 * cached RGB array or image, first offering it to the sprite-effect pipeline. The Scaled and
 * Blended helpers bracket PaintFrame or PaintAFrame with enabling and disabling a global RalvaTor
 * effect. The static ARGB helpers clip to both the buffer and the shared _customGraphicsClip
 * rectangle. Each loader reads a 16-bit count and returns the offset past its section, so calls
 * chain on that offset.
 */
using System;


using Microsoft.Xna.Framework;
using XNAGraphics = Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
    public partial class ASprite {

        /// <summary>
        /// When RalvaTorConfig.tileset_usePixelEffects is off this does nothing. Otherwise it takes
        /// module moduleID's pixels from the palette-0 int cache, passes them with buffer to
        /// PFX_ProcessPixelEffect, and draws the returned array at posX, posY as a w by h block.
        /// effectType only sets the two mode booleans: TILESET_EFFECT_ADDITIVE turns on the first,
        /// TILESET_EFFECT_MULTIPLICATIVE the second, and any other value leaves both false.
        /// </summary>
        private void RenderTilesetEffect(Graphics g, int moduleID, int[] buffer, int effectType, int posX, int posY, int w, int h, int flag) {

            if (RalvaTorConfig.tileset_usePixelEffects) {

                // A missing cache table or a missing palette-0 entry ends the call after a console
                // message, so nothing is drawn instead of an exception being thrown.
                if (_module_image_intAAA == null || _module_image_intAAA[0] == null) {
                    System.Console.WriteLine("RenderTilesetEffect: Alpha Module " + moduleID + " does not have an int cache!!");
                    return;
                }
                // Only palette 0 of the cache is read, independent of _crt_pal.
                int[] source = _module_image_intAAA[0][moduleID];
                if (source == null) {
                    System.Console.WriteLine("RenderTilesetEffect: Alpha Module " + moduleID + " does not have an int cache!!");
                    return;
                }

                int[] process = RalvaTor.PFX_ProcessPixelEffect(g, source, buffer, posX, posY, w, h, flag, (effectType == RalvaTorPlayer.TILESET_EFFECT_ADDITIVE), (effectType == RalvaTorPlayer.TILESET_EFFECT_MULTIPLICATIVE), false);
                // The processed array is drawn from offset 0 with scanline w, so it is read as
                // rows of w pixels.
                RalvaTor.DrawRGB(g, process, 0, w, posX, posY, w, h, false, false, 0);
            }
        }

        /// <summary>
        /// Paints animation frame aframe of anim with effect 11 enabled and its parameter 1 set to
        /// scale, then disables the effect again so later paints are not scaled. The effect state
        /// lives in RalvaTor, not in this sprite, so the disable has to follow the paint. Without
        /// pfx_useSpriteEffectScale nothing is painted and only a console message is written.
        /// </summary>
        public void PaintAFrameScaled(Graphics g, int anim, int aframe, int posX, int posY, int flags, int scale) {
            if (RalvaTorConfig.pfx_useSpriteEffectScale) {
                RalvaTor.PFX_EnableEffect(11);
                RalvaTor.PFX_SetParam(11, 1, scale);
                PaintAFrame(g, anim, aframe, posX, posY, flags, 0, 0);
                RalvaTor.PFX_DisableEffect(11);
            } else {
                System.Console.WriteLine("PaintAFrameScaled: Functionality is not enabled, you must set pfx_useSpriteEffectScale to TRUE!");
            }
        }
        /// <summary>
        /// Same enable, set parameter 1, paint, disable sequence as PaintAFrameScaled, but for a
        /// plain frame through PaintFrame.
        /// </summary>
        private void PaintFrameScaled(Graphics g, int frame, int posX, int posY, int flags, int scale) {
            if (RalvaTorConfig.pfx_useSpriteEffectScale) {
                RalvaTor.PFX_EnableEffect(11);
                RalvaTor.PFX_SetParam(11, 1, scale);
                PaintFrame(g, frame, posX, posY, flags, 0, 0);
                RalvaTor.PFX_DisableEffect(11);
                return;
            } else {
                System.Console.WriteLine("PaintFrameScaled: Functionality is not enabled, you must set pfx_useSpriteEffectScale to TRUE!");
            }
        }
        /// <summary>
        /// Blended counterpart of PaintFrameScaled: effect 10 gets alpha as parameter 1 for the
        /// duration of one PaintFrame call and is then disabled. Without pfx_useSpriteEffectBlend
        /// the frame is not painted.
        /// </summary>
        private void PaintFrameBlended(Graphics g, int frame, int posX, int posY, int flags, int alpha) {
            if (RalvaTorConfig.pfx_useSpriteEffectBlend) {
                RalvaTor.PFX_EnableEffect(10);
                RalvaTor.PFX_SetParam(10, 1, alpha);
                PaintFrame(g, frame, posX, posY, flags, 0, 0);
                RalvaTor.PFX_DisableEffect(10);
            } else {
                System.Console.WriteLine("PaintFrameBlended: Functionality is not enabled, you must set pfx_useSpriteEffectBlend to TRUE!");
            }
        }

        /// <summary>
        /// Draws frame from a pre-built cache instead of composing its modules, returning true when
        /// something was drawn or handled by sprite effects. With manual RGB caching enabled and
        /// FLAG_USE_RGB_ARRAY set on this sprite, the int array cache is tried first and the image
        /// cache second; otherwise the order is reversed. In both orders the position is first
        /// shifted so the anchor keeps its meaning under the transform flags.
        /// </summary>
        private bool PaintCachedFrame(Graphics g, int frame, int posX, int posY, int flags) {
            bool didPaint = false;

            int w = GetFrameWidth(frame);
            int h = GetFrameHeight(frame);

            // The frame's minimum corner is its offset from the anchor; the cached pixels start at
            // that corner, not at the anchor.
            int offsetX = GetFrameMinX(frame);
            int offsetY = GetFrameMinY(frame);

	        // Bit 4 exchanges the axes, so the offsets are swapped before the flips are applied
	        // and rearranged again after them.
	        if ((flags & 4) != 0) {
                int aux = offsetX;
                offsetX = offsetY;
                offsetY = aux;
	        }
	        // Bit 1 mirrors horizontally about the anchor: a frame spanning -2 to 8 (minX -2, w
	        // 10) gets offsetX = 2 - 10 = -8 and then spans -8 to 2.
	        if ((flags & 1) != 0) {
		        offsetX = -offsetX - w;
	        }
	        // Bit 2 mirrors vertically in the same way, using h.
	        if ((flags & 2) != 0) {
		        offsetY = -offsetY - h;
	        }
            // Second step of the bit-4 transform: the new X offset is the negated Y offset minus
            // h, and the previous X offset becomes the Y offset.
            if ((flags & 4) != 0) {
                int aux = offsetX;
                offsetX = -offsetY - h;
                offsetY = aux;
            }
	
	        // From here posX, posY address the cached block's top-left corner, which is the
	        // position handed to DrawRGB, drawImage and drawRegion.
	        posX += offsetX;
	        posY += offsetY;

            // The manual RGB-array order applies only when the config switch and the sprite's own
            // FLAG_USE_RGB_ARRAY bit are both set.
            if (RalvaTorConfig.sprite_useManualCacheRGBArrays && (_flags & FLAG_USE_RGB_ARRAY) != 0) {
                int[] frameRGB = GetFrameRGB(frame, _crt_pal);
                if (frameRGB != null) {
                    // Short-circuit order matters: PaintCachedFramePFX runs only when sprite
                    // effects are on and at least one is enabled, and the plain DrawRGB runs when
                    // effects are off or that call returns false. On this RGB path the raw,
                    // untranslated flags are passed.
                    if (!RalvaTor.pfx_useSpriteEffects || RalvaTor.PFX_GetEnabledSpriteEffectsMask() == 0 ||
                        !PaintCachedFramePFX(g, frameRGB, null, posX, posY, w, h, flags)) {
                            // Transparency handling is requested only when the cache is not marked
                            // opaque; scanline and width are both w because the cached array is
                            // exactly one frame wide. This call also passes _palTransparencyIndex,
                            // unlike the DrawRGB fallback further down.
                            RalvaTor.DrawRGB(g, frameRGB, 0, w, posX, posY, w, h, !_cachedFrameIsOpaque, true, flags, _palTransparencyIndex);
                    }
    
                    // Set whether the effect pipeline or DrawRGB did the drawing.
                    didPaint = true;
                } else {
                    // No RGB cache for this palette, so the image cache is tried instead.
                    WP7Lib.Drawing.Image frameImage = GetFrameImage(frame, _crt_pal);
                    if (frameImage != null) {
                        // The low three bits are translated through midp2_flags and the result is
                        // what drawRegion and createImage receive; from here flags holds the
                        // translated value, including for PaintCachedFramePFX.
                        flags = midp2_flags[flags & 0x07];

                        if (RalvaTor.pfx_useSpriteEffects && RalvaTor.PFX_GetEnabledSpriteEffectsMask() != 0 &&
                            PaintCachedFramePFX(g, null, frameImage, posX, posY, w, h, flags)) {
                            didPaint = true;
                        } else {
                            // A translated value of 0 means no transform, so the image is drawn
                            // directly at the corner with anchor 0.
                            if (flags == 0) {
                                g.drawImage(frameImage, posX, posY, 0);
                                didPaint = true;
                            } else {
                                // With sprite_drawRegionFlippedBug set, a transformed copy is
                                // built with Image.createImage on each such paint and drawn
                                // untransformed, instead of letting drawRegion apply the
                                // transform.
                                if (RalvaTorConfig.sprite_drawRegionFlippedBug) {
                                    WP7Lib.Drawing.Image flippedImage = WP7Lib.Drawing.Image.createImage(frameImage, 0, 0, w, h, flags);
                                    g.drawImage(flippedImage, posX, posY, 0);
                                    didPaint = true;
                                } else {
                                    g.drawRegion(frameImage, 0, 0, w, h, flags, posX, posY, 0);
                                    didPaint = true;
                                }
                            }
                        }
                    }
                }
            } else {
                // Default order: image cache first, with the same drawing rules as the image
                // fallback above.
                WP7Lib.Drawing.Image frameImage = GetFrameImage(frame, _crt_pal);
                if (frameImage != null) {
                    flags = midp2_flags[flags & 0x07];

                    if (RalvaTor.pfx_useSpriteEffects && RalvaTor.PFX_GetEnabledSpriteEffectsMask() != 0 &&
                        PaintCachedFramePFX(g, null, frameImage, posX, posY, w, h, flags)) {
                        didPaint = true;
                    } else {
                        if (flags == 0) {
                            g.drawImage(frameImage, posX, posY, 0);
                            didPaint = true;
                        } else {
                            if (RalvaTorConfig.sprite_drawRegionFlippedBug) {
                                WP7Lib.Drawing.Image flippedImage = WP7Lib.Drawing.Image.createImage(frameImage, 0, 0, w, h, flags);
                                g.drawImage(flippedImage, posX, posY, 0);
                                didPaint = true;
                            } else {
                                g.drawRegion(frameImage, 0, 0, w, h, flags, posX, posY, 0);
                                didPaint = true;
                            }
                        }
                    }
                } else {
                    // No image cache, so the int array cache is tried instead.
                    int[] frameRGB = GetFrameRGB(frame, _crt_pal);
                    if (frameRGB != null) {
                        if (!RalvaTor.pfx_useSpriteEffects || RalvaTor.PFX_GetEnabledSpriteEffectsMask() == 0 ||
                            !PaintCachedFramePFX(g, frameRGB, null, posX, posY, w, h, flags)) {
                            // Unlike the first DrawRGB call, no palette transparency index is
                            // passed here.
                            RalvaTor.DrawRGB(g, frameRGB, 0, w, posX, posY, w, h, !_cachedFrameIsOpaque, true, flags);
                        }
                            
                        didPaint = true;
                    }
                }
            }
	        // False only when neither cache yields data for this frame and palette.
	        return didPaint;
        }

        /// <summary>
        /// Offers a cached frame to RalvaTor.PFX_ProcessSpriteEffects together with the sprite's
        /// _alpha and _multiAlpha. Exactly one of source and img must be non-null; otherwise it
        /// returns false without processing. It returns true when the effect call returns null and
        /// false when it returns an array. Callers skip their own draw on true and draw the
        /// unprocessed frame on false.
        /// </summary>
        private bool PaintCachedFramePFX(Graphics g, int[] source, WP7Lib.Drawing.Image img, int x, int y, int w, int h, int flags) {
            int[] processedFrame = null;
            if (source != null && img == null) {
                processedFrame = RalvaTor.PFX_ProcessSpriteEffects(g, source, x, y, w, h, flags, _alpha, _multiAlpha);
            } else if (img != null && source == null) {
                processedFrame = RalvaTor.PFX_ProcessSpriteEffects(g, img, x, y, w, h, flags, _alpha, _multiAlpha);
            } else {
                return false;
            }

            if (processedFrame == null) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Copies a srcW by srcH array into a dstW by dstH array with its top-left at posX, posY,
        /// applying the transform in the low three flag bits and clipping to both the target and
        /// _customGraphicsClip. The source is always read row by row; the transform lives entirely
        /// in how the target index moves. Write mode, tested in this order: srcA 0 copies, srcA 1
        /// copies non-zero-alpha pixels, dstA 0 blends onto an opaque target, srcA 3 skips pixels
        /// equal to palTranspIndex, and anything else composites alpha onto alpha.
        /// </summary>
        private static void BlitARGB(int[] dst, int dstW, int dstH, int dstA,
							int posX, int posY, int[] src, int srcW, int srcH, int srcA,
							int flags, int palTranspIndex) {

	        // The assertions state the preconditions: two distinct arrays, each at least as long
	        // as its stated dimensions.
	        RalvaTor.Assert(dst != null, "BlitARGB: Target is null!");
            RalvaTor.Assert(src != null, "BlitARGB: Source is null!");
            RalvaTor.Assert(dst != src, "BlitARGB: Target is same as Source!");
            RalvaTor.Assert(dst.Length >= (dstW * dstH), "BlitARGB: Target array is smaller than the dimensions indicate!");
            RalvaTor.Assert(src.Length >= (srcW * srcH), "BlitARGB: Target array is smaller than the dimensions indicate!");
            // An empty source draws nothing; this is tested before any index arithmetic.
            if (srcW <= 0 || srcH <= 0) {
                return;
            }

	        // transformed source width and height
	        if ((flags & 4) != 0) {
                // For bit 4 the source lands rotated, so its footprint on the target is srcH wide
                // and srcW tall; a 30 by 10 source covers 10 columns and 30 rows.
                int aux = srcW;
                srcW = srcH;
                srcH = aux;
	        }
	
	        // effective source width and height
	        int x0 = posX > 0 ? posX : 0;
	        // x0..x1 and y0..y1 are half-open ranges: the footprint intersected with the target
	        // bounds.
	        int x1 = posX + srcW < dstW ? posX + srcW : dstW;
	        int y0 = posY > 0 ? posY : 0;
	        int y1 = posY + srcH < dstH ? posY + srcH : dstH;

            // The same ranges are then intersected with the shared clip rectangle, so that
            // rectangle has to describe the current target before blitting.
            x0 = x0 > _customGraphicsClipX ? x0 : _customGraphicsClipX;
            x1 = x1 < _customGraphicsClipX + _customGraphicsClipW ? x1 : _customGraphicsClipX + _customGraphicsClipW;
            y0 = y0 > _customGraphicsClipY ? y0 : _customGraphicsClipY;
            y1 = y1 < _customGraphicsClipY + _customGraphicsClipH ? y1 : _customGraphicsClipY + _customGraphicsClipH;
	
	        // Strictly inverted ranges mean no overlap; equal ends give a zero width or height,
	        // and the loops below then write nothing.
	        if (x0 > x1 || y0 > y1) {
		        return;
	        }

            int w = x1 - x0;
            int h = y1 - y0;
            // diffW is the number of source pixels skipped at the end of each copied row, i.e. the
            // clipped-off columns.
            int diffW = srcW - w;
	
	        int jSrc = 0;
            int jDst = 0;
            int iDst = 0;
            int iSrc = 0;
	
	        // corrects the dimensions of the blit
	        flags &= 0x07;
	
	        // For rotated blits the footprint is swapped back into source space: w and h become
	        // the counts of source columns and rows copied, srcW and srcH the real source size,
	        // and diffW is recomputed against the real width.
	        if ((flags & 4) != 0) {
                int aux = w;
                w = h;
                h = aux;
                aux = srcW;
                srcW = srcH;
                srcH = aux;

                diffW = srcW - w;
	        }
	
	        // Each case sets four values: iSrc and iDst start one step before the first pixel
	        // because the loops pre-advance them, jSrc is added to iDst per pixel, and jDst is
	        // added at the end of each source row. Cases 0 to 3 write target rows, cases 4 to 7
	        // write target columns.
	        switch (flags) {
		        // No transform. Example: posX -3, posY 0, srcW 10, target width 100, x0 0, x1 7
		        // give w 7, diffW 3 and iSrc 2, so the first read is src[3]; after seven pixels
		        // iSrc is 9, diffW brings it to 12, and the next row starts at src[13], column 3
		        // again.
		        case 0:
			        jSrc = 1;
			        jDst = dstW - w;
			        iDst = y0 * dstW + x0 - 1;
			        iSrc = (y0 - posY) * srcW + (x0 - posX) - 1;
			        break;
		
		        // Horizontal mirror: iDst starts at x1 and walks left, the first write landing at
		        // x1 - 1; jDst = dstW + w moves from x0 back to x1 on the next row. Target column
		        // x1 - 1 takes source column srcW - (x1 - posX).
		        case 1:
			        jSrc = -1;
			        jDst = dstW + w;
			        iDst = y0 * dstW + x1;
			        iSrc = (y0 - posY) * srcW + (srcW - (x1 - posX)) - 1;
			        break;
		
		        // Vertical mirror: writing starts on the last clipped row y1 - 1 and jDst = -(dstW
		        // + w) moves up one row, while the source starts at the row that lands there.
		        case 2:
			        jSrc = 1;
			        jDst = -(dstW + w);
			        iDst = (y1 - 1) * dstW + x0 - 1;
			        iSrc = (srcH - (y1 - posY)) * srcW + (x0 - posX) - 1;
			        break;
		
		        // Both mirrors: rows are written right to left, from the bottom up.
		        case 3:
			        jSrc = -1;
			        jDst = -(dstW - w);
			        iDst = (y1 - 1) * dstW + x1;
			        iSrc = (srcH - (y1 - posY)) * srcW + (srcW - (x1 - posX)) - 1;
			        break;
		
		        // Rotated cases: jSrc of plus or minus dstW moves down or up a target column per
		        // source pixel, and jDst undoes those w steps and moves one column sideways. Here
		        // writing begins at row y0, column x1 - 1, runs downward, and moves one column
		        // left per source row because jDst = -(dstW * w) - 1.
		        case 4:
			        jSrc = dstW;
			        jDst = -(dstW * w) - 1;
			        iDst = (y0 - 1) * dstW + x1 - 1;
			        iSrc = (srcH - (x1 - posX)) * srcW + (y0 - posY) - 1;
			        break;
		
		        // Writing starts at row y1 - 1, column x1 - 1, runs upward, and moves one column
		        // left per source row.
		        case 5:
			        jSrc = -dstW;
			        jDst = dstW * w - 1;
			        iDst = y1 * dstW + x1 - 1;
			        iSrc = (srcH - (x1 - posX)) * srcW + (srcW - (y1 - posY)) - 1;
			        break;
		
		        // Like case 4 but starting at column x0 and moving right, since jDst ends in + 1.
		        case 6:
			        jSrc = dstW;
			        jDst = -(dstW * w) + 1;
			        iDst = (y0 - 1) * dstW + x0;
			        iSrc = (x0 - posX) * srcW + (y0 - posY) - 1;
			        break;
		
		        // Like case 5 but starting at column x0 and moving right.
		        case 7:
			        jSrc = -dstW;
			        jDst = dstW * w + 1;
			        iDst = y1 * dstW + x0;
			        iSrc = (x0 - posX) * srcW + (srcW - (y1 - posY)) - 1;
			        break;
		
		        default:
			        return;
	        }

            int jOffDst, jOffSrc;
            // srcA 0: plain copy, alpha ignored.
            if (srcA == 0) {
		        for (jOffDst = h; (jOffDst--) != 0;) {
			        for (jOffSrc = w; (jOffSrc--) != 0;) {
				        iDst += jSrc;
                        dst[iDst] = src[++iSrc];
			        }
			        // After each source row, iDst moves to the start of the next target row or
			        // column and iSrc past the clipped-off source columns.
			        iDst += jDst;
			        iSrc += diffW;
		        }
	        } else if (srcA == 1) {
		        // srcA 1: any pixel with a non-zero alpha byte is copied unchanged, partial alpha
		        // included, so this is a cut-out copy rather than a blend.
		        for (jOffDst = h; (jOffDst--) != 0;) {
			        for (jOffSrc = w; (jOffSrc--) != 0;) {
				        iDst += jSrc;
				        iSrc++;
				        if ((src[iSrc] & 0xff000000) != 0) {
                            dst[iDst] = src[iSrc];
				        }
			        }
			        iDst += jDst;
			        iSrc += diffW;
		        }
	        }else if (dstA == 0){
                        // source with full alpha or no transparency,
                        // destination without transparency: blend
            int p;
		        // Reached for any srcA other than 0 or 1 when dstA is 0, including 3. The target
		        // is treated as opaque, and every blended result gets alpha 0xFF.
		        for (jOffDst = h; (jOffDst--) != 0;) {
			        for (jOffSrc = w; (jOffSrc--) != 0;) {
				        iDst += jSrc;
                                        // The unsigned shift keeps the alpha byte in 0..255 even
                                        // though ARGB values with a high alpha are negative ints.
                                        p = (int)((uint)(src[++iSrc]) >> 24);
                                        // Weights are divided by 256, so alpha 255 would not
                                        // reproduce the source exactly; it is copied directly
                                        // instead, and alpha 0 leaves the target untouched.
                                        if (p == 255) {
                            dst[iDst] = src[iSrc];
                                        } else if (p != 0) {

                                            // srcRB and srcAG hold the target's channels here. Red
                                            // and blue are blended together in one int and green
                                            // on its own; each result is target + (source -
                                            // target) * p / 256, masked back to its channel.
                                            // Example: target red 0, source red 200, p 128 gives 0
                                            // + (200 * 128 >> 8) = 100.
                                            int r = unchecked((int)0xFF000000);
                                            int srcRB = dst[iDst] & 0xFF00FF;
                                            int srcAG = dst[iDst] & 0x00FF00;

                                            int newRB = src[iSrc] & 0xFF00FF;
                                            int newAG = src[iSrc] & 0x00FF00;

                                            r |= ((srcRB + (((newRB - srcRB) * p) >> 8)) & 0xFF00FF);
                                            r |= ((srcAG + (((newAG - srcAG) * p) >> 8)) & 0x00FF00);
                                            
                            dst[iDst] = r;
                                        }
			        }
			        iDst += jDst;
			        iSrc += diffW;
		        }
	        }else if (srcA == 3){
		        // srcA 3 with a non-zero dstA: any source value equal to palTranspIndex leaves the
		        // target pixel unchanged, every other value is copied as is.
		        for (jOffDst = h; (jOffDst--) != 0;) {
			        for (jOffSrc = w; (jOffSrc--) != 0;) {
				        iDst += jSrc;
                                        if (src[++iSrc] != palTranspIndex) {
                            dst[iDst] = src[iSrc];
                                        }
			        }
			        iDst += jDst;
			        iSrc += diffW;
		        }
	        }else {
                        // source and destination have full alpha: blend
		        for (jOffDst = h; (jOffDst--) != 0;) {
			        for (jOffSrc = w; (jOffSrc--) != 0;) {
				        iDst += jSrc;
				        iSrc++;
				        // Alpha of the target pixel and of the source pixel, both in 0..255.
				        int dstPix = (int)((uint)(dst[iDst]) >> 24);
				        int srcPix = (int)((uint)(src[iSrc]) >> 24);
                        // A fully transparent target or a fully opaque source is simply
                        // overwritten; a fully transparent source pixel falls through and leaves
                        // the target as is.
                        if (dstPix == 0 || srcPix == 255) {
                            dst[iDst] = src[iSrc];
                        } else if (srcPix != 0) {
                             // Opaque target: same packed blend as the dstA 0 path, with an opaque
                             // result.
                             if (dstPix == 255) {
                                int r = unchecked((int)0xFF000000);
                                int srcRB = dst[iDst] & 0xFF00FF;
                                int srcAG = dst[iDst] & 0x00FF00;

                                int newRB = src[iSrc] & 0xFF00FF;
                                int newAG = src[iSrc] & 0x00FF00;

                                r |= ((srcRB + (((newRB - srcRB) * srcPix) >> 8)) & 0xFF00FF);
                                r |= ((srcAG + (((newAG - srcAG) * srcPix) >> 8)) & 0x00FF00);
                                
                                dst[iDst] = r;
                             } else {
                                // blend

                                /*
                                 * final_alpha = 1 - (1 - dst_alpha) * (1 - src_alpha) = = 1 - (1 - src_alpha - dst_alpha +
                                 * src_alpha * dst_alpha) = src_alpha + dst_alpha - src_alpha * dst_alpha
                                 * 
                                 * final_red = (dst_red * dst_alpha * (1 - src_alpha) + src_red * src_alpha) / final_alpha
                                 */

                                int finalAlpha = (255 * 255 - ((255 - dstPix) * (255 - srcPix))) >> 8;

                                // Two translucent pixels: finalAlpha is the over-operator alpha in
                                // 256ths, e.g. both alphas 128 give (65025 - 127 * 127) >> 8 =
                                // 191. The zero test guards the divisions below.
                                if (finalAlpha == 0) {
                                    dst[iDst] = 0;
                                } else {
                                    // dstPix now holds the target weight (255 - srcPix) * dstPix.
                                    // Each channel is (source * srcPix + target * weight / 256) /
                                    // finalAlpha; with source red 255, target red 0 and both
                                    // alphas 128 this is (255 * 128 + 0) / 191 = 170.
                                    dstPix = (255 - srcPix) * dstPix;
                                    int dstFactorRed = (dst[iDst] >> 16) & 0x0FF;
                                    int dstFactorGreen = (dst[iDst] >> 8) & 0x0FF;
                                    int dstFactorBlue = dst[iDst] & 0x0FF;
                                    int srcFactorRed = (src[iSrc] >> 16) & 0x0FF;
                                    int srcFactorGreen = (src[iSrc] >> 8) & 0x0FF;
                                    int srcFactorBlue = src[iSrc] & 0x0FF;

                                    int finalRed = (srcFactorRed * srcPix + ((dstPix * dstFactorRed) >> 8)) / finalAlpha;
                                    int finalGreen = (srcFactorGreen * srcPix + ((dstPix * dstFactorGreen) >> 8)) / finalAlpha;
                                    int finalBlue = (srcFactorBlue * srcPix + ((dstPix * dstFactorBlue) >> 8)) / finalAlpha;

                                    // The mixed 255 and 256 scaling can push a channel past 255,
                                    // so each one is clamped before packing.
                                    if (finalRed > 0x0ff) {
                                        finalRed = 0x0ff;
                                    }
                                    if (finalGreen > 0x0ff) {
                                        finalGreen = 0x0ff;
                                    }
                                    if (finalBlue > 0x0ff) {
                                        finalBlue = 0x0ff;
                                    }
                                    
                                    dst[iDst] = finalAlpha << 24 | finalRed << 16 | finalGreen << 8 | finalBlue;
                                }
                            }
                        }
			        }
			        iDst += jDst;
			        iSrc += diffW;
		        }       
	        }
        }
        /// <summary>
        /// Fills a rectangle of an ARGB array with color, clipped to the array and to
        /// _customGraphicsClip. Alpha 0 draws nothing, alpha 255 overwrites, and any other alpha
        /// either blends onto an opaque target (dstA 0) or composites per pixel against the
        /// target's own alpha. The parameters x, w and h are reused for clipped values and loop
        /// counters.
        /// </summary>
        private static void FillRectARGB(int[] dst, int dstW, int dstH, int dstA,
                            int x, int y, int w, int h, int color) {
	        RalvaTor.Assert(dst != null, "FillRectARGB: Target is null!");
            RalvaTor.Assert(dst.Length >= (dstW * dstH), "FillRectARGB: Target array is smaller than the dimensions indicate!");
            // Empty or negative sizes draw nothing.
            if (w <= 0 || h <= 0) {
                return;
            }

            // Same half-open clipping as BlitARGB: target bounds first, then the shared clip
            // rectangle.
            int x0 = x > 0 ? x : 0;
            int x1 = x + w < dstW ? x + w : dstW;
            int y0 = y > 0 ? y : 0;
            int y1 = y + h < dstH ? y + h : dstH;

            x0 = x0 > _customGraphicsClipX ? x0 : _customGraphicsClipX;
            x1 = x1 < _customGraphicsClipX + _customGraphicsClipW ? x1 : _customGraphicsClipX + _customGraphicsClipW;
            y0 = y0 > _customGraphicsClipY ? y0 : _customGraphicsClipY;
            y1 = y1 < _customGraphicsClipY + _customGraphicsClipH ? y1 : _customGraphicsClipY + _customGraphicsClipH;

            if (x0 > x1 || y0 > y1) {
                return;
            }

            // The unsigned shift extracts the colour's alpha; a fully transparent fill stops here.
            int a = (int)((uint)color >> 24);
            if (a == 0) {
                return;
            } 

            // w and h now hold the clipped size, and diffW is the step from the end of one filled
            // row to the start of the next.
            w = x1 - x0;
            h = y1 - y0;
            int diffW = dstW - w;

            // i starts one before the first pixel because the loops pre-increment it.
            int i = y0 * dstW + x0 - 1;

            int j;
            // Opaque colour: every pixel in the rectangle is overwritten.
            if (a == 0xff) {
	            for (j = h; (j--) != 0;) {
		            for (x = w; (x--) != 0;) {
			            dst[++i] = color;
		            }
		            i += diffW;
	            }
            } else {
                int colRB = color & 0xFF00FF;
                int colAG = color & 0x00FF00;

                if (dstA == 0) {
                    // a becomes the target's weight: each channel is colour + (target - colour) *
                    // (255 - alpha) / 256. With alpha 64 the weight is 191, roughly a quarter
                    // colour and three quarters target; the result alpha is forced to 0xFF.
                    a = 255 - a;
		            for (j = h; (j--) != 0;) {
			            for (x = w; (x--) != 0;) {
				            ++i;

                            int r = unchecked((int)0xFF000000);

                            int dstpix_RB = dst[i] & 0xFF00FF;
                            int dstpix_AG = dst[i] & 0x00FF00;

                            r |= (colRB + (((dstpix_RB - colRB) * a) >> 8)) & 0xFF00FF;
                            r |= (colAG + (((dstpix_AG - colAG) * a) >> 8)) & 0x00FF00;

                            dst[i] = r;
			            }
			            i += diffW;
		            }
                } else {
   		            for (j = h; (j--) != 0;) {
			            for (x = w; (x--) != 0;) {
				            i++;
				            int dstAlpha = (int)((uint)(dst[i]) >> 24);

                            // Transparent target pixels take the colour unchanged, alpha included.
                            if (dstAlpha == 0) {
                                /* dest is transparent: replace with color */
                                dst[i] = color;
                            } else if (dstAlpha == 255) {
                                // Opaque target: same blend as the dstA 0 path, computed with a
                                // local inverse so a still holds the colour's alpha for the next
                                // pixel.
                                int invA = 255 - a;
                                int clr = unchecked((int)0xFF000000);
                                int dstpix_RB = dst[i] & 0xFF00FF;
                                int dstpix_AG = dst[i] & 0x00FF00;
                                clr |= (colRB + (((dstpix_RB - colRB) * invA) >> 8)) & 0xFF00FF;
                                clr |= (colAG + (((dstpix_AG - colAG) * invA) >> 8)) & 0x00FF00;
                                dst[i] = clr;
                            } else {
                                // Translucent target: the over-operator alpha, as in BlitARGB; the
                                // zero test protects the divisions.
                                int finalAlpha = (255 * 255 - ((255 - dstAlpha) * (255 - a))) >> 8;

                                if (finalAlpha == 0) {
                                    dst[i] = 0;
                                } else {
                                    // dstAlpha now holds the target weight (255 - a) *
                                    // targetAlpha, reused for all three channels.
                                    dstAlpha = (255 - a) * dstAlpha;

                                    int finalRed;
                                    int finalGreen;
                                    int finalBlue;

                                    int srcMulPix;
                                    int dstMulPix;

                                    srcMulPix = (color >> 16) & 0x0ff;
                                    // Target channel bytes come from unsigned shifts and are
                                    // masked with 0x0ff where they are used.
                                    dstMulPix = (int)(((uint)dst[i]) >> 16);

                                    finalRed = (srcMulPix * a + ((dstMulPix & 0x0ff) * dstAlpha >> 8))/ finalAlpha;

                                    srcMulPix = (color >> 8) & 0x0ff;
                                    dstMulPix = (int)(((uint)dst[i]) >> 8);

                                    finalGreen = (srcMulPix * a + ((dstMulPix & 0x0ff) * dstAlpha >> 8))/ finalAlpha;

                                    srcMulPix = color & 0x0ff;
                                    dstMulPix = dst[i];

                                    finalBlue = (srcMulPix * a + ((dstMulPix & 0x0ff) * dstAlpha >> 8))/ finalAlpha;

                                    // Clamp, because the mixed 255 and 256 scaling can exceed 255.
                                    if (finalRed > 0x0ff) {
                                        finalRed = 0x0ff;
                                    }
                                    if (finalGreen > 0x0ff) {
                                        finalGreen = 0x0ff;
                                    }
                                    if (finalBlue > 0x0ff) {
                                        finalBlue = 0x0ff;
                                    }
                                    
                                    dst[i] = finalAlpha << 24 | finalRed << 16 | finalGreen << 8 | finalBlue;
                                }
                            }
			            }
			            i += diffW;
		            }   
                } 
	        }
        }
        /// <summary>
        /// Outlines a rectangle with four DrawLineARGB calls whose end points are inclusive, so the
        /// outline covers w + 1 by h + 1 pixels. Each corner is an end point of two lines and is
        /// drawn twice, which blends a translucent colour twice there.
        /// </summary>
        private static void DrawRectARGB(int[] dst, int dstW, int dstH, int dstA,
							int x, int y, int w, int h, int color) {
	        DrawLineARGB(dst, dstW, dstH, dstA, x, y, x + w, y, color);
            DrawLineARGB(dst, dstW, dstH, dstA, x, y, x, y + h, color);
            DrawLineARGB(dst, dstW, dstH, dstA, x + w, y, x + w, y + h, color);
            DrawLineARGB(dst, dstW, dstH, dstA, x, y + h, x + w, y + h, color);
        }
        /// <summary>
        /// Copies the part of a srcW by srcH array that lies under a dstW by dstH window placed at
        /// x, y into dst, starting at offset with rows scanlength apart. Only the source bounds
        /// clip, not _customGraphicsClip. Example: x -2, window width 5, srcW 10 give x0 0 and x1
        /// 3, so source columns 0 to 2 land in window columns 2 to 4.
        /// </summary>
        private static void CopyArea(int[] src, int srcW, int srcH, int[] dst,
							int offset, int scanlength, int x, int y, int dstW, int dstH) {
	        RalvaTor.Assert(dst != null, "CopyArea: Target is null!");
            RalvaTor.Assert(src != null, "CopyArea: Source is null!");
            RalvaTor.Assert(dst != src, "CopyArea: Target is same as Source!");
            RalvaTor.Assert(dst.Length >= (dstW * dstH), "CopyArea: Target array is smaller than the dimensions indicate!");
            RalvaTor.Assert(src.Length >= (srcW * srcH), "CopyArea: Target array is smaller than the dimensions indicate!");

            // Half-open intersection of the window with the source.
            int x0 = x > 0 ? x : 0;
            int x1 = x + dstW < srcW ? x + dstW : srcW;
            int y0 = y > 0 ? y : 0;
            int y1 = y + dstH < srcH ? y + dstH : srcH;

            if (x0 > x1 || y0 > y1) {
                return;
            }

            // i is the target index one before the first copied pixel, shifted right and down by
            // the part of the window hanging off the source's left or top edge; j is the matching
            // source index, also one before.
            int i = x0 - x + (y0 - y) * scanlength - 1 + offset;
            int j = x0 + y0 * srcW - 1;

            // From here dstW and dstH hold the clipped copy size, not the window size.
            dstW = x1 - x0;
            dstH = y1 - y0;

            while ((dstH--) != 0) {
                for (int k = dstW; (k--) != 0;) {
                    dst[++i] = src[++j];
                }
                // After each row, i moves to the next scanline and j to the next source row,
                // skipping the columns that were not copied.
                i += scanlength - dstW;
                j += srcW - dstW;
            }
        }
        /// <summary>
        /// Draws a line between both end points inclusive with Bresenham stepping, clipped to the
        /// intersection of the target and _customGraphicsClip. Alpha 0 draws nothing, 255
        /// overwrites, and other alphas blend onto an opaque target (dstA 0) or composite with the
        /// target's alpha. Steep lines are drawn with the axes swapped, so each loop pass moves one
        /// pixel along the major axis.
        /// </summary>
        private static void DrawLineARGB(int[] dst, int dstW, int dstH, int dstA,
							int x0, int y0, int x1, int y1, int color) {
            RalvaTor.Assert(dst != null, "DrawLineARGB: Target is null!");
            RalvaTor.Assert(dst.Length >= (dstW * dstH), "DrawLineARGB: Target array is smaller than the dimensions indicate!");
            int a = (int)((uint)color >> 24);
            if (a == 0) return;

            // The clip rectangle is the shared clip intersected with the target, made inclusive by
            // the decrements below so it can be compared with the inclusive end points.
            int clipX0 = _customGraphicsClipX > 0 ? _customGraphicsClipX : 0;
            int clipX1 = _customGraphicsClipX + _customGraphicsClipW < dstW ? _customGraphicsClipX + _customGraphicsClipW : dstW;
            int clipY0 = _customGraphicsClipY > 0 ? _customGraphicsClipY : 0;
            int clipY1 = _customGraphicsClipY + _customGraphicsClipH < dstH ? _customGraphicsClipY + _customGraphicsClipH : dstH;

            clipX1--;
            clipY1--;

            // Lines whose bounding box misses the clip rectangle are rejected before any stepping.
            if (Math.Max(x0, x1) < clipX0 || Math.Min(x0, x1) > clipX1 ||
                Math.Max(y0, y1) < clipY0 || Math.Min(y0, y1) > clipY1) {
                return;
            }

            // Bresenham's algorithm: -1 < m < +1

            int dx = x1 - x0;
            int dy = y1 - y0;

            bool swappedAxes = false;
            // For steep lines the coordinates and the clip bounds are swapped together, so from
            // here x names the major axis and y the minor one.
            if (Math.Abs(dy) > Math.Abs(dx)) {
                swappedAxes = true;

                int swap = x0;
                x0 = y0;
                y0 = swap;

                swap = x1;
                x1 = y1;
                y1 = swap;

                swap = clipX0;
                clipX0 = clipY0;
                clipY0 = swap;

                swap = clipX1;
                clipX1 = clipY1;
                clipY1 = swap;
            }

            // Ordering the end points makes x increase, so iy alone gives the minor direction.
            if (x0 > x1) {
                int swap = x0;
                x0 = x1;
                x1 = swap;

                swap = y0;
                y0 = y1;
                y1 = swap;
            }

            dx = x1 - x0;
            dy = Math.Abs(y1 - y0);

            // err starts at half the major length, the Bresenham midpoint; each major step
            // subtracts dy, and a negative err triggers a minor step.
            int err = dx / 2;
            int iy = y0 < y1 ? 1 : -1;

            // A start left of the clip is advanced to clipX0 by running the error term without
            // drawing, so the pixels inside match the unclipped line.
            if (x0 < clipX0) {
                int x;
                for (x = x0; x < clipX0; ++x) {
                    err -= dy;
                    if (err < 0) {
                        y0 += iy;
                        err += dx;
                    }
                }
                x0 = clipX0;
            }

            // Then major steps are taken, still without drawing, until the minor coordinate is
            // inside the clip rows.
            while (y0 < clipY0 || y0 > clipY1) {
                ++x0;

                err -= dy;
                if (err < 0) {
                    y0 += iy;
                    err += dx;
                }
            }

            // The end is clipped to clipX1 and then turned into a pixel count, x1 - x0 + 1; a
            // count of zero or less draws nothing.
            x1 = x1 < clipX1 ? x1 : clipX1;

            x1 -= x0 - 1;

            int ix, offSwap, offMain;
            // offMain is the target index of the current pixel. With swapped axes x0 is the row
            // and y0 the column, so a major step moves dstW and a minor step iy; otherwise a major
            // step moves 1 and a minor step one row up or down.
            if (swappedAxes) {
                offMain = x0 * dstW + y0;
                ix = dstW;
                offSwap = iy;
            } else {
                offMain = y0 * dstW + x0;
                ix = 1;
                offSwap = iy > 0 ? dstW : -dstW;
            }

            // Opaque colour: pixels are stored directly.
            if (a == 0xff) {
                while ((x1--) > 0) {
                    dst[offMain] = color;
                    offMain += ix;

                    err -= dy;
                    // After a minor step the minor coordinate is checked again; since it moves in
                    // one direction only, leaving the clip rows through either edge ends the line,
                    // by break or by return.
                    if (err < 0) {
                        y0 += iy;
                        offMain += offSwap;
                        err += dx;

                        if (y0 < clipY0) {
                            break;
                        }
                        if (y0 > clipY1) {
                            return;
                        }
                    }
                }

            } else {
                // Opaque target: each channel is target + (colour - target) * alpha / 256, with
                // result alpha forced to 0xFF. Example: target red 0, colour red 255, alpha 128
                // gives 127.
                if (dstA == 0) {

                    int colRB = color & 0xFF00FF;
                    int colAG = color & 0x00FF00;

                    while ((x1--) > 0) {
                        int clr = unchecked((int)0xFF000000);

                        int dstpix_RB = dst[offMain] & 0xFF00FF;
                        int dstpix_AG = dst[offMain] & 0x00FF00;

                        clr |= (dstpix_RB + (((colRB - dstpix_RB) * a) >> 8)) & 0xFF00FF;
                        clr |= (dstpix_AG + (((colAG - dstpix_AG) * a) >> 8)) & 0x00FF00;

                        dst[offMain] = clr;

                        offMain += ix;

                        err -= dy;
                        if (err < 0) {
                            y0 += iy;
                            offMain += offSwap;
                            err += dx;

                            if (y0 < clipY0) {
                                break;
                            }
                            if (y0 > clipY1) {
                                return;
                            }
                        }
                    }
                } else {

                    while ((x1--) > 0) {

                        int dstArgb = dst[offMain];
                        int dstAlpha = (int)((uint)dstArgb >> 24);
                        // Translucent colour on a target that keeps alpha: a transparent target
                        // pixel takes the colour, an opaque one gets the packed blend above, and a
                        // translucent one gets the over-operator compositing also used by BlitARGB
                        // and FillRectARGB.
                        if (dstAlpha == 0) {
                            dst[offMain] = color;
                        } else if (dstAlpha == 0xff) {
                            int clr = unchecked((int)0xFF000000);

                            int dstpix_RB = dst[offMain] & 0xFF00FF;
                            int dstpix_AG = dst[offMain] & 0x00FF00;

                            clr |= (dstpix_RB + ((((color & 0xFF00FF) - dstpix_RB) * a) >> 8)) & 0xFF00FF;
                            clr |= (dstpix_AG + ((((color & 0x00FF00) - dstpix_AG) * a) >> 8)) & 0x00FF00;

                            dst[offMain] = clr;
                        } else {
                            int finalAlpha = (255 * 255 - ((255 - dstAlpha) * (255 - a))) >> 8;

                            if (finalAlpha == 0) {
                                dst[offMain] = 0;
                            } else {
                                dstAlpha = (255 - a) * dstAlpha;
                                int srcMulPix;
                                int dstMulPix;

                                int finalRed;
                                int finalGreen;
                                int finalBlue;

                                srcMulPix = (color >> 16) & 0x0ff;
                                dstMulPix = (int)(((uint)dst[offMain]) >> 16);

                                finalRed = (srcMulPix * a + ((dstMulPix & 0x0ff) * dstAlpha >> 8))/ finalAlpha;

                                srcMulPix = (color >> 8) & 0x0ff;
                                dstMulPix = (int)(((uint)dst[offMain]) >> 8);

                                finalGreen = (srcMulPix * a + ((dstMulPix & 0x0ff) * dstAlpha >> 8))/ finalAlpha;

                                srcMulPix = color & 0x0ff;
                                dstMulPix = dst[offMain];

                                finalBlue = (srcMulPix * a + ((dstMulPix & 0x0ff) * dstAlpha >> 8))/ finalAlpha;

                                if (finalRed > 0x0ff) {
                                    finalRed = 0x0ff;
                                }
                                if (finalGreen > 0x0ff) {
                                    finalGreen = 0x0ff;
                                }
                                if (finalBlue > 0x0ff) {
                                    finalBlue = 0x0ff;
                                }

                                dst[offMain] = finalAlpha << 24 | finalRed << 16 | finalGreen << 8 | finalBlue;
                            }
                        }
                        // Stepping is shared by all three cases and comes after the write, so the
                        // first pixel drawn is the clipped start.
                        offMain += ix;

                        err -= dy;
                        if (err < 0) {
                            y0 += iy;
                            offMain += offSwap;
                            err += dx;

                            if (y0 < clipY0) {
                                break;
                            }
                            if (y0 > clipY1) {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the module section: a 16-bit count, then module types, X, Y, widths, heights and
        /// usage, one array per field. Each optional field is read only when its RalvaTorConfig
        /// switch and, where sprite flags are in use, its _bs_flags bit mark it as present, and
        /// byte or short storage is chosen the same way. Returns the offset just past the section.
        /// </summary>
        private int LoadModules_NI(int offset, byte[] file) {

            // The count is little-endian: bytes 0x34, 0x12 give 0x1234 = 4660. The short cast
            // makes values from 0x8000 up negative, and the arrays guarded by the count test below
            // are then skipped.
            _nModules = (short) ((file[offset++] & 0xff) | ((file[offset++] & 0xff) << 8));

            if (RalvaTorConfig.sprite_debugLoading) System.Console.WriteLine("nModules = " + _nModules);

            if (_nModules > 0) {
                // Short X and Y take priority over byte X and Y; the byte arrays need bit 0x00002
                // of _bs_flags when sprite flags are used.
                if (RalvaTorConfig.sprite_useModuleXYShort &&
                    (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_XY_SHORT) != 0)) {
                    _modules_x_short = new short[_nModules];
                    _modules_y_short = new short[_nModules];
                } else if (RalvaTorConfig.sprite_useModuleXY) {
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 0x00002) != 0) {
                        _modules_x_byte = new byte[_nModules];
                        _modules_y_byte = new byte[_nModules];
                    }
                }

                if (RalvaTorConfig.sprite_useModuleWHShort) {
                    _modules_w_short = new short[_nModules];
                    _modules_h_short = new short[_nModules];
                } else {
                    _modules_w_byte = new byte[_nModules];
                    _modules_h_byte = new byte[_nModules];
                }

                // The colour arrays are allocated here but not filled from the file by this
                // method.
                if (RalvaTorConfig.sprite_useMultipleModuleTypes) {
                    _module_types = new byte[_nModules];

                    if (RalvaTorConfig.sprite_useModuleColorAsByte) {
                        _module_colors_byte = new byte[_nModules];
                    } else {
                        _module_colors_int = new int[_nModules];
                    }
                }

                // Types come first in the file, before the X and Y arrays.
                if (RalvaTorConfig.sprite_useMultipleModuleTypes) {
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 0x00004) != 0) {
                        Array.Copy(file, offset, _module_types, 0, _nModules);
                        offset += _nModules;
                    }
                }

                // Repeats the allocation tests above exactly, so each read fills an array that was
                // allocated; changing one condition without the other leaves a null array to be
                // written.
                if (RalvaTorConfig.sprite_useModuleXYShort &&
                    (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_XY_SHORT) != 0)) {
                    offset = readArray2Short(file, offset, _modules_x_short, 0, _nModules, false, false);
                    offset = readArray2Short(file, offset, _modules_y_short, 0, _nModules, false, false);
                } else if (RalvaTorConfig.sprite_useModuleXY) {
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 0x00002) != 0) {
                        Array.Copy(file, offset, _modules_x_byte, 0, _nModules);
                        offset += _nModules;

                        Array.Copy(file, offset, _modules_y_byte, 0, _nModules);
                        offset += _nModules;
                    }
                }

                // Widths and heights are always present. When sprite flags are used and
                // BS_MODULES_WH_SHORT is clear, readArray2Short gets its two trailing arguments
                // true, otherwise false.
                if (RalvaTorConfig.sprite_useModuleWHShort) {
                    if (RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_MODULES_WH_SHORT) == 0) {
                        offset = readArray2Short(file, offset, _modules_w_short, 0, _nModules, true, true);
                        offset = readArray2Short(file, offset, _modules_h_short, 0, _nModules, true, true);
                    } else {
                        offset = readArray2Short(file, offset, _modules_w_short, 0, _nModules, false, false);
                        offset = readArray2Short(file, offset, _modules_h_short, 0, _nModules, false, false);
                    }
                } else {
                    Array.Copy(file, offset, _modules_w_byte, 0, _nModules);
                    offset += _nModules;

                    Array.Copy(file, offset, _modules_h_byte, 0, _nModules);
                    offset += _nModules;
                }
            }

            // Usage is read outside the count test, one byte per module.
            if (RalvaTorConfig.sprite_useModuleUsageFromSprite) {
                if (RalvaTorConfig.sprite_debugLoading) System.Console.WriteLine("Module usage... offset = " + offset + " _nModules = " + _nModules);
                if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_USAGE) != 0) {
                    _modules_usage = new byte[_nModules];
                    Array.Copy(file, offset, _modules_usage, 0, _nModules);
                    offset += _nModules;
                }
            }

            return offset;
        }

        /// <summary>
        /// Reads the frame-module section: a 16-bit count, then module indices, X offsets, Y
        /// offsets, optional palettes and flags, one array per field. With
        /// sprite_useSingleArrayForFMAF the section is instead four byte planes packed into
        /// _fmodules, and the method returns right after them.
        /// </summary>
        private int LoadFModules_NI(int offset, byte[] file) {

            int nFModules = (short) ((file[offset++] & 0xff) | ((file[offset++] & 0xff) << 8));

            if (RalvaTorConfig.sprite_debugLoading) System.Console.WriteLine("nFModules = " + nFModules);

            if (nFModules > 0) {
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF) {
                    _fmodules = new byte[nFModules << 2];
                    for (int j = 0; j < 4; j++) {
                        for (int i = 0; i < nFModules; i++) {
                            // Transposes planes into records: with two frame modules, file bytes
                            // a0 a1 b0 b1 c0 c1 d0 d1 become a0 b0 c0 d0 a1 b1 c1 d1, so frame
                            // module i's fields sit at i * 4 to i * 4 + 3.
                            _fmodules[(i << 2) + j] = file[offset++];
                        }
                    }
                    return offset;
                }

                // Short indices when forced, or when allowed and BS_FM_INDEX_SHORT is set; the
                // read below uses an equivalent test, so it fills the array allocated here.
                if (RalvaTorConfig.sprite_forceShortIndexForFModules || (RalvaTorConfig.sprite_allowShortIndexForFModules && (_bs_flags & BS_FM_INDEX_SHORT) != 0)) {
                    _fmodules_id_short = new short[nFModules];
                } else {
                    _fmodules_id_byte = new byte[nFModules];
                }

                if (RalvaTorConfig.sprite_useFMOffShort) {
                    _fmodules_ox_short = new short[nFModules];
                    _fmodules_oy_short = new short[nFModules];
                } else {
                    _fmodules_ox_byte = new byte[nFModules];
                    _fmodules_oy_byte = new byte[nFModules];
                }

                _fmodules_flags = new byte[nFModules];

                // With the flag set the file stores shorts; when forced without the flag,
                // readArray2Short gets its two trailing arguments true.
                if ((RalvaTorConfig.sprite_forceShortIndexForFModules || RalvaTorConfig.sprite_allowShortIndexForFModules) && (_bs_flags & BS_FM_INDEX_SHORT) != 0) {
                    offset = readArray2Short(file, offset, _fmodules_id_short, 0, nFModules, false, false);
                } else if (RalvaTorConfig.sprite_forceShortIndexForFModules) {
                    offset = readArray2Short(file, offset, _fmodules_id_short, 0, nFModules, true, true);
                } else {
                    Array.Copy(file, offset, _fmodules_id_byte, 0, nFModules);
                    offset += nFModules;
                }

                if (RalvaTorConfig.sprite_useFMOffShort) {
                    // When sprite flags mark the offsets as not short, each byte is sign-extended
                    // through sbyte, so 0xFE becomes -2.
                    if (RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_FM_OFF_SHORT) == 0) {
                        for (int i = 0; i < nFModules; i++) {
                            _fmodules_ox_short[i] = (sbyte) file[offset++];
                        }
                        for (int i = 0; i < nFModules; i++) {
                            _fmodules_oy_short[i] = (sbyte) file[offset++];
                        }
                    } else {
                        offset = readArray2Short(file, offset, _fmodules_ox_short, 0, nFModules, false, false);
                        offset = readArray2Short(file, offset, _fmodules_oy_short, 0, nFModules, false, false);
                    }
                } else {
                    Array.Copy(file, offset, _fmodules_ox_byte, 0, nFModules);
                    offset += nFModules;

                    Array.Copy(file, offset, _fmodules_oy_byte, 0, nFModules);
                    offset += nFModules;
                }

                // Per-frame-module palettes are optional and come between the offsets and the
                // flags.
                if (RalvaTorConfig.sprite_useFMPalette) {
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_FM_PALETTE) != 0) {
                        _fmodules_pal = new byte[nFModules];
                        Array.Copy(file, offset, _fmodules_pal, 0, nFModules);
                        offset += nFModules;
                    }
                }

                // Flags are the last array of the section.
                Array.Copy(file, offset, _fmodules_flags, 0, nFModules);
                offset += nFModules;
            }

            return offset;
        }

        /// <summary>
        /// Reads the frame section. An optional frame-rect block with its own count comes first.
        /// Then a second count, per-frame module counts, first-module indices, per-frame rect
        /// starts, bounding rects and collision rects follow, each present or sized according to
        /// RalvaTorConfig and _bs_flags. BS_FM_OFF_SHORT decides between byte and short storage for
        /// every four-value rect array.
        /// </summary>
        private int LoadFrames_NI(int offset, byte[] file) {

            if (RalvaTorConfig.sprite_useFrameRects && (_bs_flags & BS_FRAME_RECTS) != 0) {
                // Rect values come four per frame, so the array size is this count shifted left by
                // 2.
                int nFrames = (short) ((file[offset++] & 0xff) | ((file[offset++] & 0xff) << 8));
                if ((_bs_flags & BS_FM_OFF_SHORT) == 0) {
                    _frames_rects = new byte[nFrames << 2];
                    Array.Copy(file, offset, _frames_rects, 0, nFrames << 2);
                    offset += (nFrames << 2);
                } else {
                    _frames_rects_short = new short[nFrames << 2];
                    offset = readArray2Short(file, offset, _frames_rects_short, 0, nFrames << 2, false, false);
                }
            }

            // This count, not the one in the rect block, sizes every per-frame array below.
            int nFrames2 = (short) ((file[offset++] & 0xff) | ((file[offset++] & 0xff) << 8));

            if (RalvaTorConfig.sprite_debugLoading) System.Console.WriteLine("nFrames = " + nFrames2);

            if (nFrames2 > 0) {
                // Same short-or-byte selection as the frame-module indices, keyed on BS_NFM_SHORT.
                if ((RalvaTorConfig.sprite_forceShortNumOfFModules || RalvaTorConfig.sprite_allowShortNumOfFModules) && (_bs_flags & BS_NFM_SHORT) != 0) {
                    _frames_nfm_short = new short[nFrames2];
                    offset = readArray2Short(file, offset, _frames_nfm_short, 0, nFrames2, false, false);
                } else if (RalvaTorConfig.sprite_forceShortNumOfFModules) {
                    _frames_nfm_short = new short[nFrames2];
                    offset = readArray2Short(file, offset, _frames_nfm_short, 0, nFrames2, true, true);
                } else {
                    _frames_nfm_byte = new byte[nFrames2];
                    Array.Copy(file, offset, _frames_nfm_byte, 0, nFrames2);
                    offset += nFrames2;
                }

                _frames_fm_start = new short[nFrames2];
                // When the file has no start table, each start is the running total of the
                // preceding frames' module counts from GetFModules, computed after the count
                // arrays above are loaded: counts 3, 2, 4 give starts 0, 3, 5.
                if (RalvaTorConfig.sprite_alwaysBsNoFmStart) {
                    short fmStart = 0;
                    for (int i = 0; i < nFrames2; i++) {
                        _frames_fm_start[i] = fmStart;
                        fmStart += (short) GetFModules(i);
                    }
                } else {
                    offset = readArray2Short(file, offset, _frames_fm_start, 0, nFrames2, false, false);
                }

                // Rect starts are a running sum of one count byte per frame, with an extra final
                // entry holding the total, so frame i's entries lie between start i and start i +
                // 1. Counts 2, 0, 3 give 0, 2, 2, 5.
                if (RalvaTorConfig.sprite_useFrameRects && (_bs_flags & BS_FRAME_RECTS) != 0) {
                    _frames_rects_start = new short[nFrames2 + 1];
                    short frectsStart = 0;
                    for (int i = 0; i < nFrames2; i++) {
                        _frames_rects_start[i] = frectsStart;
                        frectsStart += file[offset++];
                    }
                    _frames_rects_start[nFrames2] = frectsStart;
                }

                // Precomputed bounding rects are in the file unless a config switch or
                // BS_SKIP_FRAME_RC says otherwise; when present but not kept they are stepped over
                // by size, 4 bytes per frame, or 8 when the values are shorts.
                if (!RalvaTorConfig.sprite_alwaysBsSkipFrameRc && (_bs_flags & BS_SKIP_FRAME_RC) == 0) {
                    if (RalvaTorConfig.sprite_usePrecomputedFrameRect) {
                        if ((_bs_flags & BS_FM_OFF_SHORT) == 0) {
                            _frames_rc = new byte[nFrames2 << 2];
                            Array.Copy(file, offset, _frames_rc, 0, nFrames2 << 2);
                            offset += (nFrames2 << 2);
                        } else {
                            _frames_rc_short = new short[nFrames2 << 2];
                            offset = readArray2Short(file, offset, _frames_rc_short, 0, nFrames2 << 2, false, false);
                        }
                    } else {
                        offset += ((_bs_flags & BS_FM_OFF_SHORT) == 0) ? (nFrames2 << 2) : (nFrames2 << 3);
                    }
                }

                // Collision rects, stored like the bounding rects with four values per frame.
                if (RalvaTorConfig.sprite_useFrameCollRC) {
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_FRAME_COLL_RC) != 0) {
                        if ((_bs_flags & BS_FM_OFF_SHORT) == 0) {
                            _frames_col = new byte[nFrames2 << 2];
                            Array.Copy(file, offset, _frames_col, 0, nFrames2 << 2);
                            offset += (nFrames2 << 2);
                        } else {
                            _frames_col_short = new short[nFrames2 << 2];
                            offset = readArray2Short(file, offset, _frames_col_short, 0, nFrames2 << 2, false, false);
                        }
                    }
                }
            }

            return offset;
        }

        /// <summary>
        /// Reads the animation-frame section: a 16-bit count, then frame indices, times, X offsets,
        /// Y offsets and flags, one array per field. With sprite_useSingleArrayForFMAF the five
        /// byte planes are transposed into 5-byte records in _aframes, record i at i * 5, and the
        /// method returns right after.
        /// </summary>
        private int LoadAFrames_NI(int offset, byte[] file) {

            int nAFrames = (short) ((file[offset++] & 0xff) | ((file[offset++] & 0xff) << 8));

            if (RalvaTorConfig.sprite_debugLoading) System.Console.WriteLine("nAFrames = " + nAFrames);

            if (nAFrames > 0) {
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF) {
                    _aframes = new byte[nAFrames * 5];
                    for (int j = 0; j < 5; j++) {
                        for (int i = 0; i < nAFrames; i++) {
                            _aframes[i * 5 + j] = file[offset++];
                        }
                    }
                    return offset;
                }

                // Short frame indices follow the same rule as frame-module indices, keyed on
                // BS_AF_INDEX_SHORT.
                if ((RalvaTorConfig.sprite_forceShortIndexForAFrames || RalvaTorConfig.sprite_allowShortIndexForAFrames) && (_bs_flags & BS_AF_INDEX_SHORT) != 0) {
                    _aframes_frame_short = new short[nAFrames];
                    offset = readArray2Short(file, offset, _aframes_frame_short, 0, nAFrames, false, false);
                } else if (RalvaTorConfig.sprite_forceShortIndexForAFrames) {
                    _aframes_frame_short = new short[nAFrames];
                    offset = readArray2Short(file, offset, _aframes_frame_short, 0, nAFrames, true, true);
                } else {
                    _aframes_frame_byte = new byte[nAFrames];
                    Array.Copy(file, offset, _aframes_frame_byte, 0, nAFrames);
                    offset += nAFrames;
                }

                // Times take one byte each and are always present.
                _aframes_time = new byte[nAFrames];
                Array.Copy(file, offset, _aframes_time, 0, nAFrames);
                offset += nAFrames;

                // Short offset arrays may still be stored as signed bytes when sprite flags have
                // BS_AF_OFF_SHORT clear; they are then sign-extended on read.
                if (RalvaTorConfig.sprite_useAfOffShort) {
                    _aframes_ox_short = new short[nAFrames];
                    _aframes_oy_short = new short[nAFrames];
                    if (RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_AF_OFF_SHORT) == 0) {
                        for (int i = 0; i < nAFrames; i++) {
                            _aframes_ox_short[i] = (sbyte) file[offset++];
                        }
                        for (int i = 0; i < nAFrames; i++) {
                            _aframes_oy_short[i] = (sbyte) file[offset++];
                        }
                    } else {
                        offset = readArray2Short(file, offset, _aframes_ox_short, 0, nAFrames, false, false);
                        offset = readArray2Short(file, offset, _aframes_oy_short, 0, nAFrames, false, false);
                    }
                } else {
                    _aframes_ox_byte = new byte[nAFrames];
                    _aframes_oy_byte = new byte[nAFrames];
                    Array.Copy(file, offset, _aframes_ox_byte, 0, nAFrames);
                    offset += nAFrames;

                    Array.Copy(file, offset, _aframes_oy_byte, 0, nAFrames);
                    offset += nAFrames;
                }

                // Flags close the section.
                _aframes_flags = new byte[nAFrames];
                Array.Copy(file, offset, _aframes_flags, 0, nAFrames);
                offset += nAFrames;
            }

            return offset;
        }

        /// <summary>
        /// Reads the animation section: a 16-bit count, per-animation frame counts stored as bytes
        /// or shorts by the same rules as the other count arrays, and the index of each animation's
        /// first animation frame, either read from the file or computed.
        /// </summary>
        private int LoadAnims_NI(int offset, byte[] file) {

            int nAnims = (short) ((file[offset++] & 0xff) | ((file[offset++] & 0xff) << 8));

            if (RalvaTorConfig.sprite_debugLoading) System.Console.WriteLine("nAnims = " + nAnims);

            if (nAnims > 0) {
                // Short counts when the file marks them with BS_NAF_SHORT and shorts are allowed
                // or forced; forced without the flag passes true for both trailing arguments.
                if ((RalvaTorConfig.sprite_forceShortNumOfAFrames || RalvaTorConfig.sprite_allowShortNumOfAFrames) && (_bs_flags & BS_NAF_SHORT) != 0) {
                    _anims_naf_short = new short[nAnims];
                    offset = readArray2Short(file, offset, _anims_naf_short, 0, nAnims, false, false);
                } else if (RalvaTorConfig.sprite_forceShortNumOfAFrames) {
                    _anims_naf_short = new short[nAnims];
                    offset = readArray2Short(file, offset, _anims_naf_short, 0, nAnims, true, true);
                } else {
                    _anims_naf_byte = new byte[nAnims];
                    Array.Copy(file, offset, _anims_naf_byte, 0, nAnims);
                    offset += nAnims;
                }

                _anims_af_start = new short[nAnims];
                // Without a start table each start is the running total of GetAFrames over the
                // earlier animations, computed after the counts are loaded; counts 4, 1 give
                // starts 0, 4.
                if (RalvaTorConfig.sprite_alwaysBsNoAfStart) {
                    short afStart = 0;
                    for (int i = 0; i < nAnims; i++) {
                        _anims_af_start[i] = afStart;
                        afStart += (short) GetAFrames(i);
                    }
                } else {
                    offset = readArray2Short(file, offset, _anims_af_start, 0, nAnims, false, false);
                }
            }

            return offset;
        }
    }
}
