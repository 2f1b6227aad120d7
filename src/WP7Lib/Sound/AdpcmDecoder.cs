/*
 * Decodes one 4-bit IMA ADPCM code into a 16-bit sample, reading and updating the previous sample
 * and step index in the caller's AdpcmState. The codes of a channel must therefore be decoded in
 * order against the same state.
 */
using System;

namespace WP7Lib.Sound
{
    /// <summary>
    /// The IMA ADPCM step: one 4-bit code decoded against the channel's state.
    /// </summary>
    internal static class AdpcmDecoder
    {
        private static readonly int[] s_indexTable =
        {
            -1, -1, -1, -1, 2, 4, 6, 8,
            -1, -1, -1, -1, 2, 4, 6, 8
        };

        private static readonly int[] s_stepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
            19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
            130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
            876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
            5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        public static short DecodeAdpcm(int code, AdpcmState state)
        {
            int index = state.GetPrevIndex();
            int step = s_stepTable[index];

            // Bits 2, 1 and 0 add step, step/2 and step/4 to a base of step/8. At index 0 (step
            // 7), code 5 gives 0 + 7 + 1 = 8, and bit 3 makes it negative.
            int diff = step >> 3;
            if ((code & 4) != 0) diff += step;
            if ((code & 2) != 0) diff += step >> 1;
            if ((code & 1) != 0) diff += step >> 2;

            int predictor = state.GetPrevSample();
            predictor += (code & 8) != 0 ? -diff : diff;
            predictor = Math.Max(short.MinValue, Math.Min(short.MaxValue, predictor));

            // The index moves by the code's table entry and is clamped to the step table.
            index = Math.Max(0, Math.Min(s_stepTable.Length - 1, index + s_indexTable[code]));

            state.SetPrevSample((short)predictor);
            state.SetPrevIndex((byte)index);
            return (short)predictor;
        }
    }
}
