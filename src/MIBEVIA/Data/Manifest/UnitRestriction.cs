/*
 * Manifest item holding a list of supported unit names.
 */
using System.Collections.Generic;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Manifest
{
    public class UnitRestriction : ManifestItem
    {
        public List<string> SupportedUnits;
    }
}
