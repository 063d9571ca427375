/*
 * Manifest item giving an account number, owner name, institute and country code.
 */
using MIBEVIA.Data.Abstract;
using Common;

namespace MIBEVIA.Data.Manifest
{
    public class BailmentDeclaration : ManifestItem
    {
        public string AccountNumber;
        public string AccountOwnerName;
        public string Institute;
        public string CountryCode;
    }
}
