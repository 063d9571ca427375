/*
 * A minter response that adds the minter token as raw bytes.
 */
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class MintResponse : MinterResponse
        {
        public byte[] MinterToken;
        }
    }
