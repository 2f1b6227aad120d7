/*
 * Reads, counts and releases the decoded tables of a sprite: modules, frames (lists of frame
 * modules), animations (lists of animation frames) and the markers found among frame modules. Most
 * accessors choose between storage layouts set by RalvaTorConfig switches and the sprite's
 * _bs_flags bits. One layout is a single interleaved byte array per kind, with 5 bytes per
 * animation frame and 4 per frame module; the other is separate byte or short arrays per field.
 * Bounding-rectangle queries reuse the paint calls by setting _operation to 1 and reading the
 * shared _rectX1.._rectY2 fields, so they share that state with painting. GetModulesUsage walks
 * every frame and animation frame to build a per-module mask of transforms, and FreeCacheData
 * drops palettes, compressed module data and raw pixel arrays.
 */
namespace WP7Lib.Lib2D
{

public partial class ASprite
{
	/// <summary>
	/// Drops cached source data: palettes, compressed module data, the module usage array and, in
	/// some configurations, raw pixel arrays. With bFreeAll false, only double-array module storage
	/// can be trimmed partially, through ReleaseUnmarkedModuleCompressedData; the single-blob
	/// layout asserts instead. Nothing is released at all in dynamic PNG mode.
	/// </summary>
	private void FreeCacheData( bool bFreeAll )
	{
		if( RalvaTorConfig.sprite_useDynamicPng )
			return;
		if( RalvaTorConfig.sprite_useSingleImageForAllModules ) 
		{
	 		// release png single image for all modules
			if( RalvaTorConfig.sprite_debugUsedMemory )
			{
				_images_count--;
				// The debug counters subtract the length of module 0's data. In double-array mode
				// that is module 0's own block; otherwise it is the whole shared blob.
				_images_size -= GetModuleData( 0 ).Length;
			}
		
			if( !RalvaTorConfig.sprite_useBSpriteFlags || ( _bs_flags & BS_SINGLE_IMAGE ) != 0 )
				_pal_data = null;
		}
		
		_pal_data = null;
		_pal_short = null;
		_pal_int = null;
		
		if( RalvaTorConfig.sprite_useDoubleArrayForModuleData ) 
		{
			// release module data blocks
			if( bFreeAll ) 
			{
				// Each block is nulled before the outer array, so no slot of the old array keeps a
				// block reachable.
				if( _modules_data_array != null ) 
				{
					for( int i = 0; i < _modules_data_array.Length; i++ ) 
						_modules_data_array[i] = null;
					_modules_data_array = null;
				}
			} 
			else 
				ReleaseUnmarkedModuleCompressedData( true );
		} 
		else 
		{
			// The single-blob layout keeps all modules in one array addressed by offsets, so it
			// cannot drop part of the data.
			RalvaTor.Assert( bFreeAll, "FreeCacheData: Param is FALSE, but can't free partial compressed data unless sprite_useDoubleArrayForModuleData is TRUE!" );
			_modules_data = null;
			if( RalvaTorConfig.sprite_useModuleDataOffAsShort ) 
				_modules_data_off_short = null;
			else 
				_modules_data_off_int = null;
		}
		
		if( RalvaTorConfig.sprite_useModuleUsageFromSprite || RalvaTorConfig.sprite_useOperationMark) 
			_modules_usage = null;
		
		if( RalvaTorConfig.sprite_allowRAWSprites && ( _bs_flags & 8 ) != 0 && !RalvaTorConfig.sprite_useCacheRGBArrays) 
		{
			// release raw data only if rgb arrays are loaded after it

			if( !RalvaTorConfig.sprite_useManualCacheRGBArrays || ( _flags & FLAG_USE_RGB_ARRAY ) == 0 ) 
			{
				if( RalvaTorConfig.sprite_debugLoading )
					System.Console.WriteLine( "FreeCacheData: Releasing the RAW data since we should have an image cache." );
				// The raw data is jagged in three levels, and each level is cleared before its
				// parent is nulled.
				if( _module_image_intAAA != null ) 
				{
					for( int k = 0; k < _module_image_intAAA.Length; k++ ) 
					{
						if( _module_image_intAAA[k] != null ) 
						{
							for( int i = 0; i < _module_image_intAAA[k].Length; i++ ) 
								_module_image_intAAA[k][i] = null;
						}
						_module_image_intAAA[k] = null;
					}
					_module_image_intAAA = null;
				}
			}
		}
		
		// A full collection runs only when the system GC is not deactivated by config and the
		// static s_gcEnabled switch is on.
		if( !RalvaTorConfig.sprite_useDeactivateSystemGc )
		{
			if( s_gcEnabled ) 
				System.GC.Collect();
		}		
	}

