/*
 * One error entry holding a numeric code and a description. Its detail stays settable so
 * Error.WithDetail can fill it later, and a null detail becomes empty.
 */
namespace belbeDor.Exceptions
{
    public class ErrorDescription
    {
        public int Code { get; private set; }
        public string Description { get; private set; }
        public string Detail { get; set; }
        public ErrorDescription(int code, string description, string detail = null)
        {
            Code = code;
            Description = description;
            Detail = detail ?? string.Empty;
        }
    }
}
