/*
 * Decodes frame and animation-frame records from the sprite's packed arrays and paints them.
 * PaintAFrame turns one animation frame into a frame index, an offset and a transform. PaintFrame
 * walks that frame's modules, and PaintFModule places and transforms each one before passing it to
 * PaintModule, or back to PaintFrame when the entry holds a nested frame. The same index decoding
 * (byte or short storage, with extra high bits taken from the flag byte) is repeated in the
 * marker, rectangle and painting paths, and RalvaTorConfig switches and _bs_flags choose between
 * them. Static state shared across calls includes scratch pixel buffers, the s_rc rectangle, the
 * module mask, the single-module cache state and the pixel-array target set by SetGraphics.
 */
using System;

using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
    public partial class ASprite
    {

        /// <summary>
        /// Collects the positions of marker modules (modules of type 5) placed in a frame. In
        /// multi-type mode the low bit of format picks 2 ints per marker (x, y) or 4 (x, y, marker
        /// id, fmodule index), and format 2 or 3 adds a leading count slot. Otherwise it fills
        /// markerInfo with (x, y) pairs for fmodules whose module index equals markerID. It returns
        /// null when no markers are found, and also in single-type mode when markerInfo is null.
        /// </summary>
        public int[] GetFrameMarkers(int frame, int[] markerInfo, int format, int markerID)
        {
            if (RalvaTorConfig.sprite_useMultipleModuleTypes)
            {
                // The method returns null straight away when this count is zero, even if the
                // caller passed an array.
                int markers = this.GetNumFrameMarkers(frame, markerID);
                if (markers > 0)
                {
                    int index = 0;
                    int[] ret = markerInfo;
                    // Example: 3 markers with format 3 gives 3 << 2 = 12, plus 1 for the count
                    // slot below, so 13 ints.
                    int size = markers << (1 + (format & 1));
                    size += format > 1 ? 1 : 0;
                    // The caller's array is reused only if it is large enough; otherwise a new one
                    // is returned, so callers must use the return value rather than their own
                    // array.
                    if (ret == null || ret.Length < size)
                    {
                        ret = new int[size];
                    }
                    int fmodules = this.GetFModules(frame);
                    if (format > 1)
                    {
                        // Folds format 2 or 3 back to 0 or 1, so the branch further down only
                        // needs to test for the short or long entry layout.
                        format -= 2;
                        ret[index] = markers;
                        index++;
                    }
                    int addr;
                    int module;
                    int flags;
                    for (int i = 0; i < fmodules; i++)
                    {
                        // In the single-array layout each fmodule takes 4 consecutive bytes:
                        // module low byte, x offset, y offset and flags, which is why the address
                        // is shifted left by two.
                        if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
                        {
                            addr = (this._frames_fm_start[frame] + i) << 2;
                            flags = this._fmodules[addr + 3] & 255;
                            module = this._fmodules[addr] & 255;
                        }
                        else
                        {
                            addr = this._frames_fm_start[frame] + i;
                            flags = this._fmodules_flags[addr] & 255;
                            // Module ids come from a short array when short indices are forced, or
                            // when they are allowed and this sprite's _bs_flags marks them as
                            // short; otherwise they come from an unsigned byte array.
                            if (RalvaTorConfig.sprite_forceShortIndexForFModules || (RalvaTorConfig.sprite_allowShortIndexForFModules && (this._bs_flags & ASprite.BS_FM_INDEX_SHORT) != 0))
                            {
                                module = this._fmodules_id_short[addr];
                            }
                            else
                            {
                                module = this._fmodules_id_byte[addr] & 255;
                            }
                        }
                        // With byte-sized ids, extra index bits are kept in the flag byte; they
                        // are masked, shifted left by two and ORed in, so modules beyond the first
                        // 256 can be addressed.
                        if (RalvaTorConfig.sprite_useIndexExFmodules && !RalvaTorConfig.sprite_forceShortIndexForFModules)
                        {
                            if (!RalvaTorConfig.sprite_allowShortIndexForFModules || (this._bs_flags & ASprite.BS_FM_INDEX_SHORT) == 0)
                            {
                                module |= (flags & ASprite.FLAG_INDEX_EX_MASK) << 2;
                            }
                        }
                        // Bit 0x10 marks an entry that refers to a frame rather than a module
                        // (PaintFModule paints such entries through PaintFrame), so it is skipped
                        // here before its index is used to look up a module type.
                        if ((flags & 0x10) == 0 && (this._module_types[module] == 5))
                        {
                            // A markerID of -1 accepts every marker. Otherwise it must equal
                            // GetMarkerID, which in this mode is the module index itself.
                            if (markerID == -1 || markerID == this.GetMarkerID(module))
                            {
                                ret[index] = this.GetFrameModuleX(frame, i);
                                ret[index + 1] = this.GetFrameModuleY(frame, i);
                                // At this point format is 0 or 1 because of the adjustment above,
                                // so 0 means (x, y) pairs and 1 means the four-int entries.
                                if (format == 0)
                                {
                                    index += 2;
                                }
                                else
                                {
                                    ret[index + 2] = this.GetMarkerID(module);
                                    ret[index + 3] = i;
                                    index += 4;
                                }
                            }
                        }
                    }
                    return ret;
                }
            }
            else
            {
                // The single-type path never allocates, so it needs a buffer from the caller.
                if (markerInfo == null)
                {
                    return null;
                }
                int[] ret = markerInfo;
                int index = 0;
                int fmodules = this.GetFModules(frame);
                int length = markerInfo.Length;

                int module;
                int markers = 0;
                for (int i = 0; i < fmodules; i++)
                {
                    // Writing stops once the caller's array is full, and any further matches are
                    // dropped without notice.
                    if (index >= length)
                    {
                        break;
                    }
                    // Here markerID is compared with the raw module index, not with a module type.
                    module = this.GetFrameModule(frame, i);
                    if (markerID == module)
                    {
                        ret[index] = this.GetFrameModuleX(frame, i);
                        ret[index + 1] = this.GetFrameModuleY(frame, i);
                        index += 2;
                        markers++;
                    }
                }
                if (markers == 0)
                {
                    return null;
                }

                return ret;
            }
            return null;
        }

        /// <summary>
        /// Marker ids are just module indices in multi-type mode; -1 is returned otherwise, which
        /// GetFrameMarkers treats as matching any marker.
        /// </summary>
        private int GetMarkerID(int module)
        {
            if (RalvaTorConfig.sprite_useMultipleModuleTypes)
            {
                return module;
            }
            return -1;
        }

        /// <summary>
        /// _frames_rects_start holds one more entry than there are frames, so the difference
        /// between neighbouring entries is this frame's rect count. Returns 0 when frame rects are
        /// disabled or absent.
        /// </summary>
        private int GetFrameRectCount(int frame)
        {
            if (RalvaTorConfig.sprite_useFrameRects && this._frames_rects_start != null)
            {
                return this._frames_rects_start[frame + 1] - this._frames_rects_start[frame];
            }
            return 0;
        }

        /// <summary>
        /// Copies rect number rectIndex of a frame into rect as (x, y, w, h). Bit 1 of flags
        /// mirrors it horizontally and bit 2 vertically. An out-of-range index zeroes rect. If the
        /// chosen storage array is null, rect keeps whatever the caller put in it.
        /// </summary>
        private void GetFrameRect(int frame, int rectIndex, int[] rect, int flags)
        {
            if (RalvaTorConfig.sprite_useFrameRects && this._frames_rects_start != null && rect != null)
            {
                int rectAddr = this._frames_rects_start[frame];
                int rectLast = this._frames_rects_start[frame + 1];
                int rectCount = rectLast - rectAddr;
                if (rectCount > 0 && rectIndex < rectCount)
                {
                    // Each stored rect takes four entries, so the rect number is turned into an
                    // array offset by multiplying it by four.
                    rectAddr = (rectAddr + rectIndex) << 2;

                    // Sprites flagged with short offsets store rects as shorts. Width and height
                    // are masked to unsigned 0..65535 there and to 0..255 in the byte form, while
                    // x and y keep their sign.
                    if (RalvaTorConfig.sprite_useFMOffShort && (this._bs_flags & ASprite.BS_FM_OFF_SHORT) != 0)
                    {
                        if (this._frames_rects_short != null)
                        {
                            rect[0] = this._frames_rects_short[rectAddr];
                            rect[1] = this._frames_rects_short[rectAddr + 1];
                            rect[2] = (this._frames_rects_short[rectAddr + 2] & 0xffff);
                            rect[3] = (this._frames_rects_short[rectAddr + 3] & 0xffff);
                        }
                    }
                    else
                    {
                        if (this._frames_rects != null)
                        {
                            rect[0] = this._frames_rects[rectAddr];
                            rect[1] = this._frames_rects[rectAddr + 1];
                            rect[2] = (this._frames_rects[rectAddr + 2] & 0xff);
                            rect[3] = (this._frames_rects[rectAddr + 3] & 0xff);
                        }
                    }

                    // Mirroring keeps the box the same size: x becomes -x - w. Example: x = 3, w =
                    // 10 covers 3..13 and becomes -13, covering -13..-3.
                    if ((flags & 1) != 0)
                    {
                        rect[0] = -rect[0] - rect[2];
                    }
                    if ((flags & 2) != 0)
                    {
                        rect[1] = -rect[1] - rect[3];
                        // Returning here changes nothing, because the method ends right after.
                        return;
                    }
                }
                else
                {
                    rect[0] = 0;
                    rect[1] = 0;
                    rect[2] = 0;
                    rect[3] = 0;
                }
            }
        }

        /// <summary>
        /// Frame rects of an animation frame, without adding the animation frame's own offset.
        /// </summary>
        private void GetAFrameRect(int anim, int aframe, int rectIndex, int[] rect, int flags)
        {
            if (RalvaTorConfig.sprite_useFrameRects)
            {
                this.GetAFrameRect(anim, aframe, rectIndex, rect, flags, false);
            }
        }

        /// <summary>
        /// Finds the frame used by an animation frame, reads its rect with the caller's flags XORed
        /// with the animation frame's own transform bits, and adds the animation frame's x/y offset
        /// if useAFrameOffsets is set. GetFrameRect acts only on the flip bits, so a rotation bit
        /// has no effect on the rect.
        /// </summary>
        private void GetAFrameRect(int anim, int aframe, int rectIndex, int[] rect, int flags, bool useAFrameOffsets)
        {
            if (RalvaTorConfig.sprite_useFrameRects)
            {
                int aframeAddr;
                int frame;
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
                {
                    // In the single-array layout each animation frame takes 5 bytes: frame low
                    // byte at 0, signed x and y offsets at 2 and 3, and flags at 4.
                    aframeAddr = (this._anims_af_start[anim] + aframe) * 5;
                    frame = this._aframes[aframeAddr] & 255;
                    if (RalvaTorConfig.sprite_useIndexExAframes)
                    {
                        frame |= (this._aframes[aframeAddr + 4] & ASprite.FLAG_INDEX_EX_MASK) << 2;
                    }

                    // XOR lets a flip requested by the caller cancel a flip stored in the
                    // animation frame, so flipping an already flipped frame shows it unflipped.
                    this.GetFrameRect(frame, rectIndex, rect, flags ^ (this._aframes[aframeAddr + 4] & 15));

                    if (useAFrameOffsets)
                    {
                        // The sbyte casts read the stored offsets as signed, so a stored 0xFF adds
                        // -1 instead of 255.
                        rect[0] += (sbyte)this._aframes[aframeAddr + 2];
                        rect[1] += (sbyte)this._aframes[aframeAddr + 3];
                    }
                }
                else
                {
                    aframeAddr = this._anims_af_start[anim] + aframe;
                    // Same choice of short or byte storage as for fmodule ids, here controlled by
                    // the animation-frame settings and BS_AF_INDEX_SHORT.
                    if (RalvaTorConfig.sprite_forceShortIndexForAFrames || (RalvaTorConfig.sprite_allowShortIndexForAFrames && (this._bs_flags & ASprite.BS_AF_INDEX_SHORT) != 0))
                    {
                        frame = this._aframes_frame_short[aframeAddr];
                    }
                    else
                    {
                        frame = this._aframes_frame_byte[aframeAddr] & 255;
                    }
                    if (RalvaTorConfig.sprite_useIndexExAframes && !RalvaTorConfig.sprite_forceShortIndexForAFrames)
                    {
                        if (!RalvaTorConfig.sprite_allowShortIndexForAFrames || (this._bs_flags & ASprite.BS_AF_INDEX_SHORT) == 0)
                        {
                            frame |= (this._aframes_flags[aframeAddr] & ASprite.FLAG_INDEX_EX_MASK) << 2;
                        }
                    }

                    this.GetFrameRect(frame, rectIndex, rect, flags ^ (this._aframes_flags[aframeAddr] & 15));
                    if (useAFrameOffsets)
                    {
                        rect[0] += this.GetAFramesOX(aframeAddr);
                        rect[1] += this.GetAFramesOY(aframeAddr);
                    }
                }
            }
        }

        /// <summary>
        /// Hands out one of two shared static scratch buffers, creating it on first use. Passing
        /// null or any other array returns temp_int; passing temp_int returns transform_int, so a
        /// caller holding one buffer can get a second one without overwriting the first. The
        /// buffers are shared by every sprite, so their contents only last until the next user asks
        /// for them.
        /// </summary>
        public static int[] GetPixelBuffer_int(int[] buffer)
        {
            if (buffer == null || buffer != ASprite.temp_int)
            {
                if (ASprite.temp_int == null)
                {
                    ASprite.temp_int = new int[RalvaTorConfig.TMP_BUFFER_SIZE];
                }
                return ASprite.temp_int;
            }
            // This check is reached only when buffer is temp_int, so the null test never fires
            // here.
            if (buffer == null || buffer != ASprite.transform_int)
            {
                if (ASprite.transform_int == null)
                {
                    if (RalvaTorConfig.TMP_ALT_BUFFER_SIZE > 0)
                    {
                        // The second buffer may have its own size, and falls back to the main
                        // buffer size when TMP_ALT_BUFFER_SIZE is zero or less.
                        ASprite.transform_int = new int[RalvaTorConfig.TMP_ALT_BUFFER_SIZE];
                    }
                    else
                    {
                        ASprite.transform_int = new int[RalvaTorConfig.TMP_BUFFER_SIZE];
                    }
                    
                }
                return ASprite.transform_int;
            }
            // Reached only when the array passed in is both temp_int and transform_int.
            System.Console.WriteLine("GetPixelBuffer_int: Error - passed buffer equals both temp_int AND transform_int, this means temp_int == transform_int?!?!");
            return null;
        }

        /// <summary>
        /// Short counterpart of GetPixelBuffer_int with the same alternation between temp_short and
        /// transform_short. Unlike the int version, both short buffers always use TMP_BUFFER_SIZE.
        /// </summary>
        public static short[] GetPixelBuffer_short(short[] buffer)
        {
            if (buffer == null || buffer != ASprite.temp_short)
            {
                if (ASprite.temp_short == null)
                {
                    ASprite.temp_short = new short[RalvaTorConfig.TMP_BUFFER_SIZE];
                }
                return ASprite.temp_short;
            }
            if (buffer == null || buffer != ASprite.transform_short)
            {
                if (ASprite.transform_short == null)
                {
                    ASprite.transform_short = new short[RalvaTorConfig.TMP_BUFFER_SIZE];
                }
                return ASprite.transform_short;
            }
            System.Console.WriteLine("GetPixelBuffer_short: Error - passed buffer equals both temp_int AND transform_int, this means temp_short == transform_short?!?!");
            return null;
        }

        public int GetNumPalettes()
        {
            return this._palettes;
        }

        public int GetNumColors()
        {
            return this._colors;
        }

        /// <summary>
        /// Clears or sets the disable bit in the shared module buffer state. Other bits are kept,
        /// and nothing happens when the single fmodule cache is compiled out by configuration.
        /// </summary>
        public static void EnableSingleFModuleCache(bool enable)
        {
            if (RalvaTorConfig.sprite_useSingleFModuleCache)
            {
                if (enable)
                {
                    ASprite.s_moduleBufferState &= ~ASprite.MODULE_STATE_DISABLE_MASK;
                    return;
                }
                ASprite.s_moduleBufferState |= ASprite.MODULE_STATE_DISABLE_MASK;
            }
        }

        /// <summary>
        /// Enabled only when the configuration allows the cache and the disable bit is clear;
        /// PaintFrame checks this before it resets the cache state.
        /// </summary>
        public static bool IsSingleFModuleCacheEnabled()
        {
            return RalvaTorConfig.sprite_useSingleFModuleCache && ((ASprite.s_moduleBufferState & ASprite.MODULE_STATE_DISABLE_MASK) == 0);
        }

        public static void ResetSingleFModuleCache()
        {
            // ORs in the init bit and keeps the other bits, whereas PaintFrame assigns the init
            // mask outright and so clears all other bits.
            ASprite.s_moduleBufferState |= ASprite.MODULE_STATE_INIT_MASK;
        }

        public static void DisableGC()
        {
            ASprite.s_gcEnabled = false;
        }

        public static void EnableGC()
        {
            ASprite.s_gcEnabled = true;
        }

        /// <summary>
        /// Returns the color stored for a module whose type is non-zero, read from the byte or int
        /// color table chosen by configuration. It returns 0 for type 0 modules, when the tables
        /// are missing, and in single-type mode, which also logs a message.
        /// </summary>
        private int GetModuleColor(int module)
        {
            if (RalvaTorConfig.sprite_useMultipleModuleTypes)
            {
                if (this._module_types != null && this._module_types[module] != 0)
                {
                    if (RalvaTorConfig.sprite_useModuleColorAsByte)
                    {
                        if (this._module_colors_byte != null)
                        {
                            return this._module_colors_byte[module];
                        }
                    }
                    else
                    {
                        if (this._module_colors_int != null)
                        {
                            return this._module_colors_int[module];
                        }
                    }
                }
            }
            else
            {
                System.Console.WriteLine("GetModuleColor: sprite_useMultipleModuleTypes is FALSE so no modules can have color!");
            }
            return 0;
        }

        /// <summary>
        /// True only when RGB caching is configured in one of its two forms and
        /// _module_image_intAAA has a non-null entry at pal. Negative or out-of-range palettes
        /// return false instead of throwing.
        /// </summary>
        public bool DoesPaletteHaveARGBCache(int pal)
        {
            if (pal < 0)
            {
                return false;
            }
            if (!RalvaTorConfig.sprite_useCacheRGBArrays && !RalvaTorConfig.sprite_useManualCacheRGBArrays)
            {
                return false;
            }
            if (this._module_image_intAAA == null)
            {
                return false;
            }
            if (pal >= this._module_image_intAAA.Length)
            {
                return false;
            }
            if (this._module_image_intAAA[pal] == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks for cached images of a palette, looking in _module_image_imageAAA when dynamic
        /// PNG is enabled and in _module_image_imageAA otherwise. Negative, out-of-range or missing
        /// entries give false.
        /// </summary>
        public bool DoesPaletteHaveImageCache(int pal)
        {
            if (pal < 0)
            {
                return false;
            }
            if (RalvaTorConfig.sprite_useDynamicPng)
            {
                if (this._module_image_imageAAA == null)
                {
                    return false;
                }
                if (pal >= this._module_image_imageAAA.Length)
                {
                    return false;
                }
                if (this._module_image_imageAAA[pal] == null)
                {
                    return false;
                }
                return true;
            }
            else
            {
                if (this._module_image_imageAA == null)
                {
                    return false;
                }
                if (pal >= this._module_image_imageAA.Length)
                {
                    return false;
                }
                if (this._module_image_imageAA[pal] == null)
                {
                    return false;
                }
                return true;
            }
        }

        public int GetPalTransparentIndex()
        {
            return this._palTransparencyIndex;
        }

        /// <summary>
        /// Sets or clears FLAG_USE_RGB_ARRAY in this sprite's _flags. When manual RGB caching is
        /// not configured it only logs and leaves _flags unchanged.
        /// </summary>
        private void SetUseCacheRGB(bool p_useCacheRGB)
        {
            if (RalvaTorConfig.sprite_useManualCacheRGBArrays)
            {
                if (p_useCacheRGB)
                {
                    this._flags |= FLAG_USE_RGB_ARRAY;
                    return;
                }
                this._flags &= ~FLAG_USE_RGB_ARRAY;
                return;
            }
            System.Console.WriteLine("SetUseCacheRGB: You need to enable sprite_useManualCacheRGBArrays to use this functionality!");
        }

        /// <summary>
        /// Bit 2 of _flags is the switch PaintFrame reads to decide whether modules are filtered by
        /// s_moduleMask. -3 is ~2, so the clear branch removes only that bit.
        /// </summary>
        private void SetUseModuleMasking(bool p_useModuleMasking)
        {
            if (RalvaTorConfig.sprite_allowModuleMarkerMasking)
            {
                if (p_useModuleMasking)
                {
                    this._flags |= 2;
                    return;
                }
                this._flags &= -3;
                return;
            }
            System.Console.WriteLine("SetUseModuleMasking: You need to enable sprite_allowModuleMarkerMasking to use this functionality!");
        }

        /// <summary>
        /// Sets the static mask shared by all sprites: bit n lets through the modules that follow
        /// marker module n in a frame when masking is on.
        /// </summary>
        private static void SetModuleMask(int mask)
        {
            if (RalvaTorConfig.sprite_allowModuleMarkerMasking)
            {
                ASprite.s_moduleMask = mask;
                return;
            }
            System.Console.WriteLine("SetModuleMask: You need to enable sprite_allowModuleMarkerMasking to use this functionality!");
        }
        
        private static void EnableGC(bool enableGC)
        {
            ASprite.s_gcEnabled = enableGC;
        }

        /// <summary>
        /// Replaces one palette slot with the caller's array. Asserts check that the palette table
        /// exists and that the index lies within it.
        /// </summary>
        private void SetPalette(int nPalette, int[] pal)
        {
            RalvaTor.Assert(this._pal_int != null, "SetPalette: Palette Array has not been initialized!");
            RalvaTor.Assert(nPalette >= 0, "SetPalette: Palette Index to set is invalid: " + nPalette);
            RalvaTor.Assert(nPalette < this._pal_int.Length, "SetPalette: Palette Index to set is invalid: " + nPalette);
            this._pal_int[nPalette] = pal;
        }

        private void SetPalette(int nPalette, short[] pal)
        {
            RalvaTor.Assert(this._pal_short != null, "SetPalette: Palette Array has not been initialized!");
            RalvaTor.Assert(nPalette >= 0, "SetPalette: Palette Index to set is invalid: " + nPalette);
            RalvaTor.Assert(nPalette < this._pal_short.Length, "SetPalette: Palette Index to set is invalid: " + nPalette);
            this._pal_short[nPalette] = pal;
        }

        public static void SetGraphics(Graphics g1)
        {
        }

        /// <summary>
        /// Uses alpha state 2 when the caller gives none.
        /// </summary>
        public static void SetGraphics(int[] buffer, int w, int h)
        {
            ASprite.SetGraphics(buffer, w, h, 2);
        }

        /// <summary>
        /// Sets a static int pixel array as the drawing target. The assert requires at least w * h
        /// ints unless buffer is null, and the clip rectangle is reset to the full w x h area on
        /// every call, so any earlier clip is lost.
        /// </summary>
        public static void SetGraphics(int[] buffer, int w, int h, int alphaState)
        {
            if (RalvaTorConfig.sprite_allowPixelArrayGraphics)
            {
                RalvaTor.Assert(buffer == null || buffer.Length >= w * h, "SetGraphics: buffer size does not supported passed in dimensions!");
                ASprite._customGraphics = buffer;
                ASprite._customGraphicsWidth = w;
                ASprite._customGraphicsHeight = h;
                ASprite._customGraphicsAlpha = alphaState;
                
                ASprite._customGraphicsClipX = 0;
                ASprite._customGraphicsClipY = 0;
                ASprite._customGraphicsClipW = w;
                ASprite._customGraphicsClipH = h;
                return;
            }
            System.Console.WriteLine("SetGraphics: Trying to set a custom pixel graphics context but sprite_allowPixelArrayGraphics is not enabled!!");
        }

        /// <summary>
        /// Paints an animation frame with no extra hotspot offset.
        /// </summary>
        public void PaintAFrame(Graphics g, int anim, int aframe, int posX, int posY, int flags)
        {
            this.PaintAFrame(g, anim, aframe, posX, posY, flags, 0, 0);
        }

        /// <summary>
        /// Paints one animation frame: it decodes the frame index and the animation frame's offset
        /// and transform, combines them with the caller's flags, and passes the result to
        /// PaintFrame.
        /// </summary>
        public void PaintAFrame(Graphics g, int anim, int aframe, int posX, int posY, int flags, int hx, int hy)
        {
            if (RalvaTorConfig.sprite_useTransMappings)
            {
                int addr = this._anims_af_start[anim] + aframe;
                int frame;
                if (RalvaTorConfig.sprite_forceShortIndexForAFrames || (RalvaTorConfig.sprite_allowShortIndexForAFrames && (this._bs_flags & ASprite.BS_AF_INDEX_SHORT) != 0))
                {
                    frame = this._aframes_frame_short[addr];
                }
                else
                {
                    frame = this._aframes_frame_byte[addr] & 255;
                }
                if (RalvaTorConfig.sprite_useIndexExAframes && !RalvaTorConfig.sprite_forceShortIndexForAFrames)
                {
                    if (!RalvaTorConfig.sprite_allowShortIndexForAFrames || (this._bs_flags & ASprite.BS_AF_INDEX_SHORT) == 0)
                    {
                        frame |= (this._aframes_flags[addr] & ASprite.FLAG_INDEX_EX_MASK) << 2;
                    }
                }

                int offsetX = this.GetAFramesOX(addr);
                int offsetY = this.GetAFramesOY(addr);
                // The low 4 bits of the animation frame's flags are its stored transform. The
                // caller's flips and rotation are applied to it through lookup tables instead of
                // XOR, so the combination stays correct when rotation is involved.
                int transformValue = this._aframes_flags[addr] & 15;

                if ((flags & 1) != 0)
                {
                    // Only the low 3 transform bits are looked up; & -8 keeps all higher bits
                    // unchanged.
                    transformValue = ASprite.TRANSFORM_FLIP_X[transformValue & 7] | (transformValue & -8);
                    offsetX = -offsetX;
                }
                if ((flags & 2) != 0)
                {
                    transformValue = ASprite.TRANSFORM_FLIP_Y[transformValue & 7] | (transformValue & -8);
                    offsetY = -offsetY;
                }
                if ((flags & 4) != 0)
                {
                    transformValue = ASprite.TRANSFORM_ROT_90[transformValue & 7] | (transformValue & -8);
                    // A 90 degree turn maps offset (x, y) to (-y, x). Example: (4, 1) becomes (-1,
                    // 4).
                    int swapOffset = offsetX;
                    offsetX = -offsetY;
                    offsetY = swapOffset;
                }

                // Effect 11 scales offsets by a percentage. Example: scale 150 turns an offset of
                // 10 into 15, and -7 into -1050 / 100 = -10, because integer division truncates
                // toward zero.
                if (RalvaTorConfig.pfx_useSpriteEffectScale && RalvaTor.PFX_IsEffectEnabled(11))
                {
                    int scale = RalvaTor.PFX_GetParam(11, 1);
                    offsetX = scale * offsetX / 100;
                    offsetY = scale * offsetY / 100;
                }
                
                this.PaintFrame(g, frame, posX + offsetX, posY + offsetY, transformValue, hx, hy);
            }
            else
            {
                int addr;
                int frame;
                int trans;
                int dim1;
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
                {
                    // Here trans is an address in _aframes, 5 bytes per animation frame, not a
                    // transform value.
                    trans = (this._anims_af_start[anim] + aframe) * 5;
                    frame = this._aframes[trans] & 255;
                    if (RalvaTorConfig.sprite_useIndexExAframes)
                    {
                        frame |= (this._aframes[trans + 4] & ASprite.FLAG_INDEX_EX_MASK) << 2;
                    }
                    // hx and hy gather the animation frame's offset so that drawing at posX - hx
                    // ends up at posX + offset. With flip support the offset is mirrored when the
                    // caller flips. Example: posX 100, offset 5, hx 0 gives hx -5 and draws at
                    // 105, or with flip X gives hx 5 and draws at 95.
                    if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfFlip)
                    {
                        if ((flags & 1) != 0)
                        {
                            hx += (sbyte)this._aframes[trans + 2];
                        }
                        else
                        {
                            hx -= (sbyte)this._aframes[trans + 2];
                        }
                        if ((flags & 2) != 0)
                        {
                            hy += (sbyte)this._aframes[trans + 3];
                        }
                        else
                        {
                            hy -= (sbyte)this._aframes[trans + 3];
                        }
                    }
                    else
                    {
                        hx -= (sbyte)this._aframes[trans + 2];
                        hy -= (sbyte)this._aframes[trans + 3];
                    }
                    // The updated hx and hy are passed on as well, so nested frames painted
                    // through PaintFModule see the accumulated offset.
                    this.PaintFrame(g, frame, posX - hx, posY - hy, flags ^ (this._aframes[trans + 4] & 15), hx, hy);
                    return;
                }
                addr = this._anims_af_start[anim] + aframe;
                // dim1 holds the decoded frame index in this path.
                dim1 = 0;
                if (RalvaTorConfig.sprite_forceShortIndexForAFrames || (RalvaTorConfig.sprite_allowShortIndexForAFrames && (this._bs_flags & ASprite.BS_AF_INDEX_SHORT) != 0))
                {
                    dim1 = this._aframes_frame_short[addr];
                }
                else 
                {
                    dim1 = this._aframes_frame_byte[addr] & 255;
                }
                if (RalvaTorConfig.sprite_useIndexExAframes && !RalvaTorConfig.sprite_forceShortIndexForAFrames)
                {
                    if (!RalvaTorConfig.sprite_allowShortIndexForAFrames || (this._bs_flags & ASprite.BS_AF_INDEX_SHORT) == 0)
                    {
                        dim1 |= (this._aframes_flags[addr] & ASprite.FLAG_INDEX_EX_MASK) << 2;
                    }
                }
                if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfFlip)
                {
                    if ((flags & 1) != 0)
                    {
                        hx += this.GetAFramesOX(addr);
                    }
                    else
                    {
                        hx -= this.GetAFramesOX(addr);
                    }
                    if ((flags & 2) != 0)
                    {
                        hy += this.GetAFramesOY(addr);
                    }
                    else
                    {
                        hy -= this.GetAFramesOY(addr);
                    }
                }
                else
                {
                    hx -= this.GetAFramesOX(addr);
                    hy -= this.GetAFramesOY(addr);
                }
                this.PaintFrame(g, dim1, posX - hx, posY - hy, flags ^ (this._aframes_flags[addr] & 15), hx, hy);
                return;
            }
        
        }

        /// <summary>
        /// Paints a frame at posX, posY with no hotspot offset.
        /// </summary>
        public void PaintFrame(Graphics g, int frame, int posX, int posY, int flags)
        {
            this.PaintFrame(g, frame, posX, posY, flags, 0, 0);
        }

        /// <summary>
        /// Paints a frame positioned by a GRPH anchor. It first loads the frame's bounds into the
        /// shared s_rc array as (left, top, right, bottom), taken from precomputed rects, collision
        /// rects or the operation rect depending on configuration, and then moves posX and posY so
        /// that the chosen edge or centre lands on the given point. Without any of these sources
        /// the anchor is ignored.
        /// </summary>
        public void PaintFrame(Graphics g, int frame, int posX, int posY, int flags, int hx, int hy, int anchor)
        {
            if (RalvaTorConfig.sprite_usePrecomputedFrameRect)
            {
                if ((this._bs_flags & ASprite.BS_FM_OFF_SHORT) == 0)
                {
                    // The byte form reads the corner as signed and width and height as unsigned,
                    // then adds the corner to get right and bottom edges.
                    ASprite.s_rc[0] = (sbyte)this._frames_rc[frame << 2];
                    ASprite.s_rc[1] = (sbyte)this._frames_rc[(frame << 2) + 1];
                    ASprite.s_rc[2] = (this._frames_rc[(frame << 2) + 2] & 0xff) + ASprite.s_rc[0];
                    ASprite.s_rc[3] = (this._frames_rc[(frame << 2) + 3] & 0xff) + ASprite.s_rc[1];
                }
                else
                {
                    ASprite.s_rc[0] = this._frames_rc_short[frame << 2];
                    ASprite.s_rc[1] = this._frames_rc_short[(frame << 2) + 1];
                    ASprite.s_rc[2] = (this._frames_rc_short[(frame << 2) + 2] & 0xffff) + ASprite.s_rc[0];
                    ASprite.s_rc[3] = (this._frames_rc_short[(frame << 2) + 3] & 0xffff) + ASprite.s_rc[1];
                }
            }
            else if (RalvaTorConfig.sprite_useFrameCollRC)
            {
                if ((this._bs_flags & ASprite.BS_FM_OFF_SHORT) == 0)
                {
                    ASprite.s_rc[0] = this._frames_col[frame << 2];
                    ASprite.s_rc[1] = this._frames_col[(frame << 2) + 1];
                    ASprite.s_rc[2] = (this._frames_col[(frame << 2) + 2] & 0xff) + ASprite.s_rc[0];
                    ASprite.s_rc[3] = (this._frames_col[(frame << 2) + 3] & 0xff) + ASprite.s_rc[1];
                }
                else
                {
                    ASprite.s_rc[0] = this._frames_col_short[frame << 2];
                    ASprite.s_rc[1] = this._frames_col_short[(frame << 2) + 1];
                    ASprite.s_rc[2] = (this._frames_col_short[(frame << 2) + 2] & 0xffff) + ASprite.s_rc[0];
                    ASprite.s_rc[3] = (this._frames_col_short[(frame << 2) + 3] & 0xffff) + ASprite.s_rc[1];
                }
            }
            else
            {
                if (RalvaTorConfig.sprite_useOperationRect)
                {
                    // Calls a GetFrameRect overload whose first argument is the rectangle, which
                    // fills s_rc.
                    this.GetFrameRect(ASprite.s_rc, frame, 0, 0, 0);
                }
                else
                {
                    this.PaintFrame(g, frame, posX, posY, flags, hx, hy);
                    return;
                }
            }
            if ((anchor & GRPH.LEFT) != 0)
            {
                posX -= ASprite.s_rc[0];
            }
            else
            {
                if ((anchor & GRPH.HCENTER) != 0)
                {
                    // The shift binds after the subtraction, so this is left + (right - left) / 2.
                    // Example: bounds -8..8 give posX -= -8 + 8 = 0, so the frame's origin stays
                    // at posX.
                    posX -= ASprite.s_rc[0] + (ASprite.s_rc[2] - ASprite.s_rc[0] >> 1);
                }
                else
                {
                    if ((anchor & GRPH.RIGHT) != 0)
                    {
                        posX -= ASprite.s_rc[2];
                    }
                }
            }
            if ((anchor & GRPH.TOP) != 0)
            {
                posY -= ASprite.s_rc[1];
            }
            else
            {
                if ((anchor & GRPH.VCENTER) != 0)
                {
                    posY -= ASprite.s_rc[1] + (ASprite.s_rc[3] - ASprite.s_rc[1] >> 1);
                }
                else
                {
                    if ((anchor & GRPH.BOTTOM) != 0)
                    {
                        posY -= ASprite.s_rc[3];
                    }
                }
            }
            this.PaintFrame(g, frame, posX, posY, flags, hx, hy);
        }

        /// <summary>
        /// Anchors a frame to one of its stored rects instead of its full bounds. rect is (x, y, w,
        /// h), so the right and bottom edges are x + w and y + h. A rect with zero width or height
        /// leaves the position unchanged. The frame is then painted with no hotspot offset.
        /// </summary>
        private void PaintFrameOnRect(Graphics g, int frame, int posX, int posY, int flags, int rectIndex, int anchor)
        {
            int[] rect = new int[4];
            this.GetFrameRect(frame, rectIndex, rect, 0);
            if (rect[2] != 0 && rect[3] != 0)
            {
                if ((anchor & GRPH.LEFT) != 0)
                {
                    posX -= rect[0];
                }
                else if ((anchor & GRPH.HCENTER) != 0)
                {
                    posX -= rect[0] + (rect[2] >> 1);
                }
                else if ((anchor & GRPH.RIGHT) != 0)
                {
                    posX -= rect[0] + rect[2];
                }
                if ((anchor & GRPH.TOP) != 0)
                {
                    posY -= rect[1];
                }
                else if ((anchor & GRPH.VCENTER) != 0)
                {
                    posY -= rect[1] + (rect[3] >> 1);
                }
                else if ((anchor & GRPH.BOTTOM) != 0)
                {
                    posY -= rect[1] + rect[3];
                }
            }
            rect = null;
            this.PaintFrame(g, frame, posX, posY, flags);
        }

        /// <summary>
        /// Paints every module of a frame, using a cached whole-frame image instead when caching is
        /// on, no operation is active, and the frame has a cache entry for the current palette.
        /// </summary>
        private void PaintFrame(Graphics g, int frame, int posX, int posY, int flags, int hx, int hy)
        {
            int fmodules = this.GetFModules(frame);
            if (RalvaTorConfig.sprite_useCachedFrames && ASprite._operation == 0 && this.IsFrameCached(frame, this._crt_pal))
            {
                // Module masking needs each module painted separately, so a cached frame is not
                // used while it is on.
                if (RalvaTorConfig.sprite_allowModuleMarkerMasking && (this._flags & 2) != 0)
                {
                    System.Console.WriteLine("PaintFrame: Frame is cached but because module masking is enabled it is not being used!");
                }
                else if (this.PaintCachedFrame(g, frame, posX, posY, flags))
                {
                    // fmodules set to -1 skips the module loop below, because the cached image has
                    // already been drawn.
                    fmodules = -1;
                }
            }
            if (fmodules > 0)
            {
                // The single fmodule cache state is set to the init mask before and after the
                // loop, so a frame never reuses cached module data from another frame. The plain
                // assignment also clears any other bits in the state.
                if (IsSingleFModuleCacheEnabled())
                {
                    s_moduleBufferState = MODULE_STATE_INIT_MASK;
                }
                // In masking mode each marker module (type 5, index below 32) selects bit 1 <<
                // index, and later modules are painted only while that bit is in s_moduleMask.
                // Marker modules themselves are never painted. Modules before the first marker are
                // skipped, and a marker with index 32 or more is treated as an ordinary module.
                // Example: mask 4 lets through the modules after marker 2 up to the next marker.
                if ((RalvaTorConfig.sprite_allowModuleMarkerMasking && (this._flags & 2) != 0))
                {
                    int prevMarker = 0;
                    for (int i = 0; i < fmodules; i++)
                    {
                        int module = this.GetFrameModule(frame, i);
                        int moduleType = this.GetModuleType(module);
                        if (moduleType == 5 && module < 32)
                        {
                            prevMarker = 1 << module;
                        }
                        else if ((prevMarker & s_moduleMask) != 0)
                        {
                            this.PaintFModule(g, frame, i, posX, posY, flags, hx, hy);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < fmodules; i++)
                    {
                        this.PaintFModule(g, frame, i, posX, posY, flags, hx, hy);
                    }
                }
                if (IsSingleFModuleCacheEnabled())
                {
                    s_moduleBufferState = MODULE_STATE_INIT_MASK;
                }
            }
        }

        /// <summary>
        /// Paints one frame entry with no hotspot offset.
        /// </summary>
        public void PaintFModule(Graphics g, int frame, int fmodule, int posX, int posY, int flags)
        {
            this.PaintFModule(g, frame, fmodule, posX, posY, flags, 0, 0);
        }

        /// <summary>
        /// Paints one entry of a frame. It decodes the module id and flags, possibly changes the
        /// current palette and remaps the module, computes the entry's offset under the combined
        /// transform, and then paints either the module or, for entries flagged 0x10, the nested
        /// frame whose index is stored in place of the module id.
        /// </summary>
        public void PaintFModule(Graphics g, int frame, int fmodule, int posX, int posY, int flags, int hx, int hy)
        {
            int modulePtr;
            int module;
            int fModuleFlags;
            if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
            {
                modulePtr = (this._frames_fm_start[frame] + fmodule) << 2;
                fModuleFlags = this._fmodules[modulePtr + 3] & 255;
                module = this._fmodules[modulePtr] & 255;
            }
            else
            {
                modulePtr = this._frames_fm_start[frame] + fmodule;
                fModuleFlags = this._fmodules_flags[modulePtr] & 255;
                if (RalvaTorConfig.sprite_forceShortIndexForFModules || (RalvaTorConfig.sprite_allowShortIndexForFModules && (this._bs_flags & ASprite.BS_FM_INDEX_SHORT) != 0))
                {
                    module = this._fmodules_id_short[modulePtr];
                }
                else
                {
                    module = this._fmodules_id_byte[modulePtr] & 255;
                }
            }
            if (RalvaTorConfig.sprite_useIndexExFmodules && !RalvaTorConfig.sprite_forceShortIndexForFModules)
            {
                if (!RalvaTorConfig.sprite_allowShortIndexForFModules || (this._bs_flags & ASprite.BS_FM_INDEX_SHORT) == 0)
                {
                    module |= (fModuleFlags & ASprite.FLAG_INDEX_EX_MASK) << 2;
                }
            }
            if (RalvaTorConfig.sprite_useFMPalette)
            {
                if (!RalvaTorConfig.sprite_useBSpriteFlags || (this._bs_flags & ASprite.BS_FM_PALETTE) != 0)
                {
                    // Sets _crt_pal on the sprite itself, so the palette picked by one fmodule
                    // stays in effect after this call and for later paints.
                    this._crt_pal = (this._fmodules_pal[modulePtr] & 255);
                }
            }
            
            // Keeps the index from before remapping; this is the index passed to PaintModule at
            // the end.
            int oldModule = module;
            // Module mapping is skipped for nested-frame entries, because their index is a frame
            // index.
            if (RalvaTorConfig.sprite_useModuleMapping && (!RalvaTorConfig.sprite_useHyperFM || ((fModuleFlags & 0x10) == 0)) && this._cur_map >= 0)
            {
                module = this._map[this._cur_map][module];
            }
            int swapDim;
            int posAdjustX = 0;
            int posAdjustY = 0;
            int dimX = 0;
            int dimY = 0;
            // Nested frames have no module size, so their dimensions stay zero and flips simply
            // negate their offsets.
            if (!RalvaTorConfig.sprite_useHyperFM || (fModuleFlags & 0x10) == 0)
            {
                dimX = this.GetModuleWidth(module);
                dimY = this.GetModuleHeight(module);
            }
            if (RalvaTorConfig.sprite_useTransMappings)
            {
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
                {
                    posAdjustX = (sbyte)this._fmodules[modulePtr + 1];
                    posAdjustY = (sbyte)this._fmodules[modulePtr + 2];
                }
                else
                {
                    posAdjustX = this.GetFModuleOX(modulePtr);
                    posAdjustY = this.GetFModuleOY(modulePtr);
                }
                // A module stored as rotated occupies a box with width and height swapped, and the
                // flip and rotation maths below need that placed size.
                if ((fModuleFlags & 4) != 0)
                {
                    swapDim = dimX;
                    dimX = dimY;
                    dimY = swapDim;
                }
                if ((flags & 1) != 0)
                {
                    fModuleFlags = ASprite.TRANSFORM_FLIP_X[fModuleFlags & 7] | (fModuleFlags & -8);
                    // A horizontal flip mirrors the module's box, so x becomes -x - w. Example: x
                    // 2, w 4 gives -6, covering -6..-2.
                    posAdjustX = -posAdjustX - dimX;
                }
                if ((flags & 2) != 0)
                {
                    fModuleFlags = ASprite.TRANSFORM_FLIP_Y[fModuleFlags & 7] | (fModuleFlags & -8);
                    posAdjustY = -posAdjustY - dimY;
                }
                if ((flags & 4) != 0)
                {
                    fModuleFlags = ASprite.TRANSFORM_ROT_90[fModuleFlags & 7] | (fModuleFlags & -8);
                    // A turn maps (x, y) to (-y - h, x) for a box of height h. Example: offset (2,
                    // 3) with h 6 gives (-9, 2).
                    swapDim = posAdjustX;
                    posAdjustX = -posAdjustY - dimY;
                    posAdjustY = swapDim;
                }
            }
            else
            {
                // Without transform mappings the caller's flags are XORed with the module's own
                // flags. That is only correct for flips, which is why a message is logged when a
                // rotated module is flipped.
                if ((fModuleFlags & 4) != 0 && (flags & 3) != 0)
                {
                    System.Console.WriteLine("Warning: Applying FLIP to frame that contains a ROTATED module! This will not work correctly, please enable sprite_useTransMappings to have this work properly!");
                }
                fModuleFlags = flags ^ fModuleFlags;
                if ((fModuleFlags & 4) != 0)
                {
                    swapDim = dimX;
                    dimX = dimY;
                    dimY = swapDim;
                }
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
                {
                    // In the rotated case the stored x offset becomes the new y and the stored y
                    // offset the new x, with the flip bits choosing the signs. dimX has already
                    // been swapped here, so it is the rotated width.
                    if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfRot && (flags & 4) != 0)
                    {
                        if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfFlip)
                        {
                            if ((flags & 1) != 0)
                            {
                                posAdjustY = -((sbyte)this._fmodules[modulePtr + 1] + dimY);
                            }
                            else
                            {
                                posAdjustY = (sbyte)this._fmodules[modulePtr + 1];
                            }
                            if ((flags & 2) != 0)
                            {
                                posAdjustX = ((sbyte)this._fmodules[modulePtr + 2] + dimX);
                            }
                            else
                            {
                                posAdjustX = -((sbyte)this._fmodules[modulePtr + 2] + dimX);
                            }
                        }
                        else
                        {
                            posAdjustY = (sbyte)this._fmodules[modulePtr + 1];
                            posAdjustX = -((sbyte)this._fmodules[modulePtr + 2] + dimX);
                        }
                    }
                    else
                    {
                        if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfFlip)
                        {
                            if ((flags & 1) != 0)
                            {
                                posAdjustX = -((sbyte)this._fmodules[modulePtr + 1] + dimX);
                            }
                            else
                            {
                                posAdjustX = (sbyte)this._fmodules[modulePtr + 1];
                            }
                            if ((flags & 2) != 0)
                            {
                                posAdjustY = -((sbyte)this._fmodules[modulePtr + 2] + dimY);
                            }
                            else
                            {
                                posAdjustY = (sbyte)this._fmodules[modulePtr + 2];
                            }
                        }
                        else
                        {
                            posAdjustX = (sbyte)this._fmodules[modulePtr + 1];
                            posAdjustY = (sbyte)this._fmodules[modulePtr + 2];
                        }
                    }
                }
                else
                {
                    // Same placement rules as the single-array branch above, with offsets read
                    // through GetFModuleOX and GetFModuleOY.
                    if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfRot && (flags & 4) != 0)
                    {
                        if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfFlip)
                        {
                            if ((flags & 1) != 0)
                            {
                                posAdjustY = -(this.GetFModuleOX(modulePtr) + dimY);
                            }
                            else
                            {
                                posAdjustY = this.GetFModuleOX(modulePtr);
                            }
                            if ((flags & 2) != 0)
                            {
                                posAdjustX = (this.GetFModuleOY(modulePtr) + dimX);
                            }
                            else
                            {
                                posAdjustX = -(this.GetFModuleOY(modulePtr) + dimX);
                            }
                        }
                        else
                        {
                            posAdjustY = this.GetFModuleOX(modulePtr);
                            posAdjustX = -(this.GetFModuleOY(modulePtr) + dimX);
                        }
                    }
                    else
                    {
                        if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && RalvaTorConfig.sprite_useTransfFlip)
                        {
                            if ((flags & 1) != 0)
                            {
                                posAdjustX = -(this.GetFModuleOX(modulePtr) + dimX);
                            }
                            else
                            {
                                posAdjustX = this.GetFModuleOX(modulePtr);
                            }
                            if ((flags & 2) != 0)
                            {
                                posAdjustY = -(this.GetFModuleOY(modulePtr) + dimY);
                            }
                            else
                            {
                                posAdjustY = this.GetFModuleOY(modulePtr);
                            }
                        }
                        else
                        {
                            posAdjustX = this.GetFModuleOX(modulePtr);
                            posAdjustY = this.GetFModuleOY(modulePtr);
                        }
                    }
                }
            }
            // Same percentage scaling of effect 11 as in PaintAFrame, applied to the module's
            // offset inside the frame.
            if (RalvaTorConfig.pfx_useSpriteEffectScale && RalvaTor.PFX_IsEffectEnabled(11))
            {
                int scale = RalvaTor.PFX_GetParam(11, 1);
                posAdjustX = scale * posAdjustX / 100;
                posAdjustY = scale * posAdjustY / 100;
            }

            posX += posAdjustX;
            posY += posAdjustY;
            if (RalvaTorConfig.sprite_useHyperFM && (fModuleFlags & 0x10) != 0)
            {
                // The nested frame gets only the low 4 transform bits, so bit 0x10 is not passed
                // down.
                this.PaintFrame(g, module, posX, posY, fModuleFlags & 15, hx, hy);
                return;
            }
            // Only the low 4 bits, the resolved transform, reach PaintModule.
            this.PaintModule(g, oldModule, posX, posY, fModuleFlags & 15);
        }

        /// <summary>
        /// Reads a w x h block of img at posX, posY into the shared temp_int buffer and passes it
        /// to the pixel-array overload of RenderTilesetEffect. Because that buffer is shared, its
        /// contents are only valid until the next caller requests it.
        /// </summary>
        private void RenderTilesetEffect(Graphics g, int moduleID, Image img, int effectType, int posX, int posY, int w, int h, int flag)
        {
            if (RalvaTorConfig.tileset_usePixelEffects)
            {
                if (img == null)
                {
                    System.Console.WriteLine("RenderTilesetEffect: Image is null! Layer effect is applied to must be on the backbuffer!");
                }
                
                // Passing null always returns temp_int, creating it on first use.
                int[] pixels = ASprite.GetPixelBuffer_int(null);
                RalvaTor.GetRGB(img, pixels, 0, w, posX, posY, w, h);
                this.RenderTilesetEffect(g, moduleID, pixels, effectType, posX, posY, w, h, flag);
            }
        }

    }
}
