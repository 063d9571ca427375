/*
 * A Record that adds a public key credential, an account selector and a list of manifest items.
 */
using System.Collections.Generic;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class ManifestRecord : Record
        {
        public CredentialData PublicKey;
        public byte[] AccountSelector;
        public List<ManifestItem> ManifestItems;
        }
    }
