/*
 * Turns FluentValidation failures into error entries with code 400, under the message GECERSIZ
 * ISTEK.
 */
namespace belbeDor.Exceptions.Exceptions
{
    using FluentValidation.Results;
    using System.Collections.Generic;
    using System.Linq;
    public class ValidationException : ErrorException
    {
        public ValidationException() : base("GECERSIZ ISTEK")
        {
        }

        public ValidationException(IEnumerable<ValidationFailure> failures)
            : this()
        {
            // Grouping keeps every failure but lists them property by property, in first-seen
            // order. For example, failures on Email, Name, Email become Email, Email, Name. Each
            // entry takes the property as its description and the message as its detail.
            var fails = failures
                .GroupBy(e => e.PropertyName, e => e.ErrorMessage);

            foreach (var failureGroup in fails)
            {
                var propertyName = failureGroup.Key;
                var propertyFails = failureGroup.ToArray();

                foreach (var propertyFail in propertyFails)
                {
                    Errors.Add(new ErrorDescription(400, propertyName, propertyFail));
                }
            }
        }
    }
}
