/*
 * Declares the empty abstract root for request messages; ServiceNode deserializes incoming bodies
 * as this type.
 */
namespace MIBEVIA.Messages.Abstract
    {
    public abstract class ServiceRequest
        {
        }
    }
