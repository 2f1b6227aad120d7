using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using WP7Lib;
using WP7Lib.Lib2D;
using WP7Lib.Util;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>
    /// Sprite fonts (job 14) with the default text rendering (sprite_newTextRendering): frame 0 holds the metrics
    /// (ascent 5, line height 6, line spacing 2), each letter is a frame whose first frame module's X is its width.
    /// Letters are filled rectangles; pixels are read back as text: A red, B green, C blue, _ yellow.
    /// </summary>
    [Collection("Game")]
    public class FontTests
    {
        /// <summary>
        /// Anchor bits for DrawString and DrawPage, combined with |. The draws below treat 0 as
        /// top-left.
        /// </summary>
        private const int HCENTER = 1, VCENTER = 2, LEFT = 4, RIGHT = 8, TOP = 16, BOTTOM = 32;
        /// <summary>
        /// ARGB ints for the shapes. unchecked is needed because 0xFF000000 and up overflow int.
        /// Green is full green, which is why Draw compares with new Color(0, 255, 0).
        /// </summary>
        private const int Red = unchecked((int)0xFFFF0000), Green = unchecked((int)0xFF00FF00),
            Blue = unchecked((int)0xFF0000FF), Yellow = unchecked((int)0xFFFFFF00);

        // divider 4, then (char, frame) for the buckets c % 4, then the chain of bucket 3: one more char
        private static readonly int[] IntMap = { 4, ' ', 4, 'A', 1, 'B', 2, 'C', 3, 3, 1, '_', 5 };
        /// <summary>
        /// '_' is 95, and 95 % 4 = 3, the bucket of 'C' (67), so it goes in the chain. The frame
        /// numbers follow NewFont: 1 A, 2 B, 3 C, 4 space, 5 underscore.
        /// </summary>
        private static readonly short[] Map = Array.ConvertAll(IntMap, v => (short)v);

        private readonly GameFixture m_fixture;

        public FontTests(GameFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>Widths: A 3 (glyph 2), B 4 (glyph 3), C 5 (glyph 4), space 2, _ 3 (drawn on the baseline).</summary>
        private static ASprite NewFont()
        {
            BSpriteWriter w = new BSpriteWriter();
            int mark = w.AddShape(BSpriteWriter.MD_MARKER, 0, 0, 0);
            // Each rectangle is one narrower than its advance (2 against 3). That leaves the empty
            // column between letters in the rows read back.
            int a = w.AddShape(BSpriteWriter.MD_FILL_RECT, Red, 2, 5);
            int b = w.AddShape(BSpriteWriter.MD_FILL_RECT, Green, 3, 5);
            int c = w.AddShape(BSpriteWriter.MD_FILL_RECT, Blue, 4, 5);
            int u = w.AddShape(BSpriteWriter.MD_FILL_RECT, Yellow, 3, 1);
            // Frame 0 must stay first because it holds the metrics. Letter frames therefore start
            // at 1, as the map expects.
            w.AddFrame(mark, 0, -5, 0, mark, 0, 1, 0, mark, 0, 3, 0);
            // The marker X (3) is the advance. The rectangle at Y -5 sits on the baseline, so its
            // 5 rows fill the ascent.
            w.AddFrame(mark, 3, 0, 0, a, 0, -5, 0);
            w.AddFrame(mark, 4, 0, 0, b, 0, -5, 0);
            w.AddFrame(mark, 5, 0, 0, c, 0, -5, 0);
            // The space has only its advance marker and draws nothing.
            w.AddFrame(mark, 2, 0, 0);
            // The underscore at Y 0 is the row just under the letters, the sixth row of a line.
            w.AddFrame(mark, 3, 0, 0, u, 0, 0, 0);
            return w.Load(null);
        }

        private static ASprite NewFontWithMap()
        {
            ASprite font = NewFont();
            font.SetCharMap(Map);
            return font;
        }

        /// <summary>The pixels as rows of letters (A red, B green, C blue, _ yellow, . nothing, ? other).</summary>
        private string[] Draw(int w, int h, Action<Graphics> draw)
        {
            Color[] px = m_fixture.Render(w, h, draw);
            string[] rows = new string[h];
            for (int y = 0; y < h; y++)
            {
                char[] row = new char[w];
                for (int x = 0; x < w; x++)
                {
                    Color p = px[y * w + x];
                    // Matches are exact, so a blended pixel reads as '?' and fails the row
                    // compare.
                    row[x] = p.A == 0 ? '.' : p == Color.Red ? 'A' : p == new Color(0, 255, 0) ? 'B'
                        : p == Color.Blue ? 'C' : p == Color.Yellow ? '_' : '?';
                }
                rows[y] = new string(row);
            }
            return rows;
        }

        [Fact]
        public void DrawStringPlacesLettersBySumOfWidthsAndSpacing()
        {
            ASprite font = NewFontWithMap();
            Assert.Equal(14, font.GetTextHeight(2));             // 2 lines of 6 and one spacing of 2

            font.UpdateStringSize("AB C");
            // Advances come from the markers, not the rectangles: A counts 3 though it draws 2.
            Assert.Equal(3 + 4 + 2 + 5, ASprite.GetCurrentStringWidth());
            Assert.Equal(6, ASprite.GetCurrentStringHeight());

            // char spacing between letters (not after the last), none around the space
            font.SetCharSpacing(1);
            font.UpdateStringSize("AB C");
            Assert.Equal(3 + 1 + 4 + 1 + 2 + 5, ASprite.GetCurrentStringWidth());
            // A text of several lines is as wide as its widest line: "AB" is 3 + 1 + 4 = 8,
            // against 5 for "C".
            font.UpdateStringSize(StringEx.GetBytes("AB\nC"));
            Assert.Equal(3 + 1 + 4, ASprite.GetCurrentStringWidth());
            Assert.Equal(font.GetTextHeight(2), ASprite.GetCurrentStringHeight());

            font.SetLineSpacing(4);
            string[] rows = Draw(12, 17, g => font.DrawString(g, "AB\nC", 1, 1, TOP | LEFT));
            Assert.Equal("............", rows[0]);
            // Char spacing 1 is still set, so B starts at 1 + 3 + 1 = 5.
            Assert.Equal(".AA..BBB....", rows[1]);
            Assert.Equal(".AA..BBB....", rows[5]);
            Assert.Equal("............", rows[10]);
            Assert.Equal(".CCCC.......", rows[11]);              // next line: line height 6 + spacing 4
            Assert.Equal(".CCCC.......", rows[15]);
            Assert.Equal("............", rows[16]);
        }

        [Fact]
        public void AnchorsMoveTheStringByItsMeasuredSize()
        {
            ASprite font = NewFontWithMap();
            // "ABC" measures 12 x 6
            string[] rows = Draw(26, 20, g =>
            {
                font.DrawString(g, "ABC", 20, 10, HCENTER | VCENTER);
                // "ABC" is 12 wide and 6 high, so this cell starts at x 0 and y 14.
                font.DrawString(g, "ABC", 12, 20, RIGHT | BOTTOM);
            });
            Assert.Equal("..............AA.BBB.CCCC.", rows[7]);     // x 20 - 6, y 10 - 3
            Assert.Equal("..............AA.BBB.CCCC.", rows[11]);
            Assert.Equal("AA.BBB.CCCC...............", rows[14]);    // x 12 - 12, y 20 - 6
            Assert.Equal("AA.BBB.CCCC...............", rows[18]);
            // The glyphs fill only rows 14 to 18. Row 19 is the sixth row of the line, below the
            // baseline.
            Assert.Equal("..........................", rows[19]);

            // substrings: up to a maximum index; byte strings
            rows = Draw(14, 6, g =>
            {
                // The last argument is an exclusive index, so index 2 ('C') is not drawn.
                font.DrawString(g, "ABC", 0, 0, 0, 2);
                // "CA" is 5 + 3 = 8 wide, so it starts at 15 - 8 = 7. Its trailing empty column
                // falls outside the 14-wide target.
                font.DrawString(g, StringEx.GetBytes("CA"), 15, 0, RIGHT | TOP);
            });
            Assert.Equal("AA.BBB.CCCC.AA", rows[0]);      // "AB", then "CA" (8 wide) ending at 15
        }

        [Fact]
        public void BoldWidensAndUnderlineDrawsTheUnderscoreFrame()
        {
            ASprite font = NewFontWithMap();
            font.SetBold(true);
            font.UpdateStringSize("AB");
            // Bold adds one to each advance: 3 + 1 and 4 + 1.
            Assert.Equal(3 + 1 + 4 + 1, ASprite.GetCurrentStringWidth());
            string[] rows = Draw(10, 6, g => font.DrawString(g, "AB", 0, 0, 0));
            Assert.Equal("AAA.BBBB..", rows[0]);

            font.SetBold(false);
            font.SetUnderline(true);
            // Height 7 leaves one row under the underline, showing it is one row thick.
            rows = Draw(10, 7, g => font.DrawString(g, "A B", 1, 0, 0));
            Assert.Equal(".AA...BBB.", rows[4]);
            Assert.Equal(".________.", rows[5]);      // under A (width 3), under the space (centred), under B
            Assert.Equal("..........", rows[6]);
        }

        [Fact]
        public void WraptextBBreaksAtSpacesAndDrawPageBDrawsItsLines()
        {
            ASprite font = NewFontWithMap();
            const string s = "AB CA BC";
            // The first entry is the line count, then an end index and a width per line; only the
            // first 7 entries are compared. Widths leave out the trailing space. "AB CA" would
            // need 3 + 4 + 2 + 5 + 3 = 17, which is over 12.
            short[] info = font.WraptextB(s, 12, 0);
            // lines, then end index and width of each line: "AB " 7, "CA " 8, "BC" 9
            Assert.Equal(new short[] { 3, 3, 7, 6, 8, 8, 9 }, Sub(info, 7));

            // Lines are 6 + 2 = 8 apart. The -1 draws every line from the start line on.
            string[] rows = Draw(20, 24, g => font.DrawPageB(g, s, info, 0, 0, 0, -1, 0));
            Assert.Equal("AA.BBB..............", rows[0]);
            Assert.Equal("CCCC.AA.............", rows[8]);
            Assert.Equal("BBB.CCCC............", rows[16]);

            // start line 1, 2 lines, right and bottom: the last line ends at (20, 24), each line moved by its width
            rows = Draw(22, 24, g => font.DrawPageB(g, s, info, 20, 24, 1, 2, RIGHT | BOTTOM));
            Assert.Equal("......................", rows[9]);
            // The two lines are 6 + 2 + 6 = 14 high, so the first starts at row 24 - 14 = 10 and
            // at x 20 - 8 = 12. "BC" starts at 20 - 9 = 11.
            Assert.Equal("............CCCC.AA...", rows[10]);
            Assert.Equal("...........BBB.CCCC...", rows[18]);
            Assert.Equal("...........BBB.CCCC...", rows[22]);

            // a character limit counts from the start line
            rows = Draw(12, 14, g => font.DrawPageB(g, s, info, 0, 0, 1, -1, 0, 1));
            // Only the 'C' at index 3 is drawn, not the A after it nor the next line.
            Assert.Equal("CCCC........", rows[0]);
            Assert.Equal("............", rows[8]);

            // DrawPage with a width wraps then draws, here centred on x 20
            rows = Draw(30, 22, g => font.DrawPage(g, s, 20, 0, 12, HCENTER));
            // Each line is centred on its own width, with the half truncated: 20 - 7 / 2 = 17,
            // then 16 for widths 8 and 9.
            Assert.Equal(".................AA.BBB.......", rows[0]);
            Assert.Equal("................CCCC.AA.......", rows[8]);
            Assert.Equal("................BBB.CCCC......", rows[16]);
        }

        [Fact]
        public void NewLinesStartLinesAndBlankLinesStay()
        {
            ASprite font = NewFontWithMap();
            const string s = "AB\n\nC";
            short[] info = font.WraptextB(s, 50, 0);
            // An end index is the position of the '\n' itself. The blank line has width 0 but
            // keeps its 8 rows, so C lands on row 16.
            Assert.Equal(new short[] { 3, 2, 7, 3, 0, 5, 5 }, Sub(info, 7));
            string[] rows = Draw(8, 22, g => font.DrawPageB(g, s, info, 0, 0, 0, -1, 0));
            Assert.Equal("AA.BBB..", rows[0]);
            Assert.Equal("........", rows[8]);
            Assert.Equal("CCCC....", rows[16]);

            // a word wider than the line after a new line stays whole; the space before the new line is not reused
            info = font.WraptextB("A B\nCCC", 12, 0);
            // "A B" counts its inner space: 3 + 2 + 4 = 9. "CCC" is 15, over 12, and is not split.
            Assert.Equal(new short[] { 2, 3, 9, 7, 15 }, Sub(info, 5));

            // DrawPage without width: lines at '\n', each anchored by its own size
            rows = Draw(20, 20, g => font.DrawPage(g, "AB\nC", 20, 20, RIGHT | BOTTOM));
            Assert.Equal("....................", rows[5]);
            // The block is 14 high, so it starts at row 6. "AB" (width 7) starts at x 13 and "C"
            // (width 5) at x 15.
            Assert.Equal(".............AA.BBB.", rows[6]);
            Assert.Equal("...............CCCC.", rows[14]);
            Assert.Equal("...............CCCC.", rows[18]);
        }

        [Fact]
        public void DrawStringScaledScalesLettersAndAdvances()
        {
            ASprite font = NewFontWithMap();
            WithConfig("pfx_useSpriteEffectScale", () =>
            {
                // 200%: the code scales by 510/256, so the ascent 5 gives 9 and A's width 3 gives 5
                string[] rows = Draw(14, 14, g => font.DrawStringScaled(g, "AB", 0, 2, 0, 200));
                Assert.Equal("..............", rows[0]);
                // 3 * 510 / 256 truncates to 5, where B starts. 5 * 510 / 256 gives 9, so the
                // baseline is at 2 + 9 = 11 and the 10 glyph rows start at row 1, above y.
                Assert.Equal("AAAA.BBBBBB...", rows[1]);
                Assert.Equal("AAAA.BBBBBB...", rows[10]);
                Assert.Equal("..............", rows[11]);
                Assert.False(RalvaTor.PFX_IsEffectEnabled(11));
            });
        }

        [Fact]
        public void OtherCharMapForms()
        {
            // int[] map, with sprite_useIntCharMap
            WithConfig("sprite_useIntCharMap", () =>
            {
                ASprite font = NewFont();
                font.SetCharMap(IntMap);
                Assert.Equal("CCCC.AA.", Draw(8, 6, g => font.DrawString(g, "CA", 0, 0, 0))[0]);
            });

            // the map of another sprite, then the font metrics of this one
            ASprite other = NewFont();
            other.SetCharMap(NewFontWithMap());
            other.SetDefaultFontMetrics();
            other.UpdateStringSize("A C");
            // 3 + 2 + 5: the advances of A, space and C.
            Assert.Equal(10, ASprite.GetCurrentStringWidth());
            Assert.Equal("AA...CCCC.", Draw(10, 6, g => other.DrawString(g, "A C", 0, 0, 0))[0]);

            // byte[] map (old text rendering): letters are frame modules of frame 0, frame module 0 gives
            // the space width and line height (its module) and the char spacing (its X)
            WithConfig("sprite_newTextRendering", () =>
            {
                BSpriteWriter w = new BSpriteWriter();
                // The 2 x 6 size gives a space width of 2 and a line height of 6. The frame module
                // X of 1 below gives the char spacing.
                int space = w.AddShape(BSpriteWriter.MD_MARKER, 0, 2, 6);
                int a = w.AddShape(BSpriteWriter.MD_FILL_RECT, Red, 2, 5);
                int b = w.AddShape(BSpriteWriter.MD_FILL_RECT, Green, 3, 5);
                // Module 0 holds the metrics, so the letters are modules 1 and 2, the values
                // stored in the byte map.
                w.AddFrame(space, 1, 0, 0, a, 0, 0, 0, b, 0, 0, 0);
                ASprite old = w.Load(null);
                byte[] map = new byte[128];
                map['A'] = 1;
                map['B'] = 2;
                old.SetCharMap(map);
                old.UpdateStringSize("A B");
                // Here letters advance by their rectangle width: A 2, one spacing, space 2, B 3.
                Assert.Equal(2 + 1 + 2 + 3, ASprite.GetCurrentStringWidth());
                Assert.Equal(6 + 3 + 6, old.GetTextHeight(2));     // line height 6, spacing 6 / 2
                Assert.Equal("AA.BBB.....", Draw(11, 6, g => old.DrawString(g, "AB", 0, 0, 0))[0]);
            }, false);
        }

        [Fact]
        public void CharCanBreakLineBreaksWithoutBeingDrawn()
        {
            ASprite font = NewFontWithMap();
            WithConfig("sprite_useCanBreakLine", () =>
            {
                ASprite.SetCharCanBreakLine('|');
                const string s = "AB|CA";
                short[] info = font.WraptextB(s, 9, 0);
                // The '|' closes the first line, and end index 3 is just past it.
                Assert.Equal(new short[] { 2, 3, 7, 5, 8 }, Sub(info, 5));
                font.UpdateStringSize(s);
                // The '|' adds nothing to the measured width.
                Assert.Equal(3 + 4 + 5 + 3, ASprite.GetCurrentStringWidth());
                string[] rows = Draw(24, 14, g => font.DrawPageB(g, s, info, 20, 0, 0, -1, RIGHT));
                Assert.Equal(".............AA.BBB.....", rows[0]);
                Assert.Equal("............CCCC.AA.....", rows[8]);
            });
        }

        /// <summary>Runs body with the (internal) RalvaTorConfig switch set to value, then puts it back.</summary>
        private static void WithConfig(string name, Action body, bool value = true)
        {
            // GetField(name) finds only public fields, and SetValue(null, ...) needs a static one.
            // An unknown name ends in a NullReferenceException.
            FieldInfo field = typeof(ASprite).Assembly.GetType("WP7Lib.RalvaTorConfig").GetField(name);
            object old = field.GetValue(null);
            field.SetValue(null, value);
            try
            {
                body();
            }
            finally
            {
                // Restored in finally so a failing assertion does not leave the switch set for
                // later tests in the shared collection.
                field.SetValue(null, old);
            }
        }

        private static short[] Sub(short[] a, int n)
        {
            short[] r = new short[n];
            // Array.Copy throws if a is shorter than n.
            Array.Copy(a, r, n);
            return r;
        }
    }
}
