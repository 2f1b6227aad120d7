/*
 * Packs 8-bit indexed module pixels into a run-length form and handles the text side of a sprite
 * used as a bitmap font: character-to-frame maps, font metrics and line wrapping.
 * ConvertCompressedData_I256_I256RLE walks the modules, feeds each one's bytes through
 * ConvertEncoding_I256_I256RLE, then replaces the module data and its offsets. SetCharMap builds
 * the bucket lookup that GetCharFrame searches. The ...ToDefault methods derive spacing and
 * heights from frame 0's modules and from the frame mapped to a space, so a map should be set
 * before those metrics are derived. WraptextB measures a string with these metrics and fills a
 * shared short array of break indices and widths, which GetPageCharSize and TextFitToFixedWidth
 * read. While m_scaleAccelerator is non-negative, the metric getters scale their values;
 * DrawPageBScaled depends on this.
 */
using System;
using WP7Lib.Util;

namespace WP7Lib.Lib2D
{
    public partial class ASprite
    {
        /// <summary>
        /// Encodes inSize bytes into packets and returns how many bytes it wrote starting at
        /// outOffset. A header with its high bit set (0x80 | n) is followed by n literal bytes. A
        /// header without that bit is a run length n, at most 127, followed by the single repeated
        /// byte. Example: 5,5,5,7,8 becomes 03 05 82 07 08 and the method returns 5. Output needs
        /// room for the encoded size, which can exceed inSize when bytes rarely repeat.
        /// </summary>
        public static int ConvertEncoding_I256_I256RLE(byte[] input, int inOffset, int inSize, byte[] output, int outOffset)
        {
            RalvaTor.Assert(!RalvaTorConfig.sprite_useNokiaUI, "ConvertEncoding_I256_I256RLE: Needs optimizations for sprite_useNokiaUI. Please request this!");

            /*compress pixel line function*/
            RalvaTor.Assert(input != null, "ConvertEncoding_I256_I256RLE: in array is null!");
            RalvaTor.Assert(output != null, "ConvertEncoding_I256_I256RLE: out array is null!");

            RalvaTor.Assert(inOffset + inSize <= input.Length, "ConvertEncoding_I256_I256RLE: in array size does not match passed size and offset!");
            /* end assert */
            int CAPTURE = 1;
            // CAPTURE gathers differing bytes into temp_buffer as a pending literal packet, and
            // RAW counts a run of the byte held in last.
            int RAW = 0;

            int state = CAPTURE;
            int count = 0;
            byte last = (byte)0xFF; /* 0xFF is a transparent pixel, so this ensures lines not starting with transparency will work */
            // Scratch buffer from GetPixelBuffer_int that holds pending literal bytes; it never
            // holds more than 127, because a full buffer is flushed before another byte is added.
            int[] temp_buffer = GetPixelBuffer_int(null);

            // Pre-decremented because every read uses ++inOffset, so the first byte read is the
            // one at the caller's original offset.
            inOffset--;

            // the functions of 'inSize' and 'inOffset' are reversed in this function
            // to improve performance, which is why they work they way they do
            // instead of incrementing or keeping fixed like all other functions

            // http://en.wikipedia.org/wiki/Run-length_encoding

            int i = outOffset;

            while (inSize-- > 0)
            {
                byte p = input[++inOffset];

                if (state == CAPTURE)
                {
                    // A repeat means the byte just added to the literal buffer actually begins a
                    // run. It is taken back out of the literal count, any literals before it are
                    // flushed, and the run starts at 2 (last plus p).
                    if (last == p)
                    {
                        --count;
                        if (count > 0)
                        {
                            //write the packet
                            output[i] = (byte)(0x80 | (count));
                            //write the data
                            int j = -1;
                            do
                            {
                                output[++i] = (byte)(temp_buffer[++j]);
                            }
                            while (--count > 0);
                            // Leaves i one past the last literal byte, ready for the next packet
                            // header.
                            i++;
                        }
                        state = RAW;
                        count = 2;
                    }
                    else
                    {
                        // Literal packets hold at most 127 bytes because the count shares its
                        // header byte with the 0x80 flag, so a full buffer is written out before p
                        // is stored.
                        if (count == 127)
                        {
                            //write the packet
                            output[i] = (byte)(0x80 | (count));
                            //write the data
                            int j = -1;
                            do
                            {
                                output[++i] = (byte)(temp_buffer[++j]);
                            }
                            while (--count > 0);
                            i++;

                            count = 0;
                        }
                        temp_buffer[count++] = p;
                    }
                }
                else
                {
                    // Runs are capped at 0x7f so the length stays below the literal flag. A
                    // different byte, or a full run, writes the run packet and starts a new
                    // literal buffer holding p.
                    if (last == p && count < 0x7f)
                    {
                        ++count;
                    }
                    else
                    {
                        // write the packet
                        output[i++] = (byte)count;
                        output[i++] = last;

                        state = CAPTURE;
                        temp_buffer[0] = p;
                        count = 1;
                    }
                }

                // last always holds the previous input byte, which both repeat tests compare
                // against.
                last = p;
            }

            // Flushes whichever packet is still open when the input ends; with inSize 0 nothing is
            // written and 0 is returned.
            if (state == CAPTURE)
            {
                if (count > 0)
                {
                    //write the packet
                    output[i] = (byte)(0x80 | (count));
                    //write the data
                    int j = -1;
                    do
                    {
                        output[++i] = (byte)(temp_buffer[++j]);
                    }
                    while (--count > 0);
                    i++;
                }
            }
            else
            {
                // write the packet
                output[i++] = (byte)(count);
                output[i++] = last;
            }
            // Bytes written from outOffset, which callers use to size the trimmed copy and to
            // advance their write position.
            return i - outOffset;
        }

