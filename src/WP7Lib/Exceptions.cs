/*
 * Defines an internal exception type whose shorter constructors both chain into the
 * caller-and-function constructor, passing null for whatever is omitted.
 */
namespace WP7Lib
{
    using System;

    #region Exceptions
    internal class FunctionNotImplemented : Exception
    {
        public FunctionNotImplemented() : this(null, null)
        {
        }

        public FunctionNotImplemented(String function) : this(null, function)
        {
        }

        public FunctionNotImplemented(Object caller, String function)
        {
        }
    }
    #endregion Exceptions
}
