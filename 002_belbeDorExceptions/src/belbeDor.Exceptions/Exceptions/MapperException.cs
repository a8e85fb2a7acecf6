/*
 * Fixed-message ErrorException with an empty error list, for mapping failures.
 */
namespace belbeDor.Exceptions.Exceptions
{
    public class MapperException : ErrorException
    {
        public MapperException() : base("Entity could not be mapped!")
        {
        }
    }
}