        /// <summary>
        /// Lets the two-argument form choose or allocate its own output buffer.
        /// </summary>
        public void ConvertCompressedData_I256_I256RLE(bool bSafe)
        {
            ConvertCompressedData_I256_I256RLE(bSafe, null);
        }

        /// <summary>
        /// Re-encodes each module's pixel data with ConvertEncoding_I256_I256RLE and then stores
        /// the new format code. With bSafe set, the encoder writes into a separate buffer, either
        /// the one given or a new one. Without it, the encoder writes over the same bytes it is
        /// still reading, which only works while its output position does not pass its read
        /// position.
        /// </summary>
        public void ConvertCompressedData_I256_I256RLE(bool bSafe, byte[] output)
        {
            RalvaTor.Assert(_data_format == 0x5602, "ConvertCompressedData: Unsupported source encoding conversion: 0x" + WP7Lib.Util.Integer.toHexString(_data_format) + ". Only I256 is currently supported)!");

            byte[] newModuleData = null;

            // Each module owns its own array here, so each is converted separately and replaced by
            // an exactly sized copy.
            if (RalvaTorConfig.sprite_useDoubleArrayForModuleData)
            {
                // One buffer is reused for every module in safe mode, so it must be large enough
                // for the largest encoded module.
                if (bSafe && output == null)
                    output = new byte[RalvaTorConfig.TMP_BUFFER_SIZE];

                for (int i = 0; i < _nModules; i++)
                {
                    try
                    {
                        if (_modules_data_array[i] != null)
                        {
                            if (!bSafe)
                                output = _modules_data_array[i];

                            byte[] newData = null;
                            int bytesUsed = ConvertEncoding_I256_I256RLE(_modules_data_array[i], 0, _modules_data_array[i].Length, output, 0);
                            newData = new byte[bytesUsed];
                            // Copies out just the bytesUsed encoded bytes so the module array is
                            // exactly sized, while the working buffer is reused for the next
                            // module.
                            Array.Copy(output, 0, newData, 0, bytesUsed);
                            _modules_data_array[i] = null;
                            _modules_data_array[i] = newData;
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Any exception during a module's conversion, such as writing past the end
                        // of the buffer, is reported through RalvaTor.Assert naming that module.
                        RalvaTor.Assert(false, "ConvertCompressedData (double array): Module " + i + " caused an exception during conversion!\n        Either use the SAFE option, or modify the source sprite module until this error goes away.");
                    }
                }
            }
            else
            {
                // All modules share _modules_data; in unsafe mode the packed output is written
                // into that same array while it is being read.
                if (!bSafe)
                {
                    output = _modules_data;
                }
                else if (output == null)
                {
                    // A buffer the size of the current data only suffices if the encoded total
                    // does not grow beyond it.
                    output = new byte[_modules_data.Length];
                }

                // Running write position in output; it becomes each module's new offset and, after
                // the loop, the total packed length.
                int newDataIndex = 0;

                for (int i = 0; i < _nModules; i++)
                {
                    try
                    {
                        // Each module is packed directly after the previous one, and its recorded
                        // offset is changed to that new start.
                        int bytesUsed = ConvertEncoding_I256_I256RLE(_modules_data, GetStartModuleData(i, 0), GetLenModuleData(i, 0), output, newDataIndex);

                        // With short offsets, the start index is cast to 16 bits, so packed
                        // positions must stay within short range for the offsets to be correct.
                        if (RalvaTorConfig.sprite_useModuleDataOffAsShort)
                            _modules_data_off_short[i] = (short)newDataIndex;
                        else
                            _modules_data_off_int[i] = newDataIndex;

                        newDataIndex += bytesUsed;
                    }
                    catch (System.Exception e)
                    {
                        RalvaTor.Assert(false, "ConvertCompressedData (single array): Module " + i + " caused an exception during conversion!\n        Either use the SAFE option, or modify the source sprite and move this module further down the list of modules!");
                    }
                }

                // Trims the packed data to its exact total length and makes it the module data.
                newModuleData = new byte[newDataIndex];
                Array.Copy(output, 0, newModuleData, 0, newDataIndex);
                _modules_data = null;
                _modules_data = newModuleData;
            }

            // After this, the format assertion at the top no longer matches, so a second
            // conversion of the same data is rejected.
            _data_format = 0x56F2;
        }

        /// <summary>
        /// Sets the shared extra break character used by WraptextB, which allows a wrap like a
        /// space but adds no width. When none of the three text options is on, the value is left
        /// unchanged and a message is printed.
        /// </summary>
        public static void SetCharCanBreakLine(char breakLine)
        {
            if (!RalvaTorConfig.sprite_useCanBreakLine && !RalvaTorConfig.sprite_useBitmapFont && !RalvaTorConfig.sprite_useSystemFont)
            {
                Console.WriteLine("SetCharCanBreakLine: will not have any effect unless sprite_userCanBreakLine, sprite_useBitmapFont, or sprite_useSystemFont are set.");
                return;
            }
            k_cCanBreakLine = breakLine;
        }
        /// <summary>
        /// _text_w and _text_h are static, so these report values shared by every sprite rather
        /// than by this instance.
        /// </summary>
        public static int GetCurrentStringWidth()
        {
            return _text_w;
        }
        public static int GetCurrentStringHeight()
        {
            return _text_h;
        }
        /// <summary>
        /// Sets the static s_MapChar, which is separate from the per-sprite _pMapChar returned by
        /// GetCharMap.
        /// </summary>
        private static void SetCharMapStatic(byte[] pNewMap)
        {
            s_MapChar = pNewMap;
        }

        public byte[] GetCharMap()
        {
            return _pMapChar;
        }
        short[][] GetCharMapShort()
        {
            return _pMapCharShort;
        }
        short GetCharMapDividerShort()
        {
            return _nDivider;
        }

        int[][] GetCharMapInt()
        {
            return _pMapCharInt;
        }
        int GetCharMapDividerInt()
        {
            return _nDividerInt;
        }

        /// <summary>
        /// Old-rendering map, which WraptextB indexes directly by character code, so it must cover
        /// every code that is measured. Setting it resets line spacing, space width, line height
        /// and char spacing.
        /// </summary>
        public void SetCharMap(byte[] pNewMap)
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                Console.WriteLine("SetCharMap: sprite_newTextRendering is TRUE so the character map can not be a byte[]!");
                return;
            }
            _pMapChar = pNewMap;
            SetLineSpacingToDefault();
            SetSpaceWidthToDefault();
            SetLineHeightToDefault();
            SetCharSpacingToDefault();
        }

