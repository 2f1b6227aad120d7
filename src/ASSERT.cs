using System;

#if !RELEASE

namespace WP7Lib.Exceptions
{
    /// <summary>
    /// Provide you raise a AssertException if the condition is false.
    /// It's your responsibility to choice to use the exception by the compiler option
    /// In order to avoid making a DLL for each compiler option you want, it's better
    /// to define your constant in cs code, if possible, during development stage
    /// </summary>
    public class AssertException : Exception
    {
        private String m_message;
        public AssertException(String message)
        {
            m_message = message;
        }

        public override String Message
        {
            get { return string.Format("AssertException has been thrown {0}", m_message); }
        }
    }
}
#endif