	/// <summary>
	/// Builds one byte per module, where bit k means the module is drawn with transform k, 0..7,
	/// under some frame or animation frame. Plain frames are scanned with animation flags 0, then
	/// each animation frame is scanned with its own flags, so a module used both ways collects both
	/// bits. The result is null unless dynamic PNG is on and usage does not come from the sprite
	/// file.
	/// </summary>
	private byte[] GetModulesUsage( int tr_flags ) 
	{
		if( RalvaTorConfig.sprite_useDynamicPng && !RalvaTorConfig.sprite_useModuleUsageFromSprite) 
		{
			int i, j;
			
			int nMods = _nModules;
			
			int frames = GetFrameCount();

			int anims = GetAnimationCount();
		
			byte[] used = new byte[nMods];
			
			for( i = 0; i < frames; i++ ) 
				GetModulesUsageInFrame( i, 0, tr_flags, used );
			
			int aframe, index, naf, af_start_index, flags;
			for( j = 0; j < anims; j++ ) 
			{
				// Animation frames of animation j occupy a contiguous run that starts at this
				// index and is GetAFrames(j) entries long.
				af_start_index = _anims_af_start[j];
				naf = GetAFrames( j );
				
				for( i = 0; i < naf; i++ ) 
				{
					aframe = i + af_start_index;
					if(  RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
					{
						// The interleaved record is 5 bytes: frame index at 0, time at 1, x and y
						// offsets at 2 and 3, flags at 4.
						flags = _aframes[aframe*5 + 4] & 0xff;
						index = _aframes[aframe*5] & 0xff;
					} 
					else 
					{
						flags = _aframes_flags[aframe] & 0xff;
						if( RalvaTorConfig.sprite_forceShortIndexForAFrames || ( RalvaTorConfig.sprite_allowShortIndexForAFrames && ( _bs_flags & BS_AF_INDEX_SHORT ) != 0 ) ) 
						{
							index = _aframes_frame_short[aframe];
						} 
						else 
						{
							index = _aframes_frame_byte[aframe] & 0xff;
						}
					}
					
					// When byte indices are in use, the flag bits selected by FLAG_INDEX_EX_MASK
					// are shifted left by 2 and ORed into the index. Short indices already hold
					// the full value and skip this.
					if( RalvaTorConfig.sprite_useIndexExAframes && !RalvaTorConfig.sprite_forceShortIndexForAFrames )
					{
						if( !RalvaTorConfig.sprite_allowShortIndexForAFrames || ( _bs_flags & BS_AF_INDEX_SHORT ) == 0 )
							index |= ( (flags&FLAG_INDEX_EX_MASK) << 2 );
					}
					
		 			GetModulesUsageInFrame( index, flags, tr_flags, used );
		 		}
			}
			
		 	// mark the unused modules...
		 	for(i = 0; i < nMods; i++)
				used[i] |= (byte)tr_flags;
			return used;
		}
		
		return null;
	}
	
	/// <summary>
	/// Sets transform bits in mods_usg for every module of frame fr. af_flags are the flags of the
	/// animation frame that shows the frame, and tr_flags has bit j set for each flip variant j to
	/// account for. For example, a module with flags 1, af_flags 0 and tr_flags 0b101 gets bit 1
	/// from j=0 and bit 3 from j=2 (1^2), so its byte is ORed with 0x0A.
	/// </summary>
	private void GetModulesUsageInFrame( int fr, int af_flags, int tr_flags, byte[] mods_usg ) 
	{
		if( RalvaTorConfig.sprite_useDynamicPng && !RalvaTorConfig.sprite_useModuleUsageFromSprite ) 
		{
			// The start index is masked to 0..65535 so that a stored negative short reads as
			// unsigned.
			int start_fm = _frames_fm_start[fr] & 0xffff;
			int nfm;
			if( RalvaTorConfig.sprite_forceShortNumOfFModules || ( RalvaTorConfig.sprite_allowShortNumOfFModules && ( _bs_flags & BS_NFM_SHORT ) != 0 ) ) 
			{
				nfm = _frames_nfm_short[fr];
			} 
			else 
			{
				nfm = _frames_nfm_byte[fr] & 0xff;
			}
			
			int i, fmindex, flags, index;
			for( i = 0; i < nfm; i++ ) 
			{	
				fmindex = start_fm + i;
				if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
				{
					// The interleaved frame-module record is 4 bytes: module index at 0, x and y
					// offsets at 1 and 2, flags at 3.
					flags = _fmodules[fmindex*4 + 3] & 0xff;
					index = _fmodules[fmindex*4] & 0xff;
				} 
				else 
				{
					flags = _fmodules_flags[fmindex] & 0xff;
					if( RalvaTorConfig.sprite_forceShortIndexForFModules || ( RalvaTorConfig.sprite_allowShortIndexForFModules && ( _bs_flags & BS_FM_INDEX_SHORT ) != 0 ) ) 
					{
						index = _fmodules_id_short[fmindex];
					} 
					else 
					{
						index = _fmodules_id_byte[fmindex] & 0xff;
					}
				}
				
				if( RalvaTorConfig.sprite_useIndexExFmodules && !RalvaTorConfig.sprite_forceShortIndexForFModules )
				{
					if( !RalvaTorConfig.sprite_allowShortIndexForFModules || ( _bs_flags & BS_FM_INDEX_SHORT ) == 0 )
						index |= ( (flags&FLAG_INDEX_EX_MASK) << 2 );
				}
				
				for( int j = 0; j < RalvaTorConfig.MAX_FLIP_COUNT; j++ ) 
				{
					if( ( tr_flags & ( 1 << j ) ) != 0 ) 
					{
						int curr_aflags = af_flags ^ j;
						// Indices at or past the usage array length are skipped rather than
						// written.
						if( index < mods_usg.Length ) 
							mods_usg[index] |= (byte)( 1 << ( ( flags ^ curr_aflags ) & 0x7 ) );
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Fills module mapping table map. On first use it creates an identity table (module i maps to
	/// i). It then applies overrides from mmp, read as 4-byte little-endian pairs. For example, the
	/// bytes 03 00 07 00 make module 3 draw as module 7. A null mmp leaves the table as it is, but
	/// still creates the identity table.
	/// </summary>
	private void SetModuleMapping( int map, byte[] mmp ) 
	{
		if( RalvaTorConfig.sprite_useModuleMapping ) 
		{
			if( _map[map] == null ) 
			{
				_map[map] = new short[_nModules];
				for( int i = 0; i < _nModules; i++ ) 
					_map[map][i] = (short)i;
			}
			if( mmp == null ) 
				return;
			int off = 0;
			while( off < mmp.Length ) 
			{
				int module = ( mmp[off++] & 0xff );
				module = module + ( ( mmp[off++] & 0xff ) << 8 );

				int mappedModule = ( mmp[off++] & 0xff );
				mappedModule = mappedModule + ( ( mmp[off++] & 0xff ) << 8 );
				
				_map[map][module] = (short)mappedModule;
			}
		}
	}
	
	private void SetCurrentMMapping( int map ) {
		if( RalvaTorConfig.sprite_useModuleMapping ) 
		{
			_cur_map = map;
		}
	}
	
	/// <summary>
	/// Returns -1 when module mapping is disabled in config, and the selected map index otherwise.
	/// </summary>
	private int GetCurrentMMapping() {
		if( RalvaTorConfig.sprite_useModuleMapping ) 
		{
			return _cur_map;
		}
		return - 1;
	}
	
	/// <summary>
	/// Returns the display time byte of an animation frame as 0..255. aframe is relative to the
	/// animation's first animation frame.
	/// </summary>
	public int GetAFrameTime( int anim, int aframe ) 
	{
		
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			return _aframes[((_anims_af_start[anim] + aframe)*5)+1] & 0xff;
		} 
		else 
		{
			return _aframes_time[_anims_af_start[anim]+aframe] & 0xff;	
		}
	}
	
	/// <summary>
	/// Only the low 4 bits of the stored flags are returned.
	/// </summary>
	private int GetAFrameFlags( int anim, int aframe ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			return _aframes[((_anims_af_start[anim]+aframe)*5)+4] & 0xF;
		} 
		else 
		{
			return _aframes_flags[_anims_af_start[anim]+aframe] & 0xF;
		}
	}

	/// <summary>
	/// Combines an animation frame's flags with the caller's transform flags. With transform
	/// tables, bits 1, 2 and 4 of flags apply flip X, flip Y and then rotate 90, in that order,
	/// each mapping the low 3 bits through a table and keeping the higher bits. Without the tables
	/// the flags are simply XORed.
	/// </summary>
	private int GetAFrameFlags( int anim, int aframe, int flags ) 
	{
		int af_flags;
		
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			af_flags = _aframes[((_anims_af_start[anim]+aframe)*5)+4] & 0xF;
		} 
		else 
		{
			af_flags = _aframes_flags[_anims_af_start[anim]+aframe] & 0xF;
		}
		
		if( RalvaTorConfig.sprite_useTransMappings) 
		{
			// transform the flags for modules
			if( ( flags & 1 ) != 0 )
				af_flags = TRANSFORM_FLIP_X[af_flags & 0x07] | ( af_flags & 0xF8 );
			if( ( flags & 2 ) != 0 )
				af_flags = TRANSFORM_FLIP_Y[af_flags & 0x07] | ( af_flags & 0xF8 );
			if( ( flags & 4 ) != 0 )
				af_flags = TRANSFORM_ROT_90[af_flags & 0x07] | ( af_flags & 0xF8 );
		} 
		else 
		{
			af_flags ^= flags;
		}

		return af_flags;
	}
	
	/// <summary>
	/// Number of animation frames in anim. The short array is used when forced by config or allowed
	/// and flagged in _bs_flags; byte counts are read as 0..255.
	/// </summary>
	public int GetAFrames( int anim ) 
	{
		if( RalvaTorConfig.sprite_forceShortNumOfAFrames || ( RalvaTorConfig.sprite_allowShortNumOfAFrames && ( _bs_flags & BS_NAF_SHORT ) != 0 ) ) 
		{
			return _anims_naf_short[anim];
		} 
		else 
		{
			return _anims_naf_byte[anim] & 0xff;
		}
	}
	
	public int GetFModules( int frame ) 
	{
		if( RalvaTorConfig.sprite_forceShortNumOfFModules || ( RalvaTorConfig.sprite_allowShortNumOfFModules && ( _bs_flags & BS_NFM_SHORT ) != 0 ) ) 
		{
			return _frames_nfm_short[frame];
		} 
		else 
		{
			return _frames_nfm_byte[frame] & 0xff;
		}
	}
	
	public int GetModuleType( int module )
	{
		if( RalvaTorConfig.sprite_useMultipleModuleTypes)
			return _module_types[ module ];
		return 0;
	}
	
	/// <summary>
	/// The short coordinate arrays take priority when enabled and flagged. The byte arrays are the
	/// fallback, and 0 is returned when neither layout applies.
	/// </summary>
	public int GetModuleX( int module ) 
	{
		if( RalvaTorConfig.sprite_useModuleXYShort ) 
		{
			if( !RalvaTorConfig.sprite_useBSpriteFlags || ( _bs_flags & BS_MODULES_XY_SHORT ) != 0 ) 
			{
				return _modules_x_short[module] & 0xffff;
			} 
		}
		if( RalvaTorConfig.sprite_useModuleXY ) 
		{
			if( !RalvaTorConfig.sprite_useBSpriteFlags || ( _bs_flags & 2 ) != 0 ) 
			{
				return _modules_x_byte[module] & 0xff;
			} 
		}
		return 0;
	}

	public int GetModuleY( int module ) 
	{
		if( RalvaTorConfig.sprite_useModuleXYShort ) 
		{
			if( !RalvaTorConfig.sprite_useBSpriteFlags || ( _bs_flags & BS_MODULES_XY_SHORT ) != 0 ) 
			{
				return _modules_y_short[module] & 0xffff;
			}
		}
		if( RalvaTorConfig.sprite_useModuleXY) 
		{
			if( !RalvaTorConfig.sprite_useBSpriteFlags || ( _bs_flags & 2 ) != 0 ) 
			{
				return _modules_y_byte[module] & 0xff;
			} 
		}
		return 0;
	}
	
	public int GetModuleWidth( int module ) 
	{
		if( RalvaTorConfig.sprite_useModuleWHShort ) 
		{
			return _modules_w_short[module] & 0xffff;
		} 
		else 
		{
			return _modules_w_byte[module] & 0xff;
		}
	}

	public int GetModuleHeight( int module ) 
	{
		if( RalvaTorConfig.sprite_useModuleWHShort ) 
		{
			return _modules_h_short[module] & 0xffff;
		} 
		else 
		{
			return _modules_h_byte[module] & 0xff;
		}
	}

	/// <summary>
	/// Reads the same width arrays as GetModuleWidth.
	/// </summary>
	private int GetModuleWidthOrg( int module ) 
	{
		if( RalvaTorConfig.sprite_useModuleWHShort ) 
		{
			return _modules_w_short[module] & 0xffff;
		} 
		else 
		{
			return _modules_w_byte[module] & 0xff;
		}
	}

	private int GetModuleHeightOrg( int module ) 
	{
		if( RalvaTorConfig.sprite_useModuleWHShort ) 
		{
			return _modules_h_short[module] & 0xffff;
		} 
		else 
		{
			return _modules_h_byte[module] & 0xff;
		}
	}


	/// <summary>
	/// v is an absolute animation-frame index. Byte offsets are sign-extended, so a stored 0xFE
	/// gives -2.
	/// </summary>
	private int GetAFramesOX( int v ) 
	{
		if( RalvaTorConfig.sprite_useAfOffShort) 
		{
			return _aframes_ox_short[v];
		} 
		else 
		{
			return (sbyte)_aframes_ox_byte[v];
		}
	}

	private int GetAFramesOX( int anim, int aframe)
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			// In the interleaved layout the x offset is byte 2 of the 5-byte record, read as
			// signed.
			int afoff = ( _anims_af_start[anim] + aframe ) * 5;
			return (sbyte)_aframes[afoff+2];
		}
		else 
		{
			int index = _anims_af_start[anim] + aframe;
			return GetAFramesOX( index );
		}
	}
	
	private void SetAFramesOX( int anim, int aframe, int x ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			int afoff = ( _anims_af_start[anim] + aframe ) * 5;
			_aframes[afoff+2] = (byte)x;		
		}
		else 
		{
			int index = _anims_af_start[anim] + aframe;
			if( RalvaTorConfig.sprite_useAfOffShort ) 
			{
				_aframes_ox_short[index] = (short)x;
			} 
			else 
			{
				_aframes_ox_byte[index] = (byte)x;
			}
		}
	}
	
	private int GetAFramesOY( int v ) 
	{
		if( RalvaTorConfig.sprite_useAfOffShort ) 
		{
			return _aframes_oy_short[v];
		} 
		else 
		{
			return (sbyte)_aframes_oy_byte[v];
		}
	}

	private int GetAFramesOY( int anim, int aframe ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			int afoff = ( _anims_af_start[ anim ] + aframe ) * 5;
			return (sbyte)_aframes[afoff + 3 ];
		}
		else 
		{
			int index = _anims_af_start[anim] + aframe;
			return GetAFramesOY( index );
		}
	}
	
