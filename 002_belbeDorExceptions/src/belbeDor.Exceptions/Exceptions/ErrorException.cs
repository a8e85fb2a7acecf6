/*
 * Base exception carrying a message and a collection of ErrorDescription entries. ToJson
 * serializes them with Newtonsoft.Json as an object with message and errors fields.
 */
namespace belbeDor.Exceptions.Exceptions
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public class ErrorException :  Exception
    {

        public ICollection<ErrorDescription> Errors { get; protected set; }

        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter overload, so
        /// Errors stays null.
        /// </summary>
        public ErrorException() : base()
        {
            
        }
        public ErrorException(string message = "HATALI ISTEK") : base(message)
        {
            Errors = new List<ErrorDescription>();
        }

        public ErrorException(string message, ICollection<ErrorDescription> errors) : base(message)
        {
            Errors = errors ?? new List<ErrorDescription>();
        }

        public string ToJson()
        {
            var answer = new
            {
                message = Message,
                errors = Errors
            };
            return JsonConvert.SerializeObject(answer);
        }
    }
}
