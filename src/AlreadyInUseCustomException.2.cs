/*
 * A custom exception type that adds nothing to Exception; its three constructors only forward the
 * message and inner exception to the base class.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
    public class AlreadyInUseCustomException : Exception
    {
        public AlreadyInUseCustomException(string message)
           : base(message)
        { }

        public AlreadyInUseCustomException()
            : base()
        { }

        public AlreadyInUseCustomException(string message, Exception innerException)
           : base(message, innerException)
        { }
    }
}
