/*
 * A minter request carrying sender and minter tokens and a Next value as raw bytes, plus
 * signatures.
 */
using System.Collections.Generic;
using MIBEVIA.Data;
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class MeltRequest : MinterRequest
        {
        public byte[] SenderToken;
        public byte[] MinterToken;
        public byte[] Next;
        public List<Signature> Signatures;
        }
    }
