/*
 * A minter request carrying a First byte array, manifest items and signatures.
 */
using System.Collections.Generic;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class JoinRequest : MinterRequest
        {
        public byte[] First;
        public List<ManifestItem> ManifestItems;
        public List<Signature> Signatures;
        }
    }
