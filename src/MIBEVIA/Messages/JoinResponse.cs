/*
 * Declares JoinResponse, a minter response that adds nothing to MinterResponse.
 */
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class JoinResponse : MinterResponse
        {
        }
    }
