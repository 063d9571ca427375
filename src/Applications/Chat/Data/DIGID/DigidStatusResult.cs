/*
 * Result record of public fields with no logic. Only Certificates carries a ColumnDescriptor,
 * naming the certificate-list descriptor; RepositoryURIs reuses RepositoryList, and the enum
 * fields take their default value when unset.
 */
using Common;
using System.Text.Json.Serialization;

namespace Applications.Chat.Data.DIGID
{
    public class DigidStatusResult
    {
        public string UserName;
        public string KeyIdentifier;
        public string ServiceURI;
        public bool IsCredentialAvailable;
        public bool IsPasswordRequired;
        public bool IsRepositorySelected;
        public DigidDisposition Disposition;
        public CredentialSource CredentialSource;
        public string SelectedRepository;
        public string RecoveryCode;
        public RepositoryList RepositoryURIs;
        [ColumnDescriptor("certificate-list", true, null, false, false, null)]
        public CertificateList Certificates;
        public string VoucherCode;
    }
}
