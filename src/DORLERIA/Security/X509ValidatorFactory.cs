using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    public static class X509ValidatorFactory
    {
        /// <summary>
        /// Every collection is checked by PfxChainValidator, so its self-signed members act as its
        /// roots.
        /// </summary>
        public static IChainValidator CreateChainValidator(X509Certificate2Collection certificates)
        {
            return new PfxChainValidator(certificates);
        }
    }
}