	private void SetAFramesOY( int anim, int aframe, int y ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			int afoff = ( _anims_af_start[anim] + aframe ) * 5;
			// The unchecked cast keeps only the low 8 bits, so y = -2 stores 0xFE and reads back
			// as -2. Values outside -128..127 wrap.
			_aframes[afoff + 3 ] = unchecked( (byte)y );
		} 
		else 
		{
			int index = _anims_af_start[anim] + aframe;
			if( RalvaTorConfig.sprite_useAfOffShort ) 
			{
				_aframes_oy_short[index] = (short)y;
			} 
			else 
			{
				_aframes_oy_byte[index] = unchecked( (byte)y );		
			}
		}
	}
	
	/// <summary>
	/// v is an absolute frame-module index; byte offsets are sign-extended as with the
	/// animation-frame offsets.
	/// </summary>
	public int GetFModuleOX( int v ) 
	{
		if( RalvaTorConfig.sprite_useFMOffShort) 
		{
			return _fmodules_ox_short[v];
		} 
		else 
		{
			return (sbyte)_fmodules_ox_byte[v];
		}
	}
	
	public int GetFModuleOY( int v ) 
	{
		if( RalvaTorConfig.sprite_useFMOffShort) 
		{
			return _fmodules_oy_short[v];
		} 
		else 
		{
			return (sbyte)_fmodules_oy_byte[v];
		}
	}
	
