/*
 * Builds a list of coded error entries fluently and turns them into one of the ErrorException
 * types. Create starts an empty builder with a message. WithCode appends an entry whose
 * description comes from ErrorDescriptions, and WithDetail fills the detail of the most recent
 * entry. AutoThrow or Throw<T> then raises an exception carrying the message and the list. A
 * WithDetail call made before any WithCode changes nothing.
 */
namespace belbeDor.Exceptions {
    using belbeDor.Exceptions.Descriptions;
    using System.Collections.Generic;
    using belbeDor.Exceptions.Codes;
    using belbeDor.Exceptions.Exceptions;
    using System.Linq;
    using System.Net;
    using System;

    public class Error
    {
        private readonly ICollection<ErrorDescription> errors;
        private readonly string exceptionMessage;

        private Error(string message)
        {
            errors = new List<ErrorDescription>();

            exceptionMessage = message;
        }

        public static Error Create(string message = "HATALI ISTEK") => new Error(message);

        public Error WithCode(ErrorCodes code)
        {
            var description = ErrorDescriptions.Get(code);

            var item = new ErrorDescription((int)code, description);
            errors.Add(item);

            return this;
        }

        public Error WithDetail(string detail, params object[] detailParams)
        {
            // Without format arguments the text is stored verbatim, so any braces in it are kept
            // literally.
            if (detailParams.Length == 0 && errors.Count > 0)
            {
                errors.Last().Detail = detail;
                return this;
            }
            if (errors.Count > 0)
                errors.Last().Detail = string.Format(detail, detailParams);

            return this;
        }

        public void AutoThrow()
        {
            var item = errors.FirstOrDefault();

            // The first entry's code divided by 1000 chooses the exception. For example, 1005
            // gives 1 (Conflict), 2xxx gives Unprocessable and 3xxx gives NotFound. Any other
            // range, including codes below 1000, returns without throwing.
            var statusCode = item == null ? HttpStatusCode.BadRequest : (HttpStatusCode)errors.FirstOrDefault().Code;
            int errorType = (int)statusCode / 1000;

            if (!errors.Any()) return;
            // Two or more entries always give BadRequestException, whatever their codes.
            if (errors.Count > 1)
            {
                throw new BadRequestException(exceptionMessage, errors);
            }
            else
            {
                switch (errorType)
                {
                    case 1:
                        throw new ConflictException(exceptionMessage, errors);
                    case 2:
                        throw new UnprocessableEntityException(exceptionMessage, errors);
                    case 3:
                        throw new NotFoundException(exceptionMessage, errors);
                    default:
                        return;
                }
            }
        }

        public void Throw<T>() where T : Exceptions.ErrorException, new()
        {
            // T must have a (string, ICollection<ErrorDescription>) constructor, or Activator
            // throws MissingMethodException.
            throw (T)Activator.CreateInstance(typeof(T), exceptionMessage, errors);
        }

        public bool Any() => errors.Any();
    }
}
