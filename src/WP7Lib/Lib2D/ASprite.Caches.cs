/*
 * Builds, shares, grows and frees this sprite's per-palette caches of module images, indexed as
 * [palette][module]. The storage type is picked each time from RalvaTorConfig switches and the
 * FLAG_USE_RGB_ARRAY bit in _flags: Image[][], short[][][], int[][][], or Image[][][] for dynamic
 * PNGs with transforms. Every accessor repeats the same tests, so the switches and _flags must not
 * change while a cache exists. The build routines walk animation to frame, or runs of marked
 * modules, and pause the shared static s_gcEnabled flag while they run. AllocateExtraCache adds
 * palette rows and keeps _palettes equal to the outer length.
 */
using System;
using WP7Lib.Drawing;


namespace WP7Lib.Lib2D
{
	public partial class ASprite
	{
		#region Cache management

		/// <summary>
		/// Builds the cache for every frame of one animation through BuildFrameCacheImages. Unless
		/// sprite_useDeactivateSystemGc is set, it forces one collection, clears the static
		/// s_gcEnabled flag while building, then restores the saved value and collects again only
		/// if that value was true.
		/// </summary>
		private void BuildAnimCacheImages(int palette, int anim, int modMap)
		{
			// The saved value lets nested calls restore the caller's state. When the range
			// overload has already cleared the flag, this call sees false and skips both of its
			// own collections.
			bool gcWasEnabled = ASprite.s_gcEnabled;
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc && ASprite.s_gcEnabled)
			{
				GC.Collect();
				ASprite.s_gcEnabled = false;
			}
			int aFrames = this.GetAFrames(anim);
			for (int i = 0; i < aFrames; i++)
			{
				// The position i within the animation is mapped to a real frame index before
				// building.
				int animFrame = this.GetAnimFrame(anim, i);
				this.BuildFrameCacheImages(palette, animFrame, modMap);
			}
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc)
			{
				ASprite.s_gcEnabled = gcWasEnabled;
				if (ASprite.s_gcEnabled)
				{
					GC.Collect();
				}
			}
		}

		/// <summary>
		///from a start animation position to an end animation position
		/// </summary>
		private void BuildAnimCacheImages(int palette, int start, int end, int modMap)
		{
			// end is exclusive and -1 means up to the last animation. For example, start 2, end -1
			// and 5 animations builds animations 2, 3 and 4.
			if (end == -1)
			{
				end = this.GetAnimationCount();
			}
			// The GC bracketing happens here once around the whole range. Each per-animation call
			// below then finds s_gcEnabled false and does not collect.
			bool gcWasEnabled = ASprite.s_gcEnabled;
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc && ASprite.s_gcEnabled)
			{
				GC.Collect();
				ASprite.s_gcEnabled = false;
			}
			for (int i = start; i < end; i++)
			{
				this.BuildAnimCacheImages(palette, i, modMap);
			}
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc)
			{
				ASprite.s_gcEnabled = gcWasEnabled;
				if (ASprite.s_gcEnabled)
				{
					GC.Collect();
				}
			}
		}

		/// <summary>
		/// Builds images only for modules that have a nonzero mark in _modules_usage and no cached
		/// image for this palette. Consecutive such modules are grouped so that each run needs a
		/// single BuildCacheImages call. Both asserts must hold, so marking has to be set up before
		/// this runs.
		/// </summary>
		private void BuildUsedModulesCacheImages(int palette)
		{
			RalvaTor.Assert(RalvaTorConfig.sprite_useModuleMapping, "BuildUsedModulesCacheImages: cant be used unless RalvaTorConfig.sprite_useModuleMapping is true");
			RalvaTor.Assert(this._modules_usage != null, "BuildUsedModulesCacheImages: _modules_usage is null. You must call ASprite.ModuleMarking_Init() before calling this.");
			bool gcWasEnabled = ASprite.s_gcEnabled;
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc && ASprite.s_gcEnabled)
			{
				GC.Collect();
				ASprite.s_gcEnabled = false;
			}
			int moduleCount = this._modules_usage.Length;
			for (int i = 0; i < moduleCount; i++)
			{
				if (this.GetModuleImage(i, palette) == null && this._modules_usage[i] != 0)
				{
					// j moves forward to the first module that is already cached or unmarked, or
					// to moduleCount, so the run is i..j-1 inclusive. With usage {1,1,1,0,1} and
					// nothing cached, the first run is 0..2.
					int j;
					for (j = i + 1; j < moduleCount; j++)
					{
						if (this.GetModuleImage(j, palette) != null || this._modules_usage[j] == 0)
						{
							break;
						}
					}
					this.BuildCacheImages(palette, i, j - 1, -1);
					// Setting i to j, followed by the loop's i++, skips module j. That module is
					// already cached, unmarked or past the end, so no module that needs building
					// is missed. In the example the next run starts and ends at 4.
					i = j;
				}
			}
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc)
			{
				ASprite.s_gcEnabled = gcWasEnabled;
				if (ASprite.s_gcEnabled)
				{
					GC.Collect();
				}
			}
		}

		/// <summary>
		/// Frees the cached image of every module in this palette whose usage mark is zero. Marked
		/// modules and modules with no image are left alone.
		/// </summary>
		private void FreeUnmarkedUsedModuleImages(int palette)
		{
			RalvaTor.Assert(RalvaTorConfig.sprite_useModuleMapping, "FreeUnmarkedUsedModuleImages: cant be used unless RalvaTorConfig.sprite_useModuleMapping is true");
			RalvaTor.Assert(this._modules_usage != null, "FreeUnmarkedUsedModuleImages: _modules_usage is null. You must call ASprite.ModuleMarking_Init() before calling this");
			int moduleCount = this._modules_usage.Length;
			for (int i = 0; i < moduleCount; i++)
			{
				if (this.GetModuleImage(i, palette) != null && this._modules_usage[i] == 0)
				{
					this.FreeModuleImage(palette, i);
				}
			}
		}

		/// <summary>
		/// Stores pImg in the [palette][module] slot. The Image[][] layout wins whenever it is
		/// allocated. Otherwise pImg goes into element 0 of the module's inner Image[][][] array.
		/// Indices out of range or a missing palette row make the call do nothing.
		/// </summary>
		private void SetModuleImage(Image pImg, int nModule, int nPalette)
		{
			if (this._module_image_imageAA != null)
			{
				if (nPalette >= 0 && nPalette < this._module_image_imageAA.Length && this._module_image_imageAA[nPalette] != null && nModule >= 0 && nModule < this._module_image_imageAA[nPalette].Length)
				{
					this._module_image_imageAA[nPalette][nModule] = pImg;
				}
			}
			else if (this._module_image_imageAAA != null && 
				nPalette >= 0 && nPalette < this._module_image_imageAAA.Length && this._module_image_imageAAA[nPalette] != null && 
				nModule >= 0 && nModule < this._module_image_imageAAA[nPalette].Length)
			{
				this._module_image_imageAAA[nPalette][nModule][0] = pImg;
			}
		}

		/// <summary>
		/// Replaces the whole cache reference with pData, cast to the layout that the same tests as
		/// GetModuleImagesArray select. An object of any other type makes the cast throw.
		/// </summary>
		private void SetModuleImagesArray(object pData)
		{
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || (this._flags & FLAG_USE_RGB_ARRAY) == 0)
				{
					this._module_image_imageAA = (Image[][])pData;
				}
				else
				{
					this._modules_image_shortAAA = (short[][][])pData;
				}
			}
			else if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && (this._flags & FLAG_USE_RGB_ARRAY) != 0))
			{
				this._module_image_intAAA = (int[][][])pData;
			}
			else
			{
				this._module_image_imageAA = (Image[][])pData;
			}
		}

		/// <summary>
		/// Returns the cache array of the active layout as object, or null if none is allocated. It
		/// pairs with SetModuleImagesArray(object).
		/// </summary>
		private object GetModuleImagesArray()
		{
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || (this._flags & FLAG_USE_RGB_ARRAY) == 0)
				{
					return this._module_image_imageAA;
				}
				return this._modules_image_shortAAA;
			}
			else
			{
				if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && (this._flags & FLAG_USE_RGB_ARRAY) != 0))
				{
					return this._module_image_intAAA;
				}
				return this._module_image_imageAA;
			}
		}

		/// <summary>
		/// Makes this sprite reference the other sprite's cache array. Because arrays are reference
		/// types, both sprites then read and write the same entries. With manual RGB caches the
		/// flag bits must match, or the two sprites would use different layouts.
		/// </summary>
		private void SetModuleImagesArray(ASprite sprite)
		{
			if (RalvaTorConfig.sprite_useManualCacheRGBArrays)
			{
				RalvaTor.Assert((this._flags & FLAG_USE_RGB_ARRAY) == (sprite._flags & FLAG_USE_RGB_ARRAY), "Error in SetModuleImagesArray: both sprites must have same cache format");
			}
			this.SetModuleImagesArray(sprite.GetModuleImagesArray());
		}

		/// <summary>
		/// Creates the outer array, sized _palettes, and the row for cacheID, sized _nModules, only
		/// where they are still null, so images already cached are kept. cacheID must fall inside
		/// the outer array. In the default Image layout, BS_SINGLE_IMAGE gives each row one slot
		/// instead of one per module.
		/// </summary>
		private void AllocateCacheArrays(int cacheID)
		{
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || (this._flags & FLAG_USE_RGB_ARRAY) == 0)
				{
					if (this._module_image_imageAA == null)
					{
						this._module_image_imageAA = new Image[this._palettes][];
					}
					if (this._module_image_imageAA[cacheID] == null)
					{
						this._module_image_imageAA[cacheID] = new Image[this._nModules];
					}
				}
				else
				{
					if (this._modules_image_shortAAA == null)
					{
						this._modules_image_shortAAA = new short[this._palettes][][];
					}
					if (this._modules_image_shortAAA[cacheID] == null)
					{
						this._modules_image_shortAAA[cacheID] = new short[this._nModules][];
					}
				}
			}
			else if (RalvaTorConfig.sprite_useCacheRGBArrays || RalvaTorConfig.sprite_useManualCacheRGBArrays && (this._flags & FLAG_USE_RGB_ARRAY) != 0)
			{
				if (this._module_image_intAAA == null)
				{
					this._module_image_intAAA = new int[this._palettes][][];
				}
				if (this._module_image_intAAA[cacheID] == null)
				{
					this._module_image_intAAA[cacheID] = new int[this._nModules][];
				}
			}
			else
			{
				if (this._module_image_imageAA == null)
				{
					this._module_image_imageAA = new Image[this._palettes][];
				}
				if (this._module_image_imageAA[cacheID] == null)
				{
					if ((this._bs_flags & ASprite.BS_SINGLE_IMAGE) != 0)
					{
						this._module_image_imageAA[cacheID] = new Image[1];
					}
					else
					{
						this._module_image_imageAA[cacheID] = new Image[this._nModules];
					}
				}
			}
		}

		/// <summary>
		/// Adds one palette row to the active layout and copies the existing rows by reference. It
		/// returns the new row's index, or -1 when the layout's array has never been allocated. For
		/// example, an outer length of 3 becomes 4 and the call returns 3.
		/// </summary>
		private int AllocateExtraCache()
		{
			int newCache = -1;
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || (this._flags & FLAG_USE_RGB_ARRAY) == 0)
				{
					if (this._module_image_imageAA != null)
					{
						int count = this._module_image_imageAA.Length;
						Image[][] oldImages = this._module_image_imageAA;
						this._module_image_imageAA = new Image[++count][];
						for (int i = 0; i < count - 1; i++)
						{
							this._module_image_imageAA[i] = oldImages[i];
						}
						newCache = count - 1;
					}
				}
				else if (this._modules_image_shortAAA != null)
				{
					int count = this._modules_image_shortAAA.Length;
					short[][][] oldShorts = this._modules_image_shortAAA;
					this._modules_image_shortAAA = new short[++count][][];
					for (int j = 0; j < count - 1; j++)
					{
						this._modules_image_shortAAA[j] = oldShorts[j];
					}
					newCache = count - 1;
				}
			}
			else if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && (this._flags & FLAG_USE_RGB_ARRAY) != 0))
			{
				if (this._module_image_intAAA != null)
				{
					int count = this._module_image_intAAA.Length;
					int[][][] oldInts = this._module_image_intAAA;
					this._module_image_intAAA = new int[++count][][];
					for (int k = 0; k < count - 1; k++)
					{
						this._module_image_intAAA[k] = oldInts[k];
					}
					newCache = count - 1;
				}
			}
			else if (this._module_image_imageAA != null)
			{
				int count = this._module_image_imageAA.Length;
				Image[][] oldImages = this._module_image_imageAA;
				this._module_image_imageAA = new Image[++count][];
				for (int l = 0; l < count - 1; l++)
				{
					this._module_image_imageAA[l] = oldImages[l];
				}
				newCache = count - 1;
			}
			if (newCache > -1)
			{
				// _palettes follows the new outer length, and the new row is allocated straight
				// away. In the example, _palettes becomes 4 and row 3 gets _nModules slots.
				this._palettes = newCache + 1;
				this.AllocateCacheArrays(newCache);
			}
			return newCache;
		}

		/// <summary>
		/// Clears one module's cache entry, or the whole palette row when nMod is -1. A missing
		/// array or an nPal at or past its length makes the call do nothing. nMod is not
		/// range-checked.
		/// </summary>
		public void FreeModuleImage(int nPal, int nMod)
		{
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || (this._flags & FLAG_USE_RGB_ARRAY) == 0)
				{
					if (this._module_image_imageAA != null && nPal < this._module_image_imageAA.Length)
					{
						if (nMod == -1)
						{
							this._module_image_imageAA[nPal] = null;
						}
						else if (this._module_image_imageAA[nPal] != null)
						{
							this._module_image_imageAA[nPal][nMod] = null;
						}
					}
				}
				else if (this._modules_image_shortAAA != null && nPal < this._modules_image_shortAAA.Length)
				{
					if (nMod == -1)
					{
						this._modules_image_shortAAA[nPal] = null;
					}
					else if (this._modules_image_shortAAA[nPal] != null)
					{
						this._modules_image_shortAAA[nPal][nMod] = null;
					}
				}
				return;
			}
			if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && (this._flags & FLAG_USE_RGB_ARRAY) != 0))
			{
				if (this._module_image_intAAA != null && nPal < this._module_image_intAAA.Length)
				{
					if (nMod == -1)
					{
						this._module_image_intAAA[nPal] = null;
					}
					else if (this._module_image_intAAA[nPal] != null)
					{
						this._module_image_intAAA[nPal][nMod] = null;
					}
				}
			}
			else if (RalvaTorConfig.sprite_useDynamicPng)
			{
				// Dynamic PNGs with rotation or flip enabled keep a per-module inner array in
				// Image[][][]. Clearing [nPal][nMod] drops every entry in that inner array.
				if (RalvaTorConfig.sprite_useLoadImageWithoutTransf || (!RalvaTorConfig.sprite_useTransfRot && !RalvaTorConfig.sprite_useTransfFlip))
				{
					if (this._module_image_imageAA != null && nPal < this._module_image_imageAA.Length)
					{
						if (nMod == -1)
						{
							this._module_image_imageAA[nPal] = null;
						}
						else if (this._module_image_imageAA[nPal] != null)
						{
							this._module_image_imageAA[nPal][nMod] = null;
						}
					}
				}
				else if (this._module_image_imageAAA != null && nPal < this._module_image_imageAAA.Length)
				{
					if (nMod == -1)
					{
						this._module_image_imageAAA[nPal] = null;
					}
					else if (this._module_image_imageAAA[nPal] != null)
					{
						this._module_image_imageAAA[nPal][nMod] = null;
					}
				}
			}
			else if (this._module_image_imageAA != null && nPal < this._module_image_imageAA.Length)
			{
				if (nMod == -1)
				{
					this._module_image_imageAA[nPal] = null;
				}
				else if (this._module_image_imageAA[nPal] != null)
				{
					this._module_image_imageAA[nPal][nMod] = null;
				}
			}
		}
		#endregion

		#region Internal Cache management

		/// <summary>
		/// Frees the cached image of each module used by a frame. When sprite_useHyperFM is on and
		/// bit 0x10 is set in an entry's flags, the entry's module index is taken as another frame
		/// and freed recursively.
		/// </summary>
		private void FreeFrameCacheImages(int palette, int frame)
		{
			int fModules = this.GetFModules(frame);
			for (int i = 0; i < fModules; i++)
			{
				int frameModule = this.GetFrameModule(frame, i);
				int frameModuleFlags = this.GetFrameModuleFlags(frame, i);
				if (RalvaTorConfig.sprite_useHyperFM && (frameModuleFlags & 0x10) != 0)
				{
					this.FreeFrameCacheImages(palette, frameModule);
				}
				else
				{
					int modulePalette = palette;
					// With per-frame-module palettes enabled, each entry's own palette replaces
					// the palette argument. Without it, a module cached under some other palette
					// would not be found here.
					if (RalvaTorConfig.sprite_useFMPalette && (!RalvaTorConfig.sprite_useBSpriteFlags || (this._bs_flags & ASprite.BS_FM_PALETTE) != 0))
					{
						modulePalette = this.GetFrameModulePalette(frame, i);
					}
					if (this.GetModuleImage(frameModule, modulePalette) != null)
					{
						this.FreeModuleImage(modulePalette, frameModule);
					}
				}
			}
		}

		/// <summary>
		/// Frees the caches of every frame in one animation, mirroring BuildAnimCacheImages without
		/// any GC bracketing.
		/// </summary>
		private void FreeAnimCacheImages(int palette, int anim)
		{
			int aFrames = this.GetAFrames(anim);
			for (int i = 0; i < aFrames; i++)
			{
				int animFrame = this.GetAnimFrame(anim, i);
				this.FreeFrameCacheImages(palette, animFrame);
			}
		}

		/// <summary>
		/// Does something only when sprite_usePrecomputedCRC is on. It then drops palettes,
		/// transparency tables, module data with its offsets, the PNG chunk checksum tables, and
		/// module types and colors. Nested rows are cleared before their outer arrays.
		/// </summary>
		private void FreeMemory()
		{
			if (RalvaTorConfig.sprite_usePrecomputedCRC)
			{
				if (RalvaTorConfig.sprite_useNokiaUI)
				{
					if (this._pal_short != null)
					{
						for (int i = 0; i < this._pal_short.Length; i++)
						{
							this._pal_short[i] = null;
						}
						this._pal_short = null;
					}
				}
				else if (this._pal_int != null)
				{
					for (int j = 0; j < this._pal_int.Length; j++)
					{
						this._pal_int[j] = null;
					}
					this._pal_int = null;
				}
				if (this._transp != null)
				{
					for (int k = 0; k < this._transp.Length; k++)
					{
						this._transp[k] = null;
					}
					this._transp = null;
				}
				if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
				{
					if (this._modules_data_array != null)
					{
						for (int l = 0; l < this._modules_data_array.Length; l++)
						{
							this._modules_data_array[l] = null;
						}
						this._modules_data_array = null;
					}
				}
				else
				{
					this._modules_data = null;
					if (RalvaTorConfig.sprite_useModuleDataOffAsShort)
					{
						this._modules_data_off_short = null;
					}
					else
					{
						this._modules_data_off_int = null;
					}
				}
				this._PNG_packed_PLTE_CRC = null;
				this._PNG_packed_IHDR_CRC = null;
				this._PNG_packed_IDAT_CRC = null;
				this._PNG_packed_IDAT_ADLER = null;
				this._PNG_packed_tRNS_CRC = null;
				if (RalvaTorConfig.sprite_useMultipleModuleTypes)
				{
					this._module_types = null;
					if (RalvaTorConfig.sprite_useModuleColorAsByte)
					{
						this._module_colors_byte = null;
					}
					else
					{
						this._module_colors_int = null;
					}
				}
			}
		}

		/// <summary>
		/// Drops every cached module image across all palettes for the active layout and sets the
		/// outer field to null. For the short and int layouts, each inner row is also cleared
		/// before it is released.
		/// </summary>
		private void FreeCachedModules()
		{
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || (this._flags & FLAG_USE_RGB_ARRAY) == 0)
				{
					if (this._module_image_imageAA != null)
					{
						for (int i = 0; i < this._module_image_imageAA.Length; i++)
						{
							this._module_image_imageAA[i] = null;
						}
						this._module_image_imageAA = null;
						return;
					}
				}
				else if (this._modules_image_shortAAA != null)
				{
					for (int j = 0; j < this._modules_image_shortAAA.Length; j++)
					{
						if (this._modules_image_shortAAA[j] != null)
						{
							for (int k = 0; k < this._modules_image_shortAAA[j].Length; k++)
							{
								this._modules_image_shortAAA[j][k] = null;
							}
							this._modules_image_shortAAA[j] = null;
						}
					}
					this._modules_image_shortAAA = null;
					return;
				}
			}
			else if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && (this._flags & FLAG_USE_RGB_ARRAY) != 0))
			{
				if (this._module_image_intAAA != null)
				{
					for (int l = 0; l < this._module_image_intAAA.Length; l++)
					{
						if (this._module_image_intAAA[l] != null)
						{
							for (int m = 0; m < this._module_image_intAAA[l].Length; m++)
							{
								this._module_image_intAAA[l][m] = null;
							}
							this._module_image_intAAA[l] = null;
						}
					}
					this._module_image_intAAA = null;
					return;
				}
			}
			else if (this._module_image_imageAA != null)
			{
				for (int n = 0; n < this._module_image_imageAA.Length; n++)
				{
					this._module_image_imageAA[n] = null;
				}
				this._module_image_imageAA = null;
			}
		}
		#endregion

		/// <summary>
		/// _modules_extra_pointer is a flat list of (module, offset) pairs scanned two at a time.
		/// The first pair that matches gives the offset, and a null array or no match gives -1. For
		/// example, {4, 10, 7, 22} returns 22 for module 7.
		/// </summary>
		private int GetModuleExtraInfoOffset(int module)
		{
			if (this._modules_extra_pointer != null)
			{
				for (int i = 0; i < this._modules_extra_pointer.Length; i += 2)
				{
					if (this._modules_extra_pointer[i] == module)
					{
						return this._modules_extra_pointer[i + 1];
					}
				}
			}
			return -1;
		}
		#region Drawing

		/// <summary>
		/// Forwards to the six-argument overload, using this sprite's m_useDrawFunction as the draw
		/// setting.
		/// </summary>
		public void PaintModule(Graphics g, int module, int posX, int posY, int flags)
		{
			this.PaintModule(g, module, posX, posY, flags, this.m_useDrawFunction);
		}
		#endregion
	}
}
