/*
 * Measures and draws text with this sprite's font, where each character maps to a frame or
 * frame-module used as a glyph. UpdateStringOrCharsSize walks a string or char buffer and leaves
 * the text's box in _text_w and _text_h. DrawStringOrChars uses that box to apply the anchor bits,
 * then paints glyph by glyph while reading backslash escapes and control codes 1, 2 and 10. The
 * page methods split text into lines and call DrawString once per line, and DrawNumber formats
 * digits into a char buffer and draws them. The range to draw passes through the shared fields
 * _index1, _index2 and _indexMax, which callers set before drawing and reset to -1 afterwards.
 */
using System;
using WP7Lib.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WP7Lib.Lib2D
{
    public partial class ASprite
    {
        public void DrawPageB(Graphics g, String s, short[] info, int x, int y, int startLine, int maxLines, int anchor, int maxChars)
        {
            var num_lines = info[0];
            var height = GetLineHeight();
            
            // maxLines of -1 means every line in the table; startLine is taken off by the clamp
            // below.
            if( -1 == maxLines ) // XX All lines
            {
                maxLines = num_lines;
            }
            // XX No more than the number of lines available
            if( startLine + maxLines > num_lines )
            {
                // Example: with 10 lines, startLine 7 and maxLines 5, only 3 lines are drawn. A
                // startLine at or past the end gives a count of zero or less, and the loop draws
                // nothing.
                maxLines = num_lines - startLine;
            }
            
            // This is the distance between the tops of consecutive lines. Bit 32 of anchor lifts
            // the block by every gap but the last, and bit 2 by half of that. Each line's own
            // height is taken off later inside the loop. Example: with height 12, spacing 2, 4
            // lines and bit 32, y moves up by 42.
            var trueSpace = GetLineSpacing() + height;
            if( ( anchor & 32 ) != 0 )
            {
                y = y - trueSpace * ( maxLines - 1 );
            }
            else if( ( anchor & 2 ) != 0 )
            {
                y = y - (( trueSpace * ( maxLines - 1 ) ) >> 1 );
            }
            
            // The palette in force on entry is saved so it can be restored after all lines. Code 1
            // with argument 0xFF inside the text also returns to this saved value.
            _old_pal = _crt_pal;
            
            
            
            // Bold and underline are saved because the per-line formatting below overwrites them.
            // They are put back only in the formatted mode.
            bool bold = _bBold;
            bool underline = _bUnderline;

            // A non-negative maxChars sets _indexMax to the start index of startLine plus
            // maxChars. DrawStringOrChars then stops at that absolute index, even when later lines
            // reach past it. Example with stride 2: startLine 2, info[3] = 40 and maxChars 15 give
            // _indexMax 55.
            if( maxChars >= 0 )
            {
                if( RalvaTorConfig.sprite_bufferTextPageFormatting )
                {
                    _indexMax = startLine <= 0 ? 0 : info[ ( startLine - 1 ) * 3 + 1 ];
                }
                else
                {
                    _indexMax = startLine <= 0 ? 0 : info[ ( startLine - 1 ) * 2 + 1 ];
                }
                
                _indexMax += maxChars;
            }
            
            // XX for each text line in a page...
            var j = 0;
            // i is the table row and j counts the lines drawn; the loop stops at the end of the
            // table or after maxLines lines.
            for( var i = startLine; i < num_lines; i++, j++ )
            {
                if( j > maxLines - 1 ) // XX control de lineas maximas por pantalla
                {
                    break;
                }
                
                // _index1 and _index2 set the substring that DrawString measures and renders. The
                // drawing and measuring methods read these fields instead of taking range
                // arguments.
                if( RalvaTorConfig.sprite_bufferTextPageFormatting )
                {
                    _index1 = i <= 0 ? 0 : info[ ( i - 1 ) * 3 + 1 ];
                    _index2 = info[ i * 3 + 1 ];
                }
                else
                {
                    _index1 = i <= 0 ? 0 : info[ ( i - 1 ) * 2 + 1 ];
                    _index2 = info[ i* 2 + 1 ];
                }

                // XX see for the blank lines
                if( _index1 < s.Length && s[ _index1 ] == '\n' )
                {
                    _index1++;
                }
                var ox = x;
                var oy = y + j * trueSpace;

                // XX ajuste de la posicion en funcion del anchor
                if( ( anchor & 43 ) != 0 )
                {

                    // While a scaled draw is active, m_scaleAccelerator holds scale*255/100. The
                    // stored width is scaled with >>8 for bit 8 and with >>9 (half) for bit 1.
                    // Example: a width of 100 at scale 50 (accelerator 127) moves ox by 49 for bit
                    // 8, or by 24 for bit 1.
                    if( RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0 )
                    {
                        if( RalvaTorConfig.sprite_bufferTextPageFormatting )
                        {
                            if( ( anchor & 8 ) != 0 )
                            {
                                ox -= ( info[ ( i + 1 ) * 3 - 1] * m_scaleAccelerator) >> 8;
                            }
                            else if( ( anchor & 1 ) != 0 )
                            {
                                ox -= ( info[ ( i + 1 ) * 3 - 1] * m_scaleAccelerator) >> 9;
                            }
                        }
                        else
                        {
                            if( ( anchor & 8 ) != 0 )
                            {
                                ox -= (info[ ( i + 1 ) * 2 ] * m_scaleAccelerator) >> 8;
                            }
                            else if( ( anchor & 1 ) != 0 )
                            {
                                ox -= (info[ ( i + 1 ) * 2 ] * m_scaleAccelerator) >> 9;
                            }
                        }
                    }
                    else
                    {
                        // In the unscaled case, bit 8 subtracts the whole stored width and bit 1
                        // half of it. With stride 3 the width is info[i*3+2]; with stride 2 it is
                        // info[i*2+2].
                        if( RalvaTorConfig.sprite_bufferTextPageFormatting )
                        {
                            if( ( anchor & 8 ) != 0 )
                            {
                                ox -= info[ ( i + 1 ) * 3 - 1];
                            }
                            else if( ( anchor & 1 ) != 0 )
                            {
                                ox -= info[ ( i + 1 ) * 3 - 1] >> 1;
                            }
                        }
                        else
                        {
                            if( ( anchor & 8 ) != 0 )
                            {
                                ox -= info[ ( i + 1 ) * 2 ];
                            }
                            else if( ( anchor & 1 ) != 0 )
                            {
                                ox -= info[ ( i + 1 ) * 2 ] >> 1;
                            }
                        }
                    }

                    // The block shift above covers only the gaps between lines. This step takes
                    // off one line's height, or half of it for bit 2. It uses GetLineHeight with
                    // the newer renderer and the height of module 1 otherwise.
                    if( ( anchor & 32 ) != 0 )
                    {
                        if( RalvaTorConfig.sprite_newTextRendering )
                        {
                            oy -= GetLineHeight();
                        }
                        else
                        {
                            oy -= GetModuleHeight( 1 );
                        }
                    }
                    else if( ( anchor & 2 ) != 0 )
                    {
                        if( RalvaTorConfig.sprite_newTextRendering )
                        {
                            oy -= GetLineHeight()>>1;    
                        }
                        else
                        {
                            oy -= GetModuleHeight( 1 ) >> 1;    
                        }
                        
                    }
                }
                
                // The third entry of each record holds bold and underline flags plus a palette
                // index under WRAP_TEXT_FORMATTING_MASK_PALETTE. They are applied before the line
                // is drawn, so every line starts with the state recorded in the table.
                if( RalvaTorConfig.sprite_bufferTextPageFormatting )
                {
                    var formatting = info[ ( i + 1 ) * 3 ];
                    _bBold = 0 != ( formatting & WRAP_TEXT_FORMATTING_FLAG_IS_BOLD );
                    _bUnderline = 0 != ( formatting & WRAP_TEXT_FORMATTING_FLAG_IS_UNDERLINED );
                    SetCurrentPalette( formatting & WRAP_TEXT_FORMATTING_MASK_PALETTE );
                }
                // restorecol is false, so palette codes in one line carry into the next; the saved
                // palette is restored after the loop.
                DrawString( g, s, ox, oy, 0, false );
            }
            // These fields are shared, so they must be reset here. Otherwise a later DrawString
            // without a range would draw only this page's last line, or stop at _indexMax.
            _index1 = -1;
            _index2 = -1;
            _indexMax = -1;
            
            _crt_pal = _old_pal;

            if( RalvaTorConfig.sprite_bufferTextPageFormatting )
            {
                _bBold = bold;
                _bUnderline = underline;
            }
        }
        
        /// <summary>
        /// This is static, so the substring bounds are shared by every ASprite instance rather than
        /// kept per sprite.
        /// </summary>
        private static void SetSubString( int start, int end )
        {
            _index1 = start;
            _index2 = end;
        }
        
        /// <summary>
        /// Converts the bytes with StringEx.GetString and measures them, leaving the result in
        /// _text_w and _text_h.
        /// </summary>
        public void UpdateStringSize( byte[] bs )
        {
            UpdateStringSize( StringEx.GetString( bs ) );
        }
        
        public void UpdateStringSize( string s )
        {
            UpdateStringOrCharsSize( s, null );
        }
        /// <summary>
        /// Measures the range [_index1, _index2) of s, or of charBuff when s is null. It leaves the
        /// widest line's width in _text_w and the total height in _text_h. It reads the same
        /// control codes as DrawStringOrChars, so the box matches what is drawn, but _indexMax is
        /// not applied. Nothing changes when both inputs are null.
        /// </summary>
        private void UpdateStringOrCharsSize( string s, char[] charBuff )
        {
            if( null == s && null == charBuff )
            {
                return;
            }
            
            // Height starts at one line, and each newline below adds the spacing plus another line
            // height. Example: three lines of height 12 with spacing 2 measure 40.
            _text_w = 0;
            _text_h = GetLineHeight();
            var w = 0;
            var th = 0;
            var ilines = 0;
            var l0 = 0;
            var l1 = 0;

            if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
            {
                _text_leftCornerOffX = 0;
                _text_leftCornerOffY = 0;
            }
            
            var sIsAvl = null != s;
            // When either index is -1, that end of the range defaults to the start or the end of
            // the text.
            var i = _index1 >= 0 ? _index1 : 0;
            int j;
            if( sIsAvl )
            {
                j = _index2 >= 0 ? _index2 : s.Length;
            }
            else
            {
                j = _index2 >= 0 ? _index2 : charBuff.Length;
            }
            // A local copy of bold is toggled by a backslash-caret escape, so measuring does not
            // change the sprite's _bBold.
            var bold = _bBold;

            for( var k = i; k < j; k++ )
            {
                int c = sIsAvl? s[ k ] : charBuff[ k ];
                // A backslash (92) consumes the next character as its argument. Only caret matters
                // here, because bold widens each glyph by one pixel; underline and palette digits
                // leave the size unchanged.
                if( RalvaTorConfig.sprite_fontBackslashChangePalette && c == 92 )
                {
                    k++;
                    if( !RalvaTorConfig.sprite_fontDisableBackslashChangePaletteEffect )
                    {
                        if( ((sIsAvl? s[ k ] : charBuff[k]) == '^') && !RalvaTorConfig.sprite_fontDisableUnderlineBoldEffect )
                        {
                            bold = !bold;
                        }
                    }
                    continue;
                }
                
                // Each printable character is mapped to a glyph index: a frame number with the
                // newer renderer, or a frame-module index through the _pMapChar table otherwise.
                if( c > 32 && !( RalvaTorConfig.sprite_useCanBreakLine && c == k_cCanBreakLine ) )
                {
                    // When enabled and no bitmap font is in use, the chosen line-break marker
                    // takes no width.
                    if( !RalvaTorConfig.sprite_useBitmapFont && _useLineBreakChar && c == _lineBreakChar )
                    {
                        continue;
                    }
                    if( RalvaTorConfig.sprite_newTextRendering )
                    {
                        c = GetCharFrame( c );
                    }
                    else
                    {
                        if( RalvaTorConfig.sprite_debugErrors && null == _pMapChar )
                        {
                            Console.WriteLine( "ERROR: _pMapChar is null !!!" );
                        }
                        c = _pMapChar[ c ] & 0xFF;
                    }
                }
                else if( RalvaTorConfig.sprite_useCanBreakLine && c == k_cCanBreakLine )
                {
                    continue;
                }
                else if( c == 32 )
                {
                    // A space adds only the space width, without the character spacing.
                    w += GetSpaceWidth();
                    if( RalvaTorConfig.sprite_allowRotatedFont && RalvaTorConfig.sprite_newTextRendering && _bRotatedFont )
                    {
                        th += Math.Abs( GetCharHeight( GetCharFrame(c) ) );
                    }
                    continue;
                }
                else if( c == 10 )
                {
                    // In rotated mode each new line starts GetCharHSpacing further across and one
                    // line pitch further down, so w and th restart at those offsets. l0 and l1
                    // record which line gave the largest width and the largest height.
                    if( RalvaTorConfig.sprite_allowRotatedFont && RalvaTorConfig.sprite_newTextRendering && _bRotatedFont )
                    {
                        if( w > _text_w )
                        {
                            _text_w = w;
                            l0 = ilines;
                        }
                        if( th > _text_h )
                        {
                            _text_h = th;
                            l1 = ilines;
                        }
                        ilines++;
                        w = ilines * GetCharHSpacing();
                        th = -ilines * ( GetLineSpacing() + GetLineHeight() );
                    }
                    else
                    {
                        // In normal mode the line is closed by keeping the larger width, and the
                        // next line starts at zero.
                        if( w > _text_w )
                        {
                            _text_w = w;
                        }
                        w = 0;
                        _text_h += GetLineSpacing() + GetLineHeight();        
                    }
                    continue;
                }
                else if( c == 1 )
                {
                    // Code 1 is followed by a palette argument that takes no width, so both
                    // characters are skipped.
                    k++;
                    continue;
                }
                else if( c == 2 )
                {
                    // Code 2 makes the next character a raw glyph index, which is used as is
                    // without mapping.
                    k++;
                    c = sIsAvl ? s[ k ] : charBuff[ k ];
                }
                else
                {
                    // Any other control character below 32 is ignored.
                    continue;
                }
                
                // XX Computer text length...
                if( RalvaTorConfig.sprite_newTextRendering )
                {
                    // With debug errors on, an index past the frame count is reported and measured
                    // as glyph 0.
                    if( RalvaTorConfig.sprite_debugErrors && c >= GetFrameCount() )
                    {
                        Console.WriteLine("Character not available: c = " + (int) c);
                        c = 0;
                    }
                    if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                    {
                        w += GetCharWidth( c ) + GetCharSpacing();
                        th += Math.Abs( GetCharHeight( c ) );
                    }
                    else
                    {
                        w += GetCharWidth( c ) + GetCharSpacing();
                    }
                }
                else if( RalvaTorConfig.sprite_fontUseOneFramePerLetter )
                {
                    w+= GetCharWidth(c);
                    w += GetCharSpacing();
                }
                else
                {
                    if( RalvaTorConfig.sprite_debugErrors && c >= GetFModules( 0 ) )
                    {
                        Console.WriteLine( "Character not available: c = " + (int) c );
                        c = 0;
                    }
                    w += GetCharWidth( c ) + GetCharSpacing();
                }
                // Bold adds one pixel per glyph, which matches the second copy drawn one pixel to
                // the right.
                if( bold )
                {
                    w++;
                }
            }
            
            // This closes the last line, which has no trailing newline.
            if( RalvaTorConfig.sprite_allowRotatedFont && RalvaTorConfig.sprite_newTextRendering && _bRotatedFont )
            {
                if( w > _text_w )
                {
                    _text_w = w;
                    l0 = ilines;
                }
                if( th > _text_h )
                {
                    _text_h = th;
                    l1 = ilines;
                }
                ilines++;
            }
            else
            {
                if( w > _text_w )
                {
                    _text_w = w;    
                }
            }
            
            
            if( RalvaTorConfig.sprite_newTextRendering )
            {
                if( _text_w > 0 )
                {
                    // Each glyph added its width plus the spacing, so one spacing too many follows
                    // the last glyph. Example: glyphs 5 and 6 wide with spacing 1 sum to 13, which
                    // is trimmed to 12.
                    _text_w -= GetCharSpacing();
                }
                
                if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                {
                    // In rotated mode the box grows by the vertical and horizontal offsets of the
                    // extra lines. _text_leftCornerOffX and _text_leftCornerOffY record where the
                    // first glyph sits inside the box, for the anchor code in DrawStringOrChars.
                    // The Y offset is negated when frame 0's first module has a non-negative y.
                    var lh = ilines * ( GetLineSpacing() + GetLineHeight() );
                    var chs = ilines * GetCharHSpacing();
                    _text_h += lh + l1 * ( GetLineSpacing() + GetLineHeight() );
                    _text_w += ( ilines - l0 ) * GetCharHSpacing();
                    _text_leftCornerOffX = _text_w - chs;
                    _text_leftCornerOffY = _text_h - lh;

                    if( GetFrameModuleY( 0, 0 ) >= 0 )
                    {
                        _text_leftCornerOffY = - _text_leftCornerOffY;
                    }
                }
            }
            else 
            {
            
                // In the older layout, the trailing spacing is read as a signed byte from
                // _fmodules[1] when the single array is in use.
                if( RalvaTorConfig.sprite_useSingleArrayForFMAF && _text_w > 0 )
                {
                    _text_w -= (sbyte)_fmodules[ 1 ];
                }
                else 
                { 
                    if( _text_w > 0 )
                    {
                        _text_w -= GetCharSpacing();
                    }
                }
            }
        }
        
        /// <summary>
        /// The maxIndex overloads cap drawing at an absolute index through _indexMax. They reset it
        /// to -1 afterwards so later calls are not cut short.
        /// </summary>
        public void DrawString( Graphics g, byte[] bs, int x, int y, int anchor, int maxIndex )
        {
            _indexMax = maxIndex;
            DrawString( g, StringEx.GetString( bs ), x, y, anchor, true );
            _indexMax = -1;
        }
        public void DrawString( Graphics g, string s, int x, int y, int anchor, int maxIndex ) 
        {
            _indexMax = maxIndex;
            DrawString( g, s, x, y, anchor, true );
            _indexMax = -1;
        }
        
        /// <summary>
        /// Converts the bytes with StringEx.GetString and draws them, restoring the palette
        /// afterwards.
        /// </summary>
        public void DrawString( Graphics g, byte[] bs, int x, int y, int anchor )
        {
            DrawString( g, StringEx.GetString( bs ), x, y, anchor, true );
        }

        /// <summary>
        /// Turns on effect 11 with the given percentage and sets m_scaleAccelerator to
        /// scale*255/100. GetCharWidth and the anchor code use this value as a factor over 256.
        /// Example: scale 100 gives 255, so a 10-pixel glyph advances 9. The accelerator returns to
        /// -1 afterwards, which every scaled branch treats as off.
        /// </summary>
        public void DrawStringScaled( Graphics g, string s, int x, int y, int anchor, int scale )
        {
            if( RalvaTorConfig.pfx_useSpriteEffectScale )
            {
                RalvaTor.PFX_EnableEffect( 11 );
                RalvaTor.PFX_SetParam( 11, 1, scale );
                m_scaleAccelerator = (scale*255)/100;
                DrawString( g, s, x, y, anchor, true );
                RalvaTor.PFX_DisableEffect( 11 );
                m_scaleAccelerator = -1;
            }
            else
            {
                Console.WriteLine( "DrawStringScaled: Functionality is not enabled, you must set pfx_useSpriteEffectScale to TRUE!" );
            }
        }

        public void DrawString( Graphics g, string s, int x, int y, int anchor )
        {
            DrawString( g, s, x, y, anchor, true );
        }

        public void DrawString( Graphics g, byte[] bs, int x, int y, int anchor, bool restorecol ) 
        {
            DrawString( g, StringEx.GetString( bs ), x, y, anchor, restorecol );
        }
        
        
        /**
         * Version original que genera pantalleo
         *
         * @param g            
         * @param s
         * @param x
         * @param y
         * @param anchor
         * @param restorecol
         */
        public void DrawString( Graphics g, string s, int x, int y, int anchor, bool restorecol, bool bForceSizeUpdate ) 
        {
            // With bForceSizeUpdate false and anchor 0, the text is not measured, so _text_w and
            // _text_h keep the previous result.
            DrawStringOrChars( g, s, null, x, y, anchor, restorecol, bForceSizeUpdate );
        }

        /// <summary>
        /// This is the default path, which measures the text before every draw.
        /// </summary>
        public void DrawString( Graphics g, string s, int x, int y, int anchor, bool restorecol ) 
        {
            DrawStringOrChars( g, s, null, x, y, anchor, restorecol, true );
        }

        private void DrawStringOrChars( Graphics g, string s, char[] charBuff, int x, int y, int anchor, bool restorecol )
        {
            DrawStringOrChars( g, s, charBuff, x, y, anchor, restorecol, true );
        }
        
        /// <summary>
        /// Draws the range of s or charBuff glyph by glyph, moving the pen position ox/oy. The
        /// order is: baseline offset, measuring, anchor shift from the measured box, then the glyph
        /// loop that reads control codes. The profiler event opened first is closed on both exits,
        /// including the early return.
        /// </summary>
        private void DrawStringOrChars( Graphics g, string s, char[] charBuff, int x, int y, int anchor, bool restorecol, bool bForceSizeUpdate ) 
        {
            RalvaTor.Profiler_BeginNamedEvent( "DrawString" );
            
            if( null == s && null == charBuff )
            {
                RalvaTor.Profiler_EndNamedEvent( );
                return;
            }
            
            // The newer renderer moves y down by the font ascent, scaled by the accelerator over
            // 256 when scaling is on. Rotated fonts also shift x back by frame 0's first module x.
            if( RalvaTorConfig.sprite_newTextRendering )
            {
                
                if( RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0 )
                {
                    y += (_nFontAscent * m_scaleAccelerator) >> 8;
                }
                else
                {
                    y += _nFontAscent;
                    
                    if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                    {
                        x -= GetFrameModuleX( 0, 0 );
                    }
                }
            }
            else
            {
                // The older renderer lifts y by the y offset of the first frame-module, read from
                // _fmodules[2] in the single-array layout.
                if( RalvaTorConfig.sprite_fontUseOneFramePerLetter )
                {
                    RalvaTor.Assert( RalvaTorConfig.sprite_useOperationRecord && RalvaTorConfig.sprite_useOperationRect, "DrawString:: Configuration flags sprite_useOperationRecord and sprite_useOperationRect must be enabled when using sprite_fontUseOneFramePerLetter" );
                }
                if( RalvaTorConfig.sprite_useSingleArrayForFMAF ) 
                {
                    y -= (sbyte)_fmodules[ 2 ];
                }
                else
                {
                    y -= GetFModuleOY( 0 );
                }
            }
            
            bool sIsAvl = null != s;
            
            // XX Update text size if required...
            if( bForceSizeUpdate )
            {
                UpdateStringOrCharsSize( s, charBuff );
            }
            
            // Alignment needs the measured size, so anchored text is measured even without
            // bForceSizeUpdate. Bit 8 subtracts the full width and bit 1 half; bit 32 subtracts
            // the full height and bit 2 half. Example: text 60 wide and 12 high with anchor 1|2
            // moves the origin 30 left and 6 up.
            if( ( anchor & 43 ) != 0 )
            {
                if( !bForceSizeUpdate )
                {
                    UpdateStringOrCharsSize( s, charBuff );
                }

                // Rotated lines slant, so every anchor bit moves both axes. Bits 8 and 1 shift by
                // the corner offsets, and bits 32 and 2 shift by the rest of the box.
                if( RalvaTorConfig.sprite_allowRotatedFont && RalvaTorConfig.sprite_newTextRendering && _bRotatedFont )
                {
                    if( ( anchor & 8 ) != 0 )
                    {
                        x -= _text_leftCornerOffX;
                        y += _text_leftCornerOffY;
                    }
                    else if( ( anchor & 1 ) != 0 )
                    {
                        x -= _text_leftCornerOffX >> 1;
                        y += _text_leftCornerOffY >> 1;
                    }
                
                    if( ( anchor & 32 ) != 0 )
                    {
                        x -= (_text_w-_text_leftCornerOffX);
                        y -= (_text_h - Math.Abs(_text_leftCornerOffY));
                    }
                    else if( ( anchor & 2 ) != 0 )
                    {
                        x -= (_text_w-_text_leftCornerOffX) >> 1;
                        y -= (_text_h - Math.Abs(_text_leftCornerOffY)) >> 1;    
                    }
                }
                else
                {
                    if( ( anchor & 8 ) != 0 )
                    {
                        x -= _text_w;    
                    }
                    else if( ( anchor & 1 ) != 0 )
                    {
                        x -= _text_w >> 1;
                    }

                    if( ( anchor & 32 ) != 0 )
                    {
                        y -= _text_h;
                    }
                    else if( ( anchor & 2 ) != 0 )
                    {
                        y -= _text_h>>1;
                    }
                }
            }
            
            var ox = x;
            var oy = y;

            // oy2 keeps the y where the current line started. Rotated lines advance from it
            // because oy drifts down glyph by glyph.
            var oy2 = oy;

            // With restorecol, the entry palette is saved here and restored at the end. Callers
            // that pass false, such as DrawPageB, save _old_pal themselves.
            if( restorecol )
            {
                _old_pal = _crt_pal;
            }
            
    		int id, z;
            {
                int i = _index1 >= 0 ? _index1 : 0;
                int j;
                if( sIsAvl ) 
                {
                    j = _index2 >= 0 ? _index2 : s.Length;
                }
                else 
                {
                    j = _index2 >= 0 ? _index2 : charBuff.Length;
                }

                // _indexMax trims only the end of the range. It is an absolute index into the
                // text, so it can cut a line partway or skip it entirely.
                if( _indexMax >= 0 && j > _indexMax )
                {
                    j = _indexMax;
                }
                
                for( int k = i; k < j; k++ )
                {
                    int c = sIsAvl? s[ k ] : charBuff[ k ];
                    // Backslash escapes: underscore toggles underline, caret toggles bold, and any
                    // other character selects palette (char minus '0'). For example, a backslash
                    // followed by 3 picks palette 3. The toggles stay set on the sprite after the
                    // call.
                    if( RalvaTorConfig.sprite_fontBackslashChangePalette && c == 92 )
                    {
                        k++;
                        if( !RalvaTorConfig.sprite_fontDisableBackslashChangePaletteEffect )
                        {
                            int c1 = sIsAvl ? s[k] : charBuff[k];
                            if( '_' == c1 )
                            {
                                if( !RalvaTorConfig.sprite_fontDisableUnderlineBoldEffect )
                                {
                                    _bUnderline = !_bUnderline;
                                }
                            }else if( '^' == c1 )
                            {
                                if( !RalvaTorConfig.sprite_fontDisableUnderlineBoldEffect )
                                {
                                    _bBold = !_bBold;
                                }
                            }
                            else
                            {
                                c =  ( (char)c1 ) & 0xff;
                                SetCurrentPalette( c - '0' );
                            }
                        }
                        continue;
                    }
                    else if( c > 32 && !( RalvaTorConfig.sprite_useCanBreakLine && c == k_cCanBreakLine ) )
                    {
                        if( !RalvaTorConfig.sprite_useBitmapFont && _useLineBreakChar && c == _lineBreakChar )
                        {
                            continue;
                        }
                        if(RalvaTorConfig.sprite_newTextRendering)
                        {
                            c = GetCharFrame(c);
                        }
                        else 
                        {
                            if( RalvaTorConfig.sprite_debugErrors && null == _pMapChar ) 
                            {
                                Console.WriteLine( "ERROR: _pMapChar is null !!!" );
                            }
                            c = _pMapChar[c] & 0xFF;
                        }
                    }
                    else if( RalvaTorConfig.sprite_useCanBreakLine && c == k_cCanBreakLine)
                    {                        
                        continue;
                    }
                    else if( c == 32 )
                    {
                        // An underlined space gets the underscore glyph centred in the space
                        // width, so underlined words stay joined.
                        if( _bUnderline )
                        {
                            if( RalvaTorConfig.sprite_newTextRendering )
                            {
                                z = GetCharFrame( '_' );
                                id = ox + ( ( GetSpaceWidth() - GetCharWidth( z ) ) >> 1 );
                                PaintFrame( g, z, id, oy, 0 );
                            }
                            else if( RalvaTorConfig.sprite_fontUseOneFramePerLetter )
                            {
                                z = _pMapChar[ '_'] & 0xFF;
                                id = ox + ( ( GetSpaceWidth() - GetCharWidth( z ) ) >> 1 );
                                PaintFrame( g, z, id, oy, 0, 0, 0 );
                            }
                            else
                            {
                                z = _pMapChar[ '_'] & 0xFF;
                                id = ox + ( ( GetSpaceWidth() - GetCharWidth( z ) ) >> 1 );
                                PaintFModule( g, 0, z, id, oy, 0, 0, 0 );
                            }
                        }
                        // A space advances the pen by the space width; in rotated mode it also
                        // moves down by one glyph's height.
                        ox += GetSpaceWidth();
                        if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                        {
                            oy += GetCharHeight( GetCharFrame( c ) );
                        } 
                        continue;
                    }
                    else if( c == 10 )
                    {
                        // A new line returns the pen to x and drops it one line pitch. Rotated
                        // text also shifts x by GetCharHSpacing for each line and measures the
                        // drop from oy2, the start of the previous line.
                        if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                        {
                            x += GetCharHSpacing();
                            ox = x;
                            oy = oy2 + GetLineSpacing() + GetLineHeight();
                            oy2 = oy;
                        }
                        else
                        {
                            ox = x;
                            oy += GetLineSpacing() + GetLineHeight();    
                        }
                        continue;
                    }
                    else if( c == 1 )
                    {
                        // Code 1 takes a palette argument: a valid index is selected, 0xFF returns
                        // to _old_pal, and any other value is ignored.
                        k++;
                        var p = sIsAvl ? s[ k ] : charBuff[ k ];
                        if( p < _palettes )
                        {
                            SetCurrentPalette( p );
                        }
                        if( p == 0xFF )
                        {
                            _crt_pal = _old_pal;
                        }
                        continue;
                    }
                    else if( c == 2 )
                    {
                        // Code 2 draws the next character as a raw glyph index, without mapping.
                        k++;
                        c = sIsAvl ? s[ k ] : charBuff[ k ];
                    }
                    else
                    {
                        continue;
                    }
                    
                    // With debug errors on, glyph 0 is drawn in place of an index past the frame
                    // or module count.
                    if( RalvaTorConfig.sprite_debugErrors )
                    {
                        if( RalvaTorConfig.sprite_newTextRendering )
                        {
                            if( c >= GetFrameCount() )
                            {
                                Console.WriteLine("Character not available: c = " + (int) c);
                                c = 0;
                            }
                        }
                        else if( c >= GetFModules( 0 ) )
                        {
                            Console.WriteLine( "Character not available: c = " + (int) c );
                            c = 0;
                        }
                    }
                    
                    if( RalvaTorConfig.sprite_newTextRendering )
                    {
                        // The underscore glyph is centred under the character by half the width
                        // difference. Bold draws the glyph again one pixel to the right and keeps
                        // that extra pixel in the advance, which matches the w++ in measuring.
                        PaintFrame( g, c, ox, oy, 0 );
						
                        if( _bUnderline )
                        {
                            z = GetCharFrame( '_' );
                            id = ox + (( GetCharWidth(c) - GetCharWidth(z) ) >> 1);
                            PaintFrame( g, z, id, oy, 0 );
                        }
						
                        if( _bBold )
                        {
                            ox++;
                            PaintFrame( g, c, ox, oy, 0 );
                        }
                        ox += GetCharWidth( c ) + GetCharSpacing();
                        
                        if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                        {
                            oy += GetCharHeight( c );
                        }
                    }
                    else if( RalvaTorConfig.sprite_fontUseOneFramePerLetter )
                    {
                        // This path and the module path below draw the underline but no second
                        // bold copy.
                        if( _bUnderline && RalvaTorConfig.sprite_fontUseOneFramePerLetter )
                        {
                            z = _pMapChar[ '_' ] & 0xFF;
                            id = ox + (( GetCharWidth( c ) - GetCharWidth( z ) ) >> 1);
                            PaintFrame( g, z, id, oy, 0, 0, 0 );
                        }
                        PaintFrame( g, c, ox, oy, 0, 0, 0 );

                        ox+= GetCharWidth(c);
                        ox += GetCharSpacing();
                    }
                    else
                    {
                        if( _bUnderline )
                        {
                            z = _pMapChar[ '_'] & 0xFF;
                            id = ox + (( GetCharWidth(c) - GetCharWidth(z) ) >> 1);
                            PaintFModule( g, 0, z, id, oy, 0, 0, 0 );
                        }
                        PaintFModule( g, 0, c, ox, oy, 0, 0, 0 );
                        ox += GetCharWidth( c ) + GetCharSpacing();
                    }
                }
    		}
            
            // Restores the palette saved before the loop, undoing any palette codes met in the
            // text.
            if( restorecol )
            {
                _crt_pal = _old_pal;
            }
            RalvaTor.Profiler_EndNamedEvent( );
		}
        
        /// <summary>
        /// Fills indices with index1 minus 1, the position of every token in [index1, index2), and
        /// then index2, and returns the number of segments. Example: "ab", a newline, then "cd"
        /// from 0 to 5 gives [-1, 2, 5] and returns 2. Segment i spans indices[i]+1 to
        /// indices[i+1]. indices must hold the token count plus two entries.
        /// </summary>
        private static int StringTokenize( string s, int index1, int index2, char token, int[] indices )
        {
            var u = 0;
            indices[ u ] = index1 - 1;
            for( var i = index1; i < index2; i++ )
            {
                if( s[ i ] == token )
                {
                    indices[ ++u ] = i;
                }
            }
            indices[ ++u ] = index2;
            return u;
        }
        
        /// <summary>
        /// Decodes the bytes and draws the whole string as a page.
        /// </summary>
        public void DrawPage( Graphics g, byte[] s, int x, int y, int anchor )
        {
            var str = StringEx.GetString( s );
            DrawPage( g, str, x, y, anchor, 0, str.Length );
        }
        
        /// <summary>
        /// Uses the same scaling set-up and reset as DrawStringScaled, around a whole-page draw.
        /// </summary>
        private void DrawPageScaled(Graphics g, string s, int x, int y, int anchor, int scale)
        {
            if( RalvaTorConfig.pfx_useSpriteEffectScale )
            {
                RalvaTor.PFX_EnableEffect( 11 );
                RalvaTor.PFX_SetParam( 11, 1, scale );
                m_scaleAccelerator = (scale*255)/100;

                DrawPage( g, s, x, y, anchor, 0, s.Length );

                RalvaTor.PFX_DisableEffect( 11 );
                m_scaleAccelerator = -1;
            }
            else
            {
                Console.WriteLine( "DrawStringScaled: Functionality is not enabled, you must set pfx_useSpriteEffectScale to TRUE!" );
            }
        }

        public void DrawPage( Graphics g, string s, int x, int y, int anchor )
        {
            DrawPage( g, s, x, y, anchor, 0, s.Length );
        }
        
        /**
         * Pinta una cadena de caracteres multilinea
         *
         * @param g
         * @param s
         * @param x
         * @param y
         * @param anchor
         * @param start
         * @param end
         */
        public void DrawPage( Graphics g, string s, int x, int y, int anchor, int start, int end )
        {
            // The count starts at 2 so the array can hold the leading marker and the end index,
            // besides one slot per newline.
            var iLines = 2;
            int i;
            for( i = start; i < end; i++ )
            {
                if( s[ i ] == '\n' )
                {
                    iLines++;
                }
            }
            
            var ai = new int[ iLines ];
            // From here on, iLines is the number of lines, one more than the newline count.
            iLines = StringTokenize( s, start, end, '\n', ai );
            // The vertical bits shift the block by the gaps between lines. DrawString then
            // subtracts each line's own height, because the same anchor is passed on. The
            // horizontal bits align each line by its own measured width.
            var height = GetLineSpacing() + GetLineHeight();
            if( ( anchor & 32 ) != 0 )
            {
                y = y - height * ( iLines - 1 );
            }
            else if( ( anchor & 2 ) != 0 )
            {
                y = y - ( ( height * ( iLines - 1 ) ) >> 1 );
            }
            for( i = 0; i < iLines; i++ )
            {
                // The +1 skips the newline that ended the previous line; the first line starts at
                // start because the marker is start minus 1. restorecol is false, so palette codes
                // carry from line to line.
                _index1 = ai[ i ] + 1;
                _index2 = ai[ i + 1 ];
                
                DrawString( g, s, x, y + i * height, anchor, false );
            }
            
            // The indices are reset so later DrawString calls use the whole string again.
            _index1 = -1;
            _index2 = -1;
        }

        /**
         * Returns the width of the character.
         */
        private int getCharSize(char c)
        {
            // A space uses the space width. The newer renderer takes the x of the glyph frame's
            // first module. The older one adds the module width, the frame-module's signed x
            // offset and the signed byte at _fmodules[1], reading four bytes per record. Unmapped
            // or control characters give 0.
            if(c == ' ')
            {
                return GetSpaceWidth();
            }
            if(RalvaTorConfig.sprite_newTextRendering)
            {
                var frame = GetCharFrame(c);
                return GetFrameModuleX(frame, 0);
            }
            if(_pMapChar != null && c > ' ' && c < _pMapChar.Length)
            {
                var z = _pMapChar[c] & 0xFF;
                return (GetModuleWidth(_fmodules[z << 2] & 0xFF) & 0xFF) + (sbyte)_fmodules[(z << 2) + 1] + (sbyte)_fmodules[1];
            }
            return 0;
        }

        private void SetRotatedFont(bool enable)
        {
            // The assert reports misuse, and the guarded assignment leaves the flag unchanged when
            // the configuration forbids rotated fonts.
            RalvaTor.Assert( (RalvaTorConfig.sprite_newTextRendering && RalvaTorConfig.sprite_allowRotatedFont), "SetRotatedFont: cant be used unless RalvaTorConfig.sprite_newTextRendering and RalvaTorConfig.sprite_allowRotatedFont are true");
            if( RalvaTorConfig.sprite_newTextRendering && RalvaTorConfig.sprite_allowRotatedFont )
            {
                _bRotatedFont = enable;
            }
        }
        
        private int GetCharHSpacing()
        {
            // This is the per-line horizontal shift for rotated text: the x difference between
            // modules 2 and 0 of frame 0. It is zero otherwise, which keeps normal lines flush.
            if( RalvaTorConfig.sprite_newTextRendering && RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
            {
                return GetFrameModuleX( 0, 2 ) - GetFrameModuleX( 0, 0 );
            }
            return 0;
        }
        
        /**
         * Returns the height of a character.
         */
        private int GetCharHeight( int k )
        {
            // Rotated fonts advance down by the y of frame k's first module, relative to frame 0's
            // module 1. Otherwise every glyph has the line height.
            if( RalvaTorConfig.sprite_newTextRendering && RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
            {
                return GetFrameModuleY( k, 0 ) - GetFrameModuleY( 0, 1 );
            }
            return GetLineHeight();
        }
        
        
        /**
         * Returns the width of a character.
         */
        private int GetCharWidth( int k )
        {
            
            // With the newer renderer, the glyph width is the x of frame k's first module. For
            // rotated fonts it is measured from frame 0's module 1. When scaling is on, it is
            // scaled by the accelerator over 256.
            if( RalvaTorConfig.sprite_newTextRendering )
            {
                if( RalvaTorConfig.sprite_allowRotatedFont && _bRotatedFont )
                {
                    var offX = GetFrameModuleX( k, 0 ) - GetFrameModuleX( 0, 1 );
                    return offX;
                }
             
                if( RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0 )
                {
                    var sizeXScaled = ( GetFrameModuleX( k, 0 ) * m_scaleAccelerator ) >> 8;
                    return sizeXScaled;
                }
                return GetFrameModuleX( k, 0 );
            }

            // With one frame per letter, the width comes from the frame rectangle written into
            // nALetterRect: entry 2 minus entry 0.
            if( RalvaTorConfig.sprite_fontUseOneFramePerLetter )
            {
                GetFrameRect( nALetterRect, k, 0, 0, 0 );

                if( RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0 )
                {
                    return ((nALetterRect[2] - nALetterRect[0]) * m_scaleAccelerator) >> 8;
                }
                return (nALetterRect[2] - nALetterRect[0]);
            }
            

            // In the older layout, the module used by frame-module k comes from one of three
            // places, depending on configuration and _bs_flags: the four-byte _fmodules records,
            // the short id array or the byte id array.
            int module;
            if( RalvaTorConfig.sprite_useSingleArrayForFMAF )
            {
                module = _fmodules[k << 2] & 0xFF;
            }
            else if( RalvaTorConfig.sprite_forceShortIndexForFModules || (RalvaTorConfig.sprite_allowShortIndexForFModules && ( _bs_flags & BS_FM_INDEX_SHORT ) != 0) )
            {
                module = _fmodules_id_short[k];
            }
            else
            {
                module = _fmodules_id_byte[k] & 0xFF;
            }
            
            // A module id at or past _nModules yields width 0, so the glyph takes no space.
            if( module >= _nModules )
            {
                if( RalvaTorConfig.sprite_debugErrors )
                {
                    Console.WriteLine( "Character module not available: c = " + k + "  m = " + ( module >> 1 ) );
                }
                return 0;
            }
            
            // The width is the module width minus the frame-module x offset. That offset is signed
            // byte 1 of the record here, or GetFModuleOX otherwise.
            if( RalvaTorConfig.sprite_useSingleArrayForFMAF )
            {
                if( RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0 )
                {
                    return ( ( GetModuleWidth( module ) - (sbyte)_fmodules[ ( k << 2 ) + 1 ] ) * m_scaleAccelerator ) >> 8;
                }
                return GetModuleWidth( module ) - (sbyte)_fmodules[ ( k << 2 ) + 1 ];
            }
            
            if( RalvaTorConfig.pfx_useSpriteEffectScale && m_scaleAccelerator >= 0 )
            {
                return (( GetModuleWidth( module ) - GetFModuleOX( k ) ) * m_scaleAccelerator ) >> 8;
            }
            return GetModuleWidth( module ) - GetFModuleOX( k );
        }
        
        /// <summary>
        /// A decimal shortcut that also restores the palette.
        /// </summary>
        private void DrawNumber( Graphics g, int num, int minDigit, int x, int y, int anchor)
        {
            DrawNumber( g, num, 10, minDigit, x, y, anchor, true );
        }
        
        /// <summary>
        /// Formats num into the shared _itoa_buffer and points the substring at the digits before
        /// drawing them. It then puts back the caller's _index1 and _index2, so it can be used
        /// inside a ranged draw.
        /// </summary>
        private void DrawNumber( Graphics g, int num, int radix, int minDigit, int x, int y, int anchor, bool restorecol )
        {
            var start = GetChars( _itoa_buffer, num, radix, minDigit );
            var savedIndex1 = _index1;
            var savedIndex2 = _index2;
            SetSubString( start, k_itoa_buffer_size );
            
            DrawStringOrChars( g, null, _itoa_buffer, x, y, anchor, restorecol, true );
            
            SetSubString( savedIndex1, savedIndex2 );
        }
            
        /// <summary>
        /// Fills charBuf from its end backwards and returns the index of the first character. It
        /// works on the negated value so that Int32.MinValue, which has no positive counterpart,
        /// converts without overflow. Example: 42 with radix 10 and minDigit 4 writes 2, then 4,
        /// pads two zeros and returns Length minus 4, giving 0042; -42 gives -0042. A null buffer
        /// makes it allocate a new static one.
        /// </summary>
        private static int GetChars( char[] charBuf, int i, int radix, int minDigit )
        {
            if( null == charBuf )
            {
                _itoa_buffer = new char[ k_itoa_buffer_size ];
                charBuf = _itoa_buffer;
            }
            
            var end = charBuf.Length;
            var pos = end - 1;
            var negative = i < 0;
            if( !negative )
            {                  
                i = -i;
            }
            while( i <= -radix )
            {
                // i % radix is zero or negative here, so '0' minus it is the digit.
                charBuf[ pos-- ] = (char)( '0' - i % radix );
                i /= radix;
            }
            charBuf[ pos ] = (char) ( '0' - i );
            while( end - pos < minDigit )
            {
                charBuf[ -- pos ] = '0';
            }
            if( negative )
            {
                charBuf[ -- pos ] = '-';
            }
            return pos;
        }
        
        /// <summary>
        /// Measures a formatted number the same way DrawNumber draws it, leaving the size in
        /// _text_w and _text_h.
        /// </summary>
        private void UpdateNumberSize( int num, int radix, int minDigit )
        {
            int start = GetChars( _itoa_buffer, num, radix, minDigit );
            int savedIndex1 = _index1;
            int savedIndex2 = _index2;
            SetSubString(start, k_itoa_buffer_size );
            
            UpdateStringOrCharsSize( null, _itoa_buffer );
            
            SetSubString( savedIndex1, savedIndex2 );
        }
        
        /// <summary>
        /// A static switch shared by all sprites. When it is on and no bitmap font is configured,
        /// the marker set by SpecifyLineBreakChar is skipped in both measuring and drawing.
        /// </summary>
        private static void UseLineBreakChar( bool use ) {
            _useLineBreakChar = use;
        }
        
        private static void SpecifyLineBreakChar( char markerChar ) {
            _lineBreakChar = markerChar;
        }
        
        
        /// <summary>
        /// In colour-palette-only mode, the request goes to the two-argument overload. Otherwise an
        /// index outside 0 to _palettes minus 1 is ignored and the current palette stays.
        /// </summary>
        public void SetCurrentPalette( int pal ) {
            if( m_useOnlyColorPalettes ) {
                SetCurrentPalette( pal, true );
            } else if( pal < _palettes && pal >= 0 ) {
                _crt_pal = pal;
            }
        }

        /// <summary>
        /// Returns the colour palette index or the normal one, matching the mode SetCurrentPalette
        /// writes to.
        /// </summary>
        private int GetCurrentPalette()
        {
            if( m_useOnlyColorPalettes ) {
                return _crt_pal_color;
            }
            else {
                return _crt_pal;
            }
        }

        private static int[] GenPalette( int type, int[] pal )
        {
            int[] new_pal = new int[ pal.Length ];
            return GenPalette( type, pal, new_pal );
        }

        /// <summary>
        /// Writes the generated colours into this sprite's existing palette number new_pal.
        /// </summary>
        private int[] GenPalette( int type, int[] pal, int new_pal )
        {
            return GenPalette( type, pal, (int[])GetPalette( new_pal ) );
        }

        /// <summary>
        /// Colours are ARGB ints. A negative type returns pal itself, and PAL_INVISIBLE returns
        /// null. Every other type runs only if its bit is set in sprite_useGenPalette; a disabled
        /// or unknown type returns new_pal without writing to it.
        /// </summary>
        private static int[] GenPalette( int type, int[] pal, int[] new_pal )
        {
            if( type < 0 )
            {
                return pal;
            }
            
            if( type == PAL_INVISIBLE )
            {
                return null;
            }
            
            if( ( RalvaTorConfig.sprite_useGenPalette & (1 << PAL_RED_YELLOW) ) != 0 && type == PAL_RED_YELLOW )
            {
                for( var i = 0; i < pal.Length; i++ )
                {
                    // Forces red to 0xff and green to at least 0x33, then clears blue. Example:
                    // 0xFF102030 becomes 0xFFFF3300.
                    new_pal[ i ] = ( pal[ i ] | 0xff3300 ) & ~0xff;
                }
            }
            if( ( RalvaTorConfig.sprite_useGenPalette & (1 << PAL_BLUE_CYAN) ) != 0 && type == PAL_BLUE_CYAN )
            {
                for( var i = 0; i < pal.Length; i++ )
                {
                    // Forces blue to 0xff and green to at least 0x33, then clears red.
                    new_pal[ i ] = ( pal[ i ] | 0x33ff ) & ~0xff0000;
                }
            }
            
            if( ( RalvaTorConfig.sprite_useGenPalette & (1 << PAL_GREEN) ) != 0 && type == PAL_GREEN )
            {
                for( var i = 0; i < pal.Length; i++ )
                {
                    // Keeps only alpha and green.
                    new_pal[ i ] = pal[ i ] & ~0xff00ff;
                }
            }
            
            if( ( RalvaTorConfig.sprite_useGenPalette & (1 << PAL_GREY) ) != 0 && type == PAL_GREY )
            {
                //Grey: R G B = sum / 3
                for( var i = 0; i < pal.Length; i++ )
                {
                    var r = ( pal[ i ] & 0xff0000 ) >> 16;
                    var g = ( pal[ i ] & 0xff00 ) >> 8;
                    var b = pal[ i ] & 0xff;

                    // Example: red 90, green 60 and blue 30 average to 60, so the colour becomes
                    // 0x3C3C3C with its original alpha.
                    r = ( r + g + b ) / 3 & 0xFF;
                    new_pal[ i ] = ( pal[ i ] & ~0xffffff ) | ( r << 16 ) | ( r << 8 ) | r;
                }
            }
            
            if( ( RalvaTorConfig.sprite_useGenPalette & (1 << PAL_BLEND_BLACK) ) != 0 && type == PAL_BLEND_BLACK )
            {
                //Blend with black: RGB = RGB * 1/4
                for( var i = 0; i < pal.Length; i++ )
                {
                    // Each channel's top six bits are masked before the shift right by 2. This
                    // quarters the channel without bits spilling into its neighbour. Example: red
                    // 0x80 becomes 0x20.
                    var alpha = pal[ i ] & ~0xffffff;
                    var red = ( pal[ i ] & 0xfc0000 ) >> 2;
                    var green = ( pal[ i ] & 0xfc00 ) >> 2;
                    var blue = ( pal[ i ] & 0xfc ) >> 2;
                    new_pal[ i ] = alpha | red | green | blue;
                }
            }
            return new_pal;
        }

        /// <summary>
        /// Allocates a short array of the same length and delegates to the short overload.
        /// </summary>
        private static short[] GenPalette( int type, short[] pal )
        {
            var new_pal = new short[ pal.Length ];
            return GenPalette( type, pal, new_pal );
        }
    }
}