	/// <summary>
	/// Precomputed rectangles hold 4 entries per frame: min x, min y, width, height. The byte table
	/// is used when BS_FM_OFF_SHORT is clear, and its width reads as 0..255. Without precomputed
	/// data, the full bounds are measured at the origin with no flags, in the shared s_rc buffer.
	/// </summary>
	public int GetFrameWidth( int frame ) 
	{
		if( RalvaTorConfig.sprite_usePrecomputedFrameRect ) 
		{
			if( ( _bs_flags & BS_FM_OFF_SHORT ) == 0 ) 
			{
				return  _frames_rc[ ( frame << 2 ) + 2 ] & 0xff;
			} 
			else 
			{
				return  _frames_rc_short[( frame << 2 ) + 2] & 0xffff;
			}
		} 
		else 
		{
			GetFrameRect( s_rc, frame, 0, 0, 0 );
			return s_rc[2] - s_rc[0];
		}
	}
	
	public int GetFrameHeight( int frame ) 
	{
		if( RalvaTorConfig.sprite_usePrecomputedFrameRect ) 
		{
			if( ( _bs_flags & BS_FM_OFF_SHORT ) == 0 ) 
			{
				return _frames_rc[( frame << 2 ) + 3 ] & 0xff;
			} 
			else 
			{
				return _frames_rc_short[( frame << 2 ) + 3] & 0xffff;
			}
		} 
		else 
		{
			GetFrameRect( s_rc, frame, 0, 0, 0 );
			return s_rc[3] - s_rc[1];
		}
	}

