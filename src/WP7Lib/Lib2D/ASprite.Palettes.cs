/*
 * Manages the sprite's color palettes and the paint modes that do not draw. Palettes are held as
 * 16-bit entries with four bits per channel in _pal_short when RalvaTorConfig.sprite_useNokiaUI is
 * set, and as 32-bit ARGB entries in _pal_int otherwise; most routines branch on that flag, so one
 * palette index addresses whichever array is active. GenPalette builds color effects into a
 * palette, the Modify routines rewrite alpha or color in place, and AllocateExtraPalette appends
 * palettes at index _palettes. MarkOperation, CheckOperation and RectOperation act on the static
 * _operation mode: OPERATION_MARK sets usage bits in _modules_usage, OPERATION_RECORD stores draw
 * calls in the _aryPrecomputed arrays for PaintPrecomputedFrame1 to replay, and
 * OPERATION_COMPUTERECT grows a bounding box. The marking and recording routines set the mode, run
 * the paint calls, then reset it to 0.
 */
using System;

using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
	public partial class ASprite
	{
		//////////////////////////////////////////////////////////////////////////
		// Some predefined palettes

		private static int[] GenPaletteAsInt(int type,short[] pal)
		{
			// Allocates a destination of the same length as pal so every converted entry has a
			// slot; the call resolves to the int[] overload, which expands each 16-bit entry into
			// a 32-bit ARGB value.
			int[] pal_int=new int[pal.Length];
			return GenPalette(type, pal,pal_int);
		}

		private short[] GenPalette(int type,short[] pal,int new_pal)
		{
			// new_pal is a palette index, not an array: the palette it names is fetched through
			// GetPalette and cast to short[], and the generated colors are written straight into
			// it, overwriting that palette.
			return GenPalette(type, pal, (short[])GetPalette(new_pal));
		}

		/// <summary>
		/// Writes the effect chosen by type into new_pal, reading from pal, so new_pal must hold at
		/// least pal.Length entries. An effect runs only when bit (1 &lt;&lt; type) is set in
		/// RalvaTorConfig.sprite_useGenPalette; if no branch matches, new_pal is returned with
		/// whatever it already held. A negative type returns pal itself rather than a copy, and
		/// PAL_INVISIBLE returns null, so callers must handle both.
		/// </summary>
		private static short[] GenPalette(int type, short[] pal, short[] new_pal)
		{
			// invisible/negative paltype !?
			if(type<0) return pal;

			// invisible ?!
			if (type == PAL_INVISIBLE) 
				return null;

			// red/yellow
			if ((RalvaTorConfig.sprite_useGenPalette & (1 << PAL_RED_YELLOW)) != 0 && type == PAL_RED_YELLOW)
			{
				// Red/yellow forces the red nibble to 0xF, ORs 0x3 into green and clears blue,
				// keeping alpha; e.g. 0x0123 | 0xF30 = 0x0F33, then & 0xFFF0 = 0x0F30.
				for (int i = 0; i < pal.Length; i++)
					new_pal[i] = (short)(((pal[i]) | 0xF30) & 0xFFF0);
			}

			// blue/cyan
			if ((RalvaTorConfig.sprite_useGenPalette & (1 << PAL_BLUE_CYAN)) != 0 && type == PAL_BLUE_CYAN)
			{
				// Blue/cyan sets the blue nibble to 0xF, ORs 0x3 into green and clears red; e.g.
				// 0xF888 | 0x3F = 0xF8BF, then & 0xF0FF = 0xF0BF.
				for (int i = 0; i < pal.Length; i++)
					new_pal[i] = (short)(((pal[i]) | 0x3f) & 0xF0ff);
			}

			// green
			if ((RalvaTorConfig.sprite_useGenPalette & (1 << PAL_GREEN)) != 0 && type == PAL_GREEN)
			{
				// Green keeps only the alpha and green nibbles; e.g. 0xF963 & 0xF0F0 = 0xF060.
				for (int i = 0; i < pal.Length; i++)
					new_pal[i] = (short)((pal[i]) & 0xF0F0);
			}

			// greyscale
			if ((RalvaTorConfig.sprite_useGenPalette & (1 << PAL_GREY)) != 0 && type == PAL_GREY)
			{
				for (int i = 0; i < pal.Length; i++)
				{
					// Splits the entry into its three 4-bit color channels; the top nibble is
					// alpha and is carried over unchanged below.
					int red = (pal[i] & 0x0f00) >> 8;
					int green = (pal[i] & 0x00f0) >> 4;
					int blue = (pal[i] & 0x000f);

					// Integer average of the channels, so the result stays in 0..15; e.g. 0xF963
					// gives (9 + 6 + 3) / 3 = 6 and becomes 0xF666.
					int pix = (red + green + blue) / 3 & 0x0f;

					new_pal[i] = (short)((pal[i] & 0xf000) | pix << 8 | pix << 4 | pix);
				}
			}

			// blend with black
			if ((RalvaTorConfig.sprite_useGenPalette & (1 << PAL_BLEND_BLACK)) != 0 && type == PAL_BLEND_BLACK)
			{
				for (int i = 0; i < pal.Length; i++)
				{
					// Each 4-bit channel keeps only its top two bits, moved down two places, which
					// divides it by four rounding down; e.g. 0xFFFF becomes 0xF333 and 0xF777
					// becomes 0xF111, while alpha is kept.
					int alpha = pal[i] & 0xf000;
					int red = (pal[i] & 0x0c00) >> 2;
					int green = (pal[i] & 0x00c0) >> 2;
					int blue = (pal[i] & 0x000c) >> 2;

					new_pal[i] = (short)(alpha | (red) | (green) | (blue));
				}
			}

			return new_pal;
		}

		// convert a color in 444 format to 888 format
		private static int[] GenPalette(int type, short[] pal, int[] new_pal)
		{
			// PAL_INVISIBLE returns null before any conversion, so new_pal is left untouched.
			if (type == PAL_INVISIBLE)
				return null;
			for (int i = 0; i < pal.Length; i++)
			{
				// Each 4-bit channel is copied into both nibbles of its 8-bit byte, mapping
				// 0x0..0xF onto 0x00..0xFF; e.g. 0xF963 becomes 0xFF996633. The masks also drop
				// the sign extension pal[i] carries when its alpha nibble has the top bit set.
				int color = ((pal[i] & 61440) << 16) | ((pal[i] & 61440) << 12) |
							((pal[i] & 3840) << 12) | ((pal[i] & 3840) << 8) |
							((pal[i] & 240) << 8) | ((pal[i] & 240) << 4) |
							((pal[i] & 15) << 4) | (pal[i] & 15);
				new_pal[i] = color & unchecked((int)0xffffffff);
			}
			// A negative type yields only the plain conversion; otherwise the converted array is
			// passed back through GenPalette as both source and destination so the effect is
			// applied in place.
			if (type < 0) return new_pal;
			return GenPalette(type, new_pal, new_pal);
		}

		//////////////////////////////////////////////////////////////////////////
#region ModifyPaletteAlpha

		// overload
		private void ModifyPaletteAlpha(int pal, int alpha)
		{
			// Forwards the sprite's own _alpha and _multiAlpha flags as hasAlpha and
			// isAlphaSprite, so the blending rule follows how the sprite was set up.
			ModifyPaletteAlpha(pal,alpha,_alpha,_multiAlpha);
		}

		/// <summary>
		/// Overload.
		/// </summary>
		/// <param name="pal">Palette ID.</param>
		/// <param name="alpha">Alpha value.</param>
		/// <param name="hasAlpha">Indicator that show whether the model has alpha.</param>
		/// <param name="isAlphaSprite">If true, use pal8 alpha blending.</param>
		private void ModifyPaletteAlpha(int pal, int alpha, bool hasAlpha, bool isAlphaSprite)
		{
			// Both asserts bound pal to the allocated palettes [0, _palettes). Entries are
			// rewritten in place, so the previous alpha values are lost after this call.
			RalvaTor.Assert(pal >= 0, "ModifyPaletteAlpha: Trying to modify palette of negative index!");
			RalvaTor.Assert(pal < _palettes, "ModifyPaletteAlpha: Trying to modify palette which is out-of-range: " + pal);

			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				RalvaTor.Assert(_pal_short != null, "ModifyPaletteAlpha: This palette data is null!");
				// Nokia UI path: entries are 16-bit with alpha in the top nibble.
				int size = _pal_short[pal].Length;

				if (isAlphaSprite)
				{
					// colors are modified by false alpha blending
					for (int i = size - 1; i >= 0; i--)
					{
						// Scales the entry's existing 4-bit alpha by alpha/256 instead of
						// replacing it; e.g. a = 15 with alpha = 128 gives (15 * 128) >> 8 = 7.
						// The result goes back into the top nibble while the low 12 color bits are
						// kept.
						int a = (_pal_short[pal][i] >> 12) & 0xf;
						a = (a * alpha) >> 8;
						a = (a & 0xf) << 12;
						_pal_short[pal][i] = (short)((a) | (_pal_short[pal][i] & 0xfff));
					}
				}
				else if (hasAlpha)
				{
					// colors are modified by the real alpha blending
					alpha = ((alpha >> 4) & 0xf) << 12;
					// alpha was first reduced from 0..255 to the top nibble; e.g. 200 >> 4 = 12,
					// giving 0xC000. Entries whose color bits equal 0xF0F or whose alpha nibble is
					// zero keep their value, so entries with zero alpha stay at zero.
					for (int i = size - 1; i >= 0; i--)
					{
						if ((_pal_short[pal][i] & 0xfff) != 0xf0f && (_pal_short[pal][i] >> 12) != 0)
						{
							_pal_short[pal][i] = (short)((alpha) | (_pal_short[pal][i] & 0xfff));
						}
					}
				}
				else
				{
					// Without an alpha channel every entry, including zero-alpha ones, gets the
					// same converted nibble; e.g. alpha 255 becomes 0xF000.
					alpha = ((alpha >> 4) & 0xf) << 12;
					for (int i = size - 1; i >= 0; i--)
					{
						_pal_short[pal][i] = (short)((alpha) | (_pal_short[pal][i] & 0xfff));
					}
				}
			}
			else
			{
				RalvaTor.Assert(_pal_int != null, "ModifyPaletteAlpha: This palette data is null!");
				// 32-bit path: the same three rules as above, with an 8-bit alpha byte in bits
				// 24..31.
				int size = _pal_int[pal].Length;

				if (isAlphaSprite)
				{
					// colors are modified by false alpha blending
					for (int i = size - 1; i >= 0; i--)
					{
						// Scales the stored alpha byte by alpha/256; e.g. stored 0x80 with alpha
						// 128 gives (128 * 128) >> 8 = 64. The & 0xff after >> 24 removes the sign
						// bits an arithmetic shift brings in for stored alphas of 0x80 and up.
						int a = (_pal_int[pal][i] >> 24) & 0xff;
						a = (a * alpha) >> 8;
						a = (a & 0xff) << 24;
						_pal_int[pal][i] = (a) | (_pal_int[pal][i] & 0xffffff);
					}
				}
				else if (hasAlpha)
				{
					// colors are modified by the real alpha blending
					alpha = (alpha & 0xff) << 24;
					for (int i = size - 1; i >= 0; i--)
					{
						// Same exemption as the 16-bit branch: color 0xFF00FF and zero-alpha
						// entries are skipped. The >> 24 test is nonzero for any set alpha bit
						// even when the shift is sign-extended.
						if ((_pal_int[pal][i] & 0xffffff) != 0xff00ff && (_pal_int[pal][i] >> 24) != 0)
						{
							_pal_int[pal][i] = (alpha) | (_pal_int[pal][i] & 0xffffff);
						}
					}
				}
				else
				{
					// Only the low byte of alpha is used; e.g. 0x1FF gives 0xFF000000.
					alpha = (alpha & 0xff) << 24;
					for (int i = size - 1; i >= 0; i--)
					{
						_pal_int[pal][i] = (alpha) | (_pal_int[pal][i] & 0xffffff);
					}
				}
			}
		}

		/// <summary>
		/// Replaces the RGB part of each palette entry with one color while keeping each entry's
		/// alpha, and sets _alpha so the flagless overloads take their hasAlpha branch. Entries
		/// with zero alpha or with the exemption color are skipped; palNb is not range-checked
		/// here.
		/// </summary>
		private void ModifyPalette(int palNb, int color)
		{
			_alpha = true;
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				color &= 0xffffff;
				// Reduces 0xRRGGBB to a 12-bit 0xRGB by taking the high nibble of each byte; e.g.
				// 0x123456 gives 0x5 + 0x30 + 0x100 = 0x135.
				int mmColor = (color & 0xf0) >> 4;
				mmColor += (color & 0xf000) >> 8;
				mmColor += (color & 0xf00000) >> 12;

				for (int i = 0; i < (_pal_short[palNb]).Length; i++)
				{
					if ((((_pal_short[palNb]))[i] & 0xfff) != 0xf0f && ((_pal_short[palNb]))[i] >> 12 != 0)
					{
						((_pal_short[palNb]))[i] = (short)(((_pal_short[palNb])[i] & 0xf000) | mmColor);
					}
				}
			}
			else
			{
				// The 32-bit path uses the RGB as given, dropping any alpha byte of color, and ORs
				// it onto each kept entry's existing alpha byte.
				color &= 0xffffff;
				for (int i = 0; i < (_pal_int[palNb]).Length; i++)
				{
					if ((((_pal_int[palNb]))[i] & 0xffffff) != 0xff00ff && ((_pal_int[palNb]))[i] >> 24 != 0)
					{
						((_pal_int[palNb]))[i] = (((_pal_int[palNb])[i] & unchecked((int)0xff000000)) | color);
					}
				}
			}
		}

		/**
		 * Uses the red channel of the alternative palette as the alpha of the chosen palette.
		 */
		private void ModifyPaletteAlphaUsingAltPalette(int p_iPaletteID, int p_iAlphaPaletteID)
		{
			// Both indices must lie in [0, _palettes). The alpha palette is read at the same entry
			// index, so it must be at least as long as the target palette.
			RalvaTor.Assert(p_iPaletteID >= 0, "ModifyPaletteAlphaUsingAltPalette: trying to modify palette of negative index!");
			RalvaTor.Assert(p_iPaletteID < _palettes, "ModifyPaletteAlphaUsingAltPalette: trying to modify palette which is out-of-range: " + p_iPaletteID);
			RalvaTor.Assert(p_iAlphaPaletteID >= 0, "ModifyPaletteAlphaUsingAltPalette: trying to use alpha palette of negative index!");
			RalvaTor.Assert(p_iAlphaPaletteID < _palettes, "ModifyPaletteAlphaUsingAltPalette: trying to use alpha palette which is out-of-range: " + p_iAlphaPaletteID);

			// With both flags set, the flagless ModifyPaletteAlpha and Palette_CopyAndApplyAlpha
			// overloads take their isAlphaSprite branch, which scales each entry's own alpha
			// instead of replacing it.
			_alpha = true;
			_multiAlpha = true;
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				for (int i = 0; i < (_pal_short[p_iPaletteID]).Length; i++)
				{
					// For each kept entry the old alpha is cleared and the red nibble (bits 8..11)
					// of the matching alt entry is shifted up four bits into the alpha nibble;
					// e.g. alt 0xF700 gives alpha 0x7000.
					if ((((_pal_short[p_iPaletteID]))[i] & 0xfff) != 0xf0f && ((_pal_short[p_iPaletteID]))[i] >> 12 != 0)
					{
						(_pal_short[p_iPaletteID])[i] &= 0xfff;
						(_pal_short[p_iPaletteID])[i] |= (short)((((_pal_short[p_iAlphaPaletteID])[i] & 0x0f00) << 4));
					}
				}
			}
			else
			{
				for (int i = 0; i < (_pal_int[p_iPaletteID]).Length; i++)
				{
					// 32-bit version: the alt entry's red byte moves up eight bits into the alpha
					// byte; e.g. alt 0xFF400000 gives alpha 0x40000000.
					if ((((_pal_int[p_iPaletteID]))[i] & 0xffffff) != 0xff00ff && ((_pal_int[p_iPaletteID]))[i] >> 24 != 0)
					{
						(_pal_int[p_iPaletteID])[i] &= 0xffffff;
						(_pal_int[p_iPaletteID])[i] |= (int)((((_pal_int[p_iAlphaPaletteID])[i] & 0xff0000) << 8));
					}
				}
			}
		}

		/**
		 * Applies the last palette into the choosen palette using the red channel.
		 */
		private void ModifyPaletteAlphaUsingLastPalette(int p_iPaletteID)
		{
			// Uses the palette at index _palettes - 1 as the alpha source, so the mask palette
			// must be the last one allocated.
			ModifyPaletteAlphaUsingAltPalette(p_iPaletteID, (_palettes) - 1);
		}

		#endregion

		//////////////////////////////////////////////////////////////////////////

		public bool IsExtraPaletteExist()
		{
			return _isExtraPaletteExist;
		}

		/// <summary>
		/// Puts a palette of _colors entries at index _palettes in whichever array is active.
		/// _palettes grows only when AllocateExtraCache returns a negative value; either way the
		/// result is _palettes - 1, read after that step.
		/// </summary>
		private int AllocateExtraPalette()
		{
			// Index _palettes is written next, so it must stay below
			// RalvaTorConfig.MAX_SPRITE_PALETTES.
			RalvaTor.Assert(_palettes < RalvaTorConfig.MAX_SPRITE_PALETTES,@"Sprite is using more palettes than MAX_SPRITE_PALETTES, please increase this value in RalvaTorConfig!");
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				_pal_short[_palettes] = new short[_colors];
			}
			else
			{
				_pal_int[_palettes] = new int[_colors];
			}
			int p = AllocateExtraCache();
			if (p < 0)
				_palettes++;
			return _palettes - 1;
		}

		// Allocates one extra palette with identity values as its colors
		private int AllocateExtraIndexPalette()
		{
			int pal = AllocateExtraPalette();
			// Entry i holds its own index, so the palette maps each color index to itself; the
			// loop variable is a short so it can be stored directly into the 16-bit array.
			for (short i = 0; i < _colors; i++)
			{
				if (RalvaTorConfig.sprite_useNokiaUI)
				{
					_pal_short[pal][i] = i;
				}
				else
				{
					// In the 32-bit array the index sits in the low bits under a full alpha byte;
					// e.g. entry 5 becomes 0xFF000005.
					_pal_int[pal][i] = unchecked((int)0xFF000000) | i;
				}
			}
			return pal;
		}

		/// <summary>
		/// Overwrites palette palB with the contents of palA; both must be allocated, in range and
		/// of equal length. palA == palB is allowed and leaves the palette unchanged.
		/// </summary>
		public void CopyPalette(int palA, int palB)
		{
			RalvaTor.Assert(palA >= 0, "CopyPalette: trying to read palette of negative index: " + palA);
			RalvaTor.Assert(palA < _palettes, "CopyPalette: trying to read palette which is out-of-range: " + palA);
			RalvaTor.Assert(palB >= 0, "CopyPalette: trying to set palette of negative index: " + palB);
			RalvaTor.Assert(palB < _palettes, "CopyPalette: trying to set palette which is out-of-range: " + palB);
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				RalvaTor.Assert(_pal_short != null, "CopyPalette: Palettes are null!");
				RalvaTor.Assert((_pal_short[palA]) != null, "CopyPalette: Source palette is null!!");
				RalvaTor.Assert((_pal_short[palB]) != null, "CopyPalette: Destination palette is null!!");
				RalvaTor.Assert((_pal_short[palA]).Length == (_pal_short[palB]).Length, "CopyPalette: Source and Destination has different sizes!");

				Array.Copy((Array)_pal_short[palA],(Array)_pal_short[palB],(_pal_short[palA]).Length);
			}
			else
			{
				RalvaTor.Assert(_pal_int != null, "CopyPalette: Palettes are null!");
				RalvaTor.Assert((_pal_int[palA]) != null, "CopyPalette: Source palette is null!!");
				RalvaTor.Assert((_pal_int[palB]) != null, "CopyPalette: Destination palette is null!!");
				RalvaTor.Assert((_pal_int[palA]).Length == (_pal_int[palB]).Length, "CopyPalette: Source and Destination has different sizes!");

				Array.Copy((Array)_pal_int[palA],(Array)_pal_int[palB],(_pal_int[palA]).Length);
			}
		}

		//overload
		private bool Palette_CopyAndApplyAlpha(int srcPal, int dstPal,int alpha)
		{
			// Forwards the sprite's _alpha and _multiAlpha flags, as the ModifyPaletteAlpha
			// overload does.
			return Palette_CopyAndApplyAlpha(srcPal, dstPal, alpha, _alpha, _multiAlpha);
		}

		/// <summary>
		/// Copies a palette and applies an alpha.
		/// </summary>
		/// <param name="srcPal">	0 source palette.</param>
		/// <param name="dstPal">	1 destination palette.</param>
		/// <param name="alpha">	2 alpha value from 0-255. 255 means fully opaque.</param>
		/// <param name="hasAlpha">	3 indicator if the sprite has real alpha channel.</param>
		/// <param name="isAlphaSprite">	4 indicator if the alpha channel will be used as a false aplha.</param>
		/// <returns>return true if the palette contains a color which is not 0xFF</returns>
		private bool Palette_CopyAndApplyAlpha(int srcPal, int dstPal, int alpha, bool hasAlpha, bool isAlphaSprite)
		{
			// Only the 32-bit palettes are handled; under sprite_useNokiaUI nothing is copied and
			// false is returned.
			if (!RalvaTorConfig.sprite_useNokiaUI)
			{
				RalvaTor.Assert(alpha >= 0 && alpha <= 255, "Palette_CopyAndApplyAlpha: Blend value must be [0,255]!");
				RalvaTor.Assert(srcPal >= 0 && srcPal < _palettes, "Palette_CopyAndApplyAlpha: Palette parameter 1 must be a valid palette");
				RalvaTor.Assert(dstPal >= 0 && dstPal < _palettes, "Palette_CopyAndApplyAlpha: Palette parameter 2 must be a valid palette");

				// bRet turns true when an entry is 0xFF00FF or, in the isAlphaSprite branch, ends
				// with an alpha byte other than 0xFF; the final result is also true whenever
				// _alpha is set.
				bool bRet = false;
				int[] srcPalette = _pal_int[srcPal];
				int[] dstPalette = _pal_int[dstPal];
				int colors = _colors;

				int i;

				if (isAlphaSprite)
				{
					// copy and apply alpha blending same as apply_alphaMap
					int j = colors;
					// Walks indices colors-1 down to 0; dstPalette may be the same array as
					// srcPalette, since each entry is read before it is written. Entries with
					// color 0xFF00FF are written as 0x00FF00FF, that is with alpha 0.
					while ((j -= 1) >= 0)
					{
						if ((srcPalette[j] & 0xffffff) == 0xff00ff)
						{
							bRet = true;
							dstPalette[j] = 0xff00ff;
						}
						else
						{
							// Scales the source alpha by alpha/256; e.g. source alpha 200 with
							// alpha 128 gives (200 * 128) >> 8 = 100.
							int prev_alpha = ((srcPalette[j] & unchecked((int)0xff000000)) >> 24) & 0xff;
							int al = (prev_alpha * alpha) >> 8;
							if (al != 0xff) bRet = true;
							dstPalette[j] = (al << 24) | (srcPalette[j] & 0xffffff);
						}
					}
				}
				else if (hasAlpha)
				{
					// copy same as apply_alpha
					int al = alpha << 24;
					// alpha was asserted to be 0..255, so alpha << 24 fills exactly the alpha
					// byte; e.g. 128 gives 0x80000000. Every entry except the 0xFF00FF ones gets
					// this same alpha.
					i = colors;
					while ((i -= 1) >= 0)
					{
						if ((srcPalette[i] & 0xffffff) == 0xff00ff)
						{
							bRet = true;
							dstPalette[i] = 0xff00ff;
						}
						else
						{
							dstPalette[i] = al | (srcPalette[i] & 0xffffff);
						}
					}
				}
				else
				{
					// copy same as applyAlphaCompat()
					int al = alpha << 24;
					// Without an alpha channel even 0xFF00FF entries take the new alpha and bRet
					// stays false, so the result depends on _alpha alone.
					i = colors;
					while ((i -= 1) >= 0)
					{
						dstPalette[i] = al | (srcPalette[i] & 0xffffff);
					}
				}
				return bRet || _alpha;
			}
			else
			{
				// No Nokia UI implementation
				return false;
			}
		}


		/// <summary>
		/// Stores a 32-bit ARGB color at one entry; the 16-bit path packs it to four bits per
		/// channel first.
		/// </summary>
		private void Palette_SetColor(int palette, int index, int color)
		{
			RalvaTor.Assert(palette >= 0, "Palette_SetColor: Error: palette ID is negative!" + palette);
			RalvaTor.Assert(palette < _palettes, "Palette_SetColor: Error: palette ID is greater than available palettes!" + palette);
			RalvaTor.Assert(index >= 0, "Palette_SetColor: Error: color index is negative!" + index);
			
			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				RalvaTor.Assert(_pal_short != null, "Palette_SetColor: Palettes are null!");
				RalvaTor.Assert((_pal_short[palette]) != null, "Palette_SetColor: Palette[" + palette + "] is null!!");
				RalvaTor.Assert((_pal_short[palette]).Length > index, "Palette_SetColor: Error: color index is greater than this palette has!" + index);

				// Keeps the high nibble of each ARGB byte; e.g. 0x80FF4020 becomes 0x8F42. The
				// masks drop the sign extension that >> adds for negative colors.
				_pal_short[palette][index] = (short)(((color >> 16) & 0xF000) | ((color >> 12) & 0x0f00) | ((color >> 8) & 0x00f0) | ((color >> 4) & 0x000f));
			}
			else
			{
				RalvaTor.Assert(_pal_int != null, "Palette_SetColor: Palettes are null!");
				RalvaTor.Assert((_pal_int[palette]) != null, "Palette_SetColor: Palette[" + palette + "] is null!!");
				RalvaTor.Assert((_pal_int[palette]).Length > index, "Palette_SetColor: Error: color index is greater than this palette has!" + index);
				// Stored unchanged, so the caller supplies the alpha byte as well.
				_pal_int[palette][index] = color;
			}
		}

		private int Palette_GetSize(int palette)
		{
			RalvaTor.Assert(palette >= 0, "Palette_GetSize: Error: palette ID is negative!" + palette);
			RalvaTor.Assert(palette < _palettes, "Palette_GetSize: Error: palette ID is greater than available palettes!" + palette);

			if (RalvaTorConfig.sprite_useNokiaUI)
			{
				RalvaTor.Assert(_pal_short != null, "Palette_GetSize: Palettes are null!");
				RalvaTor.Assert((_pal_short[palette]) != null, "Palette_GetSize: Palette[" + palette + "] is null!!");
				return (_pal_short[palette]).Length;
			}
			else
			{
				RalvaTor.Assert(_pal_int != null, "Palette_GetSize: Palettes are null!");
				RalvaTor.Assert((_pal_int[palette]) != null, "Palette_GetSize: Palette[" + palette + "] is null!!");
				return (_pal_int[palette]).Length;
			}
		}

		#region Operation Mode

		/// <summary>
		/// _operation is assigned from this static method, so it is a static field and the mode
		/// applies to every ASprite. Modes 0..3 are accepted, and a mode whose feature flag is off
		/// fails its assert.
		/// </summary>
		public static void SetOperationMode(int mode)
		{
			RalvaTor.Assert(mode >= 0 && mode < 4, "SetOperationMode: Invalid Mode: "+mode);
			RalvaTor.Assert(mode != OPERATION_COMPUTERECT || RalvaTorConfig.sprite_useOperationRect, @"SetOperationMode: Setting OPERATION_COMPUTERECT, but sprite_useOperationRect is FALSE!");
			RalvaTor.Assert(mode != OPERATION_RECORD || RalvaTorConfig.sprite_useOperationRecord, @"SetOperationMode: Setting OPERATION_RECORD, but sprite_useOperationRecord is FALSE!");
			RalvaTor.Assert(mode != OPERATION_MARK || RalvaTorConfig.sprite_useOperationMark, @"SetOperationMode: Setting OPERATION_MARK, but sprite_useOperationMark is FALSE!");

			// When none of the three features is enabled the call is ignored and _operation keeps
			// its value.
			if (RalvaTorConfig.sprite_useOperationRect || RalvaTorConfig.sprite_useOperationRecord ||
				RalvaTorConfig.sprite_useOperationMark)
			{
				_operation = mode;
			}
		}

		#endregion

		/// <summary>
		/// Marks which modules the sprite uses by painting every frame (when bUsedByFrames) and
		/// every animation frame while _operation is OPERATION_MARK, the mode in which
		/// MarkOperation sets usage bits. It runs only when sprite_useModuleUsageFromSprite and
		/// sprite_useOperationMark are both on.
		/// </summary>
		private void MarkTransformedModules(bool bUsedByFrames, int tr_flags)
		{
			if (RalvaTorConfig.sprite_useModuleUsageFromSprite && RalvaTorConfig.sprite_useOperationMark)
			{
				// Transformation modifies all the modules, mark them all as used/unused
				if (tr_flags != 0)
				{
					// A nonzero tr_flags replaces earlier marks with a fresh array where each
					// module holds tr_flags cast to a byte, keeping only its low 8 bits. With
					// tr_flags of 0 the existing array is kept, and it must already be allocated
					// for the paint passes below.
					_modules_usage = new byte[_nModules];
					for (int i = 0; i < _nModules; ++i)
						_modules_usage[i] = (byte)tr_flags;
				}

				// first mark frame modules
				int frames = GetFrameCount();
				// With no frames the method returns before switching modes, so _operation is left
				// as it was.
				if (frames == 0) return;

				// The mode is set before any paint call and reset to 0 at the end; a null Graphics
				// is passed to all of them.
				_operation = OPERATION_MARK;

				// if we need to check module mapping, we should mark modules for all module mappings as used
				Graphics g = null;
				int anims;
				
				// The animation count is the length of whichever frame-count array is in use,
				// short or byte, chosen by the same config and _bs_flags test; it is 0 when that
				// array is null.
				if (RalvaTorConfig.sprite_forceShortNumOfAFrames || (RalvaTorConfig.sprite_allowShortNumOfAFrames && (_bs_flags & BS_NAF_SHORT) != 0))
				{
					anims = _anims_naf_short != null ? _anims_naf_short.Length : 0;
				}
				else
				{
					anims = _anims_naf_byte != null ? _anims_naf_byte.Length : 0;
				}

				if (RalvaTorConfig.sprite_useModuleMapping)
				{
					// Index -1 is always painted, and each mapping 0..MAX_MODULE_MAPPINGS-1 only
					// when _map holds it, so modules reached through any mapping get marked; the
					// mapping current before the loop is restored afterward.
					int old_mapping = GetCurrentMMapping();
					for (int i = -1; i < RalvaTorConfig.MAX_MODULE_MAPPINGS; ++i)
					{
						if (i < 0 || _map[i] != null)
						{
							SetCurrentMMapping(i);

							if (bUsedByFrames)
							{
								// mark modules from the frames
								for (int j = 0; j < frames; ++j)
									PaintFrame(g, j, 0, 0, 0);
							}

							// mark modules from the aframes
							for (int j = 0; j < anims; ++j)
							{
								int frameCount = GetAFrames(j);
								for (int k = 0; k < frameCount; ++k)
								{
									PaintAFrame(g, j, k, 0, 0, 0);
								}
							}
						}
					}
					SetCurrentMMapping(old_mapping);
				}
				else
				{
					// mark modules from the frames
					if (bUsedByFrames)
					{
						for (int i = 0; i < frames; ++i)
							PaintFrame(g, i, 0, 0, 0);
					}

					// mark modules from the aframes
					for (int i = 0; i < anims; ++i)
					{
						int frameCount = GetAFrames(i);
						for (int j = 0; j < frameCount; ++j)
						{
							PaintAFrame(g, i, j, 0, 0, 0);
						}
					}
				}

				_operation = 0;
			}
		}

		//////////////////////////////////////////////////////////////////////////
		// LOGIC OPERATIONS

		//////////////////////////////////////////////////////////////////////////
		// Make a rect to cover the entire area where needed by the sprite
		private bool RectOperation(int posX,
									 int posY,
									 int sizeX,
									 int sizeY)
		{
			// In OPERATION_COMPUTERECT, widens the box _rectX1,_rectY1 to _rectX2,_rectY2 to cover
			// the given rectangle and returns true; e.g. a box (0,0)-(10,10) and a module at
			// (-5,3) of size 20x4 give (-5,0)-(15,10). The box is never shrunk here.
			if (RalvaTorConfig.sprite_useOperationRect && _operation == OPERATION_COMPUTERECT)
			{
				if (posX < _rectX1)
					_rectX1 = posX;
				if (posY < _rectY1)
					_rectY1 = posY;

				if (posX + sizeX > _rectX2)
					_rectX2 = posX + sizeX;
				if (posY + sizeY > _rectY2)
					_rectY2 = posY + sizeY;

				return true;
			}
			return false;
		}


		//////////////////////////////////////////////////////////////////////////
		// Mark the used module as TRUE in the 'modules' parameter
		private bool MarkOperation(int module, int flags)
		{
			// Sets bit (flags & 7) in the module's usage byte, so eight flag values can be told
			// apart; e.g. flags 5 sets 0x20 and flags 9 sets 0x02. _modules_usage must be
			// allocated and module in range.
			if (RalvaTorConfig.sprite_useOperationMark && _operation == OPERATION_MARK)
			{
				_modules_usage[module] |= (byte)(1 << (flags & 7));
				return true;
			}
			return false;
		}

		//////////////////////////////////////////////////////////////////////////
		// Logic operator to know what should be done
		private bool CheckOperation(object img, int posX, int posY, int sizeX, int sizeY, int flg, int ImgX, int ImgY
		)
		{
			// A null image is logged and reported as not to be drawn.
			if (img == null)
			{
				Console.WriteLine("ERROR\t\t: CheckOperation img is null");
				return false;
			}

			// The result tells the caller whether to draw: true for plain painting, false while
			// recording or computing a rect. Without sprite_useOperationRecord it is true for any
			// non-null image, whatever _operation holds.
			if (RalvaTorConfig.sprite_useOperationRecord)
			{
				if (_operation == 0)
				{
					// No operation
					return true;
				}
				else if (_operation == OPERATION_RECORD)
				{
					// Stores the draw call at slot record_index of record_frame, both set up by
					// PrecomputeFrame; positions and sizes are cast to short, so values outside
					// -32768..32767 wrap. Each call advances record_index, so the slots allocated
					// for the frame must cover every call made while painting it.
					_aryPrecomputedImages[record_frame][record_index] = img;
					_aryPrecomputedX[record_frame][record_index] = (short)posX;
					_aryPrecomputedY[record_frame][record_index] = (short)posY;
					_aryPrecomputedSizeX[record_frame][record_index] = (short)sizeX;
					_aryPrecomputedSizeY[record_frame][record_index] = (short)sizeY;
					_aryPrecomputedFlags[record_frame][record_index] = flg;

					if (!RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
					{
						_aryPrecomputedImgX[record_frame][record_index] = (short)ImgX;
						_aryPrecomputedImgY[record_frame][record_index] = (short)ImgY;
					}

					record_index++;
					return false;
				}
				else // OPERATION_COMPUTERECT
				{
					return false;
				}
			}

			// No operation
			return true;
		}

		//////////////////////////////////////////////////////////////////////////
		// Precompute
		private void PaintPrecomputedFrame(Graphics g, int x, int y, int frame)
		{
			PaintPrecomputedFrame1(g, x, y, frame);
		}

		private void PrecomputeAllFrames(Graphics g)
		{
			// Records every frame in turn; each PrecomputeFrame call resets _operation to 0 when
			// it finishes.
			int c = GetFrameCount();
			for (int i = 0; i < c; i++)
				PrecomputeFrame(g, i, 0);
		}

		/** Precomputes a the sprite's frame */
		private void PrecomputeFrame(Graphics g, int frame, int flags)
		{
			// Paints the frame once in OPERATION_RECORD so each module draw is captured by
			// CheckOperation instead of drawn, giving a list PaintPrecomputedFrame1 can replay.
			if (RalvaTorConfig.sprite_useOperationRecord)
			{
				// The outer arrays are made once, sized by the frame count at that time; later
				// calls reuse them, so frame must be below that count.
				if (_aryPrecomputedImages == null)
				{
					int c = GetFrameCount();
					_aryPrecomputedImages = new object[c][];
					_aryPrecomputedX = new short[c][];
					_aryPrecomputedY = new short[c][];
					_aryPrecomputedSizeX = new short[c][];
					_aryPrecomputedSizeY = new short[c][];
					_aryPrecomputedFlags = new int[c][];
					if (!RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
					{
						_aryPrecomputedImgX = new short[c][];
						_aryPrecomputedImgY = new short[c][];
					}
				}
				// Each frame gets CountFrameModules(frame) slots; precomputing a frame again
				// replaces its earlier record.
				int record_count = CountFrameModules(frame);
				_aryPrecomputedImages[frame] = new object[record_count];
				_aryPrecomputedX[frame] = new short[record_count];
				_aryPrecomputedY[frame] = new short[record_count];
				_aryPrecomputedSizeX[frame] = new short[record_count];
				_aryPrecomputedSizeY[frame] = new short[record_count];
				_aryPrecomputedFlags[frame] = new int[record_count];
				if (!RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
				{
					_aryPrecomputedImgX[frame] = new short[record_count];
					_aryPrecomputedImgY[frame] = new short[record_count];
				}

				// record_frame and record_index are the cursor CheckOperation writes through; they
				// return to -1 afterward, and _operation goes to 0 rather than to any mode set
				// earlier.
				record_frame = frame;
				record_index = 0;
				_operation = OPERATION_RECORD;
				PaintFrame(g, frame, 0, 0, flags);
				_operation = 0;
				record_frame = -1;
				record_index = -1;
			}
		}

		// here are all the definitons of Paint-functions
		private void PaintPrecomputedFrame1(Graphics g, int x, int y, int frame)
		{
			if (RalvaTorConfig.sprite_useOperationRecord)
			{
				// A frame without a record is painted normally at (x, y) instead.
				if (_aryPrecomputedImages == null || _aryPrecomputedImages[frame] == null)
				{
					// this can be optimized so that it draws normally only the 
					// frame that hasnt been precomputed
					PaintFrame(g, frame, x, y, 0);
					return;
				}

				// see how much modules we drawn, and repeat all drawModule calls with arguments
				// specified in arrays

				int lengthX = _aryPrecomputedImages[frame].Length;
				for (int i = 0; i < lengthX; i++)
				{
					// A null recorded image is drawn as a rectangle filled with 0xFF0000 at its
					// recorded place and size.
					if (_aryPrecomputedImages[frame][i] == null)
					{
						g.setColor(0xff0000);
						g.fillRect(
							_aryPrecomputedX[frame][i] + x,
							_aryPrecomputedY[frame][i] + y,
							_aryPrecomputedSizeX[frame][i], _aryPrecomputedSizeY[frame][i]);
					}
					else
					{
						object img = _aryPrecomputedImages[frame][i];
						int drawX = _aryPrecomputedX[frame][i] + x;
						int drawY = _aryPrecomputedY[frame][i] + y;
						int szX = _aryPrecomputedSizeX[frame][i];
						int szY = _aryPrecomputedSizeY[frame][i];
						int flg = _aryPrecomputedFlags[frame][i];

						// Three replay paths follow: cached RGB arrays through RalvaTor.DrawRGB,
						// regions of a shared image when module images are off, and one image per
						// module otherwise.
						if (RalvaTorConfig.sprite_useCacheRGBArrays ||
							(RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY) != 0)))
						{
							// Use cached rgb array to draw
							if (!RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
							{
								int imgX = _aryPrecomputedImgX[frame][i];
								int imgY = _aryPrecomputedImgY[frame][i];

								// The clip is narrowed to the intersection of the module rectangle
								// and the current clip, the source is drawn offset by (imgX, imgY)
								// so the module's part lands at (drawX, drawY), and the old clip
								// is restored; e.g. with clip x 0..100, drawX 90 and szX 20 the
								// clip spans 90..100.
								int clipx = g.getClipX();
								int clipy = g.getClipY();
								int clipw = g.getClipWidth();
								int cliph = g.getClipHeight();

								int cx1 = drawX;
								int cy1 = drawY;
								int cx2 = (drawX) + (szX);
								int cy2 = (drawY) + (szY);

								if ((drawX) < clipx) cx1 = clipx;
								if ((drawY) < clipy) cy1 = clipy;
								if (((drawX) + (szX)) > (clipx + clipw)) cx2 = clipx + clipw;
								if (((drawY) + (szY)) > (clipy + cliph)) cy2 = clipy + cliph;

								g.setClip(cx1, cy1, cx2 - cx1, cy2 - cy1);
								RalvaTor.DrawRGB(g, (int[])img, 0, szX,
									(drawX) - imgX, (drawY) - imgY, szX, szY, _alpha, _multiAlpha, 0);
								g.setClip(clipx, clipy, clipw, cliph);
							}
							else
							{
								// With module images each cached array holds one module, so it is
								// drawn directly at (drawX, drawY).
								RalvaTor.DrawRGB(g, (int[])img, 0, szX,
									(drawX), (drawY), szX, szY, _alpha, _multiAlpha, 0);
							}
						}
						else if(!RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
						{
							int imgX = _aryPrecomputedImgX[frame][i];
							int imgY = _aryPrecomputedImgY[frame][i];

							// An untransformed module uses the same clip-and-offset drawing; a
							// transformed one (flg nonzero) is drawn from its region with flg.
							if(flg==0)
							{
								// Use drawRegion to draw
								int clipx = g.getClipX();
								int clipy = g.getClipY();
								int clipw = g.getClipWidth();
								int cliph = g.getClipHeight();

								int cx1 = drawX;
								int cy1 = drawY;
								int cx2 = (drawX) + (szX);
								int cy2 = (drawY) + (szY);

								if ((drawX) < clipx) cx1 = clipx;
								if ((drawY) < clipy) cy1 = clipy;
								if (((drawX) + (szX)) > (clipx + clipw)) cx2 = clipx + clipw;
								if (((drawY) + (szY)) > (clipy + cliph)) cy2 = clipy + cliph;

								g.setClip(cx1, cy1, cx2 - cx1, cy2 - cy1);
								g.drawImage((Image)img, (drawX) - imgX, (drawY) - imgY, 0);
								g.setClip(clipx, clipy, clipw, cliph);
							}
							else
							{
								Image imgTemp;
								// When sprite_drawRegionFlippedBug is set, the transformed region
								// is first copied with Image.createImage and then drawn as a plain
								// image instead of through drawRegion.
								if(RalvaTorConfig.sprite_drawRegionFlippedBug)
								{
									imgTemp = Image.createImage(
										(Image)img, imgX, imgY,
										szX, szY,
										flg);

									g.drawImage(imgTemp, drawX, drawY,
										0);
								}
								else
								{
									g.drawRegion(
										(Microsoft.Xna.Framework.Graphics.Texture2D)(Image)img,
										imgX, imgY,
										szX, szY,
										flg,
										(drawX), (drawY),
										0);
								}
							}
						}
						else
						{
							// Use drawImage/drawRegion to draw
							if(flg==0)
							{
								// Each module has its own image here, so no clip or offset is
								// needed and regions start at (0, 0).
								g.drawImage((Image)img,
									(drawX), (drawY),
									0);
							}
							else
							{
								if(RalvaTorConfig.sprite_drawRegionFlippedBug)
								{
									Image imgTemp = Image.createImage(
										(Image)img, 0, 0,
										szX, szY,
										flg);

									g.drawImage(imgTemp, drawX, drawY,
										0);
								}
								else
								{
									g.drawRegion(
										(Microsoft.Xna.Framework.Graphics.Texture2D)(Image)img,
										0, 0,
										szX, szY,
										flg,
										(drawX), (drawY),
										0);
								}
							}
						}
					}
				}
			}
		}

		#region Module marking process

		//////////////////////////////////////////////////////////////////////////
		// Module Usage Marking

		/// <summary>
		/// Allocates or clears the modules marking array
		/// </summary>
		private void ModuleMarking_Init()
		{
			// Allocates _modules_usage with _nModules bytes on first use and otherwise zeroes the
			// existing array in place; it is not resized if _nModules has changed.
			RalvaTor.Assert(RalvaTorConfig.sprite_useOperationMark, "ModuleMarking_Init: Must enable sprite_useOperationMark to use this function!");
			if (RalvaTorConfig.sprite_useOperationMark)
			{
				if (null == _modules_usage)
				{
					_modules_usage = new byte[_nModules];
				}
				int i = _nModules;
				while ((i -= 1) >= 0)
				{
					_modules_usage[i] = 0;
				}
			}
		}

		/// <summary>
		///  Marks the modules used by the frames f0..f1.
		///  A negative f1 means up to the last frame.
		/// </summary>
		private void ModuleMarking_MarkFromFrames(int f0, int f1)
		{
			RalvaTor.Assert(RalvaTorConfig.sprite_useOperationMark, "ModuleMarking_MarkFromFrames: Must enable sprite_useOperationMark to use this function!");
			RalvaTor.Assert(_modules_usage != null, "ModuleMarking_MarkFromFrames: Marking array is not allocated! Make sure to call ModuleMarking_Init() first!");

			if (RalvaTorConfig.sprite_useOperationMark)
			{
				// The shared mode is set to OPERATION_MARK just for these paints and reset to 0
				// after them.
				_operation = OPERATION_MARK;

				// Clamps the range to existing frames: f0 below 0 becomes 0, and f1 negative or
				// past the end becomes the last index; e.g. with 10 frames, (-2, -1) and (0, 20)
				// both cover 0..9. With no frames fc is -1 and nothing is painted.
				int fc = this.GetFrameCount() - 1;
				f0 = 0 > f0 ? 0 : f0;
				f1 = f1 < 0 ? fc : (f1 < fc ? f1 : fc);

				for (int i = f0; i <= f1; i++)
				{
					PaintFrame(null, i, 0, 0, 0);
				}
				_operation = 0;
			}
		}

		/// <summary>
		///  Marks the modules used by the frames of the animations a0..a1.
		///  A negative a1 means up to the last animation.
		///</summary>
		private void ModuleMarking_MarkFromAnims(int a0, int a1)
		{
			RalvaTor.Assert(RalvaTorConfig.sprite_useOperationMark, "ModuleMarking_MarkFromAnims: Must enable sprite_useOperationMark to use this function!");
			RalvaTor.Assert(_modules_usage != null, "ModuleMarking_MarkFromAnims: Marking array is not allocated! Make sure to call ModuleMarking_Init() first!");

			if (RalvaTorConfig.sprite_useOperationMark)
			{
				_operation = OPERATION_MARK;

				// Same clamping on animation indices; each animation frame is turned into its
				// frame index with GetAnimFrame before being painted, so a frame shared by several
				// animations is just marked again.
				int ac = GetAnimationCount() - 1;
				a0 = 0 > a0 ? 0 : a0;
				a1 = a1 < 0 ? ac : (a1 < ac ? a1 : ac);

				for (int i = a0; i <= a1; i++)
				{
					int afc = GetAFrames(i);
					for (int j = 0; j < afc; j++)
					{
						PaintFrame(null, GetAnimFrame(i, j), 0, 0, 0);
					}
				}
				_operation = 0;
			}
		}

		/// <summary>
		/// (For mass usage only) Discards the compressed data of the modules which are not marked as used.
		/// </summary>
		/// <param name="bReleaseMarkerData"></param>
		private void ReleaseUnmarkedModuleCompressedData(bool bReleaseMarkerData)
		{
			// Drops the compressed data of each module whose usage byte is 0; any module still
			// unmarked after the marking passes loses its entry in _modules_data_array.
			RalvaTor.Assert(RalvaTorConfig.sprite_useOperationMark, "ReleaseUnmarkedModuleCompressedData: Must enable sprite_useOperationMark to use this function!");
			RalvaTor.Assert(RalvaTorConfig.sprite_useDoubleArrayForModuleData, "ReleaseUnmarkedModuleCompressedData: Must enable sprite_useDoubleArrayForModuleData to use this function!");
			RalvaTor.Assert(_modules_usage != null, "ReleaseUnmarkedModuleCompressedData: Marking array is not allocated! Make sure to call ModuleMarking_Init() first!");

			if (RalvaTorConfig.sprite_useOperationMark &&
				RalvaTorConfig.sprite_useDoubleArrayForModuleData)
			{
				for (int i = 0; i < _nModules; ++i)
				{
					if (_modules_usage[i] == 0)
					{
						// Remove reference of the compressed data from the memory
						_modules_data_array[i] = null;
					}
				} // for

				// Passing true also frees the marking array, so ModuleMarking_Init is needed
				// before marking again.
				if (bReleaseMarkerData)
				{
					_modules_usage = null;
				}
			} // if
		}

		private void ModuleMarking_Release()
		{
			if (RalvaTorConfig.sprite_useOperationMark)
			{
				_modules_usage = null;
			}
		}

		#endregion

		/// <summary>
		/// Reads data_len bytes from file at offset into every module_size-th slot of data,
		/// starting at module_off, and returns the offset just past them; e.g. module_size 3 and
		/// module_off 1 fill indices 1, 4, 7.
		/// </summary>
		private int readByteArrayNi(byte[] file, int offset, byte[] data, int data_len, int module_off, int module_size)
		{
			for (int i = 0; i < data_len; i++)
				data[i*module_size+module_off] = file[offset++];
			return offset;
		}

		/// <summary>
		/// Reads data_len values into data from index data_off and returns the new file offset.
		/// With bByte each value is one unsigned byte (0..255); otherwise two bytes, low byte first
		/// because C# evaluates operands left to right, e.g. 0x34, 0x12 give 0x1234, and values of
		/// 0x8000 and up wrap negative in the short cast.
		/// </summary>
		private int readArray2Short(byte[] file, int offset, short[] data, int data_off, int data_len, bool bByte, bool bUnsigned)
		{
			for(int i=0; i<data_len; i++)
				data[i+data_off]=bByte? file[offset++] : (short)((file[offset++]&255) + ((file[offset++]&255)<<8));
			return offset;
		}
	}
}
