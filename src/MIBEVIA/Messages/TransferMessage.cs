/*
 * Carries one transfer: block identifier, voucher amounts, coin, references, sender public key,
 * signatures and whether it was consumed.
 */
using System.Collections.Generic;
using MIBEVIA.Data;

namespace MIBEVIA.Messages
    {
    public class TransferMessage
        {
        public byte[] BlockIdentifier;
        public List<Amount> Vouchers;
        public byte[] Coin;
        public List<ReferenceElement> References;
        public byte[] SenderPublicKey;
        public List<Signature> Signatures;
        public bool WasConsumed;
        }
    }
