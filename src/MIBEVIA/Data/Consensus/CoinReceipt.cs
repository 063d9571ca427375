/*
 * Coin attachment linking sender and receiver block keys to a voucher digest, with an opaque
 * payload.
 */
using MIBEVIA.Data.Abstract;
using Common;

namespace MIBEVIA.Data.Consensus
{
    public class CoinReceipt : CoinAttachment
    {
        public byte[] SenderBlockKey;
        public byte[] ReceiverBlockKey;
        public byte[] DigestOfVouchers;

        public byte[] Payload;                  //TLSでもしばしば見かけるアルゴリズム紹介などのバイナリを格納できます
    }
}
