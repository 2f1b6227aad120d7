/*
 * Renders sprite frames into per-palette caches and reads them back. Config flags pick one of
 * three storage forms: int pixel arrays, byte arrays or Image objects. BuildCacheFrames fills a
 * frame range through BuildFrameRGB, BuildByteFrameRGB or BuildFrameImage, and the Get methods and
 * IsFrameCached read those arrays back, giving null when a palette row was never built.
 * BuildFrameRGB switches _crt_pal to the requested palette only while painting, then restores it.
 * The static s_BCI_effects array is filled by BCI_EnableReflectionCache and later read by
 * BCI_InitCacheEffect and BCI_SetCacheWithEffect to apply an alpha gradient to a range of modules.
 */
using System;
using WP7Lib.Drawing;



namespace WP7Lib.Lib2D
{
    public partial class ASprite
    {
		/// <summary>
		/// Stores reflection settings in a new static array, replacing any earlier effect settings,
		/// and does nothing but log when sprite_useCacheEffectReflection is off. An m1 of -1 is
		/// kept as-is here and resolved to the last module later by BCI_InitCacheEffect.
		/// </summary>
		public static void BCI_EnableReflectionCache( bool newCache, int cacheID, int direction, int startAlpha, int endAlpha, int percentFilled, int m0, int m1 )
        {
            if (RalvaTorConfig.sprite_useCacheEffectReflection)
            {
                s_BCI_effects = new int[BCI_REFLECTION_PARAM_NUM];
                s_BCI_effects[BCI_REFLECTION_PARAM_NEW] = newCache ? 1 : 0;
                s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID] = cacheID;
                s_BCI_effects[BCI_REFLECTION_PARAM_DIRECTION] = direction;
                s_BCI_effects[BCI_REFLECTION_PARAM_ALPHA_START] = startAlpha;
                s_BCI_effects[BCI_REFLECTION_PARAM_ALPHA_END] = endAlpha;
                // The fill percentage is stored as a negated remainder, e.g. percentFilled 30
                // gives -(100 - 30) = -70, and 100 gives 0.
                s_BCI_effects[BCI_REFLECTION_PARAM_PERCENT] = -(100 - percentFilled);
                s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_START] = m0;
                s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_END] = m1;
                // The type slot marks the array as a reflection setup; every reader checks it
                // before using the other slots.
                s_BCI_effects[BCI_EFFECT_PARAM_TYPE] = BCI_EFFECT_REFLECTION;
            }
            else
            {
                System.Console.WriteLine("BCI_EnableReflectionCache: Not enabled, you must set sprite_useCacheEffectReflection to TRUE!");
            }
        }
        /// <summary>
        /// Returns current cache ID set on enabled reflection BCI.
        /// </summary>
        public static int BCI_GetReflectionCacheID()
        {
            if (RalvaTorConfig.sprite_useCacheEffectReflection)
            {
                // The null check covers the case where BCI_EnableReflectionCache never ran with
                // the flag on; in that case and every other non-reflection case the result is -1.
                if (s_BCI_effects != null && s_BCI_effects[BCI_EFFECT_PARAM_TYPE] == BCI_EFFECT_REFLECTION) {
                    return s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID];
                }
            }
            else
            {
                System.Console.WriteLine("BCI_GetReflectionCacheID: Not enabled, you must set sprite_useCacheEffectReflection to TRUE!");
            }
            return -1;
        }
        /// <summary>
        /// Indexes s_BCI_effects without a null check, so BCI_EnableReflectionCache must have run
        /// first with the flag on. It resolves the end module and decides which cache slot receives
        /// the effect.
        /// </summary>
        private void BCI_InitCacheEffect( int cacheID )
        {
            if (RalvaTorConfig.sprite_useCacheEffectReflection)
            {
                if (s_BCI_effects[BCI_EFFECT_PARAM_TYPE] == BCI_EFFECT_REFLECTION)
                {
                    // An end module of -1 means through the last module, e.g. _nModules 20 gives
                    // an end ID of 19; the original end value is left intact for later calls.
                    s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_END_ID] = (s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_END] == -1)
                                                                      ? (_nModules - 1)
                                                                      :  s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_END];
                    // When no new cache was requested, the effect targets the cacheID passed in,
                    // so gradient output lands in that same cache.
                    if (s_BCI_effects[BCI_REFLECTION_PARAM_NEW] == 0)
                    {
                        s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID]    = cacheID;
                    }
                    else
                    {
                        // A new cache was requested: a negative ID or one at or past _palettes
                        // gets a fresh slot from AllocateExtraCache, while an in-range ID is kept
                        // as given.
                        if ( s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID] < 0 ) {
                            s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID]    = AllocateExtraCache();
                        }
                        else if ( s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID] >= _palettes )
                        {
                            System.Console.WriteLine("BCI_InitCacheEffect: CacheID parameter is out-of-range of the current valid cache's! Cache ID is "+s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID]+" while max num is "+_palettes);
                            System.Console.WriteLine("BCI_InitCacheEffect: Assigning new cache ID and making new slot...");
                            s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID]    = AllocateExtraCache();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Simply caches image, but with custom effects. USE WITH EXTREME CARE!
        /// </summary>
        private void BCI_SetCacheWithEffect(int[] img_data,int W,int H,int cacheID,int modID)
        {
            // Requires the same precondition as BCI_InitCacheEffect, since the else branch also
            // reads s_BCI_effects.
            if (RalvaTorConfig.sprite_useCacheEffectReflection && (s_BCI_effects[BCI_EFFECT_PARAM_TYPE] == BCI_EFFECT_REFLECTION))
            {
                bool bModuleIsInRange = modID >= s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_START] && (modID <= s_BCI_effects[BCI_REFLECTION_PARAM_MODULE_END_ID]);
                // When the target is the effect's own cache, the gradient is applied before the
                // single SetCache call, so only the graded pixels are stored there; modules
                // outside the range are stored ungraded.
                if ( cacheID == s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID] ) {
                    if (bModuleIsInRange)
                    {
                        RalvaTor.PFX_ApplyAlphaGradient(img_data, W, H, s_BCI_effects[BCI_REFLECTION_PARAM_DIRECTION], s_BCI_effects[BCI_REFLECTION_PARAM_ALPHA_START], s_BCI_effects[BCI_REFLECTION_PARAM_ALPHA_END], s_BCI_effects[BCI_REFLECTION_PARAM_PERCENT], 0);
                    }
                    SetCache(img_data, W, H, cacheID, modID);
                } else {
                    // For any other cache, SetCache runs before the gradient call, and then the
                    // graded img_data is stored a second time under the effect's cache ID for
                    // in-range modules.
                    SetCache(img_data,W,H,cacheID,modID);
                    if (bModuleIsInRange)
                    {
                        RalvaTor.PFX_ApplyAlphaGradient(img_data, W, H, s_BCI_effects[BCI_REFLECTION_PARAM_DIRECTION], s_BCI_effects[BCI_REFLECTION_PARAM_ALPHA_START], s_BCI_effects[BCI_REFLECTION_PARAM_ALPHA_END], s_BCI_effects[BCI_REFLECTION_PARAM_PERCENT], 0);
                        SetCache(img_data, W, H, s_BCI_effects[BCI_REFLECTION_PARAM_CACHE_ID], modID);
                    }
                }
            }
            else
            {
                System.Console.WriteLine("Unknown Cache Effect is set: " + s_BCI_effects[BCI_EFFECT_PARAM_TYPE]);
            }
        }

        /// <param name="buildAsBytes">Set this to TRUE if you want just the byte-order of the int[] elements!</param>
        private void BuildCacheFrames(int pal, int f1, int f2, bool buildAsBytes){
            // Builds frames f1 through f2 inclusive for one palette; the asserts require a
            // non-negative f1 and a palette index below _palettes.
            RalvaTor.Assert(f1 >= 0, "BuildCacheFrames: First frame index is "+f1+", it can't be negative!");
            RalvaTor.Assert(pal >= 0, "BuildCacheFrames: Palette index is " + pal + ", it can't be negative!");
            RalvaTor.Assert(pal < _palettes, "BuildCacheFrames: Palette index is " + pal + ", its out of bounds! Current number of palettes is " + _palettes + ".");
			int frames_cnt = GetFrameCount( );
			// An f2 of -1 or past the end is clamped to the last frame, e.g. 12 frames and f2 = 40
			// gives 11.
			if ( f2 == -1 || f2 >= frames_cnt )
				f2 = frames_cnt - 1;

            // Array storage is used when RGB caching is on globally, or when manual RGB caching is
            // on and this sprite has FLAG_USE_RGB_ARRAY; buildAsBytes only matters in that case.
            if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY)!=0))) {
                if ( !buildAsBytes )
                {
                    //store image data as RGB arrays...
				    if ( _frame_image_intAAA == null )
					    _frame_image_intAAA			= new int[_palettes][][];
				    // Rows are created lazily with one entry per frame, so building one range
				    // leaves entries for other frames as they were.
				    if ( _frame_image_intAAA[pal] == null )
					    _frame_image_intAAA[pal]	= new int[frames_cnt][];
				    for ( int frm = f1; frm <= f2; frm++ ) {
					    _frame_image_intAAA[pal][frm]	= BuildFrameRGB( frm, pal );
				    }
                }else{
                    //store image data as byte arrays...
                    if ( _frame_image_byteAAA == null )
					    _frame_image_byteAAA			= new byte[_palettes][][];
				    if ( _frame_image_byteAAA[pal] == null )
					    _frame_image_byteAAA[pal]	= new byte[frames_cnt][];
				    for ( int frm = f1; frm <= f2; frm++ ) {
					    _frame_image_byteAAA[pal][frm]	= BuildByteFrameRGB( frm, pal );
				    }
                    
                }

            }else{
                //store image data as Graphics images...
			    if ( _frame_image_imageAA == null )
				    _frame_image_imageAA			= new WP7Lib.Drawing.Image[_palettes][];
			    // Image form: rows sized by the frame count, outer array by _palettes.
			    if ( _frame_image_imageAA[pal] == null )
				    _frame_image_imageAA[pal]	= new WP7Lib.Drawing.Image[frames_cnt];
			    for ( int frm = f1; frm <= f2; frm++ ) {
				    _frame_image_imageAA[pal][frm]	= BuildFrameImage(frm, pal);
			    }
            }
            
        }
        /// <summary>
        /// Builds the int-array form when arrays are selected.
        /// </summary>
        private void BuildCacheFrames(int pal, int f1, int f2)
        {
            BuildCacheFrames(pal, f1, f2, false);
        }
		private Image BuildFrameImage( int frame ) {
			return BuildFrameImage(frame,_crt_pal);
		}
		private Image BuildFrameImage(int frame, int pal)
		{
			int w				= GetFrameWidth( frame );
			int h				= GetFrameHeight( frame );
			// A zero-sized frame gives null, and IsFrameCached then reports it as not cached.
			if ( w == 0 || h == 0 )
				return null;
			int[] pixels	= BuildFrameRGB( frame, pal );
			if ( pixels == null )
				return null;

            // s_frame_image_bHasAlpha is set by BuildFrameRGB as a side effect, so it must be read
            // right after that call.
            return RalvaTor.CreateRGBImage(pixels, w, h, s_frame_image_bHasAlpha);
		}
        private int[] BuildFrameRGB(int frame) {
            return BuildFrameRGB(frame, _crt_pal, null);
		}
        private int[] BuildFrameRGB(int frame, int pal) {
            return BuildFrameRGB(frame, pal, null);
		}
        private int[] BuildFrameRGB(int frame, int[] pix) {
            return BuildFrameRGB(frame, _crt_pal, pix);
        }
        private int[] BuildFrameRGB(int frame, int pal, int[] pix){
            return BuildFrameRGB(frame, pal, pix, 2);
        }
		/// <summary>
		/// Main renderer; the shorter overloads pass null for pix, _crt_pal for the palette and 2
		/// for alphaState.
		/// </summary>
		private int[] BuildFrameRGB(int frame,int pal,int[] pix, int alphaState){
            bool bFrameUsesTransparency = false;
            int w = GetFrameWidth(frame);
            int h = GetFrameHeight(frame);
            // Frame minima are negated so painting at that offset puts the frame's top-left corner
            // at pixel 0.
            int min_x = -GetFrameMinX(frame);
            int min_y = -GetFrameMinY(frame);
            if (RalvaTorConfig.pfx_useSpriteEffectScale && RalvaTor.PFX_IsEffectEnabled(11))
            {
                // Scale effect 11 is read as a percentage with truncating division, e.g. width 33
                // at 50 gives 16.
                int s = RalvaTor.PFX_GetParam(11,1);
                w = (w * s) / 100;
                h = (h * s) / 100;
                min_x = (min_x * s) / 100;
                min_y = (min_y * s) / 100;
            }
			int num_pix				= w * h;
			// A zero-sized frame returns pix unchanged, which is null when the caller gave none.
			if (w == 0 || h == 0)
                return pix;
			// A caller buffer is reused when it is large enough; otherwise a new exact-size array
			// is allocated.
			if ( pix == null || pix.Length < num_pix )
				pix			= new int[num_pix];
			// PaintFrame reads _crt_pal, so the requested palette is swapped in here and the old
			// one is restored before returning.
			int old_pal		= _crt_pal;
            _crt_pal = pal;
            // Custom-blit path paints straight into pix; with an extra palette the buffer is first
            // filled with _palTransparencyIndex so unpainted pixels keep that value. This path
            // always reports alpha.
            if (RalvaTorConfig.sprite_useCacheFramesWithCustomBlit) {
                RalvaTor.Assert(RalvaTorConfig.sprite_allowPixelArrayGraphics, "BuildFrameRGB: sprite_useCacheFramesWithCustomBlit is set to TRUE but sprite_allowPixelArrayGraphics is FALSE, please enable it!");
                if (_isExtraPaletteExist)
                {
                    for (int i = 0; i < num_pix; i++)
                    {
                        pix[i] = this._palTransparencyIndex;
                    }
                }
                
                SetGraphics(pix, w, h, alphaState);
                PaintFrame(RalvaTor.g, frame, min_x, min_y, 0);
                // Detaches the pixel array after painting.
                SetGraphics(null, 0, 0);
                s_frame_image_bHasAlpha = true;
            }
            else
            {
                Image image = RalvaTor.CreateImage(w, h);
                Graphics g2 = RalvaTor.GetGraphics(image);
                // The background is the transparency index only for the last palette when an extra
                // palette exists; otherwise it is opaque magenta, which serves as the color key.
                g2.setColor(_isExtraPaletteExist && pal == _palettes - 1 ? _palTransparencyIndex : unchecked((int)0xFFFF00FF));
                g2.fillRect(0, 0, w, h);
                PaintFrame(g2, frame, min_x, min_y, 0);
                RalvaTor.GetRGB(image, pix, 0, w, 0, 0, w, h);
                // Pixels are compared on their RGB bits against the display's version of the key
                // color, not the raw constant.
                int alpha = RalvaTor.GetDisplayColor(0x00FF00FF);
                while (num_pix > 0)
                {
                    num_pix--;
                    if ((pix[num_pix] & 0x00FFFFFF) == alpha)
                    {
                        // Matching pixels become 0xFF00FF, magenta with a zero alpha byte, and the
                        // frame is marked as using transparency.
                        pix[num_pix] = 0xFF00FF;
                        bFrameUsesTransparency = true;
                    }
                }
                s_frame_image_bHasAlpha = bFrameUsesTransparency;
            }
			_crt_pal		= old_pal;
			return pix;
		}
        /// <summary>
        /// Sets _cachedFrameIsOpaque only for this build, then restores it; the inner call uses
        /// alphaState 2.
        /// </summary>
        private int[] BuildFrameRGB(int frame,int pal,int[] pix,bool opaque)
        {
            bool old_opaque			= _cachedFrameIsOpaque;
            _cachedFrameIsOpaque	= opaque;
            pix = BuildFrameRGB( frame, pal, pix );
            _cachedFrameIsOpaque	= old_opaque;
            return pix;
        }
        private byte[] BuildByteFrameRGB(int frame) {
            return BuildByteFrameRGB(frame, _crt_pal, null);
		}
        private byte[] BuildByteFrameRGB(int frame, int pal) {
            return BuildByteFrameRGB(frame, pal, null);
		}
        private byte[] BuildByteFrameRGB(int frame, int[] pix) {
            return BuildByteFrameRGB(frame, _crt_pal, pix);
        }
        private byte[] BuildByteFrameRGB(int frame, int pal, int[] pix){
            return BuildByteFrameRGB(frame, pal, pix, 2);
        }
        /// <summary>
        /// Keeps only the lowest byte of each int pixel, e.g. 0xFF3366CC becomes 0xCC; returns null
        /// when the frame is zero-sized and no buffer was given.
        /// </summary>
        private byte[] BuildByteFrameRGB(int frame, int pal, int[] pix, int alphaState) {
            byte[] bPix = null;
            int[] pixels = BuildFrameRGB(frame, pal, pix, alphaState);
            if (pixels != null) {
                bPix = new byte[pixels.Length];
                for (int i = 0; i < pixels.Length; i++) {
                    bPix[i] = (byte)(pixels[i] & 0x000000FF);
                }
            }
            return bPix;
        }
        /// <summary>
        /// Same temporary opacity swap as the int version.
        /// </summary>
        private byte[] BuildByteFrameRGB(int frame,int pal,int[] pix,bool opaque)
        {
            bool old_opaque			= _cachedFrameIsOpaque;
            _cachedFrameIsOpaque	= opaque;
            byte[] bPix = BuildByteFrameRGB( frame, pal, pix );
            _cachedFrameIsOpaque	= old_opaque;
            return bPix;
        }
        private void BuildByteCacheFrames(int pal, int f1, int f2) {
            BuildCacheFrames(pal, f1, f2, true);
        }
        /// <summary>
        /// Returns cached frame as pixel array.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns>int[]</returns>
		private int[] GetFrameRGB(int frame)
		{
            return GetFrameRGB(frame, _crt_pal);
		}
        private int[] GetFrameRGB(int frame, int pal)
        {
            // Returns null when the array or the palette row was never built; within a built row,
            // an entry left unbuilt is also null.
            if ( _frame_image_intAAA == null || _frame_image_intAAA[pal] == null )
                return null;

            return _frame_image_intAAA[pal][frame];
        }
		private byte[] GetByteFrameRGB(int frame)
		{
            return GetByteFrameRGB(frame, _crt_pal);
		}
        private byte[] GetByteFrameRGB(int frame, int pal)
        {
            if ( _frame_image_byteAAA == null || _frame_image_byteAAA[pal] == null )
                return null;

            return _frame_image_byteAAA[pal][frame];
        }
        /// <summary>
        /// Returns cached frame as Graphics Image.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns>Image</returns>
		private Image GetFrameImage(int frame)
		{
            return GetFrameImage(frame, _crt_pal);
		}
        /// <summary>
        /// Returns cached frame as Graphics Image.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns>Image</returns>
		private Image GetFrameImage(int frame, int pal)
		{
			if ( _frame_image_imageAA == null || _frame_image_imageAA[pal] == null )
				return null;

			return _frame_image_imageAA[pal][frame];
		}
		private bool IsFrameCached(int frame,int pal)
		{
			// True if any one of the three storage forms holds a non-null entry for this frame and
			// palette.
			return (_frame_image_imageAA != null && _frame_image_imageAA[pal] != null && _frame_image_imageAA[pal][frame] != null) ||
                   (_frame_image_intAAA != null && _frame_image_intAAA[pal] != null && _frame_image_intAAA[pal][frame] != null) ||
                   (_frame_image_byteAAA != null && _frame_image_byteAAA[pal] != null && _frame_image_byteAAA[pal][frame] != null);
		}
		private void FreeCachedFrames()
		{
            // Clears only the form the current config selects; outer arrays stay allocated and
            // only palette rows are dropped, so later builds recreate rows lazily.
            if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY) != 0)))
            {
                if (_frame_image_intAAA != null)
                {
                    for (int p = 0; p < _frame_image_intAAA.Length; p++)
                        _frame_image_intAAA[p] = null;
                }
                if (_frame_image_byteAAA != null)
                {
                    for (int p = 0; p < _frame_image_byteAAA.Length; p++)
                        _frame_image_byteAAA[p] = null;
                }
            }
            else {
                if (_frame_image_imageAA != null) {
                    for (int p = 0; p < _frame_image_imageAA.Length; p++)
                        _frame_image_imageAA[p] = null;
                }
            }
		}


		/// <summary>
		/// Decoder choice: CreateRGB first, then NokiaUI, otherwise the byte decoder.
		/// </summary>
		private object DecodeImage( int module ) {
            if (RalvaTorConfig.sprite_useCreateRGB) {
                return DecodeImage_int(module);
			}
            else if (RalvaTorConfig.sprite_useNokiaUI) {
                return DecodeImage_short(module);
            }
            return DecodeImage_byte(module);
		}
		private int[] DecodeImage_int( int module )
		{
			if (RalvaTorConfig.sprite_useCreateRGB) {
                // Returns the temp_int field itself, not a copy made here, and null when the
                // module data is invalid or the algorithm reports failure.
                if ( IsModuleDataValid(module) && DecodeImage_Algorithm(GetModuleData(module), GetStartModuleData(module, 0), GetModuleWidth(module), GetModuleHeight(module))) {
                    return temp_int;
                }
			}else{
                System.Console.WriteLine("DecodeImage_int: sprite_useCreateRGB is FALSE, can't use this function!");
			}
			return null;
		}

        private short[] DecodeImage_short(int module) {
            if (RalvaTorConfig.sprite_useNokiaUI) {
                if ( IsModuleDataValid(module) && DecodeImage_Algorithm(GetModuleData(module), GetStartModuleData(module, 0), GetModuleWidth(module), GetModuleHeight(module))) {
                    return temp_short;
                }
            }
            return null;
        }

        private byte[] DecodeImage_byte(int module) {
            // Byte decoding has no config check, so it serves as the fallback.
            if ( IsModuleDataValid(module) && DecodeImage_Algorithm(GetModuleData(module), GetStartModuleData(module, 0), GetModuleWidth(module), GetModuleHeight(module))) {
                return temp_byte;
            }
            return null;
        }
		/// <summary>
		/// Decodes raw data at an offset, skipping the module lookup and validity check.
		/// </summary>
		private byte[] DecodeImage_byte(byte[] image,int offset,int sizeX,int sizeY)
		{
			if ( DecodeImage_Algorithm(image,offset,sizeX,sizeY) )
				return temp_byte;
			return null;
		}
    }
}
