/*
 * ErrorException subtype that Error.AutoThrow raises for a single entry whose code lies from 1000
 * to 1999.
 */
namespace belbeDor.Exceptions.Exceptions
{
    using System.Collections.Generic;
    public class ConflictException : ErrorException
    {
        public ConflictException() : base()
        {
        }

        public ConflictException(string message, ICollection<ErrorDescription> errors) : base(message, errors)
        {
        }
    }
}
