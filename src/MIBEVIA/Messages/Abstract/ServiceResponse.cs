/*
 * Declares the empty abstract root for response messages, which ServiceNode serializes into reply
 * bodies.
 */
namespace MIBEVIA.Messages.Abstract
    {
    public abstract class ServiceResponse
        {
        }
    }
