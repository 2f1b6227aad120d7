/*
 * Draws one sprite module, or records or measures it instead, according to the sprite's current
 * operation and many RalvaTorConfig switches. PaintModule can defer the call into
 * WP7CGame.DrawFunctionList, remaps the module index, and handles the mark and compute-rect
 * operations, which update _modules_usage or the _rectX1.._rectY2 box without drawing. Modules
 * with a nonzero type are drawn as primitives (rectangles, arcs, triangles, lines, gradients) from
 * module colors and _modules_extra_info. Ordinary modules come from sheet images, per-module
 * images, per-module ARGB arrays or freshly decoded pixels, with flag bits 1, 2 and 4 mapped
 * through midp2_flags to mirror and 90-degree rotation. Shared state touched includes
 * s_moduleBufferState, the pool caches and the Graphics clip, which is restored where it is
 * narrowed.
 */
using System;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using WP7Lib.Drawing;
using WP7Lib;
using WP7Lib.Lib2D;
using WP7Lib.Util;

namespace WP7Lib.Lib2D
{
    #region ASprite Class
    public partial class ASprite 
    {
        /// <summary>
        /// Paints module at (posX, posY); in flags, bit 1 mirrors horizontally, bit 2 mirrors
        /// vertically and bit 4 rotates by 90 degrees, as the primitive cases below show. The
        /// method has many early returns, and each branch either draws once, records, or does
        /// nothing. A null g keeps special-type modules out of the primitive block, so those
        /// modules can still reach the bounding-box update. useDrawFunc matters only for the
        /// deferral decision at the top.
        /// </summary>
        public void PaintModule(Graphics g, int module, int posX, int posY, int flags, bool useDrawFunc)
		{
            // Deferral requires all three conditions, and it stores the module index as passed in,
            // because mapping is applied only further down in this method.
            if (useDrawFunc && m_useDrawFunction && _operation == 0)    // rect/mark operations are not drawings
            {                
                WP7CGame.DrawFunctionList.Add(new ModuleDrawFunction(g, this, module, posX, posY, flags));
                return;
            }            
            // When the debug toggle is compiled in and s_debugSkipPaintModule is set, every module
            // call ends here with no effect.
            if (RalvaTorConfig.sprite_debugTogglePaintModule && s_debugSkipPaintModule)
            {                
                // Debugging purposes
                return;
            }

            // The trace shows the module index before mapping and prints flags in hexadecimal.
            if (_bTraceNow)
                Console.WriteLine("PaintModule(g_  " + module + ", " + posX + ", " + posY + ", 0x" + Integer.toHexString(flags) + ")");

            // A negative _cur_map turns remapping off. Otherwise every later step, including
            // marking, caches and pool updates, uses the mapped index. For example, with _cur_map
            // 1 and _map[1][5] equal to 12, a request for module 5 draws module 12.
            if (RalvaTorConfig.sprite_useModuleMapping && _cur_map >= 0)
            {
                module = _map[_cur_map][module];
            }
            
            if (RalvaTorConfig.sprite_useOperationMark)
			{
                // Marking records usage only and never draws. Each module owns one byte in which
                // bit n means the module was painted with transform bits n (flags & 7). For
                // example, flags 5 ORs 0x20 into the byte, and repeated calls with the same flags
                // leave it unchanged.
                if (_operation == OPERATION_MARK)
                {
                    RalvaTor.Assert(_modules_usage != null, "PaintModule: Using OPERATION_MARK, but marking array is not allocated! Make sure to call ModuleMarking_Init() first!");
                    _modules_usage[module] |= (byte)(1 << (flags & 7));
                    return;
                }                
            }
			else
			{
                // With marking compiled out, OPERATION_MARK is treated as an error rather than
                // falling through to a real draw.
                RalvaTor.Assert(_operation != OPERATION_MARK, "PaintModule: Using OPERATION_MARK but sprite_useOperationMark is FALSE!");
            }

			// w and h start as the module's stored size. originalW and originalH keep that
			// unswapped size for the pixel-array draws further down, which need the source
			// scanline length even after w and h have been swapped or replaced by effect output.
			int w = GetModuleWidth(module);
			int h = GetModuleHeight(module);
            int originalW = w;
            int originalH = h;

			// Rotation swaps the on-screen footprint, so a 16x8 module becomes 8 wide and 16 high.
			// The compute-rect box and the primitives use this rotated size, and several image
			// branches swap back to get the source size.
			if ((flags & 4) != 0)
			{
				int aux = w;
				w = h;
				h = aux;
			}

            #region Special Module Types
            // Modules with a nonzero type are primitives drawn with the current color and never
            // use image data. The color comes from the byte color table if configured. Otherwise
            // it is the grayscale of the int color when effect 7 is enabled, or parameter 0 of
            // effect 12 when that effect is enabled, or else the plain int color.
            if (RalvaTorConfig.sprite_useMultipleModuleTypes && _module_types[module] != 0 && g != null)
            {
                // SPECIAL MODULE TYPE
                if (RalvaTorConfig.sprite_useModuleColorAsByte)
                    g.setColor(_module_colors_byte[module]);
                else if (RalvaTorConfig.pfx_useSpriteEffectGrayscale && RalvaTor.PFX_IsEffectEnabled(7))
                    g.setColor(RalvaTor.PFX_GetGrayscaleColor(_module_colors_int[module]));
                else if (RalvaTorConfig.pfx_useSpriteEffectStencil && RalvaTor.PFX_IsEffectEnabled(12))
                    g.setColor(RalvaTor.PFX_GetParam(12, 0));
                else
                    g.setColor(_module_colors_int[module]);

                // Effect 11's parameter is a percentage applied to the already rotated size. For
                // example, w 40 with scale 150 gives (40*150)/100 = 60, and integer division
                // truncates, so w 3 at scale 50 becomes 1.
                if (RalvaTorConfig.pfx_useSpriteEffectScale && RalvaTor.PFX_IsEffectEnabled(11))
                {
                    int scale = RalvaTor.PFX_GetParam(11, 1);
                    w = (w * scale) / 100;
                    h = (h * scale) / 100;
                }

                // Types without a case, including type 5, draw nothing here but still return after
                // the switch. Type 5 affects only the bounding-box computation below.
                switch (_module_types[module])
                {
                    default:
                    {
                        break;
                    }

                    case 2:
                    {
                        // Byte colors are always filled solidly. An int color whose alpha byte is
                        // 0xFF or 0 is also treated as opaque, so only an alpha strictly between
                        // them, for example 0x80, goes through the AlphaRect translucent path.
                        if (RalvaTorConfig.sprite_useModuleColorAsByte)
                            RalvaTor.FillRect(g, posX, posY, w, h);
                        else // The module is using a color
                        if (((_module_colors_int[module] & 0xFF000000L) == 0xFF000000L) || ((_module_colors_int[module] & 0xFF000000L) == 0))
						{
                            // Under effect 10 the module's RGB is kept and its alpha byte is
                            // replaced by parameter 1. For example, color 0x00336699 with alpha
                            // 128 becomes 0x80336699 and is drawn translucently.
                            if (RalvaTorConfig.pfx_useSpriteEffectBlend && RalvaTor.PFX_IsEffectEnabled(10))
                            {
                                int alpha = RalvaTor.PFX_GetParam(10, 1);
                                RalvaTor.AlphaRect_SetColor((_module_colors_int[module] & 0x00FFFFFF) | (alpha << 24));
                                RalvaTor.AlphaRect_Draw(g, posX, posY, w, h);
                            }
                            else
							    RalvaTor.FillRect(g, posX, posY, w, h);
						}
						else // if the color has an alpha different than 0
						{
                            // Translucent colors keep their own alpha. The grayscale effect
                            // converts the full ARGB value before it is handed to
                            // AlphaRect_SetColor.
                            if (RalvaTorConfig.pfx_useSpriteEffectGrayscale && RalvaTor.PFX_IsEffectEnabled(7))
                            {
    							RalvaTor.AlphaRect_SetColor(RalvaTor.PFX_GetGrayscaleColor(_module_colors_int[module]));
	    						RalvaTor.AlphaRect_Draw(g, posX, posY, w, h);
                            }
                            else
                            {
    							RalvaTor.AlphaRect_SetColor(_module_colors_int[module]);
	    						RalvaTor.AlphaRect_Draw(g, posX, posY, w, h);
                            }
						}
                        break;
                    }

                    case 1:
                    {
                        // Unless sprite_useOriginalDrawRect is set, the outline is drawn one pixel
                        // narrower and shorter than the footprint, so a 10x6 module passes 9x5.
                        if (!RalvaTorConfig.sprite_useOriginalDrawRect)
                        {
                            w--;
                            h--;
                        }

                        // The blended outline builds its ARGB color the same way as the filled
                        // case: module RGB plus effect 10's alpha in the top byte.
                        if (RalvaTorConfig.pfx_useSpriteEffectBlend && RalvaTor.PFX_IsEffectEnabled(10))
                        {
                            int alpha = RalvaTor.PFX_GetParam(10, 1);
                            RalvaTor.DrawAlphaRect(g, posX, posY, w, h, (_module_colors_int[module] & 0x00FFFFFF) | (alpha << 24));
                        }
                        else
                            RalvaTor.DrawRect(posX, posY, w, h);
                        break; 
                    }

                    case 3:
                    case 4:
                    {
                        // Arc modules read a start angle and an arc angle from
                        // _modules_extra_info. An offset of -1 means the module has no extra info,
                        // and nothing is drawn. Type 3 draws the outline and type 4 fills it.
                        int pos = GetModuleExtraInfoOffset(module);
                        if (pos == -1)
                            break;
                        int startAngle = _modules_extra_info[pos];
                        int arcAngle = _modules_extra_info[pos + 1];
                        // The mirror bits reflect the angles and reverse the sweep direction, and
                        // rotation shifts the start angle. For example, start 30 and arc 90 become
                        // start 150 and arc -90 with bit 1. They become start -30 and arc -90 with
                        // bit 2. With bit 4 as well, the start moves a further 90 degrees back.
                        if ((flags & 1) != 0)
                        {
                            startAngle = 180 - startAngle;
                            arcAngle = -arcAngle;
                        }
                        if ((flags & 2) != 0)
                        {
                            startAngle = -startAngle;
                            arcAngle = -arcAngle;
                        }
                        if ((flags & 4) != 0)
                            startAngle -= 90;

                        if (_module_types[module] == 3)
                            g.drawArc(posX, posY, w, h, startAngle, arcAngle);
                        else
                            g.fillArc(posX, posY, w, h, startAngle, arcAngle);
                        break;
                    }

                    case 6:
                    case 7:
                    {
                        int pos = GetModuleExtraInfoOffset(module); 
                        if (pos == -1)
                            break;
                        // The triangle's vertices are (posX, posY) and the two extra-info points,
                        // taken as offsets from it. The transform bits are not applied to these
                        // points. Type 6 draws the three edges as separate lines and type 7 fills
                        // the triangle.
                        int ax = _modules_extra_info[pos];
                        int ay = _modules_extra_info[pos + 1];
                        int bx = _modules_extra_info[pos + 2];
                        int by = _modules_extra_info[pos + 3];

                        if (_module_types[module] == 6)
                        {
                            g.drawLine(posX, posY, posX + ax, posY + ay);
                            g.drawLine(posX + ax, posY + ay, posX + bx, posY + by);
                            g.drawLine(posX, posY, posX + bx, posY + by);
                        }
                        else
                            g.fillTriangle(posX, posY, posX + ax, posY + ay, posX + bx, posY + by);
                        break;
                    }

                    case 8:
                    {
                        // The line runs from the top-left to the bottom-right corner of the
                        // footprint. Mirroring swaps the relevant endpoints. For example, w 10, h
                        // 4 at (0,0) with bit 1 draws from (10,0) to (0,4), and with bit 2 it
                        // draws from (0,4) to (10,0).
                        int x1 = posX;
                        int x2 = posX + w;
                        int y1 = posY;
                        int y2 = posY + h;

                        // Check for mirroring operations
                        if ((flags & 1) != 0)
                        {
                            int aux = x1;
                            x1 = x2;
                            x2 = aux;
                        }
                        if ((flags & 2) != 0)
                        {
                            int aux = y1;
                            y1 = y2;
                            y2 = aux;
                        }
                        if ((flags & 4) != 0)
                        {
                            // Under rotation the x endpoints are swapped in addition to the w/h
                            // swap made at the start, so the diagonal runs the other way within
                            // the rotated box.
                            int aux = x1;
                            x1 = x2;
                            x2 = aux;
                        }                        
                        RalvaTor.DrawLine(g, x1, y1, x2, y2);
                        break;
                    }

                    case 9:
                    {
                        // The gradient runs from the module's int color to a second color held in
                        // extra info, and an offset of -1 draws nothing.
                        int pos = GetModuleExtraInfoOffset(module);
                        if (pos == -1)
                            break;

                        int color1 = _module_colors_int[module];
                        int color2 = _modules_extra_info[pos] & 0xFFFF;
                        // The second color is rebuilt from two 16-bit halves: extra info 0x3344
                        // and 0x1122 give 0x11223344. unchecked keeps the 0xFFFF0000 mask a valid
                        // int literal.
                        color2 |= ((_modules_extra_info[pos + 1] << 16) & unchecked((int)0xFFFF0000));
                        int dir = _modules_extra_info[pos + 2];
                        int rectX = 0;
                        int rectY = 0;
                        int rectW = w;
                        int rectH = h;

                        // Mirroring swaps the two end colors only when it acts along the
                        // gradient's axis. Bit 1 affects stored directions 0 and 1, and bit 2
                        // affects directions 2 and above.
                        if (((flags & 1) != 0) && (dir < 2))
                        {
                            int auxColor = color1;
                            color1 = color2;
                            color2 = auxColor;
                        }
                        if (((flags & 2) != 0) && (dir > 1))
                        {
                             int auxColor = color1;
                             color1 = color2;
                             color2 = auxColor;
                        }

                        // Convert the direction to the gradient direction value
                        if (dir == 0)
                            dir = 4;
                        else if (dir == 1)
                            dir = 8;
                        else if (dir == 2)
                            dir = 16;
                        else
                            dir = 32;

                        // Check for ROT90 to rotate the direction
                        if ((flags & 4) != 0)
                        {
                            // Rotation cycles the direction value 4 to 16 to 8 to 32 and back to
                            // 4. The stored direction is therefore first converted (0 to 4, 1 to
                            // 8, 2 to 16, anything else to 32) before this step.
                            if (dir == 4)
                                dir = 16;
                            else if (dir == 8)
                                dir = 32;
                            else if (dir == 16)
                                dir = 8;
                            else if (dir == 32)
                                dir = 4;
                        }

                        // rectX and rectY stay zero, so the gradient covers exactly the rotated
                        // footprint at posX, posY.
                        RalvaTor.DrawGradientRect(posX + rectX, posY + rectY, rectW, rectH, color1, color2, dir);
                        break;
                    }
                }
                // A special module drawn with a non-null g never reaches the compute-rect or image
                // code below.
                return;
            }
            #endregion

            #region Compute Rectangle Operation
            if (RalvaTorConfig.sprite_useOperationRect)
			{
                if (_operation == OPERATION_COMPUTE_RECT)
                {
                    // Type 5 modules are centered on the given position: w 10 at posX 100
                    // contributes 95 to 105. Other modules extend right and down from it.
                    if (RalvaTorConfig.sprite_useMultipleModuleTypes && _module_types[module] == 5)
					{
                        posX -= (w >> 1);
						posY -= (h >> 1);
					}

                    // The box only grows. Its previous values persist across calls, so whatever
                    // starts the operation must seed _rectX1.._rectY2. The rotated w and h are
                    // used here, so rotated modules contribute their on-screen footprint.
                    if (posX < _rectX1)
                        _rectX1 = posX;
                    if (posY < _rectY1)
                        _rectY1 = posY;
                    if (posX + w > _rectX2)
                        _rectX2 = posX + w;
                    if (posY + h > _rectY2)
                        _rectY2 = posY + h;
                    return;
                }
            }
            else
            {
                // Requesting a bounding box without the compute-rect code compiled in is reported
                // as an error rather than falling through to a draw.
                if (_operation == OPERATION_COMPUTE_RECT)
                    RalvaTor.Assert(false, "Error: Trying to use COMPUTE RECT OPERATION but sprite_useOperationRect is FALSE!!!");
            }
            #endregion

            // When pixel-array graphics are allowed, special-type modules that did not draw above
            // (for example because g was null) stop here instead of looking for image data.
            if (RalvaTorConfig.sprite_allowPixelArrayGraphics && RalvaTorConfig.sprite_useMultipleModuleTypes && _module_types[module] != 0)
            {
                // Special type of module? skip the following drawing code...
                return;
            }

            // While the active palette is the blend destination, each module keeps a byte naming
            // the blend step its cached image was built for. When it differs from
            // _palBlend_current, only this one module's cache is rebuilt and the step is recorded.
            // The cast to byte means steps compare modulo 256.
            if (RalvaTorConfig.sprite_useDynamicPaletteBlendingCache && _crt_pal == _palBlend_dest && _palBlend_ModuleState != null && _palBlend_ModuleState[module] != (byte)_palBlend_current)
            {
                // Skip auto cache GC during build, to avoid 2 unwanted GC calls
                bool preGCState = s_gcEnabled;
                // GC is disabled around the rebuild and then restored to its previous value, not
                // forced back on.
                s_gcEnabled = false;
                BuildCacheImages(_crt_pal, module, module, -1);
                s_gcEnabled = preGCState;
                _palBlend_ModuleState[module] = (byte)_palBlend_current;
            }

            #region Draw Module
            // The dynamic-PNG path first undoes the rotation swap, so w and h here are the
            // module's source size again.
            if (RalvaTorConfig.sprite_useDynamicPng)
			{
                // Edit 09-08-07 this was missing... and is needed...
                if ((flags & 4) != 0)
                {
                    int aux = w;
                    w = h;
                    h = aux;
                }

                /// Use Single Image flag for alll modules?
                if (RalvaTorConfig.sprite_useSingleImageForAllModules && (_bs_flags & BS_SINGLE_IMAGE) != 0)
                {
                    // Skip off screen modules
                    if (w <= 0 || h <= 0)
                        return;

                    // Get Clip region and region adjusted to clip region
                    int clipX = g.getClipX();
                    int clipY = g.getClipY();
                    int clipW = g.getClipWidth();
                    int clipH = g.getClipHeight();
                    // The region is the module rectangle intersected with the current clip. For
                    // example, clip 0,0,240,320 with posX -5 and w 20 gives x from 0 to 15.
                    // Narrowing the clip lets the whole sheet be drawn with only this module's
                    // pixels showing.
                    int regionX0 = posX;
                    int regionY0 = posY;
                    int regionX1 = posX + w;
                    int regionY1 = posY + h;
                    // Adjust posX, posY
                    if (posX < clipX)
                        regionX0 = clipX;
                    if (posY < clipY)
                        regionY0 = clipY;
                    // Adjust posX+w, posY+h
                    if (regionX1 > clipX + clipW)
                        regionX1 = clipX + clipW;
                    if (regionY1 > clipY + clipH)
                        regionY1 = clipY + clipH;
                    // The narrowed clip is set only when sprite_fpsRegion is off. In that mode
                    // drawRegion limits the output to the module rectangle instead.
                    if (!RalvaTorConfig.sprite_fpsRegion)
                        g.setClip(regionX0, regionY0, regionX1 - regionX0, regionY1 - regionY0);

                    // The single-sheet path draws untransformed, so any of the low four flag bits
                    // only produce a console warning.
                    if ((flags & 15) != 0)
                    {
                        Console.WriteLine("WARNING_PaintModule : Transformations requested : " + flags + "   for module : " + module + " at [" + posX + "x" + posY + "]   PM_DynPng_SingleImage.jpp   " + 39);
                    }
                    
					// With transformed-image tables the sheet is
					// _module_image_imageAAA[_crt_pal][0][0]. Otherwise it is
					// _module_image_imageAA[_crt_pal][0]. Module offsets come from the byte
					// tables, masked to 0 to 255, or from the short tables.
					if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
						{
							if (RalvaTorConfig.sprite_useModuleXY) 
							{ 
								// The sheet is drawn shifted by minus the module's offset inside
								// it, so the module's top-left lands on posX, posY, and the clip
								// hides the rest.
								if (CheckOperation(_module_image_imageAAA[_crt_pal][0][0], posX, posY, w, h, 
													0, _modules_x_byte[module] &0xFF, _modules_y_byte[module] &0xFF)) 
										g.drawImage(_module_image_imageAAA[_crt_pal][0][0], posX-((_modules_x_byte[module]) &0xFF), posY-((_modules_y_byte[module]) &0xFF), 0);
							} else 
							if (RalvaTorConfig.sprite_useModuleXYShort)
							{ 
								if (CheckOperation(_module_image_imageAAA[_crt_pal][0][0], posX, posY, w, h, 
												0, 
												_modules_x_short[module], _modules_y_short[module]))
										g.drawImage(_module_image_imageAAA[_crt_pal][0][0], posX-_modules_x_short[module], posY-_modules_y_short[module], 0);
							}
						}
						else 
						if (!RalvaTorConfig.sprite_fpsRegion)
						{
							if (RalvaTorConfig.sprite_useModuleXY) 
							{
								if (CheckOperation(_module_image_imageAA[_crt_pal][0], posX, posY, w, h, 
												0, 
												_modules_x_byte[module] &0xFF, _modules_y_byte[module] &0xFF))
										g.drawImage(_module_image_imageAA[_crt_pal][0], posX-((_modules_x_byte[module]) &0xFF), posY-((_modules_y_byte[module]) &0xFF) , 0);
							} else 
							if (RalvaTorConfig.sprite_useModuleXYShort) 
							{
								if (CheckOperation(_module_image_imageAA[_crt_pal][0], posX, posY, w, h, 
												0, 
												_modules_x_short[module], _modules_y_short[module] ))
										g.drawImage(_module_image_imageAA[_crt_pal][0], posX-_modules_x_short[module], posY-_modules_y_short[module], 0);
							}
						}
						else 
						if (RalvaTorConfig.sprite_useModuleXY) 
						{
							// In fpsRegion mode the clip is untouched, so only the module's w by h
							// source rectangle is copied out with drawRegion.
							if (CheckOperation(_module_image_imageAA[_crt_pal][0], posX, posY, w, h, 
												0, 
												_modules_x_byte[module] &0xFF, _modules_y_byte[module] &0xFF)) 
							{
								// With sprite_drawRegionFlippedBug, the sub-rectangle is first
								// copied into a new image and drawn with drawImage instead of
								// drawRegion.
								if (RalvaTorConfig.sprite_drawRegionFlippedBug)
								{
									WP7Lib.Drawing.Image tmp = WP7Lib.Drawing.Image.createImage(_module_image_imageAA[_crt_pal][0], _modules_x_byte[module] &0xFF, _modules_y_byte[module] &0xFF, w, h, 0);
									g.drawImage(tmp, posX, posY, 0);
								}
								else
                                    g.drawRegion(_module_image_imageAA[_crt_pal][0], _modules_x_byte[module] & 0xFF, _modules_y_byte[module] & 0xFF, w, h, 0, posX, posY, 0); 
                            }
						} else 
						if (RalvaTorConfig.sprite_useModuleXYShort) 
						{
							if (CheckOperation(_module_image_imageAA[_crt_pal][0], posX, posY, w, h, 
											0, 
											_modules_x_short[module], _modules_y_short[module] )) 
							{
								if (RalvaTorConfig.sprite_drawRegionFlippedBug)
								{
									WP7Lib.Drawing.Image tmp = WP7Lib.Drawing.Image.createImage(_module_image_imageAA[_crt_pal][0], _modules_x_short[module], _modules_y_short[module], w, h, 0);
									g.drawImage(tmp, posX, posY, 0);
								}
								else
                                g.drawRegion(_module_image_imageAA[_crt_pal][0], _modules_x_short[module], _modules_y_short[module], w, h, 0, posX, posY, 0); 
						}
					}
                    // The caller's clip is put back on every path through the single-sheet branch
                    // before returning, except in fpsRegion mode, where it was never changed.
                    if (!RalvaTorConfig.sprite_fpsRegion)
                        g.setClip(clipX, clipY, clipW, clipH);
                    return; // Skip rest of function
                }


                // Not using single image flag
                // Following code is used with PNG that are not generated in Flash - not using the transf flags
                //  wasn't tested... due lack of mobiles with this association 
				if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
				{
					// Every lookup step is asserted before the table is indexed by palette, module
					// and flags, so a missing image fails with a message naming all three.
					RalvaTor.Assert(_module_image_imageAAA != null 
                                && _crt_pal < _module_image_imageAAA.Length 
                                && _module_image_imageAAA[_crt_pal] != null 
                                && module < _module_image_imageAAA[_crt_pal].Length 
                                && _module_image_imageAAA[_crt_pal][module] != null 
                                && flags < _module_image_imageAAA[_crt_pal][module].Length 
                                && _module_image_imageAAA[_crt_pal][module][flags] != null,
								"Not loaded module image: " + "pal = " + _crt_pal + " module = " + module  + " flags = " + flags);
                    if ((flags & 15) != 0)
                    {
                        Console.WriteLine("WARNING_PaintModule : Transformations requested : " + flags + "   for module : " + module + " at [" + posX + "x" + posY + "]   PM_DynPng_MultiImages.jpp   " + 13);
                    }

                    int imageFlagIndex = 0;
                    // Sprites flagged BS_PNG_CRC with the precomputed-CRC option keep only the
                    // untransformed image, at index 0. Otherwise the flags value selects a
                    // pre-transformed variant.
                    if (RalvaTorConfig.sprite_usePrecomputedCRC && RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_PNG_CRC) != 0)
                    {
                        imageFlagIndex = 0;
                    }
                    else
                    {
                        imageFlagIndex = flags;
                    }
                    Image transformedImage = null;
                    if (imageFlagIndex < _module_image_imageAAA[_crt_pal][module].Length)
                        transformedImage = _module_image_imageAAA[_crt_pal][module][imageFlagIndex];

                    // A variant that is out of range or not loaded is built on demand with
                    // BuildPNG8. Nothing here stores it back into the table.
                    if (transformedImage == null)
                        transformedImage = BuildPNG8(_crt_pal, false, module, w, h, imageFlagIndex);

					if (CheckOperation(transformedImage, posX, posY, w, h, 0, 0, 0)) 
						g.drawImage(transformedImage, posX, posY, 0);
				}
				else
				{
                    RalvaTor.Assert(_module_image_imageAA != null
                                && _crt_pal < _module_image_imageAA.Length
                                && _module_image_imageAA[_crt_pal] != null
                                && module < _module_image_imageAA[_crt_pal].Length,
                                "Not loaded module image: " + "pal = " + _crt_pal + " module = " + module );
                    // For CRC sprites a missing module image is built with flag index 0, so any
                    // transform request is only warned about, not applied.
                    if (RalvaTorConfig.sprite_usePrecomputedCRC && RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_PNG_CRC) != 0)
                    {
                        Image moduleImage = _module_image_imageAA[_crt_pal][module];
                        if (moduleImage == null)
                            moduleImage = this.BuildPNG8(_crt_pal, false, module, w, h, 0);

                        RalvaTor.Assert(moduleImage != null, "Not loaded module image");
                        if ((flags & 15) != 0)
                            Console.WriteLine("WARNING_PaintModule : Transformations requested : " + flags + "   for module : " + module + " at [" + posX + "x" + posY + "]   PM_DynPng_MultiImages.jpp   " + 66);

                        if (CheckOperation(moduleImage, posX, posY, w, h, 0, 0, 0))
                            g.drawImage(moduleImage, posX, posY, 0);
                    }
                    else if (RalvaTorConfig.sprite_useLoadImageWithoutTransf)
                    {
                        // Here the untransformed module image is drawn through midp2_flags[flags &
                        // 7], which turns the three transform bits into a Graphics transform.
                        // drawRegion is used only when that transform is not TRANS_NONE.
                        if (CheckOperation(_module_image_imageAA[_crt_pal][module], posX, posY, w, h,
                                    midp2_flags[flags & 7], 0, 0))
                        {
                            if (midp2_flags[flags & 7] == Graphics.TRANS_NONE)
                                g.drawImage(_module_image_imageAA[_crt_pal][module], posX, posY, 0);
                            else
                            {
                                if (RalvaTorConfig.sprite_drawRegionFlippedBug)
                                {
                                    WP7Lib.Drawing.Image tmp = WP7Lib.Drawing.Image.createImage(_module_image_imageAA[_crt_pal][module], 0, 0, w, h, midp2_flags[flags & 7]);
                                    g.drawImage(tmp, posX, posY, 0);
                                }
                                else
                                    g.drawRegion(_module_image_imageAA[_crt_pal][module], 0, 0, w, h,
                                        midp2_flags[flags & 7], posX, posY, 0);
                            }
                        }
                    }
                    else
                    {
                        // Without any transform support the module image is drawn as stored, and
                        // non-zero transform bits only produce a warning.
                        if ((flags & 15) != 0)
                            Console.WriteLine("WARNING_PaintModule : Transformations requested : " + flags + "   for module : " + module + " at [" + posX + "x" + posY + "]   PM_DynPng_MultiImages.jpp   " + 108);

                        if (CheckOperation(_module_image_imageAA[_crt_pal][module], posX, posY, w, h, 0, 0, 0))
                            g.drawImage(_module_image_imageAA[_crt_pal][module], posX, posY, 0);
                    }
				}
			}
			else
			{
				// Skip drawCall for off-screen module
				if (w <= 0 || h <= 0)
					return;
				
				// Check if image is inside view region
                if (!RalvaTorConfig.sprite_useSkipFastVisibilityTest && RalvaTor.IsClipValid(g))
                {
                    // Modules lying entirely outside the clip are rejected before any cache or
                    // decode work. With clip x 0 and width 240, posX 240 is rejected, and so is
                    // posX -30 with w 20 (ending at -10). A module ending exactly at the clip edge
                    // still passes.
                    int clipX = RalvaTor.GetClipX(g);
                    int clipY = RalvaTor.GetClipY(g);
                    int clipW = RalvaTor.GetClipWidth(g);
                    int clipH = RalvaTor.GetClipHeight(g);
                    // Check for scaling
                    if (RalvaTorConfig.pfx_useSpriteEffectScale && RalvaTor.PFX_IsEffectEnabled(11))
                    {
                        // With the scale effect on, the visibility test uses the scaled size,
                        // matching what the effect will draw.
                        int scale = RalvaTor.PFX_GetParam(11, 1);
                        int sw = (w * scale) / 100;
                        int sh = (h * scale) / 100;
                        if (posX + sw < clipX || posY + sh < clipY || posX >= clipX + clipW || posY >= clipY + clipH)
						    return;
                    }
                    else
                    {
                        if (posX + w < clipX || posY + h < clipY || posX >= clipX + clipW || posY >= clipY + clipH)
						    return;
                    }
                }
				
				// Resizing moves only the position. w and h stay unscaled.
				if (RalvaTorConfig.sprite_useResize && s_resizeOn)
				{
                    posX = scaleX(posX);
					posY = scaleY(posY);
				}
				
				// A single image is used for all modules
				
				int[] data = null;
                Image img = null;
                if (RalvaTorConfig.sprite_useSingleImageForAllModules)
                {
                    // The single-sheet branch applies when BSprite flags are not in use at all, or
                    // when the sprite carries BS_SINGLE_IMAGE.
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_SINGLE_IMAGE) != 0)
                    {
                        // Undoing the earlier rotation swap gives the source-size rectangle that
                        // drawRegion expects.
                        if ((flags & 4) != 0)
                        {
                            int aux = w;
                            w = h;
                            h = aux;
                        }

                        if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_SINGLE_IMAGE) != 0)
                        {
                            // The pixel-array variant builds the palette's cache on first use,
                            // then draws the palette's first cached array with scanline w at posX,
                            // posY. Transforms only trigger the warning.
                            if (RalvaTorConfig.sprite_useCacheRGBArrays || 
                                (RalvaTorConfig.sprite_useManualCacheRGBArrays && (_flags & FLAG_USE_RGB_ARRAY) != 0))
                            {
                                if (_module_image_intAAA == null || _module_image_intAAA[_crt_pal] == null)
                                    BuildCacheImages(_crt_pal, 0, 0, 0);

                                if ((flags & 15) != 0)
                                    Console.WriteLine("WARNING_PaintModule : Transformations requested : " + flags + "   for module : " + module + " at [" + posX + "x" + posY + "]   PM_SingleImage.jpp   " + 15);

                                // Edit 20-05-2007 use the alpha flag
                                if (CheckOperation(_module_image_intAAA[_crt_pal][0], posX, posY, w, h, 0, 0, 0))
                                    RalvaTor.DrawRGB(g, _module_image_intAAA[_crt_pal][0], 0,
                                            w, posX, posY, w, h, _alpha, _multiAlpha, 0);
                            }
                            else
                            {
                                // The image variant likewise builds the palette's sheet cache when
                                // it is missing.
                                if (_module_image_imageAA == null || _module_image_imageAA[_crt_pal] == null)
                                    BuildCacheImages(_crt_pal, 0, 0, 0);
                                int x = 0;
                                int y = 0;
                                // The module's position inside the sheet comes from the short
                                // offset table when it is enabled and flagged, otherwise from the
                                // byte table masked to 0 to 255. It stays (0,0) when neither
                                // applies.
                                if (RalvaTorConfig.sprite_useModuleXYShort && (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_XY_SHORT) != 0))
                                {
                                    x = _modules_x_short[module];
                                    y = _modules_y_short[module];
                                }
                                else
                                    if (RalvaTorConfig.sprite_useModuleXY)
                                        if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 2) != 0)
                                        {
                                            x = _modules_x_byte[module] & 0xFF;
                                            y = _modules_y_byte[module] & 0xFF;
                                        }
                                if (RalvaTorConfig.sprite_useCacheFlipXY)
                                {
                                    // The pre-flipped sheets are indexed by transform value. Any
                                    // value above 2 falls back to the unflipped sheet at
                                    // TRANS_NONE.
                                    int flipIndex = midp2_flags[flags & 7];
                                    if (flipIndex > 2)
                                        flipIndex = Graphics.TRANS_NONE; // fix for fake Graphics.TRANS_MIRROR_ROT270 constant

                                    img = _module_image_imageAA[_crt_pal][flipIndex];   // Get flipped image version, pre-calculated at load time

                                    // In a mirrored sheet the module sits at the reflected
                                    // position. For example, a 256-wide sheet with module x 10 and
                                    // w 30 gives x = 256 - 40 = 216. Transform 1 reflects y
                                    // against the sheet height in the same way.
                                    if (midp2_flags[flags & 7] == 2)
                                        x = img.getWidth() - (x + w);
                                    else if (midp2_flags[flags & 7] == 1)
                                        y = img.getHeight() - (y + h);
                                }
                                else if ((_bs_flags & BS_MULTIPLE_IMAGES) != 0)
                                    img = _module_image_imageAA[_crt_pal][_module_img[module]];
                                else
                                    img = _module_image_imageAA[_crt_pal][0];
                                // Clip-based drawing narrows the clip to the module rectangle,
                                // draws the whole sheet offset by the module's position, and
                                // restores the caller's clip. Because it passes no transform,
                                // non-zero transform bits only warn.
                                if (RalvaTorConfig.sprite_useDrawRegionClipping)
                                {
                                    int tmpClipX = g.getClipX();
                                    int tmpClipY = g.getClipY();
                                    int tmpClipW = g.getClipWidth();
                                    int tmpClipH = g.getClipHeight();
                                    int regionX0 = posX;
                                    int regionY0 = posY;
                                    int regionX1 = posX + w;
                                    int regionY1 = posY + h;
                                    // Adjust posX, posY
                                    if (posX < tmpClipX)
                                        regionX0 = tmpClipX;
                                    if (posY < tmpClipY)
                                        regionY0 = tmpClipY;
                                    // Adjust posX+w, posY+h
                                    if (regionX1 > tmpClipX + tmpClipW)
                                        regionX1 = tmpClipX + tmpClipW;
                                    if (regionY1 > tmpClipY + tmpClipH)
                                        regionY1 = tmpClipY + tmpClipH;
                                    g.setClip(regionX0, regionY0, regionX1 - regionX0, regionY1 - regionY0);

                                    if ((flags & 15) != 0)
                                        Console.WriteLine("WARNING_PaintModule : Transformations requested : " + flags + "   for module : " + module + " at [" + posX + "x" + posY + "]   PM_SingleImage.jpp   " + 86);

                                    if (CheckOperation(img, posX, posY, w, h, 0, x, y))
                                        g.drawImage(img, posX - x, posY - y, 0);
                                    g.setClip(tmpClipX, tmpClipY, tmpClipW, tmpClipH); // restore clip
                                }
                                else
                                {
                                    // Otherwise drawRegion copies just the module rectangle with
                                    // its transform, passing GetCurrentPaletteColor, or makes a
                                    // transformed copy first when sprite_drawRegionFlippedBug is
                                    // set.
                                    if (CheckOperation(img, posX, posY, w, h, midp2_flags[flags & 7], x, y))
                                    {
                                        if (RalvaTorConfig.sprite_drawRegionFlippedBug)
                                        {
                                            Image tmp = Image.createImage(img, x, y, w, h, midp2_flags[flags & 7]);
                                            g.drawImage(tmp, posX, posY, 0);
                                        }
                                        else
                                            g.drawRegion(img, x, y, w, h, midp2_flags[flags & 7], posX, posY, 0, GetCurrentPaletteColor());
                                    }
                                }
                            }
                        }
                    }
                }
                // Use external image files
                if (RalvaTorConfig.sprite_useExternImage)
                {
                    // External images are per palette, and a missing sheet for _crt_pal skips this
                    // branch silently.
                    img = null;     // the single image, if any, was drawn above
                    if (_main_image != null && _main_image[_crt_pal] != null) 
                        img = _main_image[_crt_pal];
                    
                    if (img != null)
                    {	
                        int x = 0;
                        int y = 0;
				
				        // Byte offsets are used only if the byte table exists, and short offsets
				        // are the fallback.
				        if (RalvaTorConfig.sprite_useModuleXY && _modules_x_byte != null)
				        {	
                            x = _modules_x_byte[module] & 0xFF;
                            y = _modules_y_byte[module] & 0xFF;
				        }
				        else if(RalvaTorConfig.sprite_useModuleXYShort)
				        {
                            x = _modules_x_short[module];
                            y = _modules_y_short[module];
				        }
                        // This swaps w and h once more under rotation. Combined with the initial
                        // swap, it restores the module's source size only when no other branch has
                        // swapped them in between.
                        if ((flags & 4) != 0)
				        {
                            int aux = w;
                            w = h;
                            h = aux;
				        }

                        if (CheckOperation(img, posX, posY, w, h, midp2_flags[flags & 7], x, y))
                        {
                            if (RalvaTorConfig.sprite_drawRegionFlippedBug)
                            {
                                Image tmp = Image.createImage(img, x, y, w, h, midp2_flags[flags & 7]);
                                g.drawImage(tmp, posX, posY, 0);
                            }
                            else
                                g.drawRegion(img, x, y, w, h, midp2_flags[flags & 7], posX, posY, 0, GetCurrentPaletteColor());
                        }
                    }
                }

                // Using RALVATOR module images could be disabled at compile-time
                if (RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
                {
                    // Per-module images are used when BSprite flags are off or either bit in the
                    // 0x01000008 mask is set.
                    if (!RalvaTorConfig.sprite_useBSpriteFlags || 
                        (_bs_flags & 0x01000008) != 0)
                    {
                        // With sprite_useNokiaUI the method returns here without drawing a
                        // per-module image.
                        if (RalvaTorConfig.sprite_useNokiaUI)
                            return;

                        // img and data are the module's cached image and cached ARGB array for the
                        // current palette. Either may be null when its table or palette row is
                        // missing.
                        if (_module_image_imageAA != null && _module_image_imageAA[_crt_pal] != null)
                            img = _module_image_imageAA[_crt_pal][module];

                        if (_module_image_intAAA != null && _module_image_intAAA[_crt_pal] != null)
                            data = _module_image_intAAA[_crt_pal][module];

                        // Check for single frame module cache
                        if (RalvaTorConfig.sprite_useSingleFModuleCache && 
                            data == null &&
                            img == null &&
                            IsSingleFModuleCacheEnabled() &&
                            module == (s_moduleBufferState & MODULE_STATE_MODULE_ID_MASK) && 
                            _crt_pal == ((s_moduleBufferState & MODULE_STATE_PALETTE_MASK) >> MODULE_STATE_PALETTE_SHIFT))
                        {
                            // s_moduleBufferState packs the palette above
                            // MODULE_STATE_PALETTE_SHIFT and the module id in the low bits:
                            // palette 2 and module 17 give (2 << shift) | 17. On a match with
                            // nothing cached, the buffer returned by GetPixelBuffer_int is used as
                            // this module's pixels instead of decoding again.
                            data = GetPixelBuffer_int(null);
                            if (RalvaTorConfig.sprite_debugModuleUsage)
                                Console.WriteLine("PaintModule: Single Frame Module Cache Hit! Pal[" + _crt_pal + "] and Module[" + module + "]");
                        }

                        // alpha starts from the sprite's _alpha but is replaced by the effect
                        // result when sprite effects run.
                        bool alpha = _alpha;
                        if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && (_flags & FLAG_USE_RGB_ARRAY) != 0))
                        {
                            // A missing array is decoded, and the single-frame state is then set
                            // to this palette and module, so an immediate repeat draw can reuse
                            // the buffer. The ARGB pool receives the array and its w by h size
                            // when a pool is selected.
                            if (data == null)
                            {
                                data = DecodeImage_int(module);

                                // Update single frame module cache state
                                if (IsSingleFModuleCacheEnabled())
                                    s_moduleBufferState = ((_crt_pal << MODULE_STATE_PALETTE_SHIFT) | module);

                                if (RalvaTorConfig.sprite_useARGBCachePool)
                                    if (_cur_pool >= 0)
                                        UpdatePoolCache(module, w * h, data);
                            }

                            // Edit DrawSpriteEffects
                            if (RalvaTor.pfx_useSpriteEffects && RalvaTor.PFX_GetEnabledSpriteEffectsMask() != 0)
                            {
                                // The effect pipeline receives the source pixels with their stored
                                // size and the original flags, and returns new pixels. A null
                                // result means nothing is drawn. Size and alpha are then read from
                                // RalvaTor's s_PFX fields, and flags are cleared so the processed
                                // pixels are drawn without a further transform.
                                data = RalvaTor.PFX_ProcessSpriteEffects(g, data, posX, posY, originalW, originalH, flags, alpha, _multiAlpha);
                                if (data == null)
                                    return;
                                alpha = RalvaTor.s_PFX_hasAlpha;
                                w = RalvaTor.s_PFX_sizeX;
                                h = RalvaTor.s_PFX_sizeY;
                                flags = 0;
                                originalW = w;
                                originalH = h;
                                // With sprite_useCreateImageOnDrawPFX the processed pixels are
                                // wrapped in an image and drawn directly, skipping CheckOperation.
                                if (RalvaTorConfig.sprite_useCreateImageOnDrawPFX)
                                {
                                    Image img_PFX = RalvaTor.CreateRGBImage(data, w, h, alpha);
                                    g.drawImage(img_PFX, posX, posY, 0);
                                    return;
                                }
                            }
                            // Check Scissor Clip operation
                            if (CheckOperation(data, posX, posY, w, h, flags, 0, 0))
                            {
                                // DrawRGB takes the source scanline as originalW and the stored
                                // size, and applies the transform itself. _palTransparencyIndex is
                                // passed through as well.
                                RalvaTor.DrawRGB(g, data, 0,
                                        originalW, posX, posY, originalW, originalH, alpha, alpha, flags, _palTransparencyIndex);
                            }
                        }
                        else 
                        {
                            // Without a cached image, the cached or freshly decoded pixels are
                            // used. A decode failure logs only under sprite_debugErrors and draws
                            // nothing.
                            if (img == null)
                            {
                                int[] tmpData = data;
                                if (tmpData == null)
                                    tmpData = DecodeImage_int(module);
                                if (tmpData == null)
                                {
                                    if (RalvaTorConfig.sprite_debugErrors)
                                        Console.WriteLine("DecodeImage() FAILED !");
                                    return;
                                }

                                // Update single frame module cache state
                                if (IsSingleFModuleCacheEnabled())
                                    s_moduleBufferState = ((_crt_pal << MODULE_STATE_PALETTE_SHIFT) | module);

                                // Direct pixel drawing is chosen when configured or whenever any
                                // sprite effect is active, because the effects work on pixel
                                // arrays.
                                if (RalvaTorConfig.sprite_RGBArraysUseDrawRGB || 
                                    (RalvaTor.pfx_useSpriteEffects && RalvaTor.PFX_GetEnabledSpriteEffectsMask() != 0))
                                {
                                    // Edit DrawSpriteEffects
                                    if (RalvaTor.pfx_useSpriteEffects && RalvaTor.PFX_GetEnabledSpriteEffectsMask() != 0)
                                    {
                                        tmpData = RalvaTor.PFX_ProcessSpriteEffects(g, tmpData, posX, posY, originalW, originalH, flags, alpha, _multiAlpha);
                                        if (tmpData == null)
                                            return;
                                        alpha = RalvaTor.s_PFX_hasAlpha;
                                        w = RalvaTor.s_PFX_sizeX;
                                        h = RalvaTor.s_PFX_sizeY;
                                        flags = 0;
                                        originalW = w;
                                        originalH = h;
                                        if (RalvaTorConfig.sprite_useCreateImageOnDrawPFX)
                                        {
                                            Image img_PFX = RalvaTor.CreateRGBImage(tmpData, w, h, alpha);
                                            g.drawImage(img_PFX, posX, posY, 0);
                                            return;
                                        }
                                    }
                                    // Edit Cache Pool
                                    if (RalvaTorConfig.sprite_useCachePool && _cur_pool >= 0)
                                    {
                                        // MUST INITIALIZE img MATRIX!!!!
                                        if (_module_image_imageAA == null)
                                        {
                                            // The per-module image table is allocated lazily, as
                                            // _palettes rows of _nModules entries, so the pool has
                                            // somewhere to store the image it creates.
                                            _module_image_imageAA = new Image[_palettes][];
                                            for (int i = 0; i < _palettes; i++)
                                                _module_image_imageAA[i] = new Image[_nModules];
                                        }
                                        // At this point w and h are still the rotated footprint,
                                        // so under rotation they are passed swapped to rebuild the
                                        // stored orientation. A 16x8 module with bit 4 has w 8 and
                                        // h 16 and is created as 16x8. drawRegion then rotates it
                                        // onto the screen.
                                        if ((flags & 4) != 0)
                                            img = RalvaTor.CreateRGBImage(tmpData, h, w, _alpha);
                                        else
                                            img = RalvaTor.CreateRGBImage(tmpData, w, h, _alpha);
                                        // The newly created image is handed to the pool, and
                                        // drawing continues from it below.
                                        UpdatePoolCache(module, img);
                                        if (CheckOperation(img, posX, posY, w, h, midp2_flags[flags & 7], 0, 0))
                                        {
                                            if (midp2_flags[flags & 7] == Graphics.TRANS_NONE)
                                                g.drawImage(img, posX, posY, 0);
                                            else
                                            {
                                                if ((flags & 4) != 0)
                                                    g.drawRegion(img, 0, 0, h, w, midp2_flags[flags & 7], posX, posY, 0);
                                                else
                                                    g.drawRegion(img, 0, 0, w, h, midp2_flags[flags & 7], posX, posY, 0);
                                            }   
                                        }
                                        return;
                                    }

                                    // Without a pool the pixels are drawn straight with DrawRGB,
                                    // which applies the transform itself.
                                    RalvaTor.DrawRGB(g, tmpData, 0, originalW, posX, posY, originalW, originalH, alpha, alpha, flags);
                                    return;
                                }

                                // With custom pixel-array graphics the decoded pixels are drawn
                                // through DrawRGB rather than turned into an image.
                                if (RalvaTorConfig.sprite_allowPixelArrayGraphics && _customGraphics != null)
                                {
                                    RalvaTor.DrawRGB(g, tmpData, 0, originalW, posX, posY, originalW, originalH, alpha, alpha, flags);
                                    return;
                                }


                                // The image is created in stored orientation, using the same h and
                                // w swap as the pool case.
                                if ((flags & 4) != 0)
                                    img = RalvaTor.CreateRGBImage(tmpData, h, w, _alpha);
                                else
                                    img = RalvaTor.CreateRGBImage(tmpData, w, h, _alpha);
                            }

                            // Render/draw the image

                            // Edit 16-02-07 Fixed bug on the m3gsamples
                            if (RalvaTor.pfx_useSpriteEffects && RalvaTor.PFX_GetEnabledSpriteEffectsMask() != 0)
                            {
                                // Effects also run on an existing image, and their pixel output is
                                // drawn with DrawRGB using the effect's size and alpha. A null
                                // result draws nothing.
                                int[] tmpData = RalvaTor.PFX_ProcessSpriteEffects(g, img, posX, posY, originalW, originalH, flags, alpha, _multiAlpha);
                                if (tmpData == null)
                                    return;
                                else
                                {
                                    alpha = RalvaTor.s_PFX_hasAlpha;
                                    w = RalvaTor.s_PFX_sizeX;
                                    h = RalvaTor.s_PFX_sizeY;
                                    flags = 0;
                                    originalW = w;
                                    originalH = h;
                                    if (RalvaTorConfig.sprite_useCreateImageOnDrawPFX)
                                    {
                                        Image img_PFX = RalvaTor.CreateRGBImage(tmpData, w, h, alpha);
                                        g.drawImage(img_PFX, posX, posY, 0);
                                        return;
                                    }
                                    else
                                    // note: ALPHA SHOULD BE GETTED FROM RalvaTor.s_PFX_hasAlpha!!!
                                    RalvaTor.DrawRGB(g, tmpData, 0, originalW, posX, posY, originalW, originalH, alpha);
                                    return;
                                }
                            }

                            // Restore dimensions as a normal image (without using rgb arrays)
                            w = img.getWidth();
                            // w and h now come from the image itself, in stored orientation,
                            // because drawRegion takes the source rectangle in image space and
                            // rotates it itself.
                            h = img.getHeight();

                            if (RalvaTorConfig.sprite_allowPixelArrayGraphics && _customGraphics != null)
                            {
                                // For custom graphics the image's pixels are copied into the
                                // shared pixel buffer and drawn from there, with the transform
                                // applied by DrawRGB.
                                int[] modData = GetPixelBuffer_int(null);
                                RalvaTor.GetRGB(img, modData, 0, w, 0, 0, w, h);
                                RalvaTor.DrawRGB(g, modData, 0,
                                    w, posX, posY, w, h, alpha, alpha, flags);

                                return;
                            }


                            // Check pool update - if the module wasn't yet added to the pool
                            UpdatePoolCache(module, img);

                            // Check Scissor Clip operation
                            if (CheckOperation(img, posX, posY, w, h, midp2_flags[flags & 7], 0, 0))
                            {
                                // With sprite_drawImageOffscreenBug, a module starting left of the
                                // screen, or above it while mirrored, is drawn from its pixels via
                                // DrawRGB instead of drawImage or drawRegion.
                                if (RalvaTorConfig.sprite_drawImageOffscreenBug)
                                {
                                    // If image is partially offscreen, draw with the DrawRGB function (bugfix for some mobiles)
                                    // Note: Use the flags that we want, not the flags specified in PNG8 (NonFlipped version)
                                    if (posX < 0 || (posY < 0 && (flags & 3) != 0))
                                    {
                                        int imgW = img.getWidth();
                                        int imgH = img.getHeight();
                                        int[] modData = GetPixelBuffer_int(null);
                                        RalvaTor.GetRGB(img, modData, 0, imgW, 0, 0, imgW, imgH);
                                        RalvaTor.DrawRGB(g, modData, 0,
                                            originalW, posX, posY, originalW, originalH, alpha, alpha, flags);
                                        return;
                                    }
                                }
                                // Untransformed images use a plain drawImage. Transformed ones use
                                // drawRegion over the full image, or a transformed copy when
                                // sprite_drawRegionFlippedBug is set.
                                if (midp2_flags[flags & 7] == Graphics.TRANS_NONE)
                                    g.drawImage(img, posX, posY, 0);
                                else
                                {
                                    if (RalvaTorConfig.sprite_drawRegionFlippedBug)
                                    {
                                        Image tmp = Image.createImage(img, 0, 0, w, h, midp2_flags[flags & 7]);
                                        g.drawImage(tmp, posX, posY, 0);
                                    }
                                    else
                                        g.drawRegion(img, 0, 0, w, h, midp2_flags[flags & 7], posX, posY, 0);
                                }
                            }
                        }
                    }
                }
			}
            #endregion
		}
    }
    #endregion
}
