/*
 * A minter response adding a payload, a digest of vouchers, a sender block key and a WasConsumed
 * flag.
 */
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class MeltResponse : MinterResponse
        {
        public byte[] Payload;
        public byte[] DigestOfVouchers;
        public byte[] SenderBlockKey;
        public bool WasConsumed;
        }
    }
