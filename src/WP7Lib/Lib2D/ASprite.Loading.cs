/*
 * Parses a little-endian binary sprite blob into parallel arrays for modules, frame-modules,
 * frames, animation frames and animations, then loads the image data. Load reads a 16-bit version
 * and a 32-bit flag word, then calls the five section readers in a fixed order. Each reader takes
 * the current offset and returns the offset just past what it consumed, so the next section starts
 * at the right byte only if the previous one read its full extent. The shared _bs_flags word, set
 * before any reader runs, works with RalvaTorConfig switches to decide which arrays exist and
 * whether each field is one or two bytes wide.
 */
using System;
using WP7Lib.Drawing;
using WP7Lib.Util;

namespace WP7Lib.Lib2D {
	public partial class ASprite {
		//-------- Load data

		private int LoadModules(int offset, byte[] file) {
			// Read low byte first: bytes 0x2C 0x01 give 300. The short cast makes counts above
			// 32767 negative, and the > 0 test then skips allocation and the per-module loop.
			_nModules = (short)((file[offset++] & 0xFF) + ((file[offset++] & 0xFF) << 8));
			if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("nModules = "+_nModules);
			if(_nModules > 0) {
				// The same test is repeated per module when coordinates are read, so the arrays
				// allocated here and the ones written always match. If neither branch applies, no
				// coordinate arrays exist and no coordinate bytes are consumed.
				if(RalvaTorConfig.sprite_useModuleXYShort && (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_XY_SHORT) != 0)) {
					_modules_x_short = new short[_nModules];
					_modules_y_short = new short[_nModules];
				}
				else if(RalvaTorConfig.sprite_useModuleXY && (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 0x02) != 0)) {
					_modules_x_byte = new byte[_nModules];
					_modules_y_byte = new byte[_nModules];
				}
				if(RalvaTorConfig.sprite_useModuleWHShort) {
					_modules_w_short = new short[_nModules];
					_modules_h_short = new short[_nModules];
				} else {
					_modules_w_byte = new byte[_nModules];
					_modules_h_byte = new byte[_nModules];
				}
				// Extra data is gathered per module in a jagged temporary, because its total size
				// is known only after every module is read. It is flattened into two arrays after
				// the loop.
				int extraInfoSize = 0;
				int extraInfoModules = 0;
				short[][] moduleExtraInfo = null;
				if(RalvaTorConfig.sprite_useMultipleModuleTypes) {
					_module_types = new byte[_nModules];
					if(RalvaTorConfig.sprite_useModuleColorAsByte) {
						_module_colors_byte = new byte[_nModules];
					} else {
						_module_colors_int = new int[_nModules];
					}
					// _module_img exists only when flag bit 0x04 is set, and then each type-0x00
					// module carries one extra byte right after its type byte.
					if((_bs_flags & 0x04) != 0) _module_img = new byte[_nModules];
				}
				bool hasModuleColor = false;
				bool hasModuleXY = false;
				bool hasModuleWH = false;
				bool isMarkerC = false;
				bool isMarkerT = false;
				bool isMarkerA = false;
				bool isMarkerZMod = false;
				for(int i = 0;i < _nModules;i++) {
					// The marker flags are cleared for every module because only some type
					// branches set them, and a stale true would make the next module read trailing
					// bytes it does not have.
					isMarkerT = false;
					isMarkerC = false;
					isMarkerA = false;
					isMarkerZMod = false;
					// Each record starts with a type byte that maps to a stored type: 0x00→0,
					// 0xff→1, 0xfe→2, 0xfc→3, 0xfb→4, 0xfd→5, 0xfa→6, 0xf9→7, 0xf8→8, 0xf7→9. The
					// branch also decides which fields follow: color, then optional extra data for
					// type 9, then XY, then WH, then trailing extra data for types 3/4 and 6/7.
					if(RalvaTorConfig.sprite_useMultipleModuleTypes) {
						if((file[offset]&0xff) == 0x00) {
							offset++;
							_module_types[i] = 0;
							hasModuleColor = false;
							hasModuleXY = true;
							hasModuleWH = true;
							if((_bs_flags & 0x04) != 0) _module_img[i] = file[offset++];
						} else if((file[offset]&0xff) == 0xff) {
							offset++;
							_module_types[i] = 1;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = true;
						} else if((file[offset]&0xff) == 0xfe) {
							offset++;
							_module_types[i] = 2;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = true;
						} else if((file[offset]&0xff) == 0xfd) {
							offset++;
							_module_types[i] = 5;
							hasModuleColor = false;
							hasModuleXY = false;
							hasModuleWH = true;
						} else if((file[offset]&0xff) == 0xfc) {
							offset++;
							_module_types[i] = 3;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = true;
							isMarkerT = true;
						} else if((file[offset]&0xff) == 0xfb) {
							offset++;
							_module_types[i] = 4;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = true;
							isMarkerT = true;
						} else if((file[offset]&0xff) == 0xfa) {
							offset++;
							_module_types[i] = 6;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = false;
							isMarkerA = true;
						} else if((file[offset]&0xff) == 0xf9) {
							offset++;
							_module_types[i] = 7;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = false;
							isMarkerA = true;
						} else if((file[offset]&0xff) == 0xf8) {
							offset++;
							_module_types[i] = 8;
							hasModuleColor = true;
							hasModuleXY = false;
							hasModuleWH = true;
							isMarkerA = false;
						} else if((file[offset]&0xff) == 0xf7) {
							offset++;
							_module_types[i] = 9;
							hasModuleColor = true;
							isMarkerZMod = true;
							hasModuleXY = false;
							hasModuleWH = true;
							isMarkerA = false;
						} else {
							RalvaTor.Assert(false, "Invalid module type : "+(file[offset]&0xFF)+"   module #"+i);
						}
					} else {
						// Without multiple module types, only 0x00 is accepted. 0xfd is accepted
						// only when marker conversion is on; it is then read like an image module,
						// and its size is zeroed after reading.
						if((file[offset]&0xff) == 0x00) {
							offset++;
							hasModuleColor = false;
							hasModuleXY = true;
							hasModuleWH = true;
						} else if(RalvaTorConfig.sprite_convertMarkersToImageTypes && (file[offset]&0xff) == 0xfd) {
							offset++;
							hasModuleColor = false;
							hasModuleXY = true;
							hasModuleWH = true;
							isMarkerC = true;
							System.Console.WriteLine("Warning: Converting from MD_MARKER to MD_IMAGE!!");
						} else {
							RalvaTor.Assert(false, "Invalid module type : "+(file[offset]&0xFF)+"   module #"+i);
						}
					}
					if(RalvaTorConfig.sprite_useMultipleModuleTypes) {
						// A color always takes four bytes in the file. Byte mode keeps only the
						// first byte and skips the other three, so the offset advances by 4 in
						// both modes.
						if(hasModuleColor) {
							if(RalvaTorConfig.sprite_useModuleColorAsByte) {
								_module_colors_byte[i] = file[offset++];
								offset += 3;
							} else {
								// Example: bytes 0x11 0x22 0x33 0x44 give 0x44332211.
								_module_colors_int[i] = (file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8) + ((file[offset++] & 0xff) << 16) + ((file[offset++] & 0xff) << 24);
							}
						}
						// Type 9 reads a 32-bit value split into low and high 16-bit halves, plus
						// one more byte, giving three shorts. Example: 0x00020001 and 0x07 give
						// {1, 2, 7}. These five bytes come after the color and before the width
						// and height.
						if(isMarkerZMod) {
							if(moduleExtraInfo == null) moduleExtraInfo = new short[_nModules][];
							short[] extraInfo = new short[3];
							int start = (file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8) + ((file[offset++] & 0xff) << 16) + ((file[offset++] & 0xff) << 24);
							extraInfo[0] = (short)(start & 0xFFFF);
							extraInfo[1] = (short)((start >> 16) & 0xFFFF);
							extraInfo[2] = file[offset++];
							moduleExtraInfo[i] = extraInfo;
							extraInfoModules++;
							extraInfoSize += 3;
						}
					}
					if(hasModuleXY) {
						// Short coordinates are signed 16-bit, so bytes 0xFF 0xFF give -1. Byte
						// coordinates are stored raw.
						if(RalvaTorConfig.sprite_useModuleXYShort && (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags&BS_MODULES_XY_SHORT) != 0)) {
							_modules_x_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							_modules_y_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
						} else if(RalvaTorConfig.sprite_useModuleXY && (!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 0x02) != 0)) {
							_modules_x_byte[i] = file[offset++];
							_modules_y_byte[i] = file[offset++];
						}
					}
					if(hasModuleWH) {
						if(RalvaTorConfig.sprite_useModuleWHShort) {
							// When BSprite flags are in use and the short-WH bit is clear, sizes
							// are single unsigned bytes widened into the short arrays, so 0xC8
							// gives 200.
							if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_WH_SHORT) != 0) {
								_modules_w_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
								_modules_h_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							} else {
								_modules_w_short[i] = (short)(file[offset++] & 0xff);
								_modules_h_short[i] = (short)(file[offset++] & 0xff);
							}
						} else {
							_modules_w_byte[i] = file[offset++];
							_modules_h_byte[i] = file[offset++];
						}
						// isMarkerC is set only in the single-type path. The width and height
						// bytes are still consumed above to keep the offset aligned, then
						// overwritten with zero.
						if(RalvaTorConfig.sprite_convertMarkersToImageTypes && !RalvaTorConfig.sprite_useMultipleModuleTypes) {
							if(isMarkerC) {
								if(RalvaTorConfig.sprite_useModuleWHShort) {
									_modules_w_short[i] = 0;
									_modules_h_short[i] = 0;
								} else {
									_modules_w_byte[i] = 0;
									_modules_h_byte[i] = 0;
								}
							}
						}
					}

					if(RalvaTorConfig.sprite_useMultipleModuleTypes) {
						// Types 3/4 carry two 16-bit values after their width and height. Types
						// 6/7, which have no WH, carry four.
						if(isMarkerT) {
							if(moduleExtraInfo == null) moduleExtraInfo = new short[_nModules][];
							short[] extraInfo = new short[2];
							extraInfo[0] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							extraInfo[1] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							moduleExtraInfo[i] = extraInfo;
							extraInfoModules++;
							extraInfoSize += 2;
						}
						if(isMarkerA) {
							if(moduleExtraInfo == null) moduleExtraInfo = new short[_nModules][];
							short[] extraInfo = new short[4];
							extraInfo[0] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							extraInfo[1] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							extraInfo[2] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							extraInfo[3] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							moduleExtraInfo[i] = extraInfo;
							extraInfoModules++;
							extraInfoSize += 4;
						}
					}
				}
				// Flattening: _modules_extra_pointer holds (module index, start in
				// _modules_extra_info) pairs, one pair per module with extra data. Example: module
				// 2 of type 3 and module 5 of type 6 give pointers {2,0,5,2} and an info array of
				// length 6.
				if(RalvaTorConfig.sprite_useMultipleModuleTypes) {
					if(extraInfoModules > 0) {
						_modules_extra_info = new short[extraInfoSize];
						_modules_extra_pointer = new short[extraInfoModules<<1];
						int count = 0;
						short st_index = 0;
						for(short i=0;i<_nModules;++i) {
							int infoLength = 0;
							// These per-type lengths must match what the reading loop stored for
							// each type. A mismatch would index past a module's short[] or
							// misplace later entries.
							if(_module_types[i] == 3 || _module_types[i] == 4) {
								infoLength = 2;
							} else if(_module_types[i] == 6 || _module_types[i] == 7) {
								infoLength = 4;
							} else if(_module_types[i] == 9) {
								infoLength = 3;
							}
							if(infoLength > 0) {
								_modules_extra_pointer[count<<1] = i;
								_modules_extra_pointer[(count<<1)+1] = st_index;
								for(int j=0;j<infoLength;j++) {
									_modules_extra_info[st_index] = moduleExtraInfo[i][j];
									st_index++;
								}
								// Each module's slot is cleared once it has been copied, and the
								// whole temporary is dropped below, so only the flat arrays
								// survive loading.
								moduleExtraInfo[i] = null;
								count++;
							}
						}
					}
					moduleExtraInfo = null;
				}
			}
			// Module usage is one raw byte per module, copied as a block straight after the module
			// records.
			if(RalvaTorConfig.sprite_useModuleUsageFromSprite) {
				if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("Module Usage: offset = "+offset+" _nModules = "+_nModules);
				if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULES_USAGE) != 0) {
					_modules_usage = new byte[_nModules];
					Array.Copy(file, offset, _modules_usage, 0, _nModules);
					offset += _nModules;
				}
			}
			return offset;
		}

		private int LoadFModules(int offset, byte[] file) {
			// Same 16-bit count rule as modules: values above 32767 turn negative and skip the
			// section.
			int nFModules = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
			if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("nFModules = "+nFModules);
			if(nFModules > 0) {
				// In single-array mode, each frame-module is four raw bytes copied as a block,
				// with no per-field decoding here.
				if(RalvaTorConfig.sprite_useSingleArrayForFMAF) {
					_fmodules = new byte[nFModules << 2];
					Array.Copy(file, offset, _fmodules, 0, _fmodules.Length);
					offset += _fmodules.Length;
				} else {
					// Allocation and the per-record read test agree in every case. With force on
					// and the flag clear, each index is one byte widened into the short array.
					// With force off, allow on and the flag clear, the byte array is used.
					if(RalvaTorConfig.sprite_forceShortIndexForFModules || (RalvaTorConfig.sprite_allowShortIndexForFModules && (_bs_flags & BS_FM_INDEX_SHORT) != 0)) {
						_fmodules_id_short = new short[nFModules];
					} else {
						_fmodules_id_byte = new byte[nFModules];
					}
					if(RalvaTorConfig.sprite_useFMOffShort) {
						_fmodules_ox_short = new short[nFModules];
						_fmodules_oy_short = new short[nFModules];
					} else {
						_fmodules_ox_byte = new byte[nFModules];
						_fmodules_oy_byte = new byte[nFModules];
					}
					_fmodules_flags = new byte[nFModules];
					if(RalvaTorConfig.sprite_useFMPalette) {
						if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_FM_PALETTE) != 0) _fmodules_pal = new byte[nFModules];
					}
					for(int i = 0;i < nFModules;i++) {
						if((RalvaTorConfig.sprite_forceShortIndexForFModules || RalvaTorConfig.sprite_allowShortIndexForFModules) && (_bs_flags & BS_FM_INDEX_SHORT) != 0) {
							_fmodules_id_short[i] = (short)((file[offset++]&0xff) + ((file[offset++]&0xff) << 8));
						} else if(RalvaTorConfig.sprite_forceShortIndexForFModules) {
							_fmodules_id_short[i] = (short)(file[offset++]&0xff);
						} else {
							_fmodules_id_byte[i] = file[offset++];
						}

						if(RalvaTorConfig.sprite_useFMOffShort) {
							// With flags in use and the short-offset bit clear, offsets are signed
							// bytes, so 0xFE gives -2. Otherwise each offset is a signed 16-bit
							// value.
							if(RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_FM_OFF_SHORT) == 0) {
								_fmodules_ox_short[i] = (sbyte)file[offset++];
								_fmodules_oy_short[i] = (sbyte)file[offset++];
							} else {
								_fmodules_ox_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
								_fmodules_oy_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							}
						} else {
							_fmodules_ox_byte[i] = file[offset++];
							_fmodules_oy_byte[i] = file[offset++];
						}
						// This uses the same condition as the allocation above, so a palette byte
						// is read only when _fmodules_pal exists.
						if(RalvaTorConfig.sprite_useFMPalette) {
							if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_FM_PALETTE) != 0) _fmodules_pal[i] = file[offset++];
						}
						// Record order is: index, x offset, y offset, optional palette byte, flags
						// byte.
						_fmodules_flags[i] = file[offset++];
					}
				}
			}
			return offset;
		}

		private int LoadFrames(int offset, byte[] file) {
			int nFrames;
			// The optional frame-rect block comes before the frame count. It holds four values per
			// rect, each one byte or two depending on BS_FM_OFF_SHORT. Its length comes from its
			// own count.
			if(RalvaTorConfig.sprite_useFrameRects && (_bs_flags & BS_FRAME_RECTS) != 0) {
				nFrames = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
				if((_bs_flags & BS_FM_OFF_SHORT) == 0) {
					_frames_rects = new byte[nFrames << 2];
					Array.Copy(file, offset, _frames_rects, 0, nFrames << 2);
					offset += (nFrames << 2);
				} else {
					_frames_rects_short = new short[nFrames << 2];
					offset = readArray2Short(file, offset, _frames_rects_short, 0, nFrames << 2, false, false);
				}
			}
			// A second count, for the frames themselves. The debug print subtracts 2 to show where
			// this count began.
			int nFrames2 = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
			if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("nFrames = "+nFrames2+"    @ offset "+(offset-2));
			if(nFrames2 > 0) {
				if(RalvaTorConfig.sprite_forceShortNumOfFModules || (RalvaTorConfig.sprite_allowShortNumOfFModules && (_bs_flags & BS_NFM_SHORT) != 0)) {
					_frames_nfm_short = new short[nFrames2];
				} else {
					_frames_nfm_byte = new byte[nFrames2];
				}
				_frames_fm_start = new short[nFrames2];
				short fmStart = 0;
				// This array has one more entry than there are frames, so frame i's rects span
				// start[i] to start[i+1]. Per-frame rect counts 2, 0, 3 give starts 0, 2, 2, 5.
				if(RalvaTorConfig.sprite_useFrameRects && (_bs_flags & BS_FRAME_RECTS) != 0) _frames_rects_start = new short[nFrames2+1];
				short frectsStart = 0;
				for(int i = 0;i < nFrames2;i++) {
					if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("    "+i+"    @ offset "+offset);
					if((RalvaTorConfig.sprite_forceShortNumOfFModules || RalvaTorConfig.sprite_allowShortNumOfFModules) && (_bs_flags & BS_NFM_SHORT) != 0) {
						_frames_nfm_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
					} else if(RalvaTorConfig.sprite_forceShortNumOfFModules) {
						_frames_nfm_short[i] = (short)(file[offset++] & 0xff);
					} else {
						_frames_nfm_byte[i] = file[offset++];
					}
					// With no stored start, the start is a running total of frame-module counts.
					// GetFModules(i) is called only after frame i's count is stored. Counts 3, 1,
					// 4 give starts 0, 3, 4. The total is a short, so sums beyond 32767 wrap to
					// negative.
					if (RalvaTorConfig.sprite_alwaysBsNoFmStart) {
						_frames_fm_start[i] = fmStart;
						fmStart += (short)GetFModules(i);
					} else {
						_frames_fm_start[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
					}
					if(RalvaTorConfig.sprite_useFrameRects && (_bs_flags & BS_FRAME_RECTS) != 0 && (_bs_flags & BS_FRAME_RECTS) != 0) {
						_frames_rects_start[i] = frectsStart;
						frectsStart += file[offset++];
					}
				}
				if(RalvaTorConfig.sprite_useFrameRects && (_bs_flags & BS_FRAME_RECTS) != 0) {
					_frames_rects_start[_frames_rects_start.Length-1] = frectsStart;
				}
				// Bounding rects take four values per frame. When they are not kept, they are
				// skipped: 10 frames skip 40 bytes, or 80 when values are 16-bit.
				if(!RalvaTorConfig.sprite_alwaysBsSkipFrameRc && (_bs_flags & BS_SKIP_FRAME_RC) == 0) {
					if(RalvaTorConfig.sprite_usePrecomputedFrameRect) {
						int len = nFrames2 << 2;
						if((_bs_flags & BS_FM_OFF_SHORT) == 0) {
							_frames_rc = new byte[len];
							for(int i = 0;i < len;i++) {
								_frames_rc[i] = file[offset++];
							}
						} else {
							_frames_rc_short = new short[len];
							for(int i = 0;i < len;i++) {
								_frames_rc_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							}
						}
					} else {
						if((_bs_flags & BS_FM_OFF_SHORT) == 0) {
							offset += (nFrames2 << 2);
						} else {
							offset += (nFrames2 << 3);
						}
					}
				}
				// Collision rects use the same four-values-per-frame layout and width rule, and
				// come after the bounding rects.
				if(RalvaTorConfig.sprite_useFrameCollRC) {
					if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_FRAME_COLL_RC) != 0) {
						int len = nFrames2 << 2;
						if((_bs_flags & BS_FM_OFF_SHORT) == 0) {
							_frames_col = new byte[len];
							for(int i = 0;i < len;i++) {
								_frames_col[i] = file[offset++];
							}
						} else {
							_frames_col_short = new short[len];
							for(int i = 0;i < len;i++) {
								_frames_col_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							}
						}
					}
				}
			}
			return offset;
		}

		private int LoadAFrames(int offset, byte[] file) {
			int nAFrames = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
			if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("nAFrames = "+nAFrames);
			if(nAFrames > 0) {
				// In single-array mode, each animation frame is five raw bytes copied as a block.
				if(RalvaTorConfig.sprite_useSingleArrayForFMAF) {
					_aframes = new byte[nAFrames * 5];
					Array.Copy(file, offset, _aframes, 0, _aframes.Length);
					offset += _aframes.Length;
				} else {
					if(RalvaTorConfig.sprite_forceShortIndexForAFrames || (RalvaTorConfig.sprite_allowShortIndexForAFrames && (_bs_flags & BS_AF_INDEX_SHORT) != 0)) {
						_aframes_frame_short = new short[nAFrames];
					} else {
						_aframes_frame_byte = new byte[nAFrames];
					}
					_aframes_time = new byte[nAFrames];
					if(RalvaTorConfig.sprite_useAfOffShort) {
						_aframes_ox_short = new short[nAFrames];
						_aframes_oy_short = new short[nAFrames];
					} else {
						_aframes_ox_byte = new byte[nAFrames];
						_aframes_oy_byte = new byte[nAFrames];
					}
					_aframes_flags = new byte[nAFrames];
					// Record order is: frame index, time byte, x offset, y offset, flags byte. The
					// index and offset width rules match those for frame-modules.
					for(int i = 0;i < nAFrames;i++) {
						if((RalvaTorConfig.sprite_forceShortIndexForAFrames || RalvaTorConfig.sprite_allowShortIndexForAFrames) && (_bs_flags & BS_AF_INDEX_SHORT) != 0) {
							_aframes_frame_short[i] = (short)((file[offset++]&0xff) + ((file[offset++]&0xff) << 8));
						} else if(RalvaTorConfig.sprite_forceShortIndexForAFrames) {
							_aframes_frame_short[i] = (short)(file[offset++]&0xff);
						} else {
							_aframes_frame_byte[i] = file[offset++];
						}
						_aframes_time[i] = file[offset++];
						if(RalvaTorConfig.sprite_useAfOffShort) {
							if(RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_AF_OFF_SHORT) == 0) {
								_aframes_ox_short[i] = (sbyte)file[offset++];
								_aframes_oy_short[i] = (sbyte)file[offset++];
							} else {
								_aframes_ox_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
								_aframes_oy_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
							}
						} else {
							_aframes_ox_byte[i] = file[offset++];
							_aframes_oy_byte[i] = file[offset++];
						}
						_aframes_flags[i] = file[offset++];
					}
				}
			}
			return offset;
		}

		private int LoadAnims(int offset, byte[] file) {
			int nAnims = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
			if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("nAnims = "+nAnims);
			if(nAnims > 0) {
				// && binds tighter than ||, so this reads force || (allow && flag), the same rule
				// used for frame-module indices.
				if(RalvaTorConfig.sprite_forceShortNumOfAFrames || RalvaTorConfig.sprite_allowShortNumOfAFrames && (_bs_flags & BS_NAF_SHORT) != 0) {
					_anims_naf_short = new short[nAnims];
				} else {
					_anims_naf_byte = new byte[nAnims];
				}
				_anims_af_start = new short[nAnims];
				short afStart = 0;
				for(int i = 0;i < nAnims;i++) {
					if((RalvaTorConfig.sprite_forceShortNumOfAFrames || RalvaTorConfig.sprite_allowShortNumOfAFrames) && (_bs_flags & BS_NAF_SHORT) != 0) {
						_anims_naf_short[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
					} else if(RalvaTorConfig.sprite_forceShortNumOfAFrames) {
						_anims_naf_short[i] = (short)(file[offset++]&0xff);
					} else {
						_anims_naf_byte[i] = file[offset++];
					}
					// The running total works as for frames: the start of animation i is the sum
					// of earlier animation-frame counts, read through GetAFrames(i) after the
					// count is stored.
					if(RalvaTorConfig.sprite_alwaysBsNoAfStart) {
						_anims_af_start[i] = afStart;
						afStart += (short)GetAFrames(i);
					} else {
						_anims_af_start[i] = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
					}
				}
			}
			return offset;
		}

		/// <summary>Load the ASprite data.</summary>
		public void Load(byte[] file, int offset, int pal_flags, int tr_flags, Image sprImage) {
			try {
				// A null buffer is reported through Assert, and the method returns with nothing
				// loaded.
				if(file == null) {
					RalvaTor.Assert(false, "Cant load sprite, file[] is null");
					return;
				}
				if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("ASprite.Load("+file.Length+" bytes, "+offset+")..."+this);
				if(!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled) System.GC.Collect();
				short bs_version = (short)((file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8));
				if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("  bs_version = "+"0x"+Integer.toHexString(bs_version));
				// Only this one version value is accepted. A mismatch is reported through Assert,
				// and parsing continues below.
				RalvaTor.Assert(bs_version == 0x05df, "ASprite::Load::Invalid BSprite version !  RalvaTor supports only (0x"+Integer.toHexString(0x05df)+")    this sprite version (0x"+Integer.toHexString(bs_version)+")");
				// The 32-bit flags are read before any section because every reader consults
				// _bs_flags for field widths and optional blocks.
				_bs_flags = (file[offset++] & 0xff) + ((file[offset++] & 0xff) << 8) + ((file[offset++] & 0xff) << 16) + ((file[offset++] & 0xff) << 24);
				if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("  bs_flags = "+"0x"+Integer.toHexString(_bs_flags));
				AssertFlags(_bs_flags);
				// Both paths call the sections in the same order, since each needs the offset
				// returned by the one before.
				if(RalvaTorConfig.sprite_useNonInterlaced) {
					offset = LoadModules_NI(offset, file);
					offset = LoadFModules_NI(offset, file);
					offset = LoadFrames_NI(offset, file);
					offset = LoadAFrames_NI(offset, file);
					offset = LoadAnims_NI(offset, file);
				} else {
					offset = LoadModules(offset, file);
					offset = LoadFModules(offset, file);
					offset = LoadFrames(offset, file);
					offset = LoadAFrames(offset, file);
					offset = LoadAnims(offset, file);
				}
				// With no modules, the method returns before any image data is read. This return
				// also skips the call after the try block.
				if(_nModules <= 0) {
					if(RalvaTorConfig.sprite_debugErrors) Console.WriteLine("WARNING: sprite with num modules = "+_nModules);
					if(!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled) System.GC.Collect();
					return;
				}
				if(RalvaTorConfig.sprite_ModuleMapping_useModuleImages) {
					if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_MODULE_IMAGES) != 0) {
						offset = LoadData_useModuleImages(offset, file, pal_flags, tr_flags);
					}
				}
				// Raw image data is loaded when flag bit 0x08 is set. The single-image loader is
				// tried only otherwise.
				if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & 0x08) != 0) {
					offset = LoadData_useRAW(offset, file);
				} else if(!RalvaTorConfig.sprite_useBSpriteFlags || (_bs_flags & BS_SINGLE_IMAGE) != 0) {
					offset = LoadData_useSingleImages(offset, file, pal_flags, tr_flags);
				}
				// The caller's image goes into slot 0 of an array sized for the maximum palette
				// count.
				if(RalvaTorConfig.sprite_useExternImage) {
					_main_image = new Image[RalvaTorConfig.MAX_SPRITE_PALETTES];
					_main_image[0] = sprImage;
				}
				// The mapping table is allocated with every mapping empty, and _cur_map is set to
				// -1.
				if(RalvaTorConfig.sprite_useModuleMapping) {
					_map = new short[RalvaTorConfig.MAX_MODULE_MAPPINGS][];
					_cur_map = -1;
				}
				if(RalvaTorConfig.sprite_useDynamicPng) {
					if(!RalvaTorConfig.sprite_usePrecomputedCRC) {
						if(RalvaTorConfig.sprite_useNokiaUI) {
							_pal_short = null;
						} else {
							_pal_int = null;
						}
					}
				}
				// When the file omitted bounding rects, they are computed here, after all sections
				// are loaded. s_rc is used as left, top, right, bottom and stored as x, y, width,
				// height: {-5,-10,15,20} becomes {-5,-10,20,30}. In byte mode, each value is
				// truncated to 8 bits, so -5 is stored as 0xFB.
				if(RalvaTorConfig.sprite_usePrecomputedFrameRect) {
					if(RalvaTorConfig.sprite_alwaysBsSkipFrameRc || (_bs_flags & BS_SKIP_FRAME_RC) != 0) {
						int frameCount = GetFrameCount();
						if(frameCount > 0) {
							int i = 0;
							if((_bs_flags & BS_FM_OFF_SHORT) == 0) {
								_frames_rc = new byte[frameCount << 2];
								for(int f = 0;f < frameCount;f++) {
									GetFrameRect(s_rc, f, 0, 0, 0);
									_frames_rc[i++] = (byte)s_rc[0];
									_frames_rc[i++] = (byte)s_rc[1];
									_frames_rc[i++] = (byte)(s_rc[2] - s_rc[0]);
									_frames_rc[i++] = (byte)(s_rc[3] - s_rc[1]);
								}
							} else {
								_frames_rc_short = new short[frameCount << 2];
								for(int f = 0;f < frameCount;f++) {
									GetFrameRect(s_rc, f, 0, 0, 0);
									_frames_rc_short[i++] = (short)s_rc[0];
									_frames_rc_short[i++] = (short)s_rc[1];
									_frames_rc_short[i++] = (short)(s_rc[2] - s_rc[0]);
									_frames_rc_short[i++] = (short)(s_rc[3] - s_rc[1]);
								}
							}
						}
					}
				}
				if(RalvaTorConfig.sprite_debugLoading) Console.WriteLine("ASprite.Load --- ok!");
				if(!RalvaTorConfig.sprite_useDeactivateSystemGc && s_gcEnabled) System.GC.Collect();
			} catch(Exception err) {
				if(RalvaTorConfig.sprite_debugErrors) RalvaTor.Dbg("ASprite.Load()::"+err);
				RalvaTor.Assert(false, "Asprite::Load:: error while loading sprite : "+err);
				Console.WriteLine(err.StackTrace);
			}
			// This runs after a completed load and after a caught exception, but not after the
			// early returns inside the try.
			if(temp != null) GetModuleRect(null, 0,0,0,0);
		}

		public void FreeCacheData() {
			FreeCacheData(true);
		}
	}
}