        /// <summary>
        /// Builds a hashed lookup from the flat array. pNewMap[0] is the bucket count D, the next D
        /// pairs are each bucket's first (char, frame) entry, and the rest are groups of bucket k,
        /// count n and n more pairs for bucket k. Example: 2, 32,0, 65,1, 1,1, 67,2 gives bucket 0
        /// = [32,0] and bucket 1 = [65,1,67,2], so GetCharFrame(67) looks in bucket 67 % 2 = 1 and
        /// returns 2.
        /// </summary>
        public void SetCharMap(short[] pNewMap)
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                int i;
                int j;
                _nDivider = pNewMap[0];
                _pMapCharShort = new short[_nDivider][];

                j = 1;
                for (i = 0; i < _nDivider; i++)
                {
                    _pMapCharShort[i] = new short[2];

                    _pMapCharShort[i][0] = pNewMap[j++];
                    _pMapCharShort[i][1] = pNewMap[j++];
                }

                // Skips the header: one count value plus two values for each of the D first
                // entries.
                j = 1 + (_nDivider << 1);

                while (j < pNewMap.Length)
                {
                    int k = (pNewMap[j++]);
                    int chars = (pNewMap[j++]);

                    // Each bucket row is rebuilt from its first pair plus the group's pairs; if a
                    // bucket index appears in two groups, the later group replaces the pairs of
                    // the earlier one.
                    short[] line = new short[(chars << 1) + 2];

                    line[0] = _pMapCharShort[k][0];
                    line[1] = _pMapCharShort[k][1];

                    for (i = 0; i < chars; i++)
                    {
                        line[(i << 1) + 2] = pNewMap[j++];
                        line[(i << 1) + 3] = pNewMap[j++];
                    }

                    _pMapCharShort[k] = line;

                }

