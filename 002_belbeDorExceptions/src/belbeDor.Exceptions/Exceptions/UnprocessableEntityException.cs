/*
 * ErrorException subtype that Error.AutoThrow raises for a single error entry whose code lies from
 * 2000 to 2999.
 */
namespace belbeDor.Exceptions.Exceptions
{
    using System.Collections.Generic;
    public class UnprocessableEntityException : ErrorException
    {
        public UnprocessableEntityException() : base()
        {

        }

        public UnprocessableEntityException(string message, ICollection<ErrorDescription> errors) : base(message, errors)
        {
        }
    }
}
