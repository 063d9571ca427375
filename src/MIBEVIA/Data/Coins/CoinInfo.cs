/*
 * Groups a coin's availability, error and consumed flag with its voucher digest, sender block key
 * and protected payload bytes, beside a CoinPayload of vouchers and references.
 */
using System;
using System.Collections.Generic;

namespace MIBEVIA.Data.Coins
{
    public class CoinInfo
    {
        public bool IsAvailable;
        public Exception Error;

        public CoinPayload Payload;

        public byte[] DigestOfVouchers;
        public byte[] SenderBlockKey;
        public byte[] ProtectedPayload;

        public bool WasConsumed;
    }

    //個々のコインのペイロードを格納します。
    public class CoinPayload
    {
        public List<Amount> Vouchers;
        public List<ReferenceElement> References;
    }
}
