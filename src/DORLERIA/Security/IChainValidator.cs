using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    public interface IChainValidator
    {
        void Build();

        /// <summary>
        /// The chain Build found, its end entity first.
        /// </summary>
        X509Certificate2[] CertificateChain { get; }
    }
}
