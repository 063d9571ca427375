/*
 * Defines ValidatorArgumentException, which always needs a message and may wrap an inner
 * exception.
 */
namespace MIBEVIA.Exceptions
    {
    public class ValidatorArgumentException : System.Exception
        {
        public ValidatorArgumentException(string message, System.Exception inner = null)
            : base(message, inner)
            {
            }
        }
    }
