/*
 * Loads a sprite's pixel data from a byte buffer and fills the per-palette image caches that
 * drawing reads. LoadData_useSingleImages reads one or more embedded PNG blocks and their palette
 * tables. In dynamic-PNG mode it writes each palette selected in pal_flags into the PNG bytes and
 * creates an image straight away. LoadData_useRAW reads raw pixels, either into one row-padded
 * buffer or into one ARGB int array per palette and module. BuildCacheImages later fills the
 * caches for a palette and module range, by sharing another palette's entries, decoding modules
 * through SetCache, or patching palette bytes into the single PNG and recreating it. The frame and
 * animation builders walk frame modules and build only modules whose image is still missing.
 */
namespace WP7Lib.Lib2D
{
	using System;

	using WP7Lib;
	using WP7Lib.Util;
	using WP7Lib.Drawing;

	public partial class ASprite
	{
		/// <summary>
		/// Reads, in order: an optional image count, then for each image an optional 4-byte header,
		/// a PNG size, the PNG bytes, a palette count, a colour count and the extra palettes. It
		/// returns the offset just past everything it consumed, so the caller keeps reading from
		/// there. If the single-image test fails, the offset comes back unchanged. In dynamic-PNG
		/// mode, bit p of pal_flags selects palette p for image creation.
		/// </summary>
		private int LoadData_useSingleImages(int offset, byte[] file, int pal_flags, int tr_flags)
		{
			// Runs when BSprite flags are not in use at all, or when the sprite's flags carry
			// BS_SINGLE_IMAGE.
			if (!RalvaTorConfig.sprite_useBSpriteFlags || ((_bs_flags & BS_SINGLE_IMAGE) != 0))
			{
				if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
				{
					// The count is one unsigned byte, so at most 255 images. The three per-image
					// arrays are sized from it and indexed by x below.
					_number_image = file[offset++];
					_modules_data_array = new byte[_number_image][];
					_pal_data_array = new byte[_number_image][];
					_colors_array = new int[_number_image];
				}
				else
				{
					_number_image = 1;
				}
				
				for (int x = 0; x < _number_image; x++)
				{
					
					if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
					{
						// These four header bytes are consumed only to keep offset aligned with
						// the data that follows.
						short PNG_IHDR_bytes = file[offset++];
						short png_width = file[offset++];
						short png_height = file[offset++];
						short unused = file[offset++];
					}
					
					
					int png_size = 0;
					// The size is little-endian. For example, the bytes 0x10 0x27 0x00 0x00 give
					// 0x2710 = 10000.
					if ((_bs_flags & BS_IMAGE_SIZE_INT) != 0)
					{
						// read image size as int
						png_size = (file[offset++] & 0xFF) | ((file[offset++] & 0xFF) << 8) | ((file[offset++] & 0xFF) << 16) | ((file[offset++] & 0xFF) << 24);
					}
					else
					{	
						// read image size as short (old export)
						png_size = (short)((file[offset++] & 0xFF) | ((file[offset++] & 0xFF) << 8));
						// With the 2-byte form the cast to short makes any size of 32768 or more
						// negative. For example, 0x00 0x80 gives -32768, which this assert
						// reports.
						RalvaTor.Assert(png_size>=0, "LoadingSingleImage: size read as short is negative. You need to add BS_IMAGE_SIZE_INT to this sprites export flags");
					}
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("png size = " + png_size);
					
					int png_offset = 0;
					// In dynamic mode no copy is made: the module data refers to the whole file
					// array and png_offset marks where the PNG starts. In the copy branches
					// png_offset stays 0, because each copy starts at index 0.
					if (RalvaTorConfig.sprite_useDynamicPng)
					{
						// point to PNG data from current file
						if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
						{
							_modules_data_array = new byte[1][];
							_modules_data_array[0] = file;
						}
						else
						{
							_modules_data = file;
						}
						
						// Skipping png_size bytes leaves offset on the palette-count byte in both
						// branches.
						png_offset = offset;
						offset += png_size;
					}
					else
					{
						// create new byte array for PNG image
						if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
						{
							_modules_data_array = new byte[1][];
							_modules_data_array[0] = new byte[png_size];
							System.Array.Copy(file, offset, _modules_data_array[0], 0, png_size);
							offset += png_size;
						}
						else if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
						{
							_modules_data_array[x] = new byte[png_size];
							System.Array.Copy(file, offset, _modules_data_array[x], 0, png_size);
							offset += png_size;		
						}
						else
						{
							_modules_data = new byte[png_size];
							System.Array.Copy(file, offset, _modules_data, 0, png_size);
							offset += png_size;
						}
					}
					
					// The palette count is one unsigned byte. Palette 0 comes from the PNG itself
					// and the remaining _palettes - 1 follow in the file.
					_palettes = (file[offset++] & 0xFF);
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("_palettes = " + _palettes);
					RalvaTor.Assert(_palettes <= RalvaTorConfig.MAX_SPRITE_PALETTES, "Sprite is using more palettes than MAX_SPRITE_PALETTES, please increase this value in RalvaTorConfig!");
					
					int pal_data_size;
					int pal16_data_size;
					int pal_size;
					if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
					{
						
						
						// A stored 0 means 256 colours, since one byte cannot hold 256.
						_colors_array[x] = file[offset++] & 0xFF;
						if (_colors_array[x] == 0)
							_colors_array[x] = 256;
						if (RalvaTorConfig.sprite_debugLoading)
							System.Console.WriteLine("colors = " + _colors_array[x]);
							
						// Worked sizes for 16 colours: pal_data_size = 16*3+4 = 52,
						// pal16_data_size = 16+4 = 20, pal_size = 72. Palette p then starts at
						// p*72 in the palette array.
						pal_data_size = _colors_array[x] * 3 + 4; // RAW RGB data (without alpha) from PNG
						pal16_data_size = _colors_array[x] + 4;
						pal_size = pal_data_size + pal16_data_size;
						if (RalvaTorConfig.sprite_debugLoading)
							System.Console.WriteLine("pal_size = " + pal_size);
												
						// Layout per image: palette 0 is copied out of this image's PNG, at the
						// palette-data offset and again pal_data_size + 8 bytes past it, and
						// palettes 1 and up are copied directly from the file.
						_pal_data_array[x] = new byte[_palettes * pal_size];
						
						// read 3 bytes per color (RGB) from PNG image
						System.Array.Copy(_modules_data_array[x], (41/*offset until palette data*/) + png_offset, _pal_data_array[x], 0, pal_data_size);
						
						// read alpha data from PNG image
						System.Array.Copy(_modules_data_array[x], (41/*offset until palette data*/ + pal_data_size + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/) + png_offset, _pal_data_array[x], pal_data_size, pal16_data_size);
						
						// read palettes directly from the current file
						// these are when modules have one pal with RGB data and N palettes with RGBA data
						// the palette storage is X BYTES RGB PNG PAL + X BYTES RGBA PAL16 + RGB and/or RGBA palettes directly from the file
						System.Array.Copy(file, offset, _pal_data_array[x], pal_size, (_palettes - 1) * pal_size);
						// Advances past the extra palettes only. The palette-0 bytes were read
						// from inside the PNG and already counted in png_size.
						offset += (_palettes - 1) * pal_size;
						
					}
					else
					{
						

						// Single-image path: the same layout as above, but stored in _colors and
						// _pal_data rather than in the per-image arrays.
						_colors = file[offset++] & 0xFF;
						if (_colors == 0)
							_colors = 256;
						if (RalvaTorConfig.sprite_debugLoading)
							System.Console.WriteLine("colors = " + _colors);
						
						// These lengths must match the ones recomputed in BuildCacheImages, which
						// patches the same positions again per palette.
						pal_data_size = _colors * 3 + 4; // RAW RGB data (without alpha) from PNG
						pal16_data_size = _colors + 4;
						pal_size = pal_data_size + pal16_data_size;
						if (RalvaTorConfig.sprite_debugLoading)
							System.Console.WriteLine("pal_size = " + pal_size);
						
						_pal_data = new byte[_palettes * pal_size];
						
						// read 3 bytes per color (RGB) from PNG image
						if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
						{
							// Adding png_offset matters in dynamic mode, where the module data is
							// the whole file rather than a copy that starts at the PNG.
							System.Array.Copy(_modules_data_array[0], (41/*offset until palette data*/) + png_offset, _pal_data, 0, pal_data_size);
						}
						else
						{
							System.Array.Copy(_modules_data, (41/*offset until palette data*/) + png_offset, _pal_data, 0, pal_data_size);
						}
						
						if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
						{
							// read alpha data from PNG image
							System.Array.Copy(_modules_data_array[0], (41/*offset until palette data*/ + pal_data_size + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/) + png_offset, _pal_data, pal_data_size, pal16_data_size);
						}
						else
						{
							// read alpha data from PNG image
							System.Array.Copy(_modules_data, (41/*offset until palette data*/ + pal_data_size + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/) + png_offset, _pal_data, pal_data_size, pal16_data_size);
						}
						
						// read palettes directly from the current file
						// these are when modules have one pal with RGB data and N palettes with RGBA data
						// the palette storage is X BYTES RGB PNG PAL + X BYTES RGBA PAL16 + RGB and/or RGBA palettes directly from the file
						System.Array.Copy(file, offset, _pal_data, pal_size, (_palettes - 1) * pal_size);
						// After this, offset points past this image's palette block, ready for the
						// next image or for the caller.
						offset += (_palettes - 1) * pal_size;
					}
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("...read pal data");
					
					
					// Dynamic mode builds the images now. Each selected palette's bytes are
					// written back over the PNG's palette positions and an image is decoded from
					// the patched bytes. Because the module data is the file array here, the patch
					// writes into the caller's buffer.
					if (RalvaTorConfig.sprite_useDynamicPng)
					{
						// The same condition chooses the three-level or two-level cache layout in
						// BuildCacheImages, so both places must keep using the same test.
						if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
						{
							_module_image_imageAAA = new Image[_palettes][][];
						}
						else
						{
							_module_image_imageAA = new Image[_palettes][];
						}
						
						// Palettes whose pal_flags bit is clear get no entry and stay null in the
						// cache array.
						for (int p = 0; p < _palettes; p++)
						{
							// The shift is on an int, so C# masks the count to 5 bits and only
							// palettes 0 to 31 have distinct bits.
							if ( (pal_flags & (1 << p)) != 0)
							{
								// update palette to current image
								if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
								{
									// The slot for palette p starts at p*(pal_data_size +
									// pal16_data_size), which equals p*pal_size. The two copies
									// write the RGB part, then the alpha part, at the positions
									// they were read from.
									System.Array.Copy(_pal_data, p * (pal_data_size + pal16_data_size), _modules_data_array[0], (41/*offset until palette data*/) + png_offset, pal_data_size);
									System.Array.Copy(_pal_data, p * (pal_data_size + pal16_data_size) + pal_data_size, _modules_data_array[0], (41/*offset until palette data*/ + pal_data_size + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/) + png_offset, pal16_data_size);
								}
								else
								{
									System.Array.Copy(_pal_data, p * (pal_data_size + pal16_data_size), _modules_data, (41/*offset until palette data*/) + png_offset, pal_data_size);
									System.Array.Copy(_pal_data, p * (pal_data_size + pal16_data_size) + pal_data_size, _modules_data, (41/*offset until palette data*/ + pal_data_size + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/) + png_offset, pal16_data_size);
								}

								// Transform-capable layout: one Image[] per palette, with one
								// inner entry holding the whole decoded PNG.
								if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
								{
									// create images (will be flipped and rotated)
									_module_image_imageAAA[p] = new Image[1][];
									for (short t = 0; t < 1; t++)
										_module_image_imageAAA[p][t] = new Image[1];
									
									if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
									{
										_module_image_imageAAA[p][0][0] = RalvaTor.CreateImage(_modules_data_array[0], png_offset, png_size);
									}
									else
									{
										_module_image_imageAAA[p][0][0] = RalvaTor.CreateImage(_modules_data, png_offset, png_size);
									}
									
									if (RalvaTorConfig.sprite_debugUsedMemory)
									{
										// Debug memory tracking: counts each created image and
										// adds its width*height to the pixel total.
										_images_count++;
										_images_size += _module_image_imageAAA[p][0][0].getWidth() * _module_image_imageAAA[p][0][0].getHeight();
									}
								}
								else
								{
									// create texture
									_module_image_imageAA[p] = new Image[1];
									// Plain layout: one Image per palette, created from the same
									// patched bytes.
									if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
									{
										_module_image_imageAA[p][0] = RalvaTor.CreateImage(_modules_data_array[0], png_offset, png_size);
									}
									else
									{
										_module_image_imageAA[p][0] = RalvaTor.CreateImage(_modules_data, png_offset, png_size);
									}
							
									if (RalvaTorConfig.sprite_debugUsedMemory)
									{
										_images_count++;
										_images_size += _module_image_imageAA[p][0].getWidth() * _module_image_imageAA[p][0].getHeight();
									}
								}
							}
						}
						
						// free some memory since we don't need this data anymore
						_pal_data = null;
						
						// Once the images exist, the palette table and module bytes are dropped.
						// Later palette patching is therefore not possible in dynamic mode.
						if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
						{
							_modules_data_array[0] = null;
							_modules_data_array = null;
						}
						else
						{
							_modules_data = null;
						}
					}
				}	
			}
			
			return offset;
		}
		
