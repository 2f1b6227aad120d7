using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WP7Lib.Util
{
    public static class MathEx
    {
        #region Constant Variables

        public const float PI_OVER_2F = 1.570796326794896618f;
        public const int INV_SQRT_MAGICAL_NUMBER = 0x5f3759df;

        #endregion Constant Variables

        /// <summary>
        /// Returns the smallest power of two not below value, and never less than 2: 100 gives 128,
        /// 128 gives 128, 1 gives 2. Valid for value up to 1 &lt;&lt; 30.
        /// </summary>
        public static int GetPOT(int value)
    	{
    		int ret = 2;
    		
    		while (ret < value)
    			ret <<= 1;
    				
    		return ret;
        }
        
        /// <summary>
        /// Restrict a value to a specified range.
        /// </summary>
        /// <typeparam name="T">The type of the method parameters</typeparam>
        /// <param name="value">The value to clamp.</param>
        /// <param name="min">The minimum value. If value is less than min, it is set to min</param>
        /// <param name="max">The maximum value. If value is greater than max, it is set to max.</param>
        /// <returns>The adjusted value</returns>
        public static T Clamp<T>(ref T value, T min, T max)
            where T : struct, IComparable
        {
            // Both tests are inclusive. If min exceeds max, max wins: value 5, min 10, max 3 gives
            // 3. The result is also written back through value.
            if (value.CompareTo(min) <= 0)
                value = min;
            if (value.CompareTo(max) >= 0)
                value = max;
            return value;
        }

        /// <summary>
        /// Reads the float's bits as an int. Shifting right halves the exponent, and subtracting
        /// from the constant gives a first guess that one Newton step then refines. This relies on
        /// ValueF and ValueI sharing the same storage.
        /// </summary>
        public static float InvSqrt(float number)
        {
            s_fiTmp.ValueF = number;
            s_fiTmp.ValueI = INV_SQRT_MAGICAL_NUMBER - (s_fiTmp.ValueI >> 1);
            float y = s_fiTmp.ValueF;
            return y * (1.5f - 0.5f * number * y * y);
        }
        
        public static float _InvSqrt(float number)
        {
        	FloatInt f = s_fiTmp;
            
            f.ValueF = number;
            f.ValueI = INV_SQRT_MAGICAL_NUMBER - (f.ValueI >> 1);
            
            float y = f.ValueF;
            
            return y * (1.5f - 0.5f * number * y * y);
        }

      	/// <summary>
      	/// Multiplies number by an approximate 1/sqrt refined with two Newton steps, so an input of
      	/// 0 returns 0.
      	/// </summary>
      	public static float Sqrt(float number)
    	{
    		float n = number * 0.5F;
	
    		s_fiTmp.ValueF = number;
    		s_fiTmp.ValueI = INV_SQRT_MAGICAL_NUMBER - (s_fiTmp.ValueI >> 1);
    		
    		float y = s_fiTmp.ValueF;
    		y = y * (1.5f - (n * y * y));
    		y = y * (1.5f - (n * y * y));
    		
    		return number * y;
    	}

        public static void Intersects(ref Rectangle value, ref int x, ref int y, ref int w, ref int h, out bool result)
        {
            // Comparisons are strict, so rectangles that only share an edge do not intersect: X 0
            // with width 10 against x 10 gives false.
            result = value.X < x + w && x < value.X + value.Width && value.Y < y + h && y < value.Y + value.Height;

        }

        /// <summary>
        /// Shared scratch for InvSqrt and Sqrt, so those calls must stay on one thread.
        /// </summary>
        static FloatInt s_fiTmp = new FloatInt();
    }
}
