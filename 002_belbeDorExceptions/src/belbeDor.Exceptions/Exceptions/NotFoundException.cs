/*
 * ErrorException subtype that Error.AutoThrow raises for a single entry coded 3000 to 3999.
 */
namespace belbeDor.Exceptions.Exceptions
{
    using System.Collections.Generic;
    public class NotFoundException : ErrorException
    {
        public NotFoundException() { }
        public NotFoundException(string message, ICollection<ErrorDescription> errors) : base(message, errors)
        {
        }
    }
}
