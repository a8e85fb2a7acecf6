/*
 * ErrorException subtype that Error.AutoThrow raises when more than one error entry has been
 * collected.
 */
namespace belbeDor.Exceptions.Exceptions
{
    using System.Collections.Generic;
    public class BadRequestException : ErrorException
    {
        public BadRequestException() { }

        public BadRequestException(string message, ICollection<ErrorDescription> errors) : base(message, errors)
        {
        }
    }
}
