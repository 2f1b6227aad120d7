/*
 * Reads the palette and module image section of a sprite file from a byte array at a given offset,
 * and returns the offset where the next reader continues. It first decodes every palette into
 * _pal_int (32-bit ARGB) or _pal_short (16-bit packed entries under sprite_useNokiaUI). While
 * doing so it records in _alpha and _multiAlpha whether any entry is transparent or partly
 * transparent, then reads the pixel encoding ID into _data_format. The module data that follows is
 * handled in one of three ways: turned into per-palette, per-module Image objects through
 * DecodeImage_byte and BuildPNG8, stored raw together with checksums read from the file, or copied
 * raw into _modules_data or _modules_data_array. The method relies on _bs_flags, _nModules, module
 * widths and heights, and _modules_usage being loaded before it runs.
 */
using System;
using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
	public partial class ASprite
	{
		/// <summary>
		/// Reads from file starting at offset. Bit p of pal_flags selects palette p on the dynamic
		/// PNG path, both for skipping its colours and for deciding whether its images are built.
		/// tr_flags is handed to MarkTransformedModules. Every multi-byte value is little-endian,
		/// low byte first. When the section is absent, the input offset comes back unchanged.
		/// </summary>
		private int LoadData_useModuleImages(int offset, byte[] file, int pal_flags, int tr_flags)
		{
			// With BSprite flags in use, the section is read only when the header set
			// BS_MODULE_IMAGES; without them, reading is always attempted.
			if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULE_IMAGES) != 0)
			{
				// A file that ends right after the earlier sections has no palette data, so the
				// offset is handed back untouched and no palette or module state changes.
				if (offset >= file.Length)
				{
					return offset;
				}
				// The format ID is a signed 16-bit value: low byte, plus high byte shifted up by
				// 8. The branches below compare against it, so IDs above 0x7FFF appear there as
				// negative literals.
				short pixel_format = ((short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8)));
				if (RalvaTorConfig.sprite_debugLoading)
				{
					Console.WriteLine("_pixel_format = 0x" + WP7Lib.Util.Integer.toHexString(pixel_format));
				}
				// The palette count comes from one unsigned byte, so it is 0 to 255; with 0, the
				// palette loops below do nothing.
				_palettes = file[offset++] & 0xff;
				if (RalvaTorConfig.sprite_debugLoading)
				{
					Console.WriteLine("_palettes = " + _palettes);
				}
				RalvaTor.Assert(_palettes <= RalvaTorConfig.MAX_SPRITE_PALETTES, "Sprite is using more palettes than MAX_SPRITE_PALETTES, please increase this value in RalvaTorConfig!");
				// Entries per palette, also one byte, and every palette in the file holds this
				// same count. Example: byte 0x10 gives 16 entries per palette.
				_colors = file[offset++] & 0xff;
				// for image indexed modules 256 colors means 0
				if (RalvaTorConfig.sprite_useEncodeFormatI256 || RalvaTorConfig.sprite_useEncodeFormatI256RLE || RalvaTorConfig.sprite_useEncodeFormatA256_I256RLE)
				{
					if (_colors == 0)
					{
						_colors = 256;
					}
				}
				if (RalvaTorConfig.sprite_debugLoading)
				{
					Console.WriteLine("colors = " + _colors);
				}
				if (RalvaTorConfig.sprite_useNokiaUI)
				{
					// The outer palette tables are sized to MAX_SPRITE_PALETTES and allocated only
					// when missing, so a later load into the same sprite reuses them and
					// overwrites only the slots it fills.
					if (_pal_short == null)
					{
						_pal_short = new short[RalvaTorConfig.MAX_SPRITE_PALETTES][];
					}
				}
				else
				{
					if (_pal_int == null)
					{
						_pal_int = new int[RalvaTorConfig.MAX_SPRITE_PALETTES][];
					}
				}
				// Palettes sit back to back in the file, each _colors entries wide, so every
				// palette must be decoded or skipped by its exact byte size to keep offset in
				// step.
				for (int p = 0; p < _palettes; p++)
				{
					// palette not used in THIS platform or NOT WANTED to be here
					if (RalvaTorConfig.sprite_useDynamicPng && (pal_flags & (1 << p)) == 0)
					{
						// Skips a palette that pal_flags leaves out by the entry size of its
						// format: 4 bytes for the 8888 ID, 3 for 0888, 1 for 0332 and 2 for any
						// other ID. Example: 16 entries of a 2-byte format skip 32 bytes. Its
						// _pal_int or _pal_short slot is left as it was.
						offset += pixel_format == -30584 ? _colors * 4 : (pixel_format == unchecked((short)(-30712)) ? _colors * 3 : (pixel_format == (short)12803 ? _colors : _colors * 2));
						continue;
					}
					if (RalvaTorConfig.sprite_useNokiaUI)
					{
						_pal_short[p] = new short[_colors];
					}
					else
					{
						_pal_int[p] = new int[_colors];
					}
					// 8888 entries are four bytes. In the int path the first byte lands in bits
					// 0..7 and the fourth, the alpha tested below, in bits 24..31.
					if (RalvaTorConfig.sprite_usePixelFormat8888 && pixel_format == -30584)
					{
						for (int c = 0; c < _colors; c++)
						{
							if (RalvaTorConfig.sprite_useNokiaUI)
							{
								// lz^ nokia 8888 format
								int color = (((file[offset++] & 0xf0) >> 4));
								// The Nokia packing keeps the high nibble of each byte: first byte
								// to bits 0..3, second to 4..7, third to 8..11, fourth (alpha) to
								// 12..15. Example: bytes 0x12, 0x34, 0x56, 0xF8 give 0xF531.
								color += ((file[offset++] & 0xf0));
								color += (((file[offset++] & 0xf0) << 4));
								color += (((file[offset++] & 0xf0) << 8));

								// An alpha nibble of F leaves both flags alone; alpha 0 sets only
								// _alpha; anything in between also sets _multiAlpha. In this
								// branch the flags are only set, never cleared, so they accumulate
								// over all palettes.
								if ((color & 0xF000) != 0xF000)
								{
									_alpha = true;
									if ((color & 0xF000) != 0)
									{
										_multiAlpha = true;
									}
								}
								_pal_short[p][c] = (short)(color & 0xFFFF);
							}
							else
							{
								int color = (file[offset++] & 0xff);
								color |= (file[offset++] & 0xff) << 8;
								color |= (file[offset++] & 0xff) << 16;
								color |= (file[offset++] & 0xff) << 24;
								// The same rule applies to the full alpha byte: 0xFF is opaque,
								// 0x00 is clear and sets _alpha only, and 0x01..0xFE also sets
								// _multiAlpha.
								if ((color & (uint)0xFF000000) != 0xFF000000)
								{
									_alpha = true;
									if ((color & (uint)0xFF000000) != 0)
									{
										_multiAlpha = true;
									}
								}
								_pal_int[p][c] = color;

							}
						}
					}
					else if (RalvaTorConfig.sprite_usePixelFormat4444 && pixel_format == 17476) // "DD"
					{
						for (int c = 0; c < _colors; c++)
						{
							// 4444 entries are 16-bit little-endian with alpha in the top nibble,
							// tested with the same opaque, clear and partial rule as 8888.
							int color = (ushort)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							if ((color & 0xF000) != 0xF000)
							{
								_alpha = true;
								if ((color & 0xF000) != 0)
								{
									_multiAlpha = true;
								}
							}
							// Nokia UI stores the 4444 value as is. Otherwise each nibble is
							// doubled into a byte, so 0xF48C becomes 0xFF4488CC, with 0xF mapping
							// to 0xFF and 0x0 to 0x00.
							if (RalvaTorConfig.sprite_useNokiaUI)
							{
								_pal_short[p][c] = (short)(color & 0xFFFF);
							}
							else
							{
								// 4 -> 8 bits
								this._pal_int[p][c] = ((color & 0xF000) << 16) | ((color & 0xF000) << 12) | ((color & 0x0F00) << 12) | ((color & 0x0F00) << 8) | ((color & 0x00F0) << 8) | ((color & 0x00F0) << 4) | ((color & 0x000F) << 4) | (color & 0x000F);
							}
						}
					}
					else if (RalvaTorConfig.sprite_usePixelFormat1555 && pixel_format == 21781)
					{
						for (int c = 0; c < _colors; c++)
						{
							// In 1555, bit 15 is a one-bit alpha, so entries are either opaque or
							// fully clear, and _multiAlpha is never raised here.
							int color = (ushort)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							int argb;

							if ((color & 0x8000) == 0x8000)
							{
								argb = unchecked((int)0xFF000000);
							}
							else
							{
								argb = 0;
								_alpha = true;
							}
							// Each 5-bit channel moves to the top of its byte with three zero low
							// bits, so 0xFFFF becomes 0xFFF8F8F8.
							if (RalvaTorConfig.sprite_useNokiaUI)
							{
								argb |= (color & 0x7C00) << 9 | (color & 0x3E0) << 6 | (color & 0x1F) << 3;
								// Nokia UI then keeps the top nibble of each ARGB byte, so
								// 0xFFF8F8F8 packs to 0xFFFF.
								_pal_short[p][c] = (short)((((argb >> 24) & 0xFF) >> 4) << 12 | (((argb >> 16) & 0xFF) >> 4) << 8 | (((argb >> 8) & 0xFF) >> 4) << 4 | ((argb) & 0xFF) >> 4);

							}
							else
							{
								// ARGB as RGBA
								argb |= (color & 0x7C00) << 9 | (color & 0x3E0) << 6 | (color & 0x1F) << 3;

								// Only a clear entry can equal this value, since an opaque one
								// carries 0xFF in the top byte. Example: 0x7C1F gives 0xF800F8 and
								// is stored as 0xFF00FF, with alpha still zero.
								if (argb == 0xF800F8)
								{
									argb = 0xFF00FF; // magenta
								}
								_pal_int[p][c] = argb;
							}
						}
					}
					else if (RalvaTorConfig.sprite_usePixelFormat0565 && pixel_format == 25861)
					{
						for (int c = 0; c < _colors; c++)
						{
							int color = (ushort)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							// Every entry starts opaque: -16777216 is 0xFF000000.
							int argb = -16777216;
							if ((color & 0xFFFF) == 0xF81F) // special color (SET IN EVERY SPRITE THAT USE THIS PIXEL FORMAT!)
							{
								argb = 0;
								_alpha = true;
							}
							// The 565 expansion moves red bits 11..15 to 19..23, green bits 5..10
							// to 10..15 and blue bits 0..4 to 3..7. Example: 0xF81F gives 0xF800F8
							// over a zero alpha.
							if (RalvaTorConfig.sprite_useNokiaUI)
							{
								argb |= ((color & 0xF800) << 8) | ((color & 0x7E0) << 5) | ((color & 0x1F) << 3);
								_pal_short[p][c] = (short)((((argb >> 24) & 0xFF) >> 4) << 12 | (((argb >> 16) & 0xFF) >> 4) << 8 | (((argb >> 8) & 0xFF) >> 4) << 4 | (((argb) & 0xFF) >> 4));

							}
							else
							{
								// ARGB as RGBA
								argb |= (color & 0xF800) << 8 | (color & 0x7E0) << 5 | (color & 0x1F) << 3;
								// Only the 0xF81F key, whose alpha was cleared above, reaches
								// this; it is stored as 0xFF00FF with alpha zero.
								if (argb == 0xF800F8)
								{
									argb = 0xFF00FF; // magenta
								}
								_pal_int[p][c] = argb;
							}
						}
					}
					else if (RalvaTorConfig.sprite_usePixelFormat0332 && pixel_format == (short)12803)
					{
						for (int c = 0; c < _colors; c++)
						{
							// 0332 entries are one byte: bits 5..7 become red bits 21..23, bits
							// 2..4 green bits 13..15, and bits 0..1 blue bits 6..7. A byte equal
							// to FLAG_INDEX_EX_MASK (0xC0) is the transparent key.
							int color = (file[offset++] & 0xff);
							int argb = -16777216;
							if (color == FLAG_INDEX_EX_MASK) // special color (SET IN EVERY SPRITE THAT USE THIS PIXEL FORMAT!)
							{
								argb = 0;
								_alpha = true;
							}
							if (RalvaTorConfig.sprite_useNokiaUI)
							{
								argb |= (color & 0xE0) << 16 | (color & 0x1C) << 11 | (color & 0x3) << 6;
								_pal_short[p][c] = (short)((((argb >> 24) & 0xFF) >> 4) << 12 | (((argb >> 16) & 0xFF) >> 4) << 8 | (((argb >> 8) & 0xFF) >> 4) << 4 | (((argb) & 0xFF) >> 4));

							}
							else
							{
								argb |= ((color & 0xE0) << 16) | ((color & 0x1C) << 11) | ((color & 0x3) << 6);
								_pal_int[p][c] = argb;
							}
						}
					}
					else if (RalvaTorConfig.sprite_usePixelFormat0888 && (pixel_format == unchecked((short)(-30712))))
					{
						// 0888 carries no alpha byte, so _multiAlpha is reset to false and only
						// _alpha can be raised below.
						_multiAlpha = false;
						for (int c = 0; c < _colors; c++)
						{
							if (RalvaTorConfig.sprite_useNokiaUI)
							{
								// The Nokia path keeps the high nibbles as in 8888. 0xF0F, the
								// 0xFF00FF key reduced to nibbles, stays with alpha 0 and sets
								// _alpha; every other entry gets alpha nibble F.
								int color = ((file[offset++] & 0xf0) >> 4);
								color += (file[offset++] & 0xf0);
								color += ((file[offset++] & 0xf0) << 4);

								if (color == 0xF0F)
								{
									_alpha = true;
								}
								else
								{
									color |= 0xf000;
								}
								_pal_short[p][c] = (short)(color & 0xFFFF);
							}
							else
							{
								// Three bytes fill bits 0..23, first byte lowest. The key 0xFF00FF
								// keeps alpha 0 and sets _alpha; every other entry is made opaque.
								int color = (file[offset++] & 255);
								color += (file[offset++] & 0xff) << 8;
								color += (file[offset++] & 0xff) << 16;

								if (color == 0xFF00FF)
								{
									_alpha = true;
								}
								else
								{
									color |= -16777216; //0xff << 24;
								}
								_pal_int[p][c] = color;
							}
						}
					}
					else
					{
						// Reached when the ID matches no enabled format. Palettes skipped through
						// pal_flags never get here, because their bytes are stepped over without a
						// format check.
						RalvaTor.Assert(false, "Sprite Pixel Format Error: Unsupported format! Format ID: 0x" + WP7Lib.Util.Integer.toHexString(pixel_format));
					}

					// Names the config switch to turn on when the ID is a known format whose
					// support is disabled, which sent the entry to the generic error above.
					if (pixel_format == unchecked((short)(-30584)))
					{
						RalvaTor.Assert(RalvaTorConfig.sprite_usePixelFormat8888, "Sprite Pixel Format Error: Using 8888 but it is not enabled! Set sprite_usePixelFormat8888 to TRUE!");
					}
					else if (pixel_format == unchecked((short)(-30712)))
					{
						RalvaTor.Assert(RalvaTorConfig.sprite_usePixelFormat0888, "Sprite Pixel Format Error: Using 0888 but it is not enabled! Set sprite_usePixelFormat0888 to TRUE!");
					}
					else if (pixel_format == unchecked((short)(17476))) // "DD"
					{
						RalvaTor.Assert(RalvaTorConfig.sprite_usePixelFormat4444, "Sprite Pixel Format Error: Using 4444 but it is not enabled! Set sprite_usePixelFormat4444 to TRUE!");
					}
					else if (pixel_format == unchecked((short)(21781)))
					{
						RalvaTor.Assert(RalvaTorConfig.sprite_usePixelFormat1555, "Sprite Pixel Format Error: Using 1555 but it is not enabled! Set sprite_usePixelFormat1555 to TRUE!");
					}
					else if (pixel_format == unchecked((short)(25861)))
					{
						RalvaTor.Assert(RalvaTorConfig.sprite_usePixelFormat0565, "Sprite Pixel Format Error: Using 0565 but it is not enabled! Set sprite_usePixelFormat0565 to TRUE!");
					}
					else if (pixel_format == unchecked((short)(12803)))
					{
						RalvaTor.Assert(RalvaTorConfig.sprite_usePixelFormat0332, "Sprite Pixel Format Error: Using 0332 but it is not enabled! Set sprite_usePixelFormat0332 to TRUE!");
					}
				}
				// The encoding ID of the module pixel data, read only after every palette has been
				// consumed or skipped.
				_data_format = ((short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8)));
				if (RalvaTorConfig.sprite_debugLoading)
				{
					Console.WriteLine("_data_format = 0x" + WP7Lib.Util.Integer.toHexString(_data_format));
				}

				// determine if module as alpha or multi alpha
				if ((RalvaTorConfig.sprite_useEncodeFormatA256_I64RLE && _data_format == unchecked((short)(-22976)))
					|| (RalvaTorConfig.sprite_useEncodeFormatA256_I127RLE && _data_format == unchecked((short)(-24281)))
					|| (RalvaTorConfig.sprite_useEncodeFormatA256_I256RLE && _data_format == unchecked((short)(-23978)))
					|| (RalvaTorConfig.sprite_useEncodeFormatA256_I64 && _data_format == unchecked((short)(-24476)))
					|| (RalvaTorConfig.sprite_useEncodeFormatA256_I128 && _data_format == unchecked((short)(-24280)))
					|| (RalvaTorConfig.sprite_useEncodeFormatA256_I256 && _data_format == unchecked((short)(-23198)))
					|| (RalvaTorConfig.sprite_useEncodeFormatA8_I32 && _data_format == (short)933)
					|| (RalvaTorConfig.sprite_useEncodeFormatA32_I8 && _data_format == (short)1443))
				{
					// load all as alpha and multi alpha
					_alpha = true;
					// These IDs override whatever the palettes reported, so even all-opaque
					// palettes end with both flags set.
					_multiAlpha = true;
				}

				if (RalvaTorConfig.sprite_useEncodeFormatI64RLE || RalvaTorConfig.sprite_useEncodeFormatA256_I64RLE)
				{
					// The mask and bit count cover indices 0.._colors-1, with each halving of c
					// adding one bit. Example: 64 colours give c = 63, six shifts, mask 63 and 6
					// bits; 100 colours give mask 127 and 7 bits; 1 colour gives mask 0 and 0
					// bits.
					if (_data_format == 25840 || _data_format == unchecked((short)(-22976)))
					{
						int c = _colors - 1;
						_i64rle_color_mask = 1;
						_i64rle_color_bits = 0;
						while (c != 0)
						{
							c >>= 1;
							_i64rle_color_mask <<= 1;
							_i64rle_color_bits++;
						}
						_i64rle_color_mask--;
					}
				}
				// With no modules, nothing more is read and the offset stops right after the
				// encoding ID.
				if (this._nModules > 0)
				{
					// Dynamic PNG keeps Image objects per palette and module, or stores raw data
					// with checksums; otherwise the raw module bytes are only copied.
					if (RalvaTorConfig.sprite_useDynamicPng)
					{
						// When rotation or flip is enabled and not bypassed, images are kept per
						// palette, module and transform; otherwise per palette and module. The
						// same condition is tested again below and in the build loop, so all three
						// tests must stay identical.
						if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
						{
							if (!RalvaTorConfig.sprite_useOperationMark && RalvaTorConfig.sprite_debugLoading)
							{
								Console.WriteLine("RalvaTorConfig.sprite_useOperationMark = true must be defined!");
							}
							MarkTransformedModules(true, tr_flags);
							if (_module_image_imageAAA == null)
							{
								// Outer arrays are created only when missing, so palettes built by
								// an earlier call are kept.
								_module_image_imageAAA = new Image[_palettes][][];
							}
						}
						else if (_module_image_imageAA == null)
						{
							_module_image_imageAA = new Image[_palettes][];
						}

						for (int p = 0; p < _palettes; p++)
						{
							if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
							{
								// Skips palettes not selected in pal_flags and those whose module
								// arrays already exist, so a repeat call only adds newly requested
								// palettes.
								if ((pal_flags & (1 << p)) == 0 || _module_image_imageAAA[p] != null)
								{
									continue;
								}
								_module_image_imageAAA[p] = new Image[this._nModules][];

								for (int m = 0; m < this._nModules; m++)
								{
									// The slot count is one past the highest transform bit set in
									// _modules_usage[m] below MAX_FLIP_COUNT, and at least 1.
									// Example: usage 0b0101 gives 3 slots (transforms 0..2), and
									// usage 0 gives 1. Without sprite_useModuleUsageFromSprite,
									// every module gets 1.
									int maxTransfCount = 1;
									for (int t = 0; t < RalvaTorConfig.MAX_FLIP_COUNT; t++)
									{
										if (RalvaTorConfig.sprite_useModuleUsageFromSprite && (_modules_usage[m] & (1 << t)) != 0)
										{
											maxTransfCount = t + 1;
										}
									}
									_module_image_imageAAA[p][m] = new Image[maxTransfCount];
								}
							}
							else
							{
								// Without transforms, only selected palettes get a per-module
								// array; unselected ones stay null.
								if ((pal_flags & (1 << p)) != 0 && _module_image_imageAA[p] == null)
								{
									_module_image_imageAA[p] = new Image[this._nModules];
								}
							}
						}
						// On this path the module bytes are stored raw and the PNG checksums
						// stored in the file are read, instead of images being built here.
						if (RalvaTorConfig.sprite_usePrecomputedCRC)
						{
							if (RalvaTorConfig.sprite_debugLoading)
							{
								Console.WriteLine("LoadData with sprite_usePrecomputedCRC");
							}
							// Two storage layouts exist: one array per module, or one flat buffer
							// with each module's start offset held in a short or int table.
							if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
							{
								_modules_data_array = new byte[_nModules][];
							}
							else
							{
								if (RalvaTorConfig.sprite_useModuleDataOffAsShort)
								{
									_modules_data_off_short = new short[_nModules];
								}
								else
								{
									_modules_data_off_int = new int[_nModules];
								}

								// skip unecessary data.
								int size_total = 0;
								// Pass 1 reads each size, records the running total as that
								// module's start, and jumps over its bytes. Offset then rewinds,
								// so pass 2 rereads the same size fields. Example: sizes 10, 20
								// and 5 give starts 0, 10 and 30 and a 35-byte buffer.
								int offset_ini = offset;
								for (int m = 0; m < _nModules; m++)
								{
									int size_i;
									// With BS_IMAGE_SIZE_INT each size is four bytes, otherwise
									// two.
									if ((_bs_flags & BS_IMAGE_SIZE_INT) != 0)
									{
										size_i = (file[offset++] & 0xff);
										size_i += ((file[offset++] & 0xff) << 8);
										size_i += ((file[offset++] & 0xff) << 16);
										size_i += ((file[offset++] & 0xff) << 24);
									}
									else
									{
										// The two-byte size is read as signed, so sizes of 32768
										// or more come out negative and trip the assert.
										size_i = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
										RalvaTor.Assert(size_i >= 0, "LoadingModules: module " + m + " size read as short is negative. You need to add BS_IMAGE_SIZE_INT to this sprites export flags");
									}
									if (RalvaTorConfig.sprite_useModuleDataOffAsShort)
									{
										this._modules_data_off_short[m] = (short)size_total;
									}
									else
									{
										this._modules_data_off_int[m] = size_total;
									}
									size_total += size_i;
									offset += size_i;
								}

								offset = offset_ini;
								_modules_data = new byte[size_total];
							}
							// load data
							for (int m = 0; m < _nModules; m++)
							{
								// Size fields are reread in the same order as pass 1, so each copy
								// lines up with the start recorded for it.
								int size_i;
								if ((_bs_flags & BS_IMAGE_SIZE_INT) != 0)
								{
									size_i = (file[offset++] & 0xff);
									size_i += ((file[offset++] & 0xff) << 8);
									size_i += ((file[offset++] & 0xff) << 16);
									size_i += ((file[offset++] & 0xff) << 24);
								}
								else
								{
									size_i = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
									RalvaTor.Assert(size_i >= 0, "LoadingModules: module " + m + " size read as short is negative. You need to add BS_IMAGE_SIZE_INT to this sprites export flags");
								}
								if (RalvaTorConfig.sprite_debugLoading)
								{
									Console.WriteLine("module[" + m + "] size = " + size_i);
								}
								// Per-module arrays must exist before GetModuleData(m) is asked
								// for the copy target.
								if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
								{
									_modules_data_array[m] = new byte[size_i];
								}

								// Copies size_i bytes into the buffer GetModuleData(m) returns,
								// starting at the position GetStartModuleData(m, 0) gives.
								Array.Copy(file, offset, GetModuleData(m), GetStartModuleData(m, 0), size_i);
								offset += size_i;
							}
							// load PNG packed CRCs
							if (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_PNG_CRC) != 0)
							{
								_PNG_packed_PLTE_CRC = new int[_palettes];
								_PNG_packed_tRNS_CRC = new int[_palettes];
								_PNG_packed_IHDR_CRC = new int[_nModules];
								_PNG_packed_IDAT_ADLER = new int[_nModules];
								_PNG_packed_IDAT_CRC = new int[_nModules];
								for (int p = 0; p < _palettes; p++)
								{
									_PNG_packed_PLTE_CRC[p] = ((file[offset++] & 0xff));
									_PNG_packed_PLTE_CRC[p] |= ((file[offset++] & 0xff) << 8);
									_PNG_packed_PLTE_CRC[p] |= ((file[offset++] & 0xff) << 16);
									_PNG_packed_PLTE_CRC[p] |= ((file[offset++] & 0xff) << 24);
								}
								for (int p = 0; p < _palettes; p++)
								{
									_PNG_packed_tRNS_CRC[p] = ((file[offset++] & 0xff));
									_PNG_packed_tRNS_CRC[p] |= ((file[offset++] & 0xff) << 8);
									_PNG_packed_tRNS_CRC[p] |= ((file[offset++] & 0xff) << 16);
									_PNG_packed_tRNS_CRC[p] |= ((file[offset++] & 0xff) << 24);
								}
								for (int m = 0; m < _nModules; m++)
								{
									_PNG_packed_IHDR_CRC[m] = ((file[offset++] & 0xff));
									_PNG_packed_IHDR_CRC[m] |= ((file[offset++] & 0xff) << 8);
									_PNG_packed_IHDR_CRC[m] |= ((file[offset++] & 0xff) << 16);
									_PNG_packed_IHDR_CRC[m] |= ((file[offset++] & 0xff) << 24);
								}
								for (int m = 0; m < _nModules; m++)
								{
									_PNG_packed_IDAT_ADLER[m] = ((file[offset++] & 0xff));
									_PNG_packed_IDAT_ADLER[m] |= ((file[offset++] & 0xff) << 8);
									_PNG_packed_IDAT_ADLER[m] |= ((file[offset++] & 0xff) << 16);
									_PNG_packed_IDAT_ADLER[m] |= ((file[offset++] & 0xff) << 24);
								}
								for (int m = 0; m < _nModules; m++)
								{
									_PNG_packed_IDAT_CRC[m] = ((file[offset++] & 0xff));
									_PNG_packed_IDAT_CRC[m] |= ((file[offset++] & 0xff) << 8);
									_PNG_packed_IDAT_CRC[m] |= ((file[offset++] & 0xff) << 16);
									_PNG_packed_IDAT_CRC[m] |= ((file[offset++] & 0xff) << 24);
								}
							}
						}
						else
						{
							if (RalvaTorConfig.sprite_debugLoading)
							{
								Console.WriteLine("LoadData WITHOUT sprite_usePrecomputedCRC");
							}

							// Without precomputed CRCs the images are built now. For every
							// selected palette, offset rewinds to the first module, so the same
							// module bytes are decoded once per palette.
							bool firstModuleDecoded = false;
							int offset_paletteStart = offset;
							for (int p = 0; p < _palettes; p++)
							{
								if ((pal_flags & (1 << p)) != 0)
								{
									// Reset per palette, so the first image built for each palette
									// passes false to BuildPNG8 and later ones pass true.
									firstModuleDecoded = false;
									offset = offset_paletteStart;
									for (int m = 0; m < this._nModules; m++)
									{
										// The size is read as a signed short. With
										// BS_IMAGE_SIZE_INT, the low half is masked back to
										// unsigned and two more bytes add bits 16..31. Example:
										// bytes 0x00, 0x80, 0x01, 0x00 give 0x8000 + 0x10000 =
										// 0x18000.
										int size_i = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
										if ((_bs_flags & BS_IMAGE_SIZE_INT) != 0)
										{
											size_i = (size_i & 0xffff) + ((file[offset++] & 0xff) << 16) + ((file[offset++] & 0xff) << 24);
										}
										// The next module is found from this start plus size_i,
										// whatever DecodeImage_byte reads.
										int offset_moduleStart = offset;

										// module.
										// read everything, but only load image when neccessary
										int m_w;
										int m_h;
										{
											m_w = GetModuleWidth(m);
											m_h = GetModuleHeight(m);
										}
										// decode sprite image to optimize decoding because of the transformations
										byte[] module_data = null;

										// module_data is decoded at most once per module and
										// palette, then reused for every transform slot still
										// empty.
										if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
										{
											for (int t = 0; t < RalvaTorConfig.MAX_FLIP_COUNT; t++)
											{
												// Stops at the slot count allocated from
												// _modules_usage.
												if (t >= this._module_image_imageAAA[p][m].Length)
												{
													break;
												}
												// Transforms that the usage bits leave out stay
												// null.
												if (RalvaTorConfig.sprite_useModuleUsageFromSprite && ((1 << t) & _modules_usage[m]) == 0)
												{
													continue;
												}

												if (this._module_image_imageAAA[p][m][t] == null)
												{
													if (module_data == null)
													{
														module_data = DecodeImage_byte(file, offset, m_w, m_h);
													}
													// Odd sizes round up to even after decoding, so
													// decoding uses the real size: 7 × 5 becomes 8 × 6.
													// A second transform of the same module adds
													// nothing, because the values are already even.
													if (RalvaTorConfig.sprite_useBugFixImageOddSize)
													{
														m_w += m_w % 2;
														m_h += m_h % 2;
													}
													this._module_image_imageAAA[p][m][t] = BuildPNG8(p, firstModuleDecoded, module_data, m_w, m_h, t);
													firstModuleDecoded = true;
												}
											}
										}
										else
										{
											if (this._module_image_imageAA[p][m] == null)
											{
												if (module_data == null)
												{
													module_data = DecodeImage_byte(file, offset, m_w, m_h);
												}
												if (RalvaTorConfig.sprite_useBugFixImageOddSize)
												{
													m_w += m_w % 2;
													m_h += m_h % 2;
												}
												this._module_image_imageAA[p][m] = BuildPNG8(p, firstModuleDecoded, module_data, m_w, m_h, 0);
												firstModuleDecoded = true;
											}
										}
										// Moves to the next module's size field regardless of
										// which images were built.
										offset = offset_moduleStart + size_i;
									}
								}
							}
						}
					}
					else
					{
						// This non-PNG path uses the same two-pass copy as above, without
						// checksums, and adds a check that the offsets fit the short table.
						if (RalvaTorConfig.sprite_debugLoading)
						{
							Console.WriteLine("LoadData: Loading Module Offsets");
						}
						if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
						{
							_modules_data_array = new byte[_nModules][];
						}
						else
						{
							if (RalvaTorConfig.sprite_useModuleDataOffAsShort)
							{
								_modules_data_off_short = new short[_nModules];
							}
							else
							{
								_modules_data_off_int = new int[_nModules];
							}

							// pass 1: find image data offset to each data offsets
							int size_total = 0;
							int offset_ini = offset;
							for (int m = 0; m < _nModules; m++)
							{
								int size_i;
								if ((_bs_flags & BS_IMAGE_SIZE_INT) != 0)
								{
									size_i = (file[offset++] & 0xff);
									size_i += ((file[offset++] & 0xff) << 8);
									size_i += ((file[offset++] & 0xff) << 16);
									size_i += ((file[offset++] & 0xff) << 24);
								}
								else
								{
									size_i = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
									RalvaTor.Assert(size_i >= 0, "LoadingModules: module " + m + " size read as short is negative. You need to add BS_IMAGE_SIZE_INT to this sprites export flags");
								}
								if (RalvaTorConfig.sprite_useModuleDataOffAsShort)
								{
									RalvaTor.Assert(size_total <= 65535, "Module data offset is larger than a short! This means your sprite image data is larger than 64K and you need to set sprite_useModuleDataOffAsShort to FALSE.");
									this._modules_data_off_short[m] = (short)size_total;
								}
								else
								{
									this._modules_data_off_int[m] = size_total;
								}
								size_total += size_i;
								offset += size_i;
							}
							if (RalvaTorConfig.sprite_debugLoading)
							{
								Console.WriteLine("LoadData: Loading Module Data");
							}
							// pass 2: load data
							offset = offset_ini;
							_modules_data = new byte[size_total];
						}
						// Pass 2 copies each module's bytes into the layout prepared above.
						for (int m = 0; m < _nModules; m++)
						{
							int size_i;
							if ((_bs_flags & BS_IMAGE_SIZE_INT) != 0)
							{
								size_i = (file[offset++] & 0xff);
								size_i += ((file[offset++] & 0xff) << 8);
								size_i += ((file[offset++] & 0xff) << 16);
								size_i += ((file[offset++] & 0xff) << 24);
							}
							else
							{
								size_i = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
								RalvaTor.Assert(size_i >= 0, "LoadingModules: module " + m + " size read as short is negative. You need to add BS_IMAGE_SIZE_INT to this sprites export flags");
							}
							if (RalvaTorConfig.sprite_debugLoading)
							{
								Console.WriteLine("module[" + m + "] size = " + size_i);
							}
							if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
							{
								_modules_data_array[m] = new byte[size_i];
							}
							Array.Copy(file, offset, GetModuleData(m), GetStartModuleData(m, 0), size_i);
							offset += size_i;
						}
					}
				}
			}
			// Callers continue parsing from this offset.
			return offset;
		}
	}
}
