/*
 * Another bare Exception subclass that can be caught by its type; each constructor passes its
 * arguments unchanged to the base Exception constructor.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
    public class ChangeSwipException : Exception
    {
        public ChangeSwipException(string message)
           : base(message)
        { }

        public ChangeSwipException()
            : base()
        { }

        public ChangeSwipException(string message, Exception innerException)
           : base(message, innerException)
        { }
    }
}
