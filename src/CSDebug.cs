#region Using Statements

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
#endregion

namespace WP7Lib
{
    public static class Debug
    {
        #region Debug.ShowError(string s)
        [Conditional("DEBUG")]
        public static void ShowError(string s)
        {

        }
        [Conditional("DEBUG")]
        public static void ShowError(string s, params object[] para)
        {

        }
        #endregion

        #region Debug.ShowWarning(string s)
        [Conditional("DEBUG")]
        public static void ShowWarning(string s)
        {

        }

        [Conditional("DEBUG")]
        public static void ShowWarning(string s, params object[] para)
        {

        }
        #endregion


        #region Debug.ShowInfo
        [Conditional("DEBUG")]
        public static void ShowInfo(string s)
        {

        }

        [Conditional("DEBUG")]
        public static void ShowInfo(string s, params object[] para)
        {

        }
        #endregion


        #region Debug.Assert
        [Conditional("DEBUG")]
        public static void Assert(bool condition)
        {

        }

        [Conditional("DEBUG")]
        public static void Assert(bool condition, string s)
        {

        }

        [Conditional("DEBUG")]
        public static void Assert(bool condition, string s, params object[] para)
        {

        }

        [Conditional("DEBUG")]
        public static void Assert(bool condition, DebugAssertType type, string s)
        {

        }

        [Conditional("DEBUG")]
        public static void Assert(bool condition, DebugAssertType type, string s, params object[] para)
        {

        }


        [Conditional("DEBUG")]
        private static void ThrowException(DebugAssertType type, string s, params object[] para)
        {            
            string info = null;
            if (para == null)
                info = s;
            else
                info = String.Format(s, para);
            Exception ex = null;

            switch (type)
            {
                case DebugAssertType.ArgumentNull:
                    ex = new ArgumentNullException(info);
                    break;
                case DebugAssertType.InvalidOperation:
                    ex = new InvalidOperationException(info);
                    break;
                case DebugAssertType.NotSupported:
                    ex = new NotSupportedException(info);
                    break;
                case DebugAssertType.Simple:
                default:
                    ex = new WP7Lib.Exceptions.AssertException(info);
                    break;
            }
            throw ex;
        }

        #endregion

        #region Debug.Deprecated?
        public static void ToDo()
        {
#if DEBUG
            throw new NotImplementedException("CPP_2_CS_TODO");
#endif
        }

        #endregion
    }
}