		/// <summary>
		/// Header: a 2-byte little-endian pixel format, then two length bytes, then a palette count
		/// (multiple-images flag) or an implied count of 1. Pixel formats are compared as nibble
		/// patterns. For example, 8&lt;&lt;12|8&lt;&lt;8|8&lt;&lt;4|8&lt;&lt;0 is 0x8888, which
		/// does not fit in a short without unchecked. Returns the offset after the pixel data.
		/// </summary>
		private int LoadData_useRAW(int offset, byte[] file)
		{
			short pixel_format = (short)((file[offset++] & 0xFF) | ((file[offset++] & 0xFF) << 8));
			int rgb_len = (file[offset++] & 0xFF);
			int alpha_len = (file[offset++] & 0xFF);

			if (RalvaTorConfig.sprite_debugLoading)
				System.Console.WriteLine("LoadData_useRaw: Loading RAW Module Images");
				
			if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
			{
				_palettes = file[offset++];
				if (RalvaTorConfig.sprite_debugLoading)
					System.Console.WriteLine("LoadData_useRaw: Loading RAW Module Images with " + _palettes + " images (aka palettes)");
			}
			else
			{
				_palettes = 1;
			}
			
			// Single-image raw data: an index byte, then the width and height as little-endian
			// shorts.
			if ((_bs_flags & BS_SINGLE_IMAGE) != 0)
			{
				// read image params
				byte idx = file[offset++];
				short w = (short)((file[offset++] & 0xFF) | ((file[offset++] & 0xFF) << 8));
				short h = (short)((file[offset++] & 0xFF) | ((file[offset++] & 0xFF) << 8));
	
				// save width and height
				_imageW = MathEx.GetPOT(w);
				// Rows are stored with the width from MathEx.GetPOT. After w pixels, crt skips
				// diff bytes. For example, w=100 and _imageW=128 in 8888 give diff = 28*4 = 112
				// bytes per row, left at zero.
				_imageH = MathEx.GetPOT(h);
				int crt = 0;
	
				// read pixel data
				if (pixel_format == unchecked((short)(8<<12|8<<8|8<<4|8<<0))) // 8888 RGBA data
				{
					// The file stores A,R,G,B per pixel, and they are rearranged to R,G,B,A in the
					// buffer.
					if (_surfaceFormat == GLImageFormat.RGBA8888) {
						_modules_data = new byte[_imageW * _imageH * 4];
						int diff = (_imageW - w) * 4;
						for (int j = 0; j < h; j++)
						{
							for (int i = 0; i < w; i++)
							{
								_modules_data[crt + 3] = (byte)((file[offset++]));              // A
								_modules_data[crt + 0] = (byte)((file[offset++]));              // R
								_modules_data[crt + 1] = (byte)((file[offset++]));              // G
								_modules_data[crt + 2] = (byte)((file[offset++]));              // B
								crt+=4;
							}	
							crt+=diff;
						}
					} else if (_surfaceFormat == GLImageFormat.RGBA4444) {
						// Packs each pixel into two bytes from the high nibbles: first G|B, then
						// A|R. For example, A=0xFF, R=0x80, G=0x40, B=0x20 give 0x42 then 0xF8.
						_modules_data = new byte[_imageW * _imageH * 2];
						byte r1, r2, g1, g2;
						int diff = (_imageW - w) * 2;
						for (int j = 0; j < h; j++)
						{
							for (int i = 0; i < w; i++)
							{
								r2 = (byte) ((file[offset++])&0xF0);                // A
								r1 = (byte)(((file[offset++]&0xF0)>>4));              // R
								g2 = (byte) ((file[offset++])&0xF0);                // G
								g1 = (byte)(((file[offset++]&0xF0)>>4));              // B
								_modules_data[crt++] = (byte)(g2 | g1);
								_modules_data[crt++] = (byte)(r2 | r1);
							}	
							crt+=diff;
						}
					}
				} else if (pixel_format == unchecked((short)(8<<12|8<<8|0<<4|8<<0))) {// 0888 RGBA data
					// 0888 data has no alpha in the file. Three bytes are read per pixel and alpha
					// is set to 255.
					_modules_data = new byte[_imageW * _imageH * 4];
					int diff = (_imageW - w) * 4;
					for (int j = 0; j < h; j++)
					{
						for (int i = 0; i < w; i++)
						{
							_modules_data[crt + 0] = (byte)((file[offset++]));              // R
							_modules_data[crt + 1] = (byte)((file[offset++]));              // G
							_modules_data[crt + 2] = (byte)((file[offset++]));              // B
							_modules_data[crt + 3] = (byte)255;                             // A
							crt+=4;
						}	
						crt+=diff;
					}
				}
			}
			else	// use seperate module segments
			{
				// Per-module path: _module_image_intAAA[palette][module] holds one ARGB int array
				// per module. Existing outer arrays are kept rather than replaced.
				if (_module_image_intAAA == null)
				{
					_module_image_intAAA = new int[_palettes][][];
				}

				// read pixel size
				if (pixel_format == unchecked((short)(8<<12|8<<8|8<<4|8<<0))) // 8888 RGBA data
				{
					// These are starting values per format. The 0888 and 4444 loops below can
					// still set _alpha, and 4444 can set _multiAlpha, from the actual pixels.
					_alpha = true;
					_multiAlpha = true;
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("LoadData_useRaw: Pixel Format is 8888");
				}
				else if (pixel_format == unchecked((short)(8<<12|8<<8|0<<4|8<<0))) // 0888 RGBA data
				{
					_alpha = false;
					_multiAlpha = false;
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("LoadData_useRaw: Pixel Format is 0888");
				}
				else if (pixel_format == (short)(4<<12|4<<8|4<<4|4<<0)) // 4444 RGBA data
				{
					_alpha = false;
					_multiAlpha = false;
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("LoadData_useRaw: Pixel Format is 4444");
				}

				for (int pal_i = 0; pal_i < _palettes; pal_i++)
				{
					// Each palette gets _nModules entries, and each module's data is read in
					// module order.
					if (_module_image_intAAA[pal_i] == null)
					{
						_module_image_intAAA[pal_i] = new int[_nModules][];
					}
					
					for (int j = 0; j < _nModules; j++)
					{
						// read data length
						int len = (file[offset++] & 0xFF) | ((file[offset++] & 0xFF) << 8) | ((file[offset++] & 0xFF) << 16) | ((file[offset++] & 0xFF) << 24);
						
						// read pixel data
						int[] intData = new int[len];
						// The stored length is a byte count, converted to a pixel count per
						// format: /4 for 8888, /3 for 0888 and /2 for 4444.
						if (pixel_format == unchecked((short)(8<<12|8<<8|8<<4|8<<0))) // 8888 RGBA data
						{
							len = len >> 2;
							for (int i = 0; i < len; i++)
							{
								// The bytes are packed in file order into A,R,G,B of the int.
								intData[i] = ((file[offset++] & 0xFF) << 24) | ((file[offset++] & 0xFF) << 16) | ((file[offset++] & 0xFF) << 8) | (file[offset++] & 0xFF);
								// Any pixel whose RGB equals 0xFF00FF is rewritten as 0xFF00FF
								// with alpha 0, which makes it fully transparent whatever alpha
								// the file had.
								if ((intData[i] & 0xFFFFFF) == 0xFF00FF)
								{
									intData[i] = 0xFF00FF;
								}
							}
						}
						else if (pixel_format == unchecked((short)(8<<12|8<<8|0<<4|8<<0))) // 0888 RGBA data
						{
							len = len / 3;
							for (int i = 0; i < len; i++)
							{
								// The alpha byte is forced to 255. Only the 0xFF00FF key below can
								// make a pixel transparent, and that also sets _alpha.
								intData[i] = (((file[offset++] & 0xFF) << 16) | ((file[offset++] & 0xFF) << 8) | (file[offset++] & 0xFF) | (255 << 24));
								if ((intData[i] & 0xFFFFFF) == 0xFF00FF)
								{
									intData[i] = 0xFF00FF;
									_alpha = true;
								}
							}
						}
						else if (pixel_format == (short)(4<<12|4<<8|4<<4|4<<0)) // 4444 RGBA data
						{
	
							len = len >> 1; // 2 bytes per pixel (RGBA, 4*4)
							for (int i = 0; i < len; i++)
							{
								// read
								int A = ((file[offset + 0] & 0xF0) >> 0) | ((file[offset + 0] & 0xF0) >> 4);  // duplicate 4 bits
								// Each nibble is copied into both halves of its byte so that 0xF
								// becomes 0xFF. For example, a first byte of 0xF3 gives A = 0xFF
								// and R = 0x33.
								int R = ((file[offset + 0] & 0x0F) << 4) | ((file[offset + 0] & 0x0F) >> 0);  // duplicate 4 bits
								int G = ((file[offset + 1] & 0xF0) >> 0) | ((file[offset + 1] & 0xF0) >> 4);  // duplicate 4 bits
								int B = ((file[offset + 1] & 0x0F) << 4) | ((file[offset + 1] & 0x0F) >> 0);  // duplicate 4 bits
								offset += 2;
								
								intData[i] = (A << 24) | (R << 16) | (G << 8) | (B << 0);
								if ((intData[i] & 0xFFFFFF) == 0xFF00FF)
								{
									intData[i] = 0xFF00FF;
									_alpha = true;
								}
								// Any alpha other than 0xFF marks the sprite as having alpha. An
								// alpha strictly between 0x00 and 0xFF also marks it multi-alpha.
								if (A != 0xFF)
								{
									_alpha = true;
									if (A != 0x00)
									{
										_multiAlpha = true;
									}
								}
							}
						}
						else
						{
							System.Console.WriteLine("LoadData_useRaw: Unknown Pixel Format: 0x" + Integer.toHexString(pixel_format));
						}
						
						// The array is stored even when the format was not recognised, in which
						// case it stays zero-filled.
						_module_image_intAAA[pal_i][j] = intData;
					}
				}
			}
			
			return offset;
		}
				
