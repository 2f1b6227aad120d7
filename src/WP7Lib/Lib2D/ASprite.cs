/*
 * Declares the constants the sprite code compares against, and the fields every ASprite piece
 * reads and writes. The constants cover BSprite header flag bits, module transform codes, pixel
 * encoding IDs, operation modes and PNG chunk indices. Per-instance fields hold one sprite's
 * modules, frames, animations, palettes, built images and font metrics. Static fields hold work
 * buffers, PNG builder state, cache pools, rectangle corners, pixel-array drawing state and text
 * layout results that all sprites share. LoadData_useModuleImages fills the palette, colour, alpha
 * and module data fields from the counts and flags already stored here.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
    /// <summary>
    /// The fields and constants the other ASprite pieces use but none of them declares.
    /// </summary>
    public partial class ASprite
    {
        //-------- BSprite flags (_bs_flags), values from AssertFlags' messages and the loaders' literals
        // (0x02 module x,y as bytes, 0x04 module image index, 0x08 RAW data are read as literals)
        public const int BS_MODULES_WH_SHORT = 0x00000010;
        public const int BS_MODULES_XY_SHORT = 0x00000020;
        public const int BS_MODULES_USAGE = 0x00000040;
        /// <summary>
        /// When set, each module's data size in the file is four bytes instead of a two-byte signed
        /// value, so sizes of 32768 bytes or more can be stored.
        /// </summary>
        public const int BS_IMAGE_SIZE_INT = 0x00000080;
        public const int BS_FRAMES = 0x00000100;
        public const int BS_FM_OFF_SHORT = 0x00000400;
        public const int BS_NFM_SHORT = 0x00000800;
        public const int BS_SKIP_FRAME_RC = 0x00001000;
        public const int BS_FRAME_COLL_RC = 0x00002000;
        public const int BS_FM_PALETTE = 0x00004000;
        public const int BS_FRAME_RECTS = 0x00008000;
        public const int BS_AF_OFF_SHORT = 0x00040000;
        public const int BS_NAF_SHORT = 0x00080000;
        public const int BS_FM_INDEX_SHORT = 0x00100000;
        public const int BS_AF_INDEX_SHORT = 0x00200000;
        /// <summary>
        /// When BSprite flags are in use, the palette and module image section is read only if this
        /// bit is set.
        /// </summary>
        public const int BS_MODULE_IMAGES = 0x01000000;    // with RAW: the literal 0x01000008
        // The code gives no value for these three; free bits chosen.
        public const int BS_PNG_CRC = 0x02000000;
        public const int BS_SINGLE_IMAGE = 0x20000000;
        public const int BS_MULTIPLE_IMAGES = 0x40000000;

        //-------- Module/frame flags
        public const int BS_AFLAG_TRANSFORM_NONE = 0;
        public const int BS_AFLAG_TRANSFORM_FLIP_X = 1;
        public const int BS_AFLAG_TRANSFORM_FLIP_Y = 2;
        public const int BS_AFLAG_TRANSFORM_FLIP_X_Y = 3;
        public const int BS_AFLAG_TRANSFORM_ROT_90 = 4;
        public const int BS_AFLAG_TRANSFORM_ROT_90_FLIP_X = 5;
        public const int BS_AFLAG_TRANSFORM_ROT_90_FLIP_Y = 6;
        public const int BS_AFLAG_TRANSFORM_ROT_90_FLIP_X_Y = 7;
        /// <summary>
        /// Transform codes combine bits: 1 flips X, 2 flips Y and 4 rotates 90, so 5 is rotate plus
        /// flip X. This mask covers all eight codes.
        /// </summary>
        public const int BS_AFLAG_TRANSFORM_MASK = 7;
        public const int FLAG_INDEX_EX_MASK = 0xC0;         // two high flag bits become index bits 8, 9
        /// <summary>
        /// 0xC0 shifted left by 2 is 0x300, so with an 8-bit id the index reaches at most 0x3FF =
        /// 1023.
        /// </summary>
        public const int INDEX_MASK = 0x3FF;                // 10 index bits, palette from bit 10
        public const int FLAG_USE_RGB_ARRAY = 1;

        //-------- Pixel encodings (_data_format), values from the loaders' literals;
        // I2, I4, I16 and I127RLE have none in the code: chosen after I256 = 0x5602, I64RLE = 0x64F0.
        public const short ENCODE_FORMAT_I2 = 0x0200;
        public const short ENCODE_FORMAT_I4 = 0x0400;
        public const short ENCODE_FORMAT_I16 = 0x1600;
        public const short ENCODE_FORMAT_I256 = 0x5602;
        /// <summary>
        /// The loader computes _i64rle_color_mask and _i64rle_color_bits when _data_format equals
        /// this value (25840) or ENCODE_FORMAT_A256_I64RLE.
        /// </summary>
        public const short ENCODE_FORMAT_I64RLE = 0x64F0;
        public const short ENCODE_FORMAT_I127RLE = 0x27F1;
        public const short ENCODE_FORMAT_I256RLE = 0x56F2;
        /// <summary>
        /// The loader compares _data_format against these values written as signed decimal shorts.
        /// Example: 0xA640 is 42560, which as a short is 42560 - 65536 = -22976, so the unchecked
        /// casts are what make the comparisons match.
        /// </summary>
        public const short ENCODE_FORMAT_A256_I64RLE = unchecked((short)0xA640);
        public const short ENCODE_FORMAT_A256_I127RLE = unchecked((short)0xA127);
        public const short ENCODE_FORMAT_A256_I256RLE = unchecked((short)0xA256);
        public const short ENCODE_FORMAT_A256_I64 = unchecked((short)0xA064);
        public const short ENCODE_FORMAT_A256_I128 = unchecked((short)0xA128);
        public const short ENCODE_FORMAT_A256_I256 = unchecked((short)0xA562);
        public const short ENCODE_FORMAT_A8_I32 = 0x03A5;
        public const short ENCODE_FORMAT_A32_I8 = 0x05A3;

        //-------- Operations (GetFrameRect sets 1 to compute a rect; SetOperationMode takes 0..3)
        public const int OPERATION_COMPUTERECT = 1;
        public const int OPERATION_COMPUTE_RECT = OPERATION_COMPUTERECT;
        public const int OPERATION_RECORD = 2;
        public const int OPERATION_MARK = 3;

        //-------- PNG chunks in the order BuildPNG8 writes them (EndChunk steps to the next)
        private const int CHUNK_IHDR = 0;
        private const int CHUNK_PLTE = 1;
        private const int CHUNK_tRNS = 2;
        private const int CHUNK_IDAT = 3;

        //-------- Header and modules
        private int _bs_flags;
        private int _flags;
        /// <summary>
        /// Module count; it sizes the per-module tables, including the image, data offset and
        /// checksum arrays.
        /// </summary>
        private int _nModules;
        private byte[] _modules_x_byte;
        private byte[] _modules_y_byte;
        private byte[] _modules_w_byte;
        private byte[] _modules_h_byte;
        private short[] _modules_x_short;
        private short[] _modules_y_short;
        private short[] _modules_w_short;
        private short[] _modules_h_short;
        private short[] _modules_w_scaled;
        private short[] _modules_h_scaled;
        private byte[] _module_types;
        private byte[] _module_colors_byte;
        private int[] _module_colors_int;
        private byte[] _module_img;
        private short[] _modules_extra_info;
        private short[] _modules_extra_pointer;
        /// <summary>
        /// One byte per module, where bit t set means transform t is used; the loader gives module
        /// m one image slot per transform up to its highest set bit.
        /// </summary>
        private byte[] _modules_usage;

        //-------- Frame modules, frames, animation frames, animations
        private byte[] _fmodules;
        private byte[] _fmodules_id_byte;
        private short[] _fmodules_id_short;
        private byte[] _fmodules_ox_byte;
        private byte[] _fmodules_oy_byte;
        private short[] _fmodules_ox_short;
        private short[] _fmodules_oy_short;
        private byte[] _fmodules_pal;
        private byte[] _fmodules_flags;
        private byte[] _frames_nfm_byte;
        private short[] _frames_nfm_short;
        private short[] _frames_fm_start;
        private byte[] _frames_rc;
        private short[] _frames_rc_short;
        private byte[] _frames_col;
        private short[] _frames_col_short;
        private byte[] _frames_rects;
        private short[] _frames_rects_short;
        private short[] _frames_rects_start;
        private byte[] _aframes;
        private byte[] _aframes_frame_byte;
        private short[] _aframes_frame_short;
        private byte[] _aframes_time;
        private byte[] _aframes_ox_byte;
        private byte[] _aframes_oy_byte;
        private short[] _aframes_ox_short;
        private short[] _aframes_oy_short;
        private byte[] _aframes_flags;
        private byte[] _anims_naf_byte;
        private short[] _anims_naf_short;
        private short[] _anims_af_start;

        //-------- Module image data and palettes
        private short _data_format;
        /// <summary>
        /// Palette count from one byte (0..255); it sizes the per-palette image and checksum
        /// arrays.
        /// </summary>
        private int _palettes;
        /// <summary>
        /// Entries per palette; a 0 byte stays 0 unless an I256 encoding is enabled, which turns it
        /// into 256.
        /// </summary>
        private int _colors;
        private int[] _colors_array;
        private int _number_image;
        private int _crt_pal;
        private int _crt_pal_color;
        private int _cur_pal;
        private int _old_pal;
        private int _palTransparencyIndex;
        private bool _isExtraPaletteExist;
        /// <summary>
        /// _alpha means some palette entry is not fully opaque; _multiAlpha means some entry has
        /// partial alpha. Alpha-carrying encodings set both.
        /// </summary>
        private bool _alpha;
        private bool _multiAlpha;
        /// <summary>
        /// Bit mask and width for colour indices under the I64RLE encodings; for example, 64
        /// colours give 63 and 6.
        /// </summary>
        private int _i64rle_color_mask;
        private int _i64rle_color_bits;
        private int _imageW;
        private int _imageH;
        private GLImageFormat _surfaceFormat = GLImageFormat.RGBA8888;  // nothing sets it; the RAW 8888 data is kept as 8888
        /// <summary>
        /// The outer length is MAX_SPRITE_PALETTES, with one inner array of _colors entries per
        /// loaded palette. _pal_short holds 16-bit four-nibble entries under Nokia UI; _pal_int
        /// holds 32-bit ARGB otherwise.
        /// </summary>
        private int[][] _pal_int;
        private short[][] _pal_short;
        private byte[] _pal_data;
        private byte[][] _pal_data_array;
        private List<Color> _paletteColors;
        private byte[][] _transp;                           // only freed by the pieces
        /// <summary>
        /// Module bytes live either in the flat _modules_data, with each module's start in
        /// _modules_data_off_short or _modules_data_off_int, or in _modules_data_array, one array
        /// per module.
        /// </summary>
        private byte[] _modules_data;
        private byte[][] _modules_data_array;
        private short[] _modules_data_off_short;
        private int[] _modules_data_off_int;
        private Image[] _main_image;
        /// <summary>
        /// Built module images, indexed per palette and module, or per palette, module and
        /// transform when rotation or flip is enabled.
        /// </summary>
        private Image[][] _module_image_imageAA;
        private Image[][][] _module_image_imageAAA;
        private int[][][] _module_image_intAAA;
        private short[][][] _modules_image_shortAAA;
        private Image[][] _frame_image_imageAA;
        private int[][][] _frame_image_intAAA;
        private byte[][][] _frame_image_byteAAA;
        private byte[][] _frame_data;
        private bool _cachedFrameIsOpaque;
        private static bool s_frame_image_bHasAlpha;
        private short[][] _map;
        private int _cur_map;
        private int _cur_pool = -1;
        private bool m_useDrawFunction;
        private bool m_useOnlyColorPalettes;
        private static int _images_count;
        private static int _images_size;
        private static bool _bTraceNow;
        private static int[] temp;                          // read by Load only; nothing assigns it

        //-------- Palette blending
        private byte[] _palBlend_ModuleState;
        private bool _palBlend_UseOneColor;
        private int _palBlend_current;
        private int _palBlend_dest;
        private int _palBlend_srcA;
        private int _palBlend_srcB;

        //-------- Dynamic PNG
        private static byte[] _png_result;
        private static int _png_size;
        private static int _png_start_crc;
        private int currentChunkType;
        private int _png_module;
        /// <summary>
        /// Checksums read from the file: IHDR and IDAT values are kept per module, PLTE and tRNS
        /// per palette.
        /// </summary>
        private int[] _PNG_packed_IHDR_CRC;
        private int[] _PNG_packed_PLTE_CRC;
        private int[] _PNG_packed_tRNS_CRC;
        private int[] _PNG_packed_IDAT_CRC;
        private int[] _PNG_packed_IDAT_ADLER;

        //-------- Work buffers and module buffer state
        private static byte[] temp_byte;
        private static short[] temp_short;
        private static int[] temp_int;
        private static short[] transform_short;
        private static int[] transform_int;
        private static int s_moduleBufferState = MODULE_STATE_INIT_MASK;    // empty at start (0 would be module 0 of palette 0)
        private static int s_moduleMask;

        //-------- Cache pools
        private static ASprite[][] _poolCacheSprites;
        private static short[][] _poolCacheStack;
        private static int[] _poolCacheStackIndex;
        private static int[] _poolCacheStackMax;

        //-------- Operations
        private static int _rectX1;
        private static int _rectY1;
        private static int _rectX2;
        private static int _rectY2;
        private object[][] _aryPrecomputedImages;
        private short[][] _aryPrecomputedX;
        private short[][] _aryPrecomputedY;
        private short[][] _aryPrecomputedSizeX;
        private short[][] _aryPrecomputedSizeY;
        private int[][] _aryPrecomputedFlags;
        private short[][] _aryPrecomputedImgX;
        private short[][] _aryPrecomputedImgY;

        //-------- Pixel array graphics (SetGraphics)
        private static int[] _customGraphics;
        private static int _customGraphicsWidth;
        private static int _customGraphicsHeight;
        private static int _customGraphicsAlpha;
        private static int _customGraphicsClipX;
        private static int _customGraphicsClipY;
        private static int _customGraphicsClipW;
        private static int _customGraphicsClipH;

        //-------- Global scale: SetGlobalScale stores it; no piece reads it
        private static int ScaleX;
        private static int ScaleY;

        //-------- Fonts
        private byte[] _pMapChar;
        private short[][] _pMapCharShort;
        private int[][] _pMapCharInt;
        private short _nDivider;
        private int _nDividerInt;
        private static byte[] s_MapChar;
        private int _nCharSpacing;
        private int _nLineSpacing;
        private int _nSpaceWidth;
        private int _nFontAscent;
        private int _nLineHeight;
        private int m_scaleAccelerator = -1;                // DrawStringScaled sets it and puts back -1
        private bool _bBold;
        private bool _bUnderline;
        private bool _bRotatedFont;
        private static char _lineBreakChar;
        private static bool _useLineBreakChar;
        private static int _text_w;
        private static int _text_h;
        private static int _text_leftCornerOffX;
        private static int _text_leftCornerOffY;
        private static short[] _warpTextInfo;
        private static char[] _itoa_buffer;
        /// <summary>
        /// A single static four-int array shared by every sprite.
        /// </summary>
        private static int[] nALetterRect = new int[4];

        /// <summary>The wrap info DrawPage passes to DrawPageB: what WraptextB fills.</summary>
        private short[] _sizes
        {
            // Returns the static _warpTextInfo array itself, not a copy, so a write through _sizes
            // changes it for every sprite.
            get { return _warpTextInfo; }
        }
    }
}
