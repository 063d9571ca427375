/*
 * Consensus attachment recording an account's last block sequence and key, plus its last minted
 * coin in flight.
 */
using MIBEVIA.Data.Abstract;
using Common;

namespace MIBEVIA.Data.Consensus
{
    public class AccountState : ConsensusAttachment
    {
        public byte[] AccountIdentifier;

        public long LastBlockSequence;
        public byte[] LastBlockKey;
        public CoinInFlight LastMintedCoin;
    }
}
