/*
 * Declares an empty abstract base for minter requests, itself a ServiceRequest.
 */
namespace MIBEVIA.Messages.Abstract
    {
    public abstract class MinterRequest : ServiceRequest
        {
        }
    }
