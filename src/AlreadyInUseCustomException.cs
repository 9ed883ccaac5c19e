/*
 * Defines an exception type that carries an optional message and inner exception, with the three
 * usual constructors passing straight to Exception.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
   public class AlreadyInUseCustomException : Exception
   {
      public AlreadyInUseCustomException(string message) : base(message)
      {
      }

      public AlreadyInUseCustomException()
      {
      }

      public AlreadyInUseCustomException(string message, Exception innerException) : base(message, innerException)
      {
      }
   }
}
