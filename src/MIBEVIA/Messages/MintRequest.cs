/*
 * A minter request whose byte-array fields carry Last, voucher and balance digests, a payload, the
 * sender token, Next and CoinLeft, plus signatures.
 */
using System.Collections.Generic;
using MIBEVIA.Data;
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class MintRequest : MinterRequest
        {
        public byte[] Last;
        public byte[] DigestOfVouchers;
        public byte[] DigestOfBalance;
        public byte[] Payload;
        public byte[] SenderToken;
        public byte[] Next;
        public byte[] CoinLeft;
        public List<Signature> Signatures;
        }
    }
