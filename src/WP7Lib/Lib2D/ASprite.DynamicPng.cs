/*
 * Builds 8-bit palette PNG images in memory from decoded sprite module pixels, and also holds
 * module and screen-buffer scaling, a module image cache pool and palette blending for ASprite.
 * BuildPNG8 writes the signature, IHDR, PLTE, tRNS, a zlib stream holding one stored
 * (uncompressed) deflate block, and IEND into the static _png_result buffer through PutArray,
 * PutInt and the BeginChunk/EndChunk pair, which computes each chunk's CRC from the offset
 * BeginChunk records. Every build restarts at _png_size 0, so one build must finish before the
 * next begins. InitGlobalScaling and InitBufferScaling write the same static scale fields that
 * scaleX, scaleY, Resize and ScaleAndBlitBuffer read, so whichever runs last sets the factors for
 * both. The cache pool is a ring of packed palette/module entries per pool that evicts the oldest
 * cached module image when a new one is stored, and palette blending writes a mix of two palettes,
 * or of a palette and a colour, into an extra palette.
 */
using System;
using WP7Lib.Drawing;

namespace WP7Lib.Lib2D
{
  /**
   * @brief Main sprite class.
   *
   * An easy to use visual entity with all the necessary functions for drawing tile based 2D visual representations with pixel level precision and transparency
   *    
   * Intended usage pattern:
   * - a) First create a sprite file using any of our tools.
   * - b) Create an ASprite object with that file. This should be done once for each file defined in b) at the initialization stage of the game, and saved as a singleton or in a well known location.
   * - c) When drawing must call the ASprite.SetPalette function with the desired palette.
   * - d) Call the ASprite.SetFrame function with the desired animation frame.
   * - e) Call either ASprite.DrawFrame or ASprite.DrawModule or ASprite.DrawModuleWithTransform with the desired x and y offsets
   */
  public partial class ASprite
  {
    /// <summary>
    /// Runs once before the first static use of ASprite, so the CRC table and the shared PNG output
    /// buffer exist before any BuildPNG8 or Crc32 call when dynamic PNG building is enabled.
    /// </summary>
    static ASprite()
    {
      InitCrcTable();
    }