		/// <summary>
		/// Fills the cache of palette pal for modules m1 to m2 inclusive, and m2 == -1 means the
		/// last module. A pal_copy of 0 or more makes pal share pal_copy's cache entries instead of
		/// building new ones. In dynamic-PNG mode, work is done only when sprite_usePrecomputedCRC
		/// is set.
		/// </summary>
		public void BuildCacheImages(int pal, int m1, int m2, int pal_copy)
		{
			AllocateCacheArrays(pal);
			if (s_BCI_supportsCacheEffects && s_BCI_effects != null)
			{
				BCI_InitCacheEffect(pal);
			}
			
			// Dynamic-PNG path: creates missing per-palette arrays sized by _palettes and
			// _nModules, then either shares or builds the module images.
			if (RalvaTorConfig.sprite_useDynamicPng)
			{
				if (RalvaTorConfig.sprite_usePrecomputedCRC)
				{
					if (RalvaTorConfig.sprite_debugLoading)
						System.Console.WriteLine("BuildCacheImages(" + pal + ", " + m1 + ", " + m2 + ", " + pal_copy + ")... " + this);
					
					if (_nModules == 0)
						return;
					
					// Resolving -1 here makes the loops below run over every module, for example 0
					// to 9 when _nModules is 10.
					if (m2 == -1)
						m2 = _nModules - 1;
					
					if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
					{
						if (_module_image_imageAAA == null)
						{
							_module_image_imageAAA = new Image[_palettes][][];
						}
						if (_module_image_imageAAA[pal] == null)
						{
							_module_image_imageAAA[pal] = new Image[_nModules][];
							for (int i = 0; i < _nModules; i++)
								_module_image_imageAAA[pal][i] = new Image[1];
						}
					}
					else
					{
						if (_module_image_imageAA == null)
						{
							_module_image_imageAA = new Image[_palettes][];
						}
						if (_module_image_imageAA[pal] == null)
						{
							_module_image_imageAA[pal] = new Image[_nModules];
						}
					}
					
					
					if (pal_copy >= 0)
					{
						if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
						{
							for (int i = m1; i <= m2; i++)
							{
								// Copies references only, so both palettes point at the same inner
								// Image[] objects and nothing is decoded.
								_module_image_imageAAA[pal][i] = _module_image_imageAAA[pal_copy][i];
							}
						}
						else
						{
							for (int i = m1; i <= m2; i++)
							{
								_module_image_imageAA[pal][i] = _module_image_imageAA[pal_copy][i];
							}
						}
					}
					else
					{
						// BuildPNG8 is given _crt_pal. It is switched to the target palette for
						// the loop and restored afterwards, so the current palette outside this
						// call does not change.
						int _old_pal = _crt_pal;
						_crt_pal = pal;
						
						if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
						{
							System.GC.Collect();
						}
						
						if (!RalvaTorConfig.sprite_useLoadImageWithoutTransf && (RalvaTorConfig.sprite_useTransfRot || RalvaTorConfig.sprite_useTransfFlip))
						{
							for (int i = m1; i <= m2; i++)
							{
								// Modules with a nonzero type are skipped, and so are modules of
								// zero width or height. Their entries stay null.
								if (!RalvaTorConfig.sprite_useMultipleModuleTypes || _module_types[i] == 0)
								{
									if (RalvaTorConfig.sprite_debugLoading)
										System.Console.WriteLine(" Caching image for module " + i);

									if (GetModuleWidth(i) > 0 && GetModuleHeight(i) > 0)
									{
										_module_image_imageAAA[pal][i][0] = BuildPNG8(_crt_pal, false, i, GetModuleWidth(i), GetModuleHeight(i), 0);
									}
								}
							}
						}
						else
						{
							for (int i = m1; i <= m2; i++)
							{
								if (!RalvaTorConfig.sprite_useMultipleModuleTypes || _module_types[i] == 0)
								{
									if (RalvaTorConfig.sprite_debugLoading)
										System.Console.WriteLine(" Caching image for module " + i);
		
									if (GetModuleWidth(i) > 0 && GetModuleHeight(i) > 0)
									{
										_module_image_imageAA[pal][i] = BuildPNG8(_crt_pal, false, i, GetModuleWidth(i), GetModuleHeight(i), 0);
									}
								}
							}
						}
	
						if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
						{
							System.GC.Collect();
						}
						
						_crt_pal = _old_pal;
					}
					
					if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
					{
						System.GC.Collect();
					}
				}
			}
			else
			{
				if (RalvaTorConfig.sprite_debugLoading)
					System.Console.WriteLine("BuildCacheImages(" + pal + ", " + m1 + ", " + m2 + ", " + pal_copy + ")... " + this);
				
				if (_nModules == 0)
					return;
				
				// Non-dynamic path: the same m2 rule, then the module-image cache and the
				// single-image cache are each handled when their config switch is on.
				if (m2 == -1)
					m2 = _nModules - 1;
	
				// module mapping uses module images
				if (RalvaTorConfig.sprite_ModuleMapping_useModuleImages)
				{
					// When BSprite flags are in use, this runs only if the sprite flags share a
					// bit with 0x01000008.
					if (!RalvaTorConfig.sprite_useBSpriteFlags || ((_bs_flags & 0x01000008) != 0))
					{
						if (pal_copy >= 0)
						{
							for (int i = m1; i <= m2; i++)
							{
								if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY) != 0)))
								{
									// Which cache is shared depends on whether RGB int arrays are
									// cached, globally or for this sprite through
									// FLAG_USE_RGB_ARRAY. SetCache uses the same test.
									_module_image_intAAA[pal][i] = _module_image_intAAA[pal_copy][i];
								}
								else
								{
									_module_image_imageAA[pal][i] = _module_image_imageAA[pal_copy][i];
								}
							}
						}
						else
						{
							int _old_pal = _crt_pal;
							_crt_pal = pal;
	
							if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
							{
								System.GC.Collect();
							}
	
							for (int i = m1; i <= m2; i++)
							{
								// When module usage data exists, modules with a usage of 0 are not
								// built.
								if (!RalvaTorConfig.sprite_useModuleUsageFromSprite || (_modules_usage == null) || (_modules_usage[i] != 0))
								{
									if (!RalvaTorConfig.sprite_useMultipleModuleTypes || _module_types[i] == 0)
									{
										if (RalvaTorConfig.sprite_debugLoading)
											System.Console.WriteLine(" Caching image for module " + i);
			
										int W = GetModuleWidth(i);
										int H = GetModuleHeight(i);
										int len = W * H;
										if (W > 0 && H > 0)
										{
											int[] img_data;
											// RAW sprites already hold their pixels in
											// _module_image_intAAA from LoadData_useRAW. In
											// RGB-array mode SetCache leaves them as they are.
											if (RalvaTorConfig.sprite_allowRAWSprites && ((_bs_flags & 0x08) != 0))
											{
												img_data = _module_image_intAAA[pal][i];
											}
											else if (RalvaTorConfig.sprite_useResize && s_resizeOn)
											{
												// The resized pixels come with scaled sizes, so W, H
												// and len are replaced before SetCache sees them.
												img_data = DecodeImageAndResize(i);
												W = scaleX(GetModuleWidth(i));
												H = scaleY(GetModuleHeight(i));
												len = W * H;
											}
											else
											{
												img_data = DecodeImage_int(i);
											}
											
											if (img_data != null)
											{
												// When cache effects are supported and set, the
												// effect setter takes the place of SetCache.
												if (!s_BCI_supportsCacheEffects || s_BCI_effects == null)
												{
													SetCache(img_data, W, H, pal, i);
												}
												else
												{
													BCI_SetCacheWithEffect(img_data, W, H, pal, i);
												}
												if (RalvaTorConfig.sprite_debugUsedMemory)	{ _images_count++; _images_size += (len); }
												img_data = null;
											}
										}
									}
								}
							}
	
							if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
							{
								System.GC.Collect();
							}
							
							_crt_pal = _old_pal;
						}
					}
				}
				
				// Single-image cache: for each palette, that palette's bytes are written into the
				// PNG buffers and an image is made from the whole sheet.
				if (RalvaTorConfig.sprite_useSingleImageForAllModules)
				{
					if (!RalvaTorConfig.sprite_useBSpriteFlags || ((_bs_flags & BS_SINGLE_IMAGE) != 0))
					{
						try
						{
							if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY) != 0)))
							{
								if (_module_image_intAAA[pal] == null)
								{
									// In RGB-array mode one int array holds the whole sheet for
									// this palette.
									_module_image_intAAA[pal] = new int[1][];
								}
							}
							else
							{
								if (_module_image_imageAA[pal] == null)
								{
									if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
									{
										// In image mode there is one entry per embedded image, or
										// a single entry.
										_module_image_imageAA[pal] = new Image[_number_image];
									}
									else
									{
										_module_image_imageAA[pal] = new Image[1];
									}
								}
							}
							
							byte[] data = GetModuleData(0);
							
							if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
							{
								for (int x = 0; x < _number_image; x++)
								{
									int pal_data_len = _colors_array[x] * 3 + 4; // RAW RGB data (without alpha) from PNG
									int pal16_data_len = _colors_array[x] + 4;
									
									// Per image x, the slot for palette pal is read from that
									// image's own palette table, using that image's colour count.
									// For example, with 16 colours and pal=2 it starts at 2*72 =
									// 144.
									System.Array.Copy(_pal_data_array[x], pal * (pal_data_len + pal16_data_len), _modules_data_array[x], (41/*offset until palette data*/), pal_data_len);
									System.Array.Copy(_pal_data_array[x], pal * (pal_data_len + pal16_data_len) + pal_data_len, _modules_data_array[x], (41/*offset until palette data*/ + pal_data_len + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/), pal16_data_len);
								}
							}
							else if ((_bs_flags & 0x08) == 0)
							{
								int pal_data_len = _colors * 3 + 4; // RAW RGB data (without alpha) from PNG
								int pal16_data_len = _colors + 4;
								
								// Single PNG with bit 0x08 clear: the same patch into data, using
								// _colors. When 0x08 is set nothing is patched.
								System.Array.Copy(_pal_data, pal * (pal_data_len + pal16_data_len), data, (41/*offset until palette data*/), pal_data_len);
								System.Array.Copy(_pal_data, pal * (pal_data_len + pal16_data_len) + pal_data_len, data, (41/*offset until palette data*/ + pal_data_len + 8/*unknow chunk between RGB pal data and alpha 16 data according to http://en.wikipedia.org/wiki/Portable_Network_Graphics*/), pal16_data_len);
							}
							
							if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY) != 0)))
							{
								// Each byte of data becomes one int in the cache, so the array
								// holds bytes and not pixels.
								_module_image_intAAA[pal][0] = new int[data.Length];
								System.Array.Copy(data, 0, _module_image_intAAA[pal][0], 0, data.Length);
								if (RalvaTorConfig.sprite_debugUsedMemory)	{ _images_count++; _images_size += (data.Length); }
							}
							else
							{
								if (((_bs_flags & BS_MULTIPLE_IMAGES) != 0))
								{
									for (int x = 0; x < _number_image; x++)
									{
										// Each image is decoded from its own patched buffer, over
										// its full length.
										_module_image_imageAA[pal][x] = RalvaTor.CreateImage(_modules_data_array[x], 0, _modules_data_array[x].Length);
									}
								}
								else if (((_bs_flags & 0x08) == 0))
								{
									_module_image_imageAA[pal][0] = RalvaTor.CreateImage(_modules_data, 0, data.Length);
								}
								else
								{
									// With bit 0x08 set, the image is built from _modules_data
									// together with _imageW, _imageH and _surfaceFormat, which
									// LoadData_useRAW filled from row-padded raw pixels.
									_module_image_imageAA[pal][0] = RalvaTor.CreateImage(_modules_data, 0, data.Length, _imageW, _imageH, _surfaceFormat);
								}
								// The debug size counts only image 0, even when several images
								// were created.
								if (RalvaTorConfig.sprite_debugUsedMemory)	{ _images_count++; _images_size += (_module_image_imageAA[pal][0].getWidth() * _module_image_imageAA[pal][0].getHeight()); }
							}
						}
						catch (System.Exception e)
						{
							// Any exception is logged and swallowed. Entries set before it stay in
							// place and the rest stay null.
							RalvaTor.Dbg("exception " + e);
						}
					}
				}
				
				if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
				{
					System.GC.Collect();	
				}
			}
		}
		
		
		/// <summary>
		/// Stores one decoded module of W*H ARGB pixels for palID and modID. In RGB-array mode it
		/// copies into an int array that is reused when the length already matches. Otherwise it
		/// creates an image, with alpha only if some pixel's alpha byte is not 0xFF. For example,
		/// 0x80FF0000 sets hasAlpha.
		/// </summary>
		public void SetCache(int[] img_data, int W, int H, int palID, int modID)
		{
			int len = W * H;
			
			if (RalvaTorConfig.sprite_useCacheRGBArrays || (RalvaTorConfig.sprite_useManualCacheRGBArrays && ((_flags & FLAG_USE_RGB_ARRAY) != 0)))
			{
				// RAW sprites are skipped here, since their arrays already hold the pixels loaded
				// by LoadData_useRAW.
				if (RalvaTorConfig.sprite_allowRAWSprites == false || (_bs_flags & 0x08) == 0)
				{
					if (_module_image_intAAA[palID][modID] == null || _module_image_intAAA[palID][modID].Length != len)
					{
						_module_image_intAAA[palID][modID] = new int[len];
					}
					System.Array.Copy(img_data, 0, _module_image_intAAA[palID][modID], 0, len);
				}
			}
			else
			{
				bool hasAlpha = false;
				for (int i = 0; i < len; i++)
				{
					if ((img_data[i] & 0xFF000000) != 0xFF000000)
					{
						hasAlpha = true;
						break;
					}
				}
				
				_module_image_imageAA[palID][modID] = RalvaTor.CreateRGBImage(img_data, W, H, hasAlpha);
			}
		}

		/// <summary>
		/// 16-bit version: only the manual RGB-array mode with FLAG_USE_RGB_ARRAY set stores
		/// anything. It copies W*H shorts into _modules_image_shortAAA and reallocates when the
		/// length differs. Other modes only log a message.
		/// </summary>
		public void SetCache(short[] img_data, int W, int H, int palID, int modID)
		{
			RalvaTor.Assert(RalvaTorConfig.sprite_useNokiaUI, "SetCache: using short[] to set cache without NokiaUI. Why do this?");
			
			int len = W * H;
			
			if (!RalvaTorConfig.sprite_useManualCacheRGBArrays || ((_flags & FLAG_USE_RGB_ARRAY) == 0))
			{
				for (int i = 0; i < len; i++)
				{
					if ((img_data[i] & 0xF000) != 0xF000)
					{
						break;
					}
				}
				
				// can't support cached 16-bit non-optimized images without NokiaUI library
				System.Console.WriteLine("Trying to cache IMAGE from short[] without Nokia UI!!");
			}
			else
			{
				if (_modules_image_shortAAA[palID][modID] == null || _modules_image_shortAAA[palID][modID].Length != len)
				{
					_modules_image_shortAAA[palID][modID] = null;
					_modules_image_shortAAA[palID][modID] = new short[len];
				}
				System.Array.Copy(img_data, 0, _modules_image_shortAAA[palID][modID], 0, len);
			}
		}
		
		/// <summary>
		/// Builds every frame with module mapping modMap applied, using end -1 for all frames.
		/// </summary>
		private void BuildModuleMappedCacheImages(int palette, int modMap)
		{
			BuildFrameCacheImages(palette, 0, -1, modMap);
		}

		private void BuildFrameCacheImages(int palette, int frame)
		{
			BuildFrameCacheImages(palette, frame, -1);
		}

		/// <summary>
		/// Builds the images that frame needs. Module indices go through module mapping when modMap
		/// is 0 or more, and the palette comes from the frame module when FM palettes are on. A
		/// frame module carrying flag 0x10 under sprite_useHyperFM is treated as a frame and built
		/// recursively.
		/// </summary>
		private void BuildFrameCacheImages(int palette, int frame, int modMap)
		{
			bool gcEnabled = s_gcEnabled;
			// Collects once, then turns s_gcEnabled off so that nested BuildCacheImages calls skip
			// their own collections. The saved value is restored at the end. When called from the
			// range version, the inner call restores false and the outer call restores the
			// original true.
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
			{
				System.GC.Collect();
				s_gcEnabled = false;
			}
			
			// get frame modules
			int modules = GetFModules(frame);
			for (int i = 0; i < modules; i++)
			{
				int module = GetFrameModule(frame, i);
				int moduleFlags = GetFrameModuleFlags(frame, i);
				if (RalvaTorConfig.sprite_useHyperFM && ((moduleFlags & 0x10) != 0))
				{
					BuildFrameCacheImages(palette, module, modMap);
				}
				else
				{
					if (RalvaTorConfig.sprite_useModuleMapping && (modMap >= 0))
					{
						RalvaTor.Assert(_map != null, "BuildFrameCacheImages: Module Mappings are null!");
						RalvaTor.Assert(modMap < RalvaTorConfig.MAX_MODULE_MAPPINGS, "BuildFrameCacheImages: Module Mapping " + modMap + " is out of range!");
						RalvaTor.Assert(_map[modMap] != null, "BuildFrameCacheImages: Module Mapping for " + modMap + " is null!");
						
						// map module
						module = _map[modMap][module];
					}
					if (modMap >= 0)
						RalvaTor.Assert(RalvaTorConfig.sprite_useModuleMapping, "BuildFrameCacheImages: Module Mapping parameter is set but module mapping is not enabled!");
					
					int modulePalette = palette;
					if (RalvaTorConfig.sprite_useFMPalette)
					{
						if (!RalvaTorConfig.sprite_useBSpriteFlags || ((_bs_flags & BS_FM_PALETTE) != 0))
						{
							modulePalette = GetFrameModulePalette(frame, i);
						}
					}
					
					// Only missing images are built, one module at a time with m1 = m2 = module
					// and no palette sharing.
					if (GetModuleImage(module, modulePalette) == null)
					{
						BuildCacheImages(modulePalette, module, module, -1);
					}
				}
			}
			
			// When sprite_useDeactivateSystemGc is set, s_gcEnabled was never changed, so there is
			// nothing to restore.
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc)
			{
				s_gcEnabled = gcEnabled;
				if (s_gcEnabled)
				{
					System.GC.Collect();
				}
			}
		}
		
		/// <summary>
		/// Builds frames start to end - 1, and end == -1 means through the last frame from
		/// GetFrames. For example, start 2 and end 5 build frames 2, 3 and 4.
		/// </summary>
		private void BuildFrameCacheImages(int palette, int start, int end, int modMap)
		{
			if (end == -1)
				end = GetFrames();
			
			bool gcEnabled = s_gcEnabled;
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled)
			{
				System.GC.Collect();
				s_gcEnabled = false;
			}
			
			for (int i = start; i < end; i++)
			{
		        BuildFrameCacheImages(palette, i, modMap);
			}
			
			if (!RalvaTorConfig.sprite_useDeactivateSystemGc)
			{
				s_gcEnabled = gcEnabled;
				if (s_gcEnabled)
				{
					System.GC.Collect();
				}
			}
		}
		
		/// <summary>
		/// Builds the animation's frames with no module mapping, by passing modMap -1.
		/// </summary>
		private void BuildAnimCacheImages(int palette, int anim)
		{
			BuildAnimCacheImages(palette, anim, -1);
		}
	}
}
