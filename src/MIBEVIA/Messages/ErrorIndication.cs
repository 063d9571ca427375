/*
 * A response carrying only an error message; ServiceNode sends it when handling a request fails.
 */
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class ErrorIndication : ServiceResponse
        {
        public string ErrorMessage;
        }
    }
