/*
 * Reads certificate content into a manifest result of kind "certificate". The stream is copied
 * fully into memory and parsed as an X509Certificate2. The result carries the certificate's status
 * and a URI built from the reader parameters' path.
 */
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Manifest.Abstract;
using Common;
using System.Security.Cryptography.X509Certificates;

namespace Applications.Chat.Manifest.Readers
{
    class CertificateReader : IManifestReader
    {
        public ManifestResult Read(Stream content, ManifestReaderParameters parameters)
        {
            return new ManifestResult()
            {
                ResultKind = "certificate",
                Content = ChatCertificateConverter.GetCertificateStatus(LoadCertificate(content)),
                URI = parameters.Path.ToRootedPath(),
            };
        }
        private X509Certificate2 LoadCertificate(Stream content)
        {
            using (var memory = new MemoryStream())
            {
                // The byte-array constructor needs the whole encoding, so the stream is copied
                // from its current position to the end first; bytes that do not form a certificate
                // make the constructor throw out of Read.
                content.CopyTo(memory);
                return new X509Certificate2(memory.ToArray());
            }
        }
    }
}