                // Metrics are derived only after the map is in place, because the default space
                // width looks up the frame mapped to ' '.
                SetDefaultFontMetrics();
            }
            else
            {
                Console.WriteLine("SetCharMap: sprite_newTextRendering is FALSE so the character map can not be a short[]!");
            }
        }

        /// <summary>
        /// Same layout and bucket building as the short[] overload, but with int values; it also
        /// requires sprite_useIntCharMap.
        /// </summary>
        public void SetCharMap(int[] pNewMap)
        {
            if (RalvaTorConfig.sprite_newTextRendering && RalvaTorConfig.sprite_useIntCharMap)
            {
                int i;
                int j;
                _nDividerInt = pNewMap[0];
                _pMapCharInt = new int[_nDividerInt][];

                j = 1;
                for (i = 0; i < _nDividerInt; i++)
                {
                    _pMapCharInt[i] = new int[2];

                    _pMapCharInt[i][0] = pNewMap[j++];
                    _pMapCharInt[i][1] = pNewMap[j++];
                }

                j = 1 + (_nDividerInt << 1);

                while (j < pNewMap.Length)
                {
                    int k = (pNewMap[j++]);
                    int chars = (pNewMap[j++]);

                    int[] line = new int[(chars << 1) + 2];

                    line[0] = _pMapCharInt[k][0];
                    line[1] = _pMapCharInt[k][1];

                    for (i = 0; i < chars; i++)
                    {
                        line[(i << 1) + 2] = pNewMap[j++];
                        line[(i << 1) + 3] = pNewMap[j++];
                    }

                    _pMapCharInt[k] = line;

                }

                SetDefaultFontMetrics();
            }
            else
            {
                // Each disabled option prints its own message, and the map is left unchanged.
                if (!RalvaTorConfig.sprite_newTextRendering)
                    Console.WriteLine("SetCharMap: sprite_newTextRendering is FALSE so the character map can not be a int[]!");
                if (!RalvaTorConfig.sprite_useIntCharMap)
                    Console.WriteLine("SetCharMap: sprite_useIntCharMap is FALSE so the character map can not be a int[]!");
            }
        }

        /// <summary>
        /// Shares the other sprite's map arrays rather than copying them, so both sprites then read
        /// the same bucket rows. In the new-rendering branches only the map and its divider are
        /// taken, and font metrics keep their current values.
        /// </summary>
        public void SetCharMap(ASprite sprite)
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                if (RalvaTorConfig.sprite_useIntCharMap)
                {
                    _pMapCharInt = sprite.GetCharMapInt();
                    _nDividerInt = sprite.GetCharMapDividerInt();
                }
                else
                {
                    _pMapCharShort = sprite.GetCharMapShort();
                    _nDivider = sprite.GetCharMapDividerShort();
                }
            }
            else
            {
                SetCharMap(sprite.GetCharMap());
            }
        }

        /// <summary>
        /// Maps a character code to a frame index. It hashes into bucket c % divider, checks the
        /// bucket's first pair, then scans the remaining (char, frame) pairs two values at a time.
        /// Returns 0 when no map has been set and 1 when the character has no entry. The choice
        /// between the int and short tables depends on sprite_useIntCharMap alone.
        /// </summary>
        int GetCharFrame(int c)
        {
            if (RalvaTorConfig.sprite_useIntCharMap)
            {
                if (_pMapCharInt == null)
                {
                    Console.WriteLine("ERROR: _pMapCharInt is null!!! Did you set the Char Map?");
                    return 0;
                }
            }
            else
            {
                if (_pMapCharShort == null)
                {
                    Console.WriteLine("ERROR: _pMapCharShort is null!!! Did you set the Char Map?");
                    return 0;
                }
            }
            int nMain;

            if (RalvaTorConfig.sprite_useIntCharMap)
            {
                nMain = c % _nDividerInt;

                if (_pMapCharInt[nMain][0] == c)
                    return _pMapCharInt[nMain][1];

                int j = 2;
                int N = _pMapCharInt[nMain].Length;

                while (j < N && _pMapCharInt[nMain][j] != c)
                    j += 2;

                if (j >= N)
                {
                    if (RalvaTorConfig.sprite_debugErrors)
                        Console.WriteLine("Character not available: char value = " + c + " and actual char = '" + (char)c + "'");
                    return 1;
                }

                return _pMapCharInt[nMain][j + 1];
            }
            else
            {
                nMain = c % _nDivider;

                if (_pMapCharShort[nMain][0] == c)
                    return _pMapCharShort[nMain][1];

                int j = 2;
                int N = _pMapCharShort[nMain].Length;

                while (j < N && _pMapCharShort[nMain][j] != c)
                    j += 2;

                if (j >= N)
                {
                    if (RalvaTorConfig.sprite_debugErrors)
                        Console.WriteLine("Character not available: char value = " + c + " and actual char = '" + (char)c + "'");
                    return 1;
                }

                return _pMapCharShort[nMain][j + 1];
            }
        }

        /// <summary>
        /// Derives ascent and line height from frame 0: the negated Y of module 0 is the ascent,
        /// and the Y of module 1 is added to it. Example: Y values -12 and 4 give _nFontAscent 12
        /// and _nLineHeight 16. Line spacing and space width are then reset from the same font
        /// data.
        /// </summary>
        public void SetDefaultFontMetrics()
        {
            int height = 0;
            /* Y offset and height */
            _nFontAscent = -GetFrameModuleY(0, 0);

            height = GetFrameModuleY(0, 1);

            _nLineHeight = _nFontAscent + height;

            SetLineSpacingToDefault();

            /* space width */
            SetSpaceWidthToDefault();
        }

        /// <summary>
        /// DrawPageBScaled sets m_scaleAccelerator to a factor over 256 for the duration of its
        /// draw and resets it to -1 afterwards. Example: spacing 10 at scale 200 gives an
        /// accelerator of 510, and (10 * 510) &gt;&gt; 8 = 19.
        /// </summary>
        public int GetLineSpacing()
        {
            if (RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0)
            {
                return (_nLineSpacing * m_scaleAccelerator) >> 8;
            }
            return _nLineSpacing;
        }
        public void SetLineSpacing(int spacing)
        {
            _nLineSpacing = spacing;
        }
        /// <summary>
        /// New rendering takes the gap between the Y values of frame 0's modules 2 and 1; old
        /// rendering uses half the height of module 0.
        /// </summary>
        public void SetLineSpacingToDefault()
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                _nLineSpacing = GetFrameModuleY(0, 2) - GetFrameModuleY(0, 1);
                return;
            }
            _nLineSpacing = (GetModuleHeight(0) >> 1);
        }
        /// <summary>
        /// In old rendering, the font height is module 0's height masked to 0..255; scaling uses
        /// the same &gt;&gt; 8 factor as the other getters.
        /// </summary>
        int GetFontHeight()
        {
            if (RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0)
            {
                if (RalvaTorConfig.sprite_newTextRendering)
                {
                    return ((_nLineHeight) * m_scaleAccelerator) >> 8;
                }
                if (RalvaTorConfig.sprite_useModuleWHShort)
                {
                    return (((_modules_h_short[0] & 0xff)) * m_scaleAccelerator) >> 8;
                }
                return (((_modules_h_byte[0] & 0xff)) * m_scaleAccelerator) >> 8;
            }

            if (RalvaTorConfig.sprite_newTextRendering)
            {
                return _nLineHeight;
            }
            if (RalvaTorConfig.sprite_useModuleWHShort)
            {
                return (_modules_h_short[0] & 0xff);
            }
            return (_modules_h_byte[0] & 0xff);
        }

        public int GetSpaceWidth()
        {
            if (RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0)
            {
                return (_nSpaceWidth * m_scaleAccelerator) >> 8;
            }
            return _nSpaceWidth;
        }
        void SetSpaceWidth(int spacing)
        {
            _nSpaceWidth = spacing;
        }
        /// <summary>
        /// New rendering uses the X of module 0 in the frame mapped to ' ', so the character map
        /// must already be set; old rendering uses module 0's width.
        /// </summary>
        void SetSpaceWidthToDefault()
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                _nSpaceWidth = GetFrameModuleX(GetCharFrame(' '), 0);
                return;
            }
            _nSpaceWidth = GetModuleWidth(0);
        }

        public int GetCharSpacing()
        {
            if (RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0)
            {
                return (_nCharSpacing * m_scaleAccelerator) >> 8;
            }
            return _nCharSpacing;
        }
        public void SetCharSpacing(int spacing)
        {
            _nCharSpacing = spacing;
        }
        /// <summary>
        /// Old rendering reads frame module 0's X offset. In the single-array layout that value is
        /// _fmodules[1], cast to sbyte so negative spacing is kept.
        /// </summary>
        void SetCharSpacingToDefault()
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                _nCharSpacing = 0;
            }
            else
            {
                if (RalvaTorConfig.sprite_useSingleArrayForFMAF)
                {
                    _nCharSpacing = ((sbyte)_fmodules[1]);
                }
                else
                {
                    _nCharSpacing = GetFModuleOX(0);
                }
            }
        }
        public int GetLineHeight()
        {
            if (RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0)
            {
                return (_nLineHeight * m_scaleAccelerator) >> 8;
            }
            return _nLineHeight;
        }
        public void SetLineHeight(int nHeight)
        {
            _nLineHeight = nHeight;
        }
        /// <summary>
        /// New rendering uses the negated Y of frame 0's module 0 plus the Y of module 1, the same
        /// sum SetDefaultFontMetrics computes; old rendering uses module 0's height.
        /// </summary>
        public void SetLineHeightToDefault()
        {
            if (RalvaTorConfig.sprite_newTextRendering)
            {
                _nLineHeight = -GetFrameModuleY(0, 0) + GetFrameModuleY(0, 1);
            }
            else
            {
                _nLineHeight = GetModuleHeight(0);
            }
        }
        public bool GetUnderline()
        {
            return _bUnderline;
        }
        public void SetUnderline(bool bUnderline)
        {
            _bUnderline = bUnderline;
        }
        public bool GetBold()
        {
            return _bBold;
        }
        public void SetBold(bool bBold)
        {
            _bBold = bBold;
        }
        /// <summary>
        /// Lines stack with spacing only between them: 3 lines of height 16 with spacing 2 give
        /// 3*16 + 2*2 = 52. Both values are scaled while a scaled draw is active.
        /// </summary>
        public int GetTextHeight(int numLines)
        {
            return
                numLines * GetLineHeight() +
                (numLines - 1) * GetLineSpacing();
        }

        /// <summary>
        /// Wraps only at spaces or the break character, never inside a word.
        /// </summary>
        public short[] WraptextB(string s, int width, int height)
        {
            return WraptextB(s, width, height, false);
        }

        /// <summary>
        /// Measures s against width and fills the shared _warpTextInfo. Entry 0 is the line count;
        /// then, for each line, come the index where the next line starts (the '\n' itself for a
        /// forced break, N for the last line) and the line's pixel width. A formatting word follows
        /// each line when sprite_bufferTextPageFormatting is set. The same array instance is
        /// returned on every call, so each call overwrites the previous result. Example without
        /// formatting, with char width 5, space width 4 and width 20: "ab cd ef" gives 3, 3,10,
        /// 6,10, 8,10.
        /// </summary>
        public short[] WraptextB(string s, int width, int height, bool bFreeWrap)
        {
            if (_warpTextInfo == null)
                _warpTextInfo = new short[RalvaTorConfig.MAX_WRAP_TEXT_INFO];

            int N = s.Length;
            short wline_w = 0;
            short i = 1;  // 0 is the line_num variable

            short last_space = 0;	/* string index */
            bool last_space_bold = _bBold;
            bool last_space_underline = _bUnderline;
            int last_space_color = _crt_pal; /* take into consideration when font effect is curr included */
            bool soft_mode = false;	//mode that indicated we can wrap outside of spaces

            // Width of the characters after the most recent break point. When a wrap rewinds k to
            // that point, those characters move to the next line, so their width is taken out of
            // the wrapped line's entry.
            short last_wline_w = 0;
            bool curr_bold = _bBold; // bBold is part of the class
            bool curr_underline = _bUnderline; // bUnderline is part of the class
            int curr_color = _crt_pal; // // is part of paint class

            /* set start color */
            int currentPageFormatting = 0;
            // The formatting word packs the palette under WRAP_TEXT_FORMATTING_MASK_PALETTE
            // together with bold and underline flags, and records the state at the start of each
            // line.
            if (RalvaTorConfig.sprite_bufferTextPageFormatting)
            {
                RalvaTor.Assert(curr_color < WRAP_TEXT_FORMATTING_MASK_PALETTE, "Warning: WrapTextB formatting can only save palettes up to " + WRAP_TEXT_FORMATTING_MASK_PALETTE);
                currentPageFormatting = curr_color & WRAP_TEXT_FORMATTING_MASK_PALETTE;
                currentPageFormatting |= (curr_bold) ? WRAP_TEXT_FORMATTING_FLAG_IS_BOLD : 0;
                currentPageFormatting |= (curr_underline) ? WRAP_TEXT_FORMATTING_FLAG_IS_UNDERLINED : 0;
            }

            for (int k = 0; k < N; k++)
            {
                int c = s[k];

                // A space, or the extra break character when enabled, marks a point to wrap at;
                // only the space adds width.
                if (c == ' ' || (RalvaTorConfig.sprite_useCanBreakLine && c == k_cCanBreakLine))
                {
                    if (!RalvaTorConfig.sprite_useCanBreakLine || c == ' ')
                        wline_w += (short)GetSpaceWidth();

                    last_space = (short)k;
                    last_space_bold = (curr_bold);
                    soft_mode = true;
                    last_wline_w = 0;

                    if (RalvaTorConfig.sprite_bufferTextPageFormatting)
                    {
                        last_space_underline = (curr_underline);
                        last_space_color = (curr_color);
                    }

                    /* test if past the width, and if a soft mode is on, so we won't wrap soft */
                    if (wline_w > width && !bFreeWrap)
                    {
                        // The space itself pushed the line past width, so the line breaks here.
                        // Trailing break characters ending at last_space are subtracted, then
                        // last_space moves forward past any further break characters so the next
                        // line starts at the first other character.
                        soft_mode = false;

                        for (int ls = last_space; ls >= 0 && (s[ls] == ' ' || (RalvaTorConfig.sprite_useCanBreakLine && s[ls] == k_cCanBreakLine)); ls--)
                        {
                            if (!RalvaTorConfig.sprite_useCanBreakLine || s[ls] == ' ')
                                wline_w -= (short)GetSpaceWidth();
                        }

                        /* eat the post space(s) on the next line */
                        while (last_space < N && (s[last_space] == ' ' || (RalvaTorConfig.sprite_useCanBreakLine && s[last_space] == k_cCanBreakLine)))
                            last_space++;

                        // Steps back one so the entry stores the next line's start and the loop's
                        // k++ resumes exactly there.
                        last_space--;
                        k = last_space;
                        curr_bold = last_space_bold;
                        _warpTextInfo[i++] = (short)(last_space + 1);
                        _warpTextInfo[i++] = (short)(wline_w - last_wline_w);

                        if (RalvaTorConfig.sprite_bufferTextPageFormatting)
                        {
                            _warpTextInfo[i++] = (short)currentPageFormatting;
                            RalvaTor.Assert(curr_color < WRAP_TEXT_FORMATTING_MASK_PALETTE, "Warning: WrapTextB formatting can only save palettes up to " + WRAP_TEXT_FORMATTING_MASK_PALETTE);
                            curr_underline = last_space_underline;
                            curr_color = last_space_color;
                            currentPageFormatting = last_space_color & WRAP_TEXT_FORMATTING_MASK_PALETTE;
                            currentPageFormatting |= (last_space_bold) ? WRAP_TEXT_FORMATTING_FLAG_IS_BOLD : 0;
                            currentPageFormatting |= (last_space_underline) ? WRAP_TEXT_FORMATTING_FLAG_IS_UNDERLINED : 0;
                        }

                        wline_w = 0;
                    }
                }
                else if (RalvaTorConfig.sprite_fontBackslashChangePalette && c == '\\')
                {
                    // A backslash escape consumes the next character, so a string must not end
                    // with a lone backslash. '^' toggles bold. With page formatting, '_' toggles
                    // underline, and a digit selects a palette (code minus 48, so '3' selects 3)
                    // when it is below _palettes. Escapes add no width.
                    k++;

                    if (!RalvaTorConfig.sprite_fontDisableBackslashChangePaletteEffect)
                    {
                        int pc = s[k];

                        if (pc == '^')
                        {
                            if (!RalvaTorConfig.sprite_fontDisableUnderlineBoldEffect)
                                curr_bold = !curr_bold;
                        }
                        else if (RalvaTorConfig.sprite_bufferTextPageFormatting)
                        {
                            if (pc == '_')
                            {
                                if (!RalvaTorConfig.sprite_fontDisableUnderlineBoldEffect)
                                    curr_underline = !curr_underline;
                            }
                            else
                            {
                                c = ((pc) & 0xff) - 48;

                                if (c < _palettes)
                                {
                                    curr_color = c;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Control characters: '\n' ends a line at its own index, 1 skips itself and
                    // the next character, 2 takes the next character as a frame index with no map
                    // lookup, and any other control character is ignored.
                    if (c < ' ')
                    {
                        /* skip specials - NLINE is handled before BOLD and aren't needed in size comp */
                        if (c == '\n')
                        {
                            /* save this information and carry on */
                            _warpTextInfo[i++] = (short)k;
                            _warpTextInfo[i++] = wline_w;
                            wline_w = 0;	/* take next bold up from this point */
                            last_wline_w = 0;
                            soft_mode = false;   /* no wrapping back to a space of the line before */
                            if (RalvaTorConfig.sprite_bufferTextPageFormatting)
                            {
                                _warpTextInfo[i++] = (short)currentPageFormatting;
                                RalvaTor.Assert(curr_color < WRAP_TEXT_FORMATTING_MASK_PALETTE, "Warning: WrapTextB formatting can only save palettes up to " + WRAP_TEXT_FORMATTING_MASK_PALETTE);
                                currentPageFormatting = curr_color & WRAP_TEXT_FORMATTING_MASK_PALETTE;
                                currentPageFormatting |= (curr_bold) ? WRAP_TEXT_FORMATTING_FLAG_IS_BOLD : 0;
                                currentPageFormatting |= (curr_underline) ? WRAP_TEXT_FORMATTING_FLAG_IS_UNDERLINED : 0;
                            }
                            continue;
                        }
                        else if (c == 1)
                        {
                            k++;
                            continue;
                        }
                        else if (c != 2)
                        {
                            continue;
                        }
                        k++;
                        c = s[k];
                    }
                    else
                    {
                        /* Convert char encoding to frame encoding */
                        if (RalvaTorConfig.sprite_newTextRendering)
                            c = GetCharFrame(c);
                        else
                            c = (_pMapChar[c] & 0xff);
                    }

                    // c is now a frame index, and the line grows by its width plus the char
                    // spacing.
                    int char_w;
                    if (RalvaTorConfig.sprite_newTextRendering)
                    {
                        // An index past the last frame falls back to frame 0 so measuring can
                        // continue.
                        if (c >= GetFrameCount())
                        {
                            if (RalvaTorConfig.sprite_debugErrors)
                                Console.WriteLine("Character not available: c = " + c);
                            c = 0;
                        }

                        char_w = GetCharWidth(c) + GetCharSpacing();
                    }
                    else
                    {
                        if (RalvaTorConfig.sprite_fontUseOneFramePerLetter)
                        {
                            char_w = GetCharWidth(c);
                            /* take spacing into consideration */
                            char_w += GetCharSpacing();
                        }
                        else
                        {
                            if (c >= GetFModules(0))
                            {
                                if (RalvaTorConfig.sprite_debugErrors)
                                    Console.WriteLine("Character not available: c = " + c);
                                c = 0;
                            }

                            /* take spacing into consideration */
                            char_w = GetCharWidth(c) + GetCharSpacing();
                        }
                    }

                    // Bold text is one pixel wider per character.
                    if (curr_bold)
                        char_w += 1;

                    // Both totals grow: wline_w covers the whole line, and last_wline_w covers the
                    // part after the latest break point.
                    last_wline_w += (short)char_w;
                    wline_w += (short)char_w;

                    /* test if past the width, and if a soft mode is on, so we won't wrap soft */
                    if (wline_w > width)
                    {
                        // Breaks only if a space was seen on this line or free wrap is on;
                        // otherwise, a word wider than width stays on its line and overflows.
                        if (soft_mode || bFreeWrap)
                        {
                            /* test if hard mode is on, so there are no spaces to wrap on, so wrap strictly here */
                            if (bFreeWrap)
                            {
                                /* go back a char */
                                wline_w -= (short)char_w;
                                // Free wrap breaks right before the current character: its width
                                // comes off, and last_space becomes k - 1 so the next line starts
                                // at k.
                                last_space = (short)(k - 1);
                            }

                            soft_mode = false;
                            /* eat back the pre space(s) on the current line */
                            for (int ls = last_space; ls >= 0 && (s[ls] == ' ' || (RalvaTorConfig.sprite_useCanBreakLine && s[ls] == k_cCanBreakLine)); ls--)
                            {
                                if (!RalvaTorConfig.sprite_useCanBreakLine || s[ls] == ' ')
                                    wline_w -= (short)GetSpaceWidth();
                            }

                            /* unwind any font effects since we wrapped with freewrap */
                            if (bFreeWrap)
                            {
                                // The break is at the current character, so the current formatting
                                // carries over and no width after the break point needs removing.
                                last_space_bold = (curr_bold);
                                last_space_underline = (curr_underline);
                                last_space_color = (curr_color);
                                last_wline_w = 0;
                            }

                            // The stored width excludes the characters after the break point,
                            // which are measured again on the next line because k is rewound to
                            // last_space.
                            _warpTextInfo[i++] = (short)(last_space + 1);
                            _warpTextInfo[i++] = (short)(wline_w - last_wline_w);
                            if (RalvaTorConfig.sprite_bufferTextPageFormatting)
                            {
                                _warpTextInfo[i++] = (short)currentPageFormatting;
                                RalvaTor.Assert(curr_color < WRAP_TEXT_FORMATTING_MASK_PALETTE, "Warning: WrapTextB formatting can only save palettes up to " + WRAP_TEXT_FORMATTING_MASK_PALETTE);
                                curr_underline = last_space_underline;
                                curr_color = last_space_color;
                                currentPageFormatting = last_space_color & WRAP_TEXT_FORMATTING_MASK_PALETTE;
                                currentPageFormatting |= (last_space_bold) ? WRAP_TEXT_FORMATTING_FLAG_IS_BOLD : 0;
                                currentPageFormatting |= (last_space_underline) ? WRAP_TEXT_FORMATTING_FLAG_IS_UNDERLINED : 0;
                            }
                            wline_w = 0;
                            // Rewinding k makes the loop re-read from last_space + 1, and bold
                            // returns to its state at the break point.
                            k = last_space;
                            curr_bold = last_space_bold;
                        }
                    }
                }
            }

            /* assume a signal of using all of the array */
            _warpTextInfo[i++] = (short)N;
            /* leftover bits */
            _warpTextInfo[i++] = wline_w;

            /* leftover page formatting */
            if (RalvaTorConfig.sprite_bufferTextPageFormatting)
            {
                _warpTextInfo[i++] = (short)currentPageFormatting;
            }

            // Each line used 3 or 2 slots after slot 0, so integer division gives the line count:
            // with i = 1 + 3 * lines, i / 3 = lines.
            if (RalvaTorConfig.sprite_bufferTextPageFormatting)
            {
                _warpTextInfo[0] = (short)(i / 3);
            }
            else
            {
                _warpTextInfo[0] = (short)(i >> 1);
            }

            return _warpTextInfo;
        }

        /// <summary>
        /// Returns how many characters lines startLine through startLine + maxLines - 1 span, using
        /// each line's stored next-start index. Both arguments are clamped to the recorded lines.
        /// Example with 3, 3,10, 6,10, 8,10: startLine 1 and maxLines 2 give 8 - 3 = 5.
        /// </summary>
        static int GetPageCharSize(short[] info, int startLine, int maxLines)
        {
            startLine = startLine < 0 ? 0 : (startLine <= info[0] ? startLine : info[0]);
            maxLines = maxLines < 0 ? 0 : (maxLines <= info[0] - startLine ? maxLines : info[0] - startLine);
            int begin;
            if (RalvaTorConfig.sprite_bufferTextPageFormatting)
            {
                // Line L's next-start index sits at 3L + 1, so the line before startLine supplies
                // the begin index at 3 * startLine - 2.
                begin = (startLine == 0) ? 0 : info[3 * startLine - 2];
                return info[3 * (startLine + maxLines - 1) + 1] - begin;
            }
            else
            {
                // Line L's next-start index sits at 2L + 1, so the line before startLine supplies
                // the begin index at 2 * startLine - 1.
                begin = (startLine == 0) ? 0 : info[2 * startLine - 1];
                return info[2 * (startLine + maxLines - 1) + 1] - begin;
            }
        }

        /// <summary>
        /// The byte form converts to a string and back through StringEx.
        /// </summary>
        byte[] TextFitToFixedWidth(byte[] str, int text_w)
        {
            string sResult = TextFitToFixedWidth(StringEx.GetString(str), text_w);
            return StringEx.GetBytes(sResult);
        }

        /// <summary>
        /// Rebuilds the string with a '\n' at each wrap point found by WraptextB. Each slice runs
        /// up to the next line's start, so it keeps the spaces at the break. Where the break is a
        /// '\n' already in the text, the next slice begins at that '\n', and no extra one is added.
        /// </summary>
        string TextFitToFixedWidth(string str, int text_w)
        {
            string sResult;

            sResult = "";
            /* cut string to fit, in order not to alloc */
            int prevLine = 0;
            short[] info = WraptextB(str, text_w, 0);
            for (int i = 0; i < info[0]; i++)
            {
                // The first line gets no leading newline.
                if (prevLine != 0)
                {
                    if (prevLine >= str.Length || str[prevLine] != '\n')
                    {
                        sResult += "\n";
                    }
                }
                if (RalvaTorConfig.sprite_bufferTextPageFormatting)
                {
                    sResult += str.Substring(prevLine, info[(3 * i) + 1] - prevLine);
                    prevLine = info[3 * i + 1];
                }
                else
                {
                    sResult += str.Substring(prevLine, info[(i << 1) + 1] - prevLine);
                    prevLine = info[(i << 1) + 1];
                }
            }
            return sResult;
        }

        // Scale and Draw Functions ----------------------------------------------
        void DrawPageBScaled(Graphics g, string s, short[] info, int x, int y, int startLine, int maxLines, int anchor, int scale)
        {
            // Enables effect 11 with the scale percentage and sets m_scaleAccelerator to scale *
            // 255 / 100 (100 gives 255, 200 gives 510) before drawing, so the metric getters scale
            // spacing and heights the same way. Both are reset after the draw, and the accelerator
            // returns to -1.
            if (RalvaTorConfig.pfx_useSpriteEffectScale)
            {
                RalvaTor.PFX_EnableEffect(11);
                RalvaTor.PFX_SetParam(11, 1, scale);
                m_scaleAccelerator = (scale * 255) / 100;

                DrawPageB(g, s, info, x, y, startLine, maxLines, anchor, -1);

                RalvaTor.PFX_DisableEffect(11);
                m_scaleAccelerator = -1;
            }
            else
            {
                Console.WriteLine("DrawStringScaled: Functionality is not enabled, you must set pfx_useSpriteEffectScale to TRUE!");
            }
        }

        /// <summary>
        /// Unscaled page draw; it uses the same nine-argument DrawPageB form as the scaled path.
        /// </summary>
        public void DrawPageB(Graphics g, string s, short[] info, int x, int y, int startLine, int maxLines, int anchor)
        {
            DrawPageB(g, s, info, x, y, startLine, maxLines, anchor, -1);
        }

    }
}