	public int GetFrameMinX( int frame ) 
	{
		if( RalvaTorConfig.sprite_usePrecomputedFrameRect ) 
		{
			if( ( _bs_flags & BS_FM_OFF_SHORT ) == 0 ) 
			{
				// Min x and min y are signed, so the byte table is sign-extended here, unlike
				// width and height.
				return (sbyte)_frames_rc[frame << 2];
			} 
			else 
			{
				return _frames_rc_short[frame << 2];
			}
		} 
		else 
		{
			GetFrameRect( s_rc, frame, 0, 0, 0 );
			return s_rc[0];
		}
	}
	
	public int GetFrameMinY( int frame ) 
	{
		if( RalvaTorConfig.sprite_usePrecomputedFrameRect ) 
		{
			if( ( _bs_flags & BS_FM_OFF_SHORT ) == 0 ) 
			{
				return (sbyte)_frames_rc[( frame << 2 ) + 1];
			} 
			else 
			{
				return _frames_rc_short[( frame << 2 ) + 1];
			}
		} 
		else 
		{
			GetFrameRect( s_rc, frame, 0, 0, 0 );
			return s_rc[1];
		}
	}
	
	/// <summary>
	/// Returns the module index used by a frame module, after merging in the extended index bits
	/// from its flags when byte indices are in use. This is the raw stored index; the module
	/// mapping is not applied here.
	/// </summary>
	public int GetFrameModule( int frame, int fmodule ) 
	{
		int ind, flags, rstModule;
		
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			ind = ( _frames_fm_start[frame] + fmodule ) << 2;
			flags = _fmodules[ind + 3] & 0xff;
			rstModule = _fmodules[ind] & 0xff;
		} 
		else 
		{
			ind = _frames_fm_start[frame] + fmodule;
			flags = ( _fmodules_flags[ind] & 0xff );
			if( RalvaTorConfig.sprite_forceShortIndexForFModules || ( RalvaTorConfig.sprite_allowShortIndexForFModules && ( _bs_flags & BS_FM_INDEX_SHORT ) != 0 ) ) 
			{
				rstModule = _fmodules_id_short[ind];
			} 
			else 
			{
				rstModule = _fmodules_id_byte[ind] & 0xff;
			}
		}
		
		if( RalvaTorConfig.sprite_useIndexExFmodules && !RalvaTorConfig.sprite_forceShortIndexForFModules )
		{
			if( !RalvaTorConfig.sprite_allowShortIndexForFModules || ( _bs_flags & BS_FM_INDEX_SHORT ) == 0 )
				rstModule |= ( (flags&FLAG_INDEX_EX_MASK) << 2 );
		}
		