    /// <summary>
    /// Fills the 256-entry CRC-32 lookup table: each entry is its byte index shifted right eight
    /// times, XORing in CRC32_POLYNOMIAL whenever the bit shifted out is 1. It also allocates
    /// _png_result; with dynamic PNG off, neither is set up and every PNG method here returns
    /// early.
    /// </summary>
    private static void InitCrcTable()
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        _png_result = new byte[RalvaTorConfig.PNG_BUFFER_SIZE];
        for (int n = 0; n < 256; n++)
        {
          int c = n;
          for (int k = 8; k > 0; --k)
          {
            if ((c & 1) == 1)
            {
              // The uint cast makes the shift logical, so the sign bit of the negative polynomial
              // value does not spread into the high bits.
              c = (int)((uint)c >> 1) ^ CRC32_POLYNOMIAL;
            }
            else
            {
              c = (int)((uint)c >> 1);
            }
          }
          crcTable[n] = c;
        }
      }
    }

    #region Constants
    // Temporal buffer to hold a compiled PNG. We need to know the maximum image size that can be used.
    // The formula to calculate it is this:
    //   TMP_BUFFER_SIZE = maxWidth * maxHeight + PNG_INFO_SIZE + maxWidth * maxHeight / 256 * BLOCK_INFO_SIZE
    //
    // maxWidth = maximum module width that we want to support,
    // maxHeight = maximum module height that we want to support,
    // PNG_INFO_SIZE = maximum size possible for a PNG file (without data bytes)
    // BLOCK_INFO_SIZE = maximum size needed for a PNG block header
    //
    // CONSTANTS FOR PNG
    //
    static readonly int BLOCK_INFO_SIZE = 11;
    static readonly int PNG_INFO_SIZE = 57;
    static readonly int HEADER_LEVEL0_MAX_WBITS = 30938;
    static readonly byte[] MAGIC = { 137, 80, 78, 71, 13, 10, 26, 10 };
    static readonly byte[] IHDR = { (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
    static readonly byte[] PLTE = { (byte)'P', (byte)'L', (byte)'T', (byte)'E' };
    static readonly byte[] tRNS = { (byte)'t', (byte)'R', (byte)'N', (byte)'S' };
    static readonly byte[] IDAT = { (byte)'I', (byte)'D', (byte)'A', (byte)'T' };
    static readonly byte[] IEND = { (byte)'I', (byte)'E', (byte)'N', (byte)'D' };
    /// <summary>
    /// The five IHDR bytes that follow width and height; BuildPNG8 writes INFO8, which makes the
    /// IHDR data 4 + 4 + 5 = 13 bytes.
    /// </summary>
    static readonly byte[] INFO32 = { 0x08, 0x06, 0x00, 0x00, 0x00 };
    static readonly byte[] INFO8 = { 0x08, 0x03, 0x00, 0x00, 0x00 };

    /// <summary>
    /// A complete IEND chunk (zero length, type and its fixed CRC), appended as-is because IEND
    /// carries no data.
    /// </summary>
    static readonly byte[] MAGIC_IEND = { 0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82 };

    /// <summary>
    /// Copied at the start of the IDAT data, ahead of the two 16-bit length fields that BuildPNG8
    /// writes.
    /// </summary>
    static readonly byte[] MAGIC_IDAT_h = { (byte)0x78, (byte)0x9C, (byte)0x01 };
    #endregion

    /// <summary>
    /// Decodes the module's palette-index bytes and builds a PNG from them. _png_module is stored
    /// first because EndChunk and the Adler step index the precomputed tables by it. Returns null
    /// when dynamic PNG building is off.
    /// </summary>
    private WP7Lib.Drawing.Image BuildPNG8(int pal, bool bPalInited, int module, int width, int height, int flags)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        _png_module = module;
        return BuildPNG8(pal, bPalInited, DecodeImage_byte(module), width, height, flags);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Filled by InitCrcTable; entry n is the CRC register after shifting byte n through eight
    /// rounds.
    /// </summary>
    static readonly int[] crcTable = new int[256];
    static readonly int CRC32_POLYNOMIAL = unchecked((int)0xedb88320);
    /// <summary>
    /// Updates a running Adler-32 over len bytes of buf from index: s1 sums the bytes, s2 sums the
    /// running s1 values, both reduced modulo BASE, and the result packs s2 in the high 16 bits and
    /// s1 in the low. Start with adler = 1; for the single byte 0x01 that gives s1 = 2, s2 = 2,
    /// result 0x00020002.
    /// </summary>
    static long Adler32(long adler, byte[] buf, int index, int len)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        long s1 = (adler & 0xffff);
        long s2 = ((adler >> 16) & 0xffff);

        while (len > 0)
        {
          // The ADLER constant is chosen so that the longest string of 0xFF bytes
          // would still not cause the overflow s2. If the longest possible strip
          // is bigger than BASE, use the full strip range and then normalize using modulo.
          long k = len < NMAX ? len : NMAX;
          // At most NMAX bytes are added before reducing, so s1 and s2 are taken modulo BASE
          // before they could grow past the 32-bit range.
          len -= (int)k;
          while (k-- > 0)
          {
            s1 = s1 + (buf[index++] & 0xff);
            s2 = s2 + s1;
          }
          s1 %= BASE;
          s2 %= BASE;
        }
        return ((s2 << 16) | s1);
      }
      else
      {
        return 0L;
      }
    }

    /// <summary>
    /// Writes a full 8-bit palette PNG for a width by height index array into _png_result and hands
    /// the bytes to RalvaTor.CreateImage. flags selects one of eight flip/rotate transforms,
    /// applied while the rows are copied. When bPalInited is true the PLTE and tRNS bytes are not
    /// written: _png_size only skips over them, so the buffer must still hold them from an earlier
    /// build that used this palette; otherwise they are rebuilt from _pal_int or _pal_short.
    /// </summary>
    private WP7Lib.Drawing.Image BuildPNG8(int pal, bool bPalInited, byte[] data, int width, int height, int flags)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        int i, j, w;
        long adler = 1;

        // With precomputed CRCs, remember the palette for the PLTE/tRNS table lookups and reset
        // the chunk counter to IHDR before any chunk is closed.
        if (RalvaTorConfig.sprite_usePrecomputedCRC)
        {
          _cur_pal = pal;
          currentChunkType = CHUNK_IHDR;
        }

        // An empty module yields no image; this runs before any byte is written, so _png_size and
        // the buffer keep their previous contents.
        if (width == 0 || height == 0)
        {
          return null;
        }

        // A 90-degree rotation swaps the output dimensions, so IHDR and the row loop below use the
        // rotated sizes; a 2 by 3 module becomes 3 wide and 2 tall.
        if (RalvaTorConfig.sprite_useTransfRot && (flags & BS_AFLAG_TRANSFORM_ROT_90) != 0)
        {
          i = width;
          width = height;
          height = i;
        }

        // Every build starts over at the front of the shared buffer, overwriting the previous PNG.
        _png_size = 0;

        PutArray(MAGIC);

        BeginChunk(IHDR, 13);
        PutInt(width);
        PutInt(height);
        PutArray(INFO8);
        EndChunk();

        // Skip past PLTE and tRNS instead of writing them. Each chunk costs 12 bytes of length,
        // type and CRC plus its data, which is 3 bytes per colour for PLTE and 1 for tRNS, so a
        // 16-colour palette advances 60 and then 28 bytes.
        if (bPalInited)
        {
          if (RalvaTorConfig.sprite_useNokiaUI)
            _png_size += 12 + _pal_short[pal].Length * 3;
          else
            _png_size += 12 + _pal_int[pal].Length * 3;

          if (_alpha)
          {
            if (RalvaTorConfig.sprite_useNokiaUI)
              _png_size += 12 + _pal_short[pal].Length;
            else
              _png_size += 12 + _pal_int[pal].Length;
          }

          // Advance the counter twice, once for each skipped chunk, matching the one step per
          // chunk that EndChunk takes.
          if (RalvaTorConfig.sprite_usePrecomputedCRC)
          {
            currentChunkType++;
            currentChunkType++;
          }
        }
        else
        {
          int len;
          if (RalvaTorConfig.sprite_useNokiaUI)
          {
            len = _pal_short[pal].Length;
          }
          else
          {
            len = _pal_int[pal].Length;
          }

          // PLTE holds 3 bytes per palette entry.
          BeginChunk(PLTE, len * 3);

          int color;
          for (i = 0; i < len; i++)
          {
            if (RalvaTorConfig.sprite_useNokiaUI)
            {
              color = _pal_short[pal][i];
            }
            else
            {
              color = _pal_int[pal][i];
            }

            // Entries are ARGB ints; red, green and blue are written in that order and the top
            // byte goes to tRNS below, so 0x80FF4010 gives FF 40 10 here and 80 in tRNS.
            _png_result[_png_size++] = (byte)((color & 0xff0000) >> 16);
            _png_result[_png_size++] = (byte)((color & 0xff00) >> 8);
            _png_result[_png_size++] = (byte)(color & 0xff);
          }
          EndChunk();

          if (_alpha)
          {
            // tRNS holds one alpha byte per palette entry, taken from the top byte of each colour.
            BeginChunk(tRNS, len);
            for (i = 0; i < len; i++)
            {

              if (RalvaTorConfig.sprite_useNokiaUI)
              {
                _png_result[_png_size++] = (byte)((_pal_short[pal][i] & 0xff000000) >> 24);
              }
              else
              {
                _png_result[_png_size++] = (byte)((_pal_int[pal][i] & 0xff000000) >> 24);
              }
            }
            EndChunk();
          }
          else if (RalvaTorConfig.sprite_usePrecomputedCRC)
          {
            // Without alpha no tRNS chunk is written, so the counter steps past it to stay aligned
            // with IDAT.
            currentChunkType++;
          }
        }

        // zlib version + flags
        int idatSize = width * height + height;

        // idatSize counts one filter byte per row plus the pixels, so 4 by 3 gives 12 + 3 = 15.
        // The chunk adds BLOCK_INFO_SIZE 11: the 3 bytes copied from MAGIC_IDAT_h, the 4 length
        // bytes and the 4-byte Adler-32 written after the rows.
        BeginChunk(IDAT, idatSize + BLOCK_INFO_SIZE);

        Array.Copy(MAGIC_IDAT_h, 0, _png_result, _png_size, MAGIC_IDAT_h.Length);
        _png_size += 3;

        // Stored deflate block length, little-endian, followed by its one's complement. Only 16
        // bits are written, so idatSize must stay below 65536; for idatSize 15 the four bytes are
        // 0F 00 F0 FF.
        _png_result[_png_size++] = (byte)(idatSize & 0xff);
        _png_result[_png_size++] = (byte)((idatSize & 0xff00) >> 8);
        _png_result[_png_size++] = (byte)(~idatSize & 0xff);
        _png_result[_png_size++] = (byte)((~idatSize & 0xff00) >> 8);

        // add "height" filter-bytes and make it all with "width" bytes

        // The Adler checksum control applies to the decompressed image without filtering or alpha information, so set
        // the temporal boundaries just to add the image data per row.
        int adlerStart = _png_size;
        int pngMarker = width * height;

        // Both size checks only log; the build goes on after them.
        if (pngMarker >= data.Length)
        {
          Console.WriteLine("ERROR\t\t: BuildPNG8 data array too small look at, TMP_BUFFER_SIZE constant");
        }

        if (_png_size + pngMarker >= _png_result.Length)
        {
          Console.WriteLine("ERROR\t\t: BuildPNG8 _png_result array too small look at, PNG_BUFFER_SIZE constant");
        }

        // Each case writes height rows, each a filter byte followed by width palette indices,
        // reading data in a different order.
        switch (flags & BS_AFLAG_TRANSFORM_MASK)
        {
          case BS_AFLAG_TRANSFORM_NONE:
            for (j = 0; j < height; j++)
            {
              // Filter byte 0 means the row is stored unfiltered, so pixel bytes are copied with
              // no predictor work.
              _png_result[_png_size++] = 0;
              Array.Copy(data, j * width, _png_result, _png_size, width);
              _png_size += width;
            }
            break;
          case BS_AFLAG_TRANSFORM_FLIP_X:
            if (RalvaTorConfig.sprite_useTransfFlip)
            {
              for (j = 0; j < height; j++)
              {
                // w starts one past the end of source row j and is pre-decremented, so the row is
                // copied right to left.
                w = (j + 1) * width;
                _png_result[_png_size++] = 0;
                for (i = 0; i < width; i++)
                {
                  _png_result[_png_size++] = data[--w]; // flip me
                }
              }
            }
            break;
          case BS_AFLAG_TRANSFORM_FLIP_Y:
            if (RalvaTorConfig.sprite_useTransfFlip)
            {
              for (j = 0; j < height; j++)
              {
                _png_result[_png_size++] = 0;
                // Output row j takes source row height-1-j, turning the image upside down.
                Array.Copy(data, (height - j - 1) * width, _png_result, _png_size, width);
                _png_size += width;
              }
            }
            break;
          case BS_AFLAG_TRANSFORM_FLIP_X_Y:
            if (RalvaTorConfig.sprite_useTransfFlip)
            {
              for (j = 0; j < height; j++)
              {
                // w starts one past the end of source row height-1-j and counts down, reversing
                // both axes, so the whole image comes out in reverse order.
                w = (height - j) * width;
                _png_result[_png_size++] = 0;
                for (i = 0; i < width; i++)
                {
                  _png_result[_png_size++] = data[--w];
                }
              }
            }
            break;
          case BS_AFLAG_TRANSFORM_ROT_90:
            if (RalvaTorConfig.sprite_useTransfRot)
            {
              for (j = 0; j < height; j++)
              {
                _png_result[_png_size++] = 0;
                for (i = 0; i < width; i++)
                {
                  // width and height are already swapped, so the source row stride is height, the
                  // module's original width. Output pixel (i, j) takes source column j of row
                  // width-1-i, a clockwise rotation: for a 2 by 3 module, output row 0 is source
                  // column 0 read from bottom to top.
                  _png_result[_png_size++] = data[(width - 1 - i) * height + j];
                }
              }
            }
            break;
          case BS_AFLAG_TRANSFORM_ROT_90_FLIP_X:
            if (RalvaTorConfig.sprite_useTransfRot && RalvaTorConfig.sprite_useTransfFlip)
            {
              for (j = 0; j < height; j++)
              {
                _png_result[_png_size++] = 0;
                for (i = 0; i < width; i++)
                {
                  // Like the plain rotation but reading source column height-1-j, the same as
                  // mirroring the source left to right before the clockwise rotation.
                  _png_result[_png_size++] = data[(width - 1 - i) * height + (height - 1 - j)];
                }
              }
            }
            break;
          case BS_AFLAG_TRANSFORM_ROT_90_FLIP_Y:
            if (RalvaTorConfig.sprite_useTransfRot && RalvaTorConfig.sprite_useTransfFlip)
            {
              for (j = 0; j < height; j++)
              {
                _png_result[_png_size++] = 0;
                for (i = 0; i < width; i++)
                {
                  // Output pixel (i, j) reads source row i, column j, a transpose, the same as
                  // mirroring the source top to bottom before the clockwise rotation.
                  _png_result[_png_size++] = data[i * height + j];
                }
              }
            }
            break;
          case BS_AFLAG_TRANSFORM_ROT_90_FLIP_X_Y:
            if (RalvaTorConfig.sprite_useTransfRot && RalvaTorConfig.sprite_useTransfFlip)
            {
              for (j = 0; j < height; j++)
              {
                _png_result[_png_size++] = 0;
                for (i = 0; i < width; i++)
                {
                  // Reads source row i, column height-1-j, the source mirrored on both axes before
                  // the clockwise rotation, which is a counter-clockwise rotation.
                  _png_result[_png_size++] = data[i * height + (height - 1 - j)];
                }
              }
            }
            break;
          default:
            break;
        }

        // With precomputed CRCs the Adler-32 comes from _PNG_packed_IDAT_ADLER unless sprite flags
        // are used and BS_PNG_CRC is clear, in which case it is computed. Either way it covers the
        // idatSize bytes from adlerStart: the filter bytes and pixels, not the block length
        // fields.
        if (RalvaTorConfig.sprite_usePrecomputedCRC)
        {
          if (RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_PNG_CRC) == 0)
          {
            adler = Adler32(adler, _png_result, adlerStart, idatSize);
            PutInt((int)adler);
          }
          else
          {
            PutInt(_PNG_packed_IDAT_ADLER[_png_module]);
          }
        }
        else
        {
          adler = Adler32(adler, _png_result, adlerStart, idatSize);
          PutInt((int)adler);
        }

        // Closes IDAT; its CRC range runs from the IDAT type through the Adler-32 just written.
        EndChunk();

        // IEND is copied whole, CRC included, so it needs no EndChunk, and only the first
        // _png_size bytes are handed on.
        PutArray(MAGIC_IEND);
        return RalvaTor.CreateImage(_png_result, 0, _png_size);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Appends array at the write position and moves the position past it.
    /// </summary>
    private static void PutArray(byte[] array)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        Array.Copy(array, 0, _png_result, _png_size, array.Length);
        _png_size += array.Length;
      }
    }

    /// <summary>
    /// Writes n big-endian, as PNG lengths and CRCs are stored; 13 becomes 00 00 00 0D.
    /// </summary>
    private static void PutInt(int n)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        _png_result[_png_size++] = (byte)((n >> 24) & 0xff);
        _png_result[_png_size++] = (byte)((n >> 16) & 0xff);
        _png_result[_png_size++] = (byte)((n >> 8) & 0xff);
        _png_result[_png_size++] = (byte)((n) & 0xff);
      }
    }

    /// <summary>
    /// Writes the chunk length, then marks where the CRC starts, so EndChunk's CRC covers the type
    /// and data but not the length field. len must equal the data bytes written before EndChunk,
    /// because nothing checks it.
    /// </summary>
    private void BeginChunk(byte[] name, int len)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        PutInt(len);
        _png_start_crc = _png_size;
        PutArray(name);
      }
    }

    /// <summary>
    /// Appends the CRC of everything written since BeginChunk. With precomputed CRCs and either
    /// sprite flags unused or BS_PNG_CRC set, the value comes from a table picked by
    /// currentChunkType: IHDR and IDAT by module, PLTE and tRNS by palette. The counter advances on
    /// every call, so chunks must be closed in IHDR, PLTE, tRNS, IDAT order, with skipped chunks
    /// counted in BuildPNG8.
    /// </summary>
    private void EndChunk()
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        if (RalvaTorConfig.sprite_usePrecomputedCRC)
        {
          if (RalvaTorConfig.sprite_useBSpriteFlags && (_bs_flags & BS_PNG_CRC) == 0)
          {
            PutInt(Crc32(_png_result, _png_start_crc, _png_size - _png_start_crc, 0));
          }
          else
          {
            if (currentChunkType == CHUNK_IHDR)
            {
              PutInt(_PNG_packed_IHDR_CRC[_png_module]);
            }
            else if (currentChunkType == CHUNK_PLTE)
            {
              PutInt(_PNG_packed_PLTE_CRC[_cur_pal]);
            }
            else if (currentChunkType == CHUNK_tRNS)
            {
              PutInt(_PNG_packed_tRNS_CRC[_cur_pal]);
            }
            else if (currentChunkType == CHUNK_IDAT)
            {
              PutInt(_PNG_packed_IDAT_CRC[_png_module]);
            }
          }

          currentChunkType++;
        }
        else
        {
          PutInt(Crc32(_png_result, _png_start_crc, _png_size - _png_start_crc, 0));
        }
      }
    }

    /// <summary>
    /// Table-driven CRC-32 over count bytes from start. The register is inverted on entry and exit,
    /// so passing an earlier result as crc continues it over the next piece, and 0 starts a fresh
    /// one.
    /// </summary>
    public static int Crc32(byte[] buffer, int start, int count, int crc)
    {
      if (RalvaTorConfig.sprite_useDynamicPng)
      {
        crc ^= unchecked((int)0xffffffff);

        while (count-- != 0)
        {
          // The low byte of register XOR data indexes crcTable; the uint cast keeps the right
          // shift logical so the top byte fills with zeros.
          crc = crcTable[(crc ^ buffer[start++]) & 0xff] ^ (int)((uint)crc >> 8);
        }

        return crc ^ unchecked((int)0xffffffff);
      }
      else
      {
        return 0;
      }
    }

    private const long BASE = 65521; /* largest prime smaller than 65536 */
    private const int NMAX = 5552; /* largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1 */

    //////////////////////

    /** Scaling factor. */
    private static bool s_resizeOn = false;
    /// <summary>
    /// Shared by module and buffer scaling: InitGlobalScaling and InitBufferScaling both overwrite
    /// these, and scaleX, scaleY, Resize and ScaleAndBlitBuffer all read them.
    /// </summary>
    private static bool s_resizeUseShifts = false;

    /// <summary>
    /// In shift mode the resized sizes are the original sizes shifted left; in generic mode they
    /// are the target sizes and scaleX/scaleY divide by the original sizes, which must then be
    /// non-zero.
    /// </summary>
    private static int s_originalWidth = 0;
    private static int s_originalHeight = 0;
    private static int s_resizedWidth = 0;
    private static int s_resizedHeight = 0;
    private static int s_resizeShiftX = 0;
    private static int s_resizeShiftY = 0;

    /**
     * Initializes the scaling used when drawing sprite modules. This doesn't affect the frames which must be 
     * pre-exported with the final dimensions in Sprite Editor.
     *
     * @param originalW  Original module width.
     * @param originalH  Original module height.
     * @param targetW    Desired module width, or number of bit shifts (for powers of two scale).
     * @param targetH    Desired module height, or number of bit shifts (for powers of two scale).
     * @param useShift   Scaling type: <code>true</code> a powers of two scale is used (in this case targetW and targetH set the number of bit shifts);
     *                                 <code>flase</code> a generic scaling method is used (in this case the actual dimensions are required for the width and
     *                                 height parameters)
     */
    public static void InitGlobalScaling(int originalW, int originalH, int targetW, int targetH, bool useShift)
    {
      if (RalvaTorConfig.sprite_useResize)
      {
        s_originalWidth = originalW;
        s_originalHeight = originalH;
        if (useShift)
        {
          // Rejects negative shift counts; the original size is already stored by then, but the
          // mode and factors keep their earlier values.
          if ((targetW < 0 ? -1 : 1) < 0 || (targetH < 0 ? -1 : 1) < 0)
          {
            Console.WriteLine(
                "InitGlobalScaling: Can't use negative shifts! Can only scale up!");
            return;
          }

          s_resizeUseShifts = true;
          s_resizeShiftX = targetW;
          s_resizeShiftY = targetH;
          // A 120 by 160 original with shifts 1 and 1 gives 240 by 320.
          s_resizedWidth = s_originalWidth << s_resizeShiftX;
          s_resizedHeight = s_originalHeight << s_resizeShiftY;
        }
        else
        {
          s_resizeUseShifts = false;
          s_resizedWidth = targetW;
          s_resizedHeight = targetH;
        }

        // With a fixed transform buffer, transform_int is reallocated for the largest scaled
        // module: TMP_BUFFER_SIZE scaled by both factors, four times larger for shifts 1 and 1.
        // This comes after the factors are set so scaleX and scaleY already use them.
        if (!RalvaTorConfig.sprite_useDynamicTransformBuffer)
        {
          if (transform_int != null)
          {
            transform_int = null;
          }
          int max_size = scaleY(scaleX(RalvaTorConfig.TMP_BUFFER_SIZE));
          transform_int = new int[max_size];
        }

        s_resizeOn = true;
      }
    }

    /**
     * Returns a horizontally scaled coordinate according to the resize factor set in InitScaling.
     * 
     * @param x Unscaled coordinate.
     * @return Scaled valued of x.
     */
    public static int scaleX(int x)
    {
      if (RalvaTorConfig.sprite_useResize)
      {
        if (s_resizeUseShifts)
        {
          return x << s_resizeShiftX;
        }
        else
        {
          // Generic mode truncates: with 120 scaled to 180, x = 7 gives 7 × 180 / 120 = 10.
          return (x * s_resizedWidth) / s_originalWidth;
        }
      }
      else
      {
        return x;
      }
    }

    /**
     * Returns a vertically scaled coordinate according to the resize factor set in InitScaling.
     * 
     * @param y Unscaled coordinate.
     * @return Scaled valued of y.
     */
    public static int scaleY(int y)
    {
      if (RalvaTorConfig.sprite_useResize)
      {
        if (s_resizeUseShifts)
        {
          return y << s_resizeShiftY;
        }
        else
        {
          // Same truncating rule as scaleX, using the height factors.
          return (y * s_resizedHeight) / s_originalHeight;
        }
      }
      else
      {
        return y;
      }
    }

    /// <summary>
    /// Decodes the module to ARGB ints and scales it nearest-neighbour to scaleX(width) by
    /// scaleY(height). With a dynamic transform buffer each call returns a new array of exactly
    /// that size; otherwise it returns the shared transform_int, which the next call overwrites and
    /// which can be longer than the scaled module. Returns null when resizing is off.
    /// </summary>
    private
    int[] DecodeImageAndResize(int module)
    {
      if (RalvaTorConfig.sprite_useResize)
      {
        int[] src = DecodeImage_int(module);
        int sW = GetModuleWidth(module);
        int sH = GetModuleHeight(module);

        if (RalvaTorConfig.sprite_useDynamicTransformBuffer)
        {
          int trans_buffer_size = scaleX(sW) * scaleY(sH);
          int[] dst = new int[trans_buffer_size];
          Resize(src, dst, sW, sH, scaleX(sW), scaleY(sH));
          return dst;
        }
        else
        {
          Resize(src, transform_int, sW, sH, scaleX(sW), scaleY(sH));
          return transform_int;
        }
      }
      else
      {
        return null;
      }
    }

    /**
     * Resizes the source array between two different sizes.
     * 
     * @param src Source array.
     * @param dst Destination array.
     * @param sW Source width.
     * @param sH Source height.
     * @param dW Destination width.
     * @param dH Destination height.
     */
    private void Resize(int[] src, int[] dst, int sW, int sH, int dW, int dH)
    {
      // Nearest-neighbour: each destination pixel copies the source pixel its coordinates map back
      // to, filling dst backwards from its last pixel. With shifts 1 and 1, destination rows 0 and
      // 1 both read source row 0 and columns 4 and 5 both read column 2; in generic mode 3 rows
      // scaled to 5 make destination row 4 read row 4 × 3 / 5 = 2.
      if (RalvaTorConfig.sprite_useResize)
      {
        int srcIdx;
        int dstIdx = 0;
        if (s_resizeUseShifts)
        {
          for (int j = dH - 1; j >= 0; --j)
          {
            srcIdx = (j >> s_resizeShiftY) * sW;
            dstIdx = (j + 1) * dW - 1;
            for (int i = dW - 1; i >= 0; --i)
            {
              dst[dstIdx--] = src[srcIdx + (i >> s_resizeShiftX)];
            }
          }
        }
        else
        {
          for (int j = dH - 1; j >= 0; --j)
          {
            srcIdx = ((j * sH) / dH) * sW;
            dstIdx = (j + 1) * dW - 1;
            for (int i = dW - 1; i >= 0; --i)
            {
              dst[dstIdx--] = src[srcIdx + (i * sW) / dW];
            }
          }
        }
      }
    }

    /** Software double buffering scaling */
    private static int[] s_resizeSrcBuffer;
    /// <summary>
    /// Screen-sized source and scaled destination pixel arrays, allocated by InitBufferScaling and
    /// reused by every ScaleAndBlitBuffer call.
    /// </summary>
    private static int[] s_resizeDstBuffer;

    /**
     * Initializes software scaling for the double buffer.
     *
     * @param targetW    Desired buffer width, or number of bit shifts (for powers of two scale).
     * @param targetH    Desired buffer height, or number of bit shifts (for powers of two scale).
     * @param useShift   Scaling type: <code>true</code> a powers of two scale is used (in this case targetW and targetH set the number of bit shifts);
     *                                 <code>flase</code> a generic scaling method is used (in this case the actual dimensions are required for the width and
     *                                 height parameters)
     */
    public static void InitBufferScaling(int targetW, int targetH, bool useShift)
    {
      // The original size is the screen size at call time and both buffers are sized from it; they
      // keep that size until this runs again. Module scaling afterwards also uses the factors set
      // here.
      if (RalvaTorConfig.useSoftwareDoubleBuffer && RalvaTorConfig.useSoftwareDoubleBufferScaling)
      {
        s_originalWidth = RalvaTor.GetScreenWidth();
        s_originalHeight = RalvaTor.GetScreenHeight();
        if (useShift)
        {
          // Rejects negative shift counts after the screen size has been stored, leaving the mode,
          // factors and buffers as they were.
          if ((targetW < 0 ? -1 : 1) < 0 || (targetH < 0 ? -1 : 1) < 0)
          {
            Console.WriteLine(
                "InitBufferScaling: Can't use negative shifts! Can only scale up!");
            return;
          }

          s_resizeUseShifts = true;
          s_resizeShiftX = targetW;
          s_resizeShiftY = targetH;
          s_resizedWidth = s_originalWidth << s_resizeShiftX;
          s_resizedHeight = s_originalHeight << s_resizeShiftY;
        }
        else
        {
          s_resizeUseShifts = false;
          s_resizedWidth = targetW;
          s_resizedHeight = targetH;
        }

        // A 240 by 320 screen with shifts 1 and 1 gives buffers of 76,800 and 307,200 ints.
        s_resizeSrcBuffer = new int[s_originalWidth * s_originalHeight];
        s_resizeDstBuffer = new int[s_resizedWidth * s_resizedHeight];
      }
      else
      {
        Console.WriteLine(
                "InitBufferScaling: Must set useSoftwareDoubleBuffer and useSoftwareDoubleBufferScaling to TRUE!");
      }
    }

    /**
     * Software scaling the content of the double buffer using Graphics.drawRGB.
     *
     * @param   g       Graphics context to draw the scaled buffer to
     * @param   buffer  The double buffer to scale.
     */
    public static void ScaleAndBlitBuffer(Graphics g, WP7Lib.Drawing.Image buffer)
    {
      if (RalvaTorConfig.useSoftwareDoubleBuffer && RalvaTorConfig.useSoftwareDoubleBufferScaling)
      {
        // Zero resized sizes mean no scaling has been set up yet.
        if (s_resizedWidth == 0 && s_resizedHeight == 0)
        {
          Console.WriteLine("ScaleAndBlitBuffer: Must call InitBufferScaling before this will work!");
          return;
        }

        if (buffer == null)
        {
          Console.WriteLine("ScaleAndBlitBuffer: Incoming buffer is null!");
          return;
        }

        // Copies the whole unscaled buffer image into s_resizeSrcBuffer, s_originalWidth ints per
        // row.
        RalvaTor.GetRGB(buffer, s_resizeSrcBuffer, 0, s_originalWidth, 0, 0, s_originalWidth, s_originalHeight);

        int srcIdx;
        int dstIdx = 0;
        if (s_resizeUseShifts)
        {
          // Fast path for doubling both axes: each source pixel fills a 2 by 2 block, tmpIdx
          // writing destination row 2y and tmpResizedWidthIdx row 2y+1, which starts tmpB = twice
          // the original width later. After each source row both jump one more destination row;
          // with an original width of 3, pixel 0 goes to 0, 1, 6 and 7, and source row 1 starts at
          // 12.
          if (s_resizeShiftX == 1 && s_resizeShiftY == 1)
          {
            int i = 0;
            int srcLen = s_originalWidth * s_originalHeight;
            int tmpB = s_originalWidth << 1;

            int tmpIdx = 0;

            int tmpResizedWidthIdx = tmpB;

            int tmpInt = 0;

            int tmpOrgWidth = s_originalWidth;

            while (i < srcLen)
            {
              tmpInt = s_resizeSrcBuffer[i++];
              s_resizeDstBuffer[tmpIdx++] = tmpInt;
              s_resizeDstBuffer[tmpIdx++] = tmpInt;
              s_resizeDstBuffer[tmpResizedWidthIdx++] = tmpInt;
              s_resizeDstBuffer[tmpResizedWidthIdx++] = tmpInt;
              if (--tmpOrgWidth == 0)
              {
                tmpIdx += tmpB;
                tmpResizedWidthIdx += tmpB;
                tmpOrgWidth = s_originalWidth;
              }
            }
          }
          else
          {
            // Other shift counts use the same backward nearest-neighbour mapping as Resize.
            for (int j = s_resizedHeight - 1; j >= 0; --j)
            {
              srcIdx = (j >> s_resizeShiftY) * s_originalWidth;
              dstIdx = (j + 1) * s_resizedWidth - 1;
              for (int i = s_resizedWidth - 1; i >= 0; --i)
              {
                s_resizeDstBuffer[dstIdx--] = s_resizeSrcBuffer[srcIdx + (i >> s_resizeShiftX)];
              }
            }
          }
        }
        else
        {
          // Generic sizes map each destination row and column back by proportion, truncating.
          for (int j = s_resizedHeight - 1; j >= 0; --j)
          {
            srcIdx = ((j * s_originalHeight) / s_resizedHeight) * s_originalWidth;
            dstIdx = (j + 1) * s_resizedWidth - 1;
            for (int i = s_resizedWidth - 1; i >= 0; --i)
            {
              s_resizeDstBuffer[dstIdx--] = s_resizeSrcBuffer[srcIdx + (i * s_originalWidth) / s_resizedWidth];
            }
          }
        }

        // Draws the scaled pixels at the origin, using the scaled width as the row length.
        g.drawRGB(s_resizeDstBuffer, 0, s_resizedWidth, 0, 0, s_resizedWidth, s_resizedHeight, false);
      }
      else
      {
        Console.WriteLine(
                "ScaleAndBlitBuffer: Must set useSoftwareDoubleBuffer and useSoftwareDoubleBufferScaling to TRUE!");
      }
    }

    /** Allocates an array for pool caching operations. *
     *
     * @param poolCount
     */
    public static void InitCachePool(int poolCount)
    {
      // Allocates the per-pool tables only; poolCount fixes the valid pool indices, and each pool
      // still needs InitPoolSize before use.
      if (RalvaTorConfig.sprite_useCachePool)
      {
        _poolCacheStack = new short[poolCount][];
        _poolCacheSprites = new ASprite[poolCount][];
        _poolCacheStackIndex = new int[poolCount];
        _poolCacheStackMax = new int[poolCount];
      }
    }

    /** Initializes a cache pool with the given size
     *
     * @param   poolIndex   Index of the pool. Must be between 0 and poolCount-1.
     * @param   size        Size of the new pool.
     */
    public static void InitPoolSize(int poolIndex, int size)
    {
      // A pool is a ring of size slots: _poolCacheStack holds packed palette/module values and
      // _poolCacheSprites the sprite owning each, with every slot starting at -1 for empty.
      if (RalvaTorConfig.sprite_useCachePool)
      {
        _poolCacheStackMax[poolIndex] = size;
        _poolCacheStack[poolIndex] = new short[size];
        _poolCacheSprites[poolIndex] = new ASprite[size];
        for (int i = 0; i < _poolCacheStack[poolIndex].Length; i++)
        {
          _poolCacheStack[poolIndex][i] = -1;
        }
      }
    }

    /** Releases the memory allocated for the pool with the given index.
     *
     * @param   poolIndex   Index of the pool. Must be between 0 and poolCount-1.
     *
     */
    public static void ResetCachePool(int poolIndex)
    {
      // Drops the pool's arrays and zeroes its ring position and size, so InitPoolSize must run
      // again before the pool is used.
      if (RalvaTorConfig.sprite_useCachePool)
      {
        _poolCacheStack[poolIndex] = null;
        _poolCacheSprites[poolIndex] = null;
        _poolCacheStackIndex[poolIndex] = 0;
        _poolCacheStackMax[poolIndex] = 0;
      }
    }

    /** Associates a cache pool with this sprite file.
     *
     * @param   pool        Index of the pool previously initialized with InitPoolSize.
     */
    public void SetPool(int poolIndex)
    {
      // Records the pool for this sprite and creates the per-palette, per-module cache arrays in
      // the form the configuration uses, keeping any that already exist. With dynamic PNG on, only
      // the pool index is set and a warning is logged.
      if (RalvaTorConfig.sprite_useCachePool)
      {
        _cur_pool = poolIndex;
        if (RalvaTorConfig.sprite_useDynamicPng)
        {
          Console.WriteLine("WARNING_SetPool : The cache pool is nonsupport with RalvaTorConfig.sprite_useDynamicPng ASprite_CachePool.jpp   " + 77);
        }
        else
        {
          if (RalvaTorConfig.sprite_useNokiaUI)
          {
            if (_modules_image_shortAAA == null)
            {
              _modules_image_shortAAA = new short[_palettes][][];
              for (int p = 0; p < _palettes; p++)
              {
                _modules_image_shortAAA[p] = new short[_nModules][];
              }
            }
          }
          else
          {
            if (RalvaTorConfig.sprite_useCacheRGBArrays ||
                    (RalvaTorConfig.sprite_useManualCacheRGBArrays && (_flags & FLAG_USE_RGB_ARRAY) != 0))
            {
              if (_module_image_intAAA == null)
              {
                _module_image_intAAA = new int[_palettes][][];
                for (int p = 0; p < _palettes; p++)
                {
                  _module_image_intAAA[p] = new int[_nModules][];
                }
              }
            }
            else
            {
              if (_module_image_imageAA == null)
              {
                _module_image_imageAA = new WP7Lib.Drawing.Image[_palettes][];
                for (int p = 0; p < _palettes; p++)
                {
                  _module_image_imageAA[p] = new WP7Lib.Drawing.Image[_nModules];
                }
              }
            }
          }

        }
      }
    }

    private void UpdatePoolCache(int module, object cached)
    {
      UpdatePoolCache(module, 0, cached);
    }

    /// <summary>
    /// Stores a newly built module image for the current palette in this sprite's cache and records
    /// it in the pool ring, evicting what the slot held. Does nothing if the module is already
    /// cached. size matters only in the RGB-array case, where cached is copied into an int array of
    /// that length; the two-argument form passes 0.
    /// </summary>
    private void UpdatePoolCache(int module, int size, object cached)
    {
      if (RalvaTorConfig.sprite_useCachePool && _cur_pool >= 0)
      {
        if (RalvaTorConfig.sprite_useNokiaUI)
        {
          if (_modules_image_shortAAA[_crt_pal][module] != null)
          {
            return;
          }
        }
        else
        {
          if (_module_image_imageAA[_crt_pal][module] != null)
          {
            return;
          }
        }

        // index is the oldest slot, the next one to be reused.
        int index = _poolCacheStackIndex[_cur_pool];

        short cachedValue = _poolCacheStack[_cur_pool][index];
        // Packed values keep the palette above bit 10 and the module in the INDEX_MASK bits; -1
        // marks an empty slot, which the sign test below skips.
        int cachedPal = cachedValue >> 10;
        int cachedModule = cachedValue & INDEX_MASK;

        // Evict by clearing the previous owner's cache entry, so that sprite no longer holds the
        // image.
        if (cachedValue >= 0)
        {
          ASprite cachedSprite = _poolCacheSprites[_cur_pool][index];
          if (cachedSprite != null)
          {
            if (RalvaTorConfig.sprite_useNokiaUI)
            {
              cachedSprite._modules_image_shortAAA[cachedPal][cachedModule] = null;
            }
            else
            {
              cachedSprite._module_image_imageAA[cachedPal][cachedModule] = null;
            }
          }
        }

        // Module 5 with palette 2 packs to 5 + 2 × 1024 = 2053.
        short packedValue = (short)((module & INDEX_MASK) + (_crt_pal << 10));
        _poolCacheStack[_cur_pool][index] = packedValue;
        _poolCacheSprites[_cur_pool][index] = this;

        // Advance the ring; in a pool of 4, index 3 wraps to 0.
        _poolCacheStackIndex[_cur_pool] = (_poolCacheStackIndex[_cur_pool] + 1) % _poolCacheStackMax[_cur_pool];

        if (RalvaTorConfig.sprite_useNokiaUI)
        {
          _modules_image_shortAAA[_crt_pal][module] = (short[])cached;
        }
        else
        {
          if (RalvaTorConfig.sprite_useCacheRGBArrays ||
                      (RalvaTorConfig.sprite_useManualCacheRGBArrays && (_flags & FLAG_USE_RGB_ARRAY) != 0))
          {
            // Reuse the existing int array when it already has the right length, else allocate one
            // of size.
            if (_module_image_intAAA[_crt_pal][module] == null ||
                _module_image_intAAA[_crt_pal][module].Length != size)
            {
              _module_image_intAAA[_crt_pal][module] = new int[size];
            }
            Array.Copy(((int[])cached), 0, _module_image_intAAA[_crt_pal][module], 0, size);
          }
          else
          {
            _module_image_imageAA[_crt_pal][module] = (WP7Lib.Drawing.Image)cached;
          }
        }
      }
    }

    /// <summary>
    /// Allocates a spare palette as the blend target, records the two sources (or a palette and a
    /// colour when useColor is set), builds the palette for initBlend and, if cacheImages is set,
    /// builds the module images for it. Returns the new palette index.
    /// </summary>
    private int PaletteBlending_InitStatic(int paletteA, int paletteB, int initBlend, bool cacheImages, bool useColor)
    {
      _palBlend_UseOneColor = useColor;
      _palBlend_srcA = paletteA;
      _palBlend_srcB = paletteB;
      _palBlend_dest = AllocateExtraPalette();
      PaletteBlending_SetBlend(initBlend);

      if (cacheImages)
      {
        BuildCacheImages(_palBlend_dest, 0, -1, -1);
      }
      return _palBlend_dest;
    }

    /// <summary>
    /// Adds per-module state for PaletteBlending_SynchCache: each byte records the blend value a
    /// module's cached image was built with. When images were cached at init all modules are marked
    /// current; otherwise they stay 0.
    /// </summary>
    private int PaletteBlending_InitDynamic(int paletteA, int paletteB, int initBlend, bool cacheImages, bool useColor)
    {
      PaletteBlending_InitStatic(paletteA, paletteB, initBlend, cacheImages, useColor);

      if (RalvaTorConfig.sprite_useDynamicPaletteBlendingCache)
      {
        _palBlend_ModuleState = new byte[_nModules];
        if (cacheImages)
        {
          for (int n = 0; n < _nModules; n++)
          {
            _palBlend_ModuleState[n] = (byte)_palBlend_current;
          }
        }
      }
      return _palBlend_dest;
    }

    /// <summary>
    /// Clamps to 0–255 after the assertion and rebuilds the blended palette only when the value
    /// changes; cached module images are left alone here and brought up to date by
    /// PaletteBlending_SynchCache.
    /// </summary>
    private void PaletteBlending_SetBlend(int blendValue)
    {
      RalvaTor.Assert(blendValue >= 0 && !(blendValue > 255), "PaletteBlending: Blend value must be [0,255]!");
      blendValue = blendValue < 0 ? 0 : blendValue > 255 ? 255 : blendValue;
      if (blendValue != _palBlend_current)
      {
        PaletteBlending_BuildPalette(blendValue);
        _palBlend_current = blendValue;
      }
    }

    private int PaletteBlending_GetBlend()
    {
      return _palBlend_current;
    }

    /// <summary>
    /// Finds runs of consecutive modules whose recorded blend differs from the current one, marks
    /// them current and rebuilds each run with one BuildCacheImages call. The loop goes one past
    /// the last module so a run ending there is flushed: if modules 2, 3, 4 and 7 of 8 are stale,
    /// the calls cover 2–4 and 7–7.
    /// </summary>
    private void PaletteBlending_SynchCache()
    {
      if (RalvaTorConfig.sprite_useDynamicPaletteBlendingCache)
      {
        RalvaTor.Assert(_palBlend_ModuleState != null, "PaletteBlending: Can't synch cache if PaletteBlending_InitDynamic has never been called, or if dynamic has been released!");

        int start = -1;
        int finish = -1;
        for (int n = 0; n <= _nModules; n++)
        {
          if ((n < _nModules) && _palBlend_ModuleState[n] != (byte)_palBlend_current)
          {
            _palBlend_ModuleState[n] = (byte)_palBlend_current;
            if (start == -1)
            {
              start = n;
            }
            finish = n;
          }
          else
          {
            if (start != -1)
            {
              BuildCacheImages(_crt_pal, start, finish, -1);
              start = -1;
              finish = -1;
            }
          }
        }
      }
    }

    /// <summary>
    /// After this, PaletteBlending_SynchCache asserts until PaletteBlending_InitDynamic runs again.
    /// </summary>
    private void PaletteBlending_ReleaseDynamic()
    {
      if (RalvaTorConfig.sprite_useDynamicPaletteBlendingCache)
      {
        _palBlend_ModuleState = null;
      }
    }

    const int k_itoa_buffer_size = 33;

    // ------------------------
    // --- SPRITE PALETTES ---
    // -----------------------
    static int _index1 = -1;
    static int _index2 = -1;
    static int _indexMax = -1;

    /// <summary>
    /// Rebuilds the blend palette from the sources recorded by PaletteBlending_InitStatic.
    /// </summary>
    private bool PaletteBlending_BuildPalette(int blendValue)
    {
      return PaletteBlending_BuildPalette(blendValue, _palBlend_srcA, _palBlend_srcB, _palBlend_dest, _palBlend_UseOneColor);
    }

    /// <summary>
    /// Writes paletteA mixed with paletteB (or with the colour passed in paletteB when useOneColor
    /// is set) into paletteResult, with blendValue/256 as the weight of the second source. Returns
    /// true when any resulting entry is not fully opaque or the sprite has alpha. Only int palettes
    /// are handled; with short palettes it does nothing and returns false.
    /// </summary>
    private
    bool PaletteBlending_BuildPalette(int blendValue, int paletteA,
        int paletteB, int paletteResult, bool useOneColor)
    {
      if (!RalvaTorConfig.sprite_useNokiaUI)
      {
        RalvaTor.Assert(blendValue >= 0 && !(blendValue > 255), "PaletteBlending: Blend value must be [0,255]!");
        RalvaTor.Assert(paletteA >= 0 && paletteA < _palettes, "PaletteBlending: Palette parameter 1 must be a valid palette");
        RalvaTor.Assert(paletteResult >= 0 && paletteResult < _palettes, "PaletteBlending: Palette parameter 3 must be a valid palette");

        if (!useOneColor)
        {
          RalvaTor.Assert(paletteB >= 0 && paletteB < _palettes, "PaletteBlending: Palette parameter 2 must be a valid palette");
        }

        bool hasTransparency = false;
        int[] newPalette_int = _pal_int[paletteA];
        int[] resultPalette_int = _pal_int[paletteResult];
        int colors = _colors;

        int a, b;

        if (!useOneColor)
        {
          int[] mergePalette_int = _pal_int[paletteB];
          while (--colors >= 0)
          {
            // Entries whose RGB is 0xff00ff keep that colour with alpha 0 in the result and count
            // as transparency.
            if ((newPalette_int[colors] & 0x00ffffff) == 0x00ff00ff)
            {
              hasTransparency = true;

              // first color must be alpha
              resultPalette_int[colors] = 0x00ff00ff;
            }
            else
            {
              // Two channels are blended per multiply: the 0x00ff00ff mask puts red and blue in
              // separate 16-bit lanes with room for the product. For one lane with a = 0x40, b =
              // 0xC0 and blend 128, 0x40 + (0x80 × 128 >> 8) = 0x80.
              a = newPalette_int[colors] & 0x00ff00ff;
              b = mergePalette_int[colors] & 0x00ff00ff;
              resultPalette_int[colors] = a + (((b - a) * blendValue) >> 8) & 0x00ff00ff;

              // Alpha and green are shifted into the same lanes; adding a << 8 and masking with
              // 0xff00ff00 keeps the high byte of each lane, which is already in its final
              // position, so no shift back is needed.
              a = (newPalette_int[colors] >> 8) & 0x00ff00ff;
              b = (mergePalette_int[colors] >> 8) & 0x00ff00ff;
              resultPalette_int[colors] |= (a << 8) + (b - a) * blendValue & unchecked((int)0xff00ff00);

              if ((resultPalette_int[colors] & unchecked((int)0xff000000)) != unchecked((int)0xff000000))
              {
                hasTransparency = true;
              }
            }
          }
        }
        else
        {
          // Here paletteB is an ARGB colour, not an index. Its lanes are pre-multiplied by
          // blendValue once and each entry is weighted by 256 − blendValue, so blend 64 gives
          // three quarters palette and one quarter colour.
          a = (paletteB & 0x00ff00ff) * blendValue;
          b = ((paletteB >> 8) & 0x00ff00ff) * blendValue;
          blendValue = 256 - blendValue;

          while (--colors >= 0)
          {
            if ((newPalette_int[colors] & 0x00ffffff) == 0x00ff00ff)
            {
              hasTransparency = true;

              // first color must be alpha
              resultPalette_int[colors] = 0x00ff00ff;
            }
            else
            {
              resultPalette_int[colors] = (((newPalette_int[colors] & 0x00ff00ff) * blendValue + a) >> 8) & 0x00ff00ff;
              resultPalette_int[colors] |= (int)(((((newPalette_int[colors] >> 8) & 0x00ff00ff) * blendValue + b) & unchecked((int)0xff00ff00)));

              if ((resultPalette_int[colors] & unchecked((int)0xff000000)) != unchecked((int)0xff000000))
              {
                hasTransparency = true;
              }
            }
          }
        }
        return (hasTransparency || _alpha);
      }
      else
      {
        return false;
      }
    }

    // ------------------------
    // --- BUTTONS/RECORD ---
    // ------------------------

    private const int PAL_ORIGINAL = -1;
    private const int PAL_INVISIBLE = 0;
    private const int PAL_RED_YELLOW = 1;
    private const int PAL_BLUE_CYAN = 2;
    private const int PAL_GREEN = 3;
    public const int PAL_GREY = 4;
    private const int PAL_BLEND_BLACK = 5;

    static int record_index = -1;
    static int record_frame = -1;

    static int _operation = 0;

    // MIDP 2
    static readonly int[] midp2_flags = { RalvaTor.BS_AFLAG_TRANSFORM_NONE, RalvaTor.BS_AFLAG_TRANSFORM_FLIP_X, RalvaTor.BS_AFLAG_TRANSFORM_FLIP_Y, RalvaTor.BS_AFLAG_TRANSFORM_FLIP_X_Y, RalvaTor.BS_AFLAG_TRANSFORM_ROT_90, RalvaTor.BS_AFLAG_TRANSFORM_ROT_90_FLIP_X, RalvaTor.BS_AFLAG_TRANSFORM_ROT_90_FLIP_Y, RalvaTor.BS_AFLAG_TRANSFORM_ROT_90_FLIP_X_Y };

    /// <summary>
    /// Permutations of 0–7 in the transform order of midp2_flags; TRANSFORM_FLIP_X, for example,
    /// swaps entries 0 and 1 (none and FLIP_X) and entries 2 and 3 (FLIP_Y and FLIP_X_Y).
    /// </summary>
    private static readonly int[] TRANSFORM_FLIP_X = { 1, 0, 3, 2, 6, 7, 4, 5 };
    private static readonly int[] TRANSFORM_FLIP_Y = { 2, 3, 0, 1, 5, 4, 7, 6 };
    private static readonly int[] TRANSFORM_ROT_90 = { 4, 5, 6, 7, 3, 2, 1, 0 };

    static readonly int[] s_rc = new int[4];
    static bool s_gcEnabled = true;
    static bool s_debugSkipPaintModule = false;

    /// <summary>
    /// Packed module state: module id in bits 0–15, palette in bits 16–27 and a disable flag in bit
    /// 31, with MODULE_STATE_INIT_MASK covering id and palette. Palette 3 with module 10 packs to
    /// 0x0003000A.
    /// </summary>
    const int MODULE_STATE_MODULE_ID_MASK = 0x0000ffff;
    const int MODULE_STATE_PALETTE_MASK = 0x0fff0000;

    const int MODULE_STATE_PALETTE_SHIFT = 16;
    const int MODULE_STATE_DISABLE_MASK = unchecked((int)0x80000000);

    const int MODULE_STATE_INIT_MASK = unchecked((int)(MODULE_STATE_MODULE_ID_MASK | MODULE_STATE_PALETTE_MASK));

    public static char k_cCanBreakLine = '|';

    //-------------------------------
    // Reflection params functions
    private static bool s_BCI_supportsCacheEffects = RalvaTorConfig.sprite_useCacheEffectReflection;
    private static int[] s_BCI_effects = null;
    private static readonly int BCI_EFFECT_REFLECTION = 1;
    private static readonly int BCI_EFFECT_NUM = 2;
    private static readonly int BCI_EFFECT_PARAM_TYPE = 0;

    private static readonly int BCI_REFLECTION_PARAM_NEW = 1;
    private static readonly int BCI_REFLECTION_PARAM_DIRECTION = 2;
    private static readonly int BCI_REFLECTION_PARAM_ALPHA_START = 3;
    private static readonly int BCI_REFLECTION_PARAM_ALPHA_END = 4;
    private static readonly int BCI_REFLECTION_PARAM_PERCENT = 5;
    private static readonly int BCI_REFLECTION_PARAM_MODULE_START = 6;
    private static readonly int BCI_REFLECTION_PARAM_MODULE_END = 7;
    private static readonly int BCI_REFLECTION_PARAM_MODULE_END_ID = 8;
    private static readonly int BCI_REFLECTION_PARAM_CACHE_ID = 9;
    private static readonly int BCI_REFLECTION_PARAM_NUM = 10;

    private int _paintFlags;

    private int _alignX;
    private int _alignY;

    /// <summary>
    /// Text formatting value: palette in the low 12 bits (up to 4095), with bold and underline
    /// flags in bits 12 and 13 just above it.
    /// </summary>
    private const int WRAP_TEXT_FORMATTING_MASK_PALETTE = 4095;
    private static readonly int WRAP_TEXT_FORMATTING_FLAG_IS_BOLD = 0x1000;
    private static readonly int WRAP_TEXT_FORMATTING_FLAG_IS_UNDERLINED = 0x2000;

    /// <summary>
    /// Clears the stored effect parameters, but only when cache effects were enabled in the
    /// configuration.
    /// </summary>
    public static void BCI_DisableCacheParams()
    {
      if (s_BCI_supportsCacheEffects)
      {
        s_BCI_effects = null;
      }
    }



  }
}
