/*
 * Consensus attachment pairing an account identifier with its first block key.
 */
using MIBEVIA.Data.Abstract;
using Common;

namespace MIBEVIA.Data.Consensus
{
    public class AccountRegistration : ConsensusAttachment
    {
        public byte[] AccountIdentifier;

        public byte[] FirstBlockKey;
    }
}