		return rstModule;
	}

	public int GetFrameModuleFlags( int frame, int fmodule ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{		
			int ind = ( _frames_fm_start[frame] + fmodule ) << 2;
			return _fmodules[ind + 3] & 0xff;
		} 
		else 
		{
			return _fmodules_flags[_frames_fm_start[frame] + fmodule] & 0xff;
		}
	}
	
	/// <summary>
	/// Frame-module counterpart of the three-argument GetAFrameFlags: the full flag byte is read,
	/// and the caller's flags are combined through the transform tables or by XOR.
	/// </summary>
	private int GetFrameModuleFlags( int frame, int fmodule, int flags ) 
	{
		int fmFlags;
		
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			int ind = ( _frames_fm_start[frame] + fmodule ) << 2;
			fmFlags = _fmodules[ind + 3] & 0xff;
		} 
		else 
		{
			fmFlags = _fmodules_flags[_frames_fm_start[frame] + fmodule] & 0xff;
		}
		
		if( RalvaTorConfig.sprite_useTransMappings) 
		{
			// transform the flags for modules
			if( ( flags & 1 ) != 0 )
				fmFlags = TRANSFORM_FLIP_X[fmFlags & 0x7] | ( fmFlags & 0xF8 );
			
			if( ( flags & 2 ) != 0 )
				fmFlags = TRANSFORM_FLIP_Y[fmFlags & 0x7] | ( fmFlags & 0xF8 );
			
			if( ( flags & 4 ) != 0 )
				fmFlags = TRANSFORM_ROT_90[fmFlags & 0x7] | ( fmFlags & 0xF8 );
		} 
		else 
		{
			fmFlags = flags ^ fmFlags;
		}

		return fmFlags;
	}
	
	/// <summary>
	/// Uses the per-frame-module palette when that feature is enabled and, if sprite flags are
	/// honoured, BS_FM_PALETTE is set. Otherwise the sprite's current palette is used. In the
	/// interleaved layout the palette array is indexed by the record offset (frame-module index
	/// times 4).
	/// </summary>
	private int GetFrameModulePalette( int frame, int fmodule ) 
	{
		int ind = 0;
		if( RalvaTorConfig.sprite_useFMPalette) 
		{
			if( ( ( _bs_flags & BS_FM_PALETTE ) != 0 ) || !RalvaTorConfig.sprite_useBSpriteFlags ) 
			{
				if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) {
					ind = ( _frames_fm_start[frame] + fmodule ) << 2;
				} else {
					ind = _frames_fm_start[frame] + fmodule;
				}
				return _fmodules_pal[ind];
			}
		}
		return GetCurrentPalette();
	}
	
	public int GetFrameModuleX( int frame, int fmodule) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF) 
		{
			int off = ( _frames_fm_start[frame] + fmodule ) << 2;
			return (sbyte)_fmodules[off + 1];		
		} 
		else 
		{
			return GetFModuleOX( _frames_fm_start[frame] + fmodule );
		}
	}
	
	public int GetFrameModuleY( int frame, int fmodule ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF) 
		{
			int off = ( _frames_fm_start[frame] + fmodule ) << 2;
			return (sbyte)_fmodules[off + 2];		
		} 
		else 
		{
			return GetFModuleOY( _frames_fm_start[frame] + fmodule );
		}
	}
	
	public int GetFrameModuleWidth( int frame, int fmodule ) 
	{
		return GetModuleWidth( GetFrameModule( frame, fmodule ) );
	}
	
	public int GetFrameModuleHeight( int frame, int fmodule ) 
	{
		return GetModuleHeight( GetFrameModule( frame, fmodule ) );
	}
	
	
	/// <summary>
	/// Returns the frame index shown by an animation frame. In the interleaved layout the extended
	/// bits always come from the flags byte when enabled, because that layout has no short index.
	/// </summary>
	public int GetAnimFrame( int anim, int aframe ) 
	{
		if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
		{
			int off = ( _anims_af_start[anim] + aframe ) * 5;

			int ret = _aframes[off] & 0xff;
			if( RalvaTorConfig.sprite_useIndexExAframes) 
			{
				ret |= ( ( _aframes[off + 4] & FLAG_INDEX_EX_MASK ) << 2 );
			}
			return ret;
		} 
		else 
		{
			int afind = _anims_af_start[anim] + aframe;
			int ret;
			if( RalvaTorConfig.sprite_forceShortIndexForAFrames || ( RalvaTorConfig.sprite_allowShortIndexForAFrames && ( _bs_flags & BS_AF_INDEX_SHORT ) != 0 ) ) 
			{
				ret = _aframes_frame_short[afind];
			} 
			else 
			{
				ret = _aframes_frame_byte[afind] & 0xff;
			}
			if( RalvaTorConfig.sprite_useIndexExAframes && !RalvaTorConfig.sprite_forceShortIndexForAFrames)
			{
				if( !RalvaTorConfig.sprite_allowShortIndexForAFrames || ( _bs_flags & BS_AF_INDEX_SHORT ) == 0 )
					ret |= ( ( _aframes_flags[afind] & FLAG_INDEX_EX_MASK ) << 2 );
			}
			return ret;
		}
	}

	/// <summary>
	/// Measures an animation frame by running PaintAFrame with a null Graphics while _operation is
	/// 1. The bounds fields start inverted (min at MAX_VALUE, max at MIN_VALUE) so that the first
	/// box reported replaces them. If nothing updates them, rc comes back as MAX, MAX, MIN, MIN. rc
	/// must hold at least 4 entries: x1, y1, x2, y2.
	/// </summary>
	public void GetAFrameRect( int[] rc, int anim, int aframe, int posX, int posY, int flags ) 
	{
		Graphics g = null;

		_rectX1 = Util.Integer.MAX_VALUE;
		_rectY1 = Util.Integer.MAX_VALUE;

		_rectX2 = Util.Integer.MIN_VALUE;
		_rectY2 = Util.Integer.MIN_VALUE;

		_operation = 1;
		PaintAFrame( g, anim, aframe, posX, posY, flags );
		_operation = 0;

		rc[0] = _rectX1;
		rc[1] = _rectY1;
		rc[2] = _rectX2;
		rc[3] = _rectY2;
	}

	public void GetFrameRect( int[] rc, int frame, int posX, int posY, int flags, int hx, int hy ) 
	{
		GetFrameRect( rc, frame, posX, posY, flags );
	}
	
	/// <summary>
	/// Same measuring pass as GetAFrameRect, but through PaintFrame. GetFrameWidth and the related
	/// getters rely on it when no precomputed rectangles exist.
	/// </summary>
	public void GetFrameRect( int[] rc, int frame, int posX, int posY, int flags ) 
	{
		Graphics g = null;

		_rectX1 = Util.Integer.MAX_VALUE;
		_rectY1 = Util.Integer.MAX_VALUE;

		_rectX2 = Util.Integer.MIN_VALUE;
		_rectY2 = Util.Integer.MIN_VALUE;

		_operation = 1;
		PaintFrame( g, frame, posX, posY, flags );
		_operation = 0;

		rc[0] = _rectX1;
		rc[1] = _rectY1;
		rc[2] = _rectX2;
		rc[3] = _rectY2;
	}

	private void GetFModuleRect( int[] rc, int frame, int fmodule, int posX, int posY, int flags, int hx, int hy ) 
	{
		Graphics g = null;
		
		_rectX1 = Util.Integer.MAX_VALUE;
		_rectY1 = Util.Integer.MAX_VALUE;

		_rectX2 = Util.Integer.MIN_VALUE;
		_rectY2 = Util.Integer.MIN_VALUE;

		_operation = 1;
		PaintFModule( g, frame, fmodule, posX, posY, flags );
		_operation = 0;

		rc[0] = _rectX1;
		rc[1] = _rectY1;
		rc[2] = _rectX2;
		rc[3] = _rectY2;
	}
	
	/// <summary>
	/// Returns the module's box at posX, posY. Bit 4 of flags (the 90-degree rotation bit) swaps
	/// width and height: a 10x20 module at 5,5 with flags 4 gives 5, 5, 25, 15.
	/// </summary>
	private void GetModuleRect( int[] rc, int module, int posX, int posY, int flags ) 
	{
		rc[0] = posX;
		rc[1] = posY;

		rc[2] = posX;
		rc[3] = posY;

		if( ( flags & 4 ) == 0 ) 
		{
			rc[2] += GetModuleWidth( module );
			rc[3] += GetModuleHeight( module );
		} 
		else 
		{
			rc[2] += GetModuleHeight( module );
			rc[3] += GetModuleWidth( module );
		}
	}

	/// <summary>
	/// Looks up a cached image in the two-level per-palette cache first, then in the three-level
	/// cache, where the first image of the module's slot is returned. Out-of-range or missing
	/// entries give null.
	/// </summary>
	private WP7Lib.Drawing.Image GetModuleImage( int nModule, int nPalette ) 
	{
		if( _module_image_imageAA != null )
		{
			if( nPalette >= 0 && nPalette < _module_image_imageAA.Length 
			    && _module_image_imageAA[nPalette] != null )
			{
				if( nModule >= 0 && nModule < _module_image_imageAA[ nPalette ].Length ) 
				{
					return _module_image_imageAA[ nPalette][ nModule];
				} 
			}
		} 
		if( _module_image_imageAAA != null )
		{
			if(nPalette >= 0 && nPalette < _module_image_imageAAA.Length 
			   && _module_image_imageAAA[nPalette] != null )
			{
				if( nModule >= 0 && nModule< _module_image_imageAAA[nPalette].Length) 
				{
					return _module_image_imageAAA[nPalette][nModule][0];
				} 
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the per-palette pixel data for a module from the short cache, or null when that
	/// cache or the palette's row is absent.
	/// </summary>
	private object GetModuleData( int nModule, int nPalette) 
	{
		if( _modules_image_shortAAA != null && _modules_image_shortAAA[nPalette] != null ) 
		{
			return _modules_image_shortAAA[nPalette][nModule];
		} 
		else 
			return null;
	}

	
	/**
	 * Returns the palette for a given palette index
	 * @param nPalette
	 */
	private object GetPalette( int nPalette ) 
	{
		// Indices outside 0.._palettes, or beyond the loaded table, give null. A config switch
		// chooses between the short and int palette tables.
		if( nPalette >= 0 && nPalette < _palettes ) 
		{
			if( RalvaTorConfig.sprite_useNokiaUI ) {
				if( ( _pal_short != null ) && ( nPalette < _pal_short.Length ) ) 
				{
					return _pal_short[nPalette];
				}
			} else {
				if( ( _pal_int != null ) && ( nPalette < _pal_int.Length ) ) 
				{
					return _pal_int[nPalette];
				}
			}
		}
		return null;
	}
	
	/**
	 * @return Number of modules stored in this sprite.
	 */
	private int GetModuleCount() 
	{
		return _nModules;
	}

	/**
	 * @return Number of animations stored in this sprite.
	 */
	private int GetAnimationCount() 
	{
		// The animation count is the length of the per-animation count array. The short or byte
		// array is chosen by the same test as GetAFrames, and a missing array gives 0.
		if( RalvaTorConfig.sprite_forceShortNumOfAFrames || ( RalvaTorConfig.sprite_allowShortNumOfAFrames && ( _bs_flags & BS_NAF_SHORT ) != 0 ) ) 
		{
			if( _anims_naf_short == null ) 
			{
				return 0;
			}
			return _anims_naf_short.Length;
		} 
		else 
		{
			if( _anims_naf_byte == null )
			{
				return 0;
			}
			return _anims_naf_byte.Length;
		}
	}

	/**
	 * @return Number of frames stored in this sprite.
	 */
	public int GetFrameCount() 
	{
		if( RalvaTorConfig.sprite_forceShortNumOfFModules || ( RalvaTorConfig.sprite_allowShortNumOfFModules && ( _bs_flags & BS_NFM_SHORT ) != 0 ) ) 
		{
			if( _frames_nfm_short == null ) 
			{
				return 0;
			}
			return _frames_nfm_short.Length;
		} 
		else 
		{
			if( _frames_nfm_byte == null ) 
			{
				return 0;
			}
			return _frames_nfm_byte.Length;
		}
	}

	public int GetFrames() 
	{ 
		return GetFrameCount(); 
	}

	/**
	 * @param frame
	 * @return Number of modules that form the frame whose index is given, including all subframe modules.
 	 */
	private int CountFrameModules( int frame )
	{
		int nMod = GetFModules( frame );
		int nModA = nMod;
		
		int i, fmindex, index, flags;
		for( i = 0; i < nMod; i++ ) 
		{
			if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
			{
				fmindex = ( _frames_fm_start[frame] + i ) << 2;
				flags = _fmodules[fmindex + 3] & 0xff;
				index = _fmodules[fmindex] & 0xff;
			}
			else 
			{
				fmindex = _frames_fm_start[frame] + i;
				flags = _fmodules_flags[fmindex] & 0xff;
				if( RalvaTorConfig.sprite_forceShortIndexForFModules || ( RalvaTorConfig.sprite_allowShortIndexForFModules && ( _bs_flags & BS_FM_INDEX_SHORT ) != 0 ) ) 
				{
					index = _fmodules_id_short[fmindex];
				} 
				else 
				{
					index = _fmodules_id_byte[fmindex] & 0xff;
				}
			}
			
			if( RalvaTorConfig.sprite_useIndexExFmodules && !RalvaTorConfig.sprite_forceShortIndexForFModules )
			{
				if( !RalvaTorConfig.sprite_allowShortIndexForFModules || ( _bs_flags & BS_FM_INDEX_SHORT ) == 0 )
					index |= ( (flags&FLAG_INDEX_EX_MASK) << 2 );
			}
				
			if( ( flags & 0x10 ) != 0 )
				nModA += CountFrameModules( index ) - 1;
		}
		return nModA;
	}
	
	/// <summary>
	/// In double-array mode this checks the module's own block. In single-blob mode it only checks
	/// that the shared blob and offset table exist, not the individual module.
	/// </summary>
	private bool IsModuleDataValid( int module )
	{
		if( RalvaTorConfig.sprite_useDoubleArrayForModuleData ) 
		{
			if( _modules_data_array == null ) 
			{
				return false;
			}
			if( _modules_data_array[module] == null ) 
			{
				return false;
			}
		} 
		else 
		{
	        if( RalvaTorConfig.sprite_useModuleDataOffAsShort ) 
			{
				if( _modules_data_off_short == null ) 
				{
					return false;
				}
			} 
			else 
			{
				if( _modules_data_off_int == null ) 
				{
					return false;
				}
			}
			if( _modules_data == null ) 
			{
				return false; 
			}
		}
		return true;
	}

	private byte[] GetModuleData( int module ) 
	{
		if( RalvaTorConfig.sprite_useDoubleArrayForModuleData ) 
		{
			if( _modules_data_array == null ) 
			{
				return null;
			}
			return _modules_data_array[module];
		} 
		else 
		{
			return _modules_data;
		}
	}
	
	/// <summary>
	/// Double-array blocks each start at 0; the single blob is addressed through the per-module
	/// offset table, with short offsets read as 0..65535.
	/// </summary>
	private int GetStartModuleData( int module, int transf ) 
	{
		if( RalvaTorConfig.sprite_useDoubleArrayForModuleData ) 
		{
			return 0;
		} 
		else 
		{
			if( RalvaTorConfig.sprite_useModuleDataOffAsShort ) 
			{
				return _modules_data_off_short[module] & 0xffff;
			} 
			else 
			{
				return _modules_data_off_int[module];
			}
		}
	}

	/// <summary>
	/// A module's length is the gap to the next module's offset, and the last module runs to the
	/// end of the blob. For example, offsets 0, 40, 100 in a 130-byte blob give lengths 40, 60 and
	/// 30.
	/// </summary>
	private int GetLenModuleData( int m, int transf ) 
	{
		if( RalvaTorConfig.sprite_useDoubleArrayForModuleData ) 
		{
			return _modules_data_array[m].Length;
		} 
		else 
		{
			if( RalvaTorConfig.sprite_useModuleDataOffAsShort ) 
			{
				if( m + 1 != _modules_data_off_short.Length ) 
				{
					return ( _modules_data_off_short[m+1] & 0xffff ) - ( _modules_data_off_short[m] & 0xffff );
				} 
				else 
				{
					return _modules_data.Length - ( _modules_data_off_short[m] & 0xffff );
				}
			} 
			else 
			{
				if( m + 1 != _modules_data_off_int.Length ) 
				{
					return _modules_data_off_int[m+1] - _modules_data_off_int[m];
				} 
				else 
				{
					return _modules_data.Length - _modules_data_off_int[m];
				}
			}
		}
	}

	// Markers
	
	/**
	 * Checks weather a marker is present in frame
	 * @param frame The frame to check the marker(s) in.
	 * @param markerID The marker ID to search for.
	 * @return false if frame doesn't exists or it has no matching marker, true if the marker is found.
	 */
	public bool IsMarkerInFrame( int frame, int markerID ) 
	{
		return GetNumFrameMarkers( frame, markerID ) > 0;
	}

	/**
	 * Checks how many matching markers are present in a frame
	 * @param frame The frame to check the marker(s) in.
	 * @param markerID The marker ID to search for, -1 for any marker.
	 * @return the number of matching markers.
	 */
	public int GetNumFrameMarkers( int frame, int markerID ) 
	{
		// Counting is done only when multiple module types are enabled; otherwise every frame has
		// 0 markers.
		if( RalvaTorConfig.sprite_useMultipleModuleTypes) 
		{
			int nmods = GetFModules( frame );
			int nmatch = 0;
			
			for( int i = 0; i < nmods; i++ ) 
			{
				int fmindex, index, flags;
				if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
				{
					fmindex = ( _frames_fm_start[frame] + i ) << 2;
					flags = _fmodules[fmindex + 3] & 0xff;
					index = _fmodules[fmindex] & 0xff;
				}
				else 
				{
					fmindex = _frames_fm_start[frame] + i;
					flags = _fmodules_flags[fmindex] & 0xff;
					if( RalvaTorConfig.sprite_forceShortIndexForFModules || ( RalvaTorConfig.sprite_allowShortIndexForFModules && ( _bs_flags & BS_FM_INDEX_SHORT ) != 0 ) ) 
					{
						index = _fmodules_id_short[fmindex];
					} 
					else 
					{
						index = _fmodules_id_byte[fmindex] & 0xff;
					}
				}
				
				if( RalvaTorConfig.sprite_useIndexExFmodules && !RalvaTorConfig.sprite_forceShortIndexForFModules )
				{
					if( !RalvaTorConfig.sprite_allowShortIndexForFModules || ( _bs_flags & BS_FM_INDEX_SHORT ) == 0 )
						index |= ( (flags&FLAG_INDEX_EX_MASK) << 2 );
				}
					
				
				// Entries with bit 0x10 refer to nested frames and are not searched. Only direct
				// modules whose type is 5 are counted, and a markerID of -1 matches each of them
				// regardless of GetMarkerID.
				if( ( flags & 0x10 ) == 0 && _module_types[index] == 5 ) 
				{
					if( markerID == -1 || markerID == GetMarkerID( index ) ) 
						nmatch++;
				}
			}
					
			return nmatch;
		}
		
		return 0;
	}
	
	/**
	 * Retrieves all markers in the given frame.
	 * @param frame The frame to retrieve the markers from
	 */
	public int[] GetFrameMarkers( int frame ) 
	{
		// Passes no buffer, offset 0 and -1 so that markers of any ID are collected.
		return GetFrameMarkers( frame, null, 0, -1 );
	}
	
	/**
	 * Retrieves markers with the given ID from the given frame.
	 * 
	 * @param frame The frame to retrieve the marker(s) from.
	 * @param markerID The marker ID, or -1 for any marker.
	 * @param markerPos A buffer to save the marker information in.
	 */
		
	public int[] GetFrameMarkerPos( int frame, int markerID, int[] markerPos )
	{
		// Forwards the caller's buffer and ID to the four-argument overload, starting at offset 0.
		return GetFrameMarkers( frame, markerPos, 0, markerID );
	}
}
}
