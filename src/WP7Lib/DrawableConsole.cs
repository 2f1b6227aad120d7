/*
 * Keeps recent text in a fixed-size circular character buffer and draws it through a SpriteBatch,
 * wrapped to a pixel width and clipped to a pixel height. Init must run first, because Write and
 * Draw use the array and StringBuilder it creates. Write copies text in at s_endIndex and pushes
 * s_startIndex past any characters it overwrites, then sets a dirty flag. Draw rebuilds the
 * laid-out string only when that flag is set, and draws the cached result on every call. All state
 * is static, so the process has a single console.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WP7Lib
{
    /// <summary>
    ///  Drawable Console that can be used with XNA SpriteBatch.
    /// </summary>
    public static class DrawableConsole
    {
        /// <summary>
        /// Write sets this and Draw clears it, so layout is only recomputed after new text arrives.
        /// </summary>
        private static bool s_update;
        private static int s_bufferLength;

        private static char[] s_bufferArray;
        /// <summary>
        /// s_startIndex is the oldest visible character and s_endIndex is one past the newest;
        /// equal values mean the buffer is empty.
        /// </summary>
        private static int s_startIndex;
        private static int s_endIndex;

        private static StringBuilder s_text;
        /// <summary>
        /// A one-character builder that is reused so each character can be measured with
        /// MeasureString without allocating a string.
        /// </summary>
        private static StringBuilder s_char = new StringBuilder(2);

        /// <summary>
        /// Location is where the text is drawn; Width and Height, in pixels, bound line wrapping
        /// and the number of lines laid out.
        /// </summary>
        public static Vector2 Location;
        public static int Width;
        public static int Height;

        /// <summary>
        /// Initializes the text buffer.
        /// </summary>
        /// <param name="size">Size of buffer</param>
        public static void Init(int size)
        {
            // Replacing the array discards all earlier text, and the indices are reset to the
            // empty state.
            s_bufferArray = new char[size];
            s_bufferLength = size;
            s_startIndex = s_endIndex = 0;
            if (s_text == null)
                s_text = new StringBuilder(size);
            else
                s_text.Capacity = size;
        }

        /// <param name="msg">Text to write to buffer</param>
        public static void WriteLine(string msg)
        {
            Write(msg + '\n');
        }

        public static void Write(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return;
            int buffLen = s_bufferLength;
            int strLen = msg.Length;
            int srcIndex = 0;

            // copyTo is the room between the write position and the physical end of the array,
            // before the write has to wrap to index 0.
            int copyTo = buffLen - s_endIndex;
            // Counts free slots, keeping one slot empty so that a full buffer differs from an
            // empty one: with length 8, start 3 and end 5 this gives (3-5-1+8)%8 = 5.
            int free = (s_startIndex - s_endIndex - 1 + buffLen) % buffLen;

            // Only the last buffLen characters can survive, so the head of the message is skipped:
            // with length 8 and a 10-character message, srcIndex is 2 and strLen is 8.
            if (strLen > buffLen)
            {
                s_startIndex = s_endIndex;
                srcIndex = strLen - buffLen;
                strLen = buffLen;
            }

            // A positive remain means the write wraps: with length 8, end 6 and 4 characters,
            // slots 6..7 are filled first, then slots 0..1, and end becomes 2.
            int remain = strLen - copyTo;

            if (remain <= 0)
                copyTo = strLen;

            msg.CopyTo(srcIndex, s_bufferArray, s_endIndex, copyTo);

            s_endIndex += copyTo;

            if (remain > 0)
            {
                msg.CopyTo(
                    srcIndex + copyTo,
                    s_bufferArray,
                    0,
                    remain);
                s_endIndex = remain;
                // The wrapped part overwrote slots 0..remain-1, so start is moved past them if it
                // was inside that range.
                if (remain > s_startIndex)
                    s_startIndex = remain;
            }
            else if (s_endIndex == buffLen)
                s_endIndex = 0;
            // When more was written than was free, the oldest surviving character is the one right
            // after the new end.
            if (strLen > free)
                s_startIndex = (s_endIndex + 1) % buffLen;

            s_update = true;
        }

        public static void Draw(SpriteBatch batch, SpriteFont font, Color color)
        {
            if (s_update)
            {
                s_text.Length = 0;

                // Makes sure index 0 exists so the indexer assignment below is valid.
                if (s_char.Length == 0)
                    s_char.Append(' ');

                int current = s_startIndex;
                int length = 0;

                // Walks the ring from the oldest to the newest character, wrapping the index at
                // the end of the array.
                while (current != s_endIndex)
                {
                    s_char[0] = s_bufferArray[current];

                    int currentWidth = (int)font.MeasureString(s_char).X;

                    length += currentWidth;
                    // A line breaks either on an explicit newline or when adding this character
                    // would exceed Width; the new line then begins with this character's width.
                    if (length > Width || s_char[0] == '\n')
                    {
                        s_text.AppendLine();
                        length = currentWidth;
                        // A zero here marks that a line has just begun, which triggers the height
                        // check below.
                        currentWidth = 0;
                    }

                    if (currentWidth == 0)
                    {
                        // Layout stops once the text built so far already fills Height, so later
                        // characters are not shown in this pass.
                        if ((int)font.MeasureString(s_text).Y >= Height)
                            break;
                    }

                    // A newline only forces the break above and is never appended itself.
                    if (s_char[0] != '\n')
                        s_text.Append(s_char[0]);

                    current += 1;

                    if (current == s_bufferLength)
                        current = 0;
                }

                s_update = false;
            }

            // Draws the cached string on every call, even when no layout was done.
            batch.DrawString(font, s_text, Location, color);
        }
    }
}
