/*
 * Coin attachment carrying the sender block key, sender and minter tokens, a voucher digest and an
 * opaque payload.
 */
using MIBEVIA.Data.Abstract;
using Common;

namespace MIBEVIA.Data.Consensus
{
    public class CoinInFlight : CoinAttachment
    {
        public byte[] SenderBlockKey;
        public byte[] SenderToken;
        public byte[] MinterToken;
        public byte[] DigestOfVouchers;

        public byte[] Payload;                  //TLSでもしばしば見かけるアルゴリズム紹介などのバイナリを格納できます
    }
}
