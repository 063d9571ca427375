/*
 * Builds a membership key by joining the scheme URI, a fixed tag, the group kind and the member
 * user name with ":" and passing the result to ToSHA256.
 */
using Common;
using static Common.StringExtensions;

namespace MIBEVIA.Schemes
{
    public static class SchemeComputations
    {
        public static byte[] GetServiceMembershipConsensusKey(ISchemeManifest manifest, string memberusername, string groupkind)
        {
            string tohash = new string[] { manifest.SchemeURI, "membership-5085-02", groupkind, memberusername }.ToSeparatorList(":");
            return tohash.ToSHA256();
        }
    }
}
