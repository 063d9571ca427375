/*
 * Builds CertificateStatus records from the X.509 certificates of a security context, one for its
 * single certificate or a CertificateList for its whole collection. GetCertificateList walks the
 * collection in order. GetCertificateStatusForChain adds a role flag from each certificate's
 * position, but only when GetCertificateStatus has already set TrustedName. GetCertificateStatus
 * fills hash, key, name and repository fields and cross-checks its key identifier.
 */
using DORLERIA.Security;
using Applications.Chat.Data;
using Applications.Chat.Data.URIs;

using Common;

using Security.Context;
using Security.X509;

using Serialization.BER;

using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Applications.Chat.Converters {
  public static class ChatCertificateConverter {
    public static CertificateStatus GetCertificateStatus(this ISecurityContext security) {
      var cert = security.GetX509Certificate2(false);

      if (cert != null) {
        return GetCertificateStatus(cert);
      }

      // Reached only when GetX509Certificate2(false) returns null.
      throw new System.NotSupportedException($"E4587-22: credential [{security}] was not supported.");
    }

    public static CertificateList GetCertificateList(this ISecurityContext security) {
      // Created lazily inside the loop, so an empty collection returns null rather than an empty
      // list.
      CertificateList certificateList = null;
      
      var certs = security.GetX509CertificateCollection();
      var count = certs.Count;
      var index = 0;

      while (index < count) {
        certificateList = certificateList ?? new CertificateList();
        certificateList.WithCertificate(GetCertificateStatusForChain(certs[index], index, count));

        index++;
      }

      return certificateList;
    }

    public static CertificateStatus GetCertificateStatusForChain(X509Certificate2 c, int index, int count) {
      var certificateStatus = GetCertificateStatus(c);

      // Self-issued certificates carry None and get no role flag. With count 3, index 0 gets
      // EndUser, index 1 DomainAuthority and index 2 ApplicationRoot. With count 1, index 0 takes
      // EndUser because that branch is tested first.
      if ((certificateStatus.Disposition & CertificateDisposition.TrustedName) != 0) {
        if (index == 0) {
          certificateStatus.Disposition |= CertificateDisposition.EndUser;
        }
        else if (index + 1 == count) {
          certificateStatus.Disposition |= CertificateDisposition.ApplicationRoot;
        }
        else {
          certificateStatus.Disposition |= CertificateDisposition.DomainAuthority;
        }
      }
      return certificateStatus;
    }

    public static CertificateStatus GetCertificateStatus(this X509Certificate2 c) {
      var status = new CertificateStatus {
        CertificateHash = c.GetCertHashString(),
        SignatureAlgorithm = c.SignatureAlgorithm.FriendlyName,
        KeyIdentifier = c.GetKeyIdentifier().ToBase32(),
        KeySize = c.PublicKey.Key.KeySize,
        UserName = c.GetQualifiedUserName(),
        SubjectName = c.Subject,
        IssuerName = c.Issuer
      };
      
      // Self-issued certificates (subject equals issuer) get None. All others get TrustedName,
      // which GetCertificateStatusForChain needs before it adds the role flags.
      status.Disposition = c.Subject == c.Issuer ? CertificateDisposition.None : CertificateDisposition.TrustedName;
      status.RepositoryURIs = c.GetRepositoryURICollection();

      // Throws when the Base32 identifier computed here differs from the KeyID that
      // X50XCertificate gives for the same certificate.
      if (status.KeyIdentifier != X50XCertificate.Create(c).KeyID) {
        throw new System.ApplicationException("E4832-06: key-identifier mismatch.");
      }
      
      status.SimpleName = c.GetNameInfo(X509NameType.SimpleName, false);

      return status;
    }

    public static UriCollection GetRepositoryURICollection(this X509Certificate2 c) {
      return new UriCollection {
        Items = c.GetRepositoryURIs().Select(e => new RepositoryUri { URI = e}).Cast<UriItem>().ToList()
      };
    }

    /// <summary>
    /// Takes the first node of the DER encoding and its seventh child, whole with tag and length,
    /// then hashes those bytes with ToSHA1. In an X.509 TBSCertificate with an explicit version
    /// field, that child is subjectPublicKeyInfo.
    /// </summary>
    public static byte[] GetKeyIdentifier(this X509Certificate2 cert)  => BERNode.Parse(cert.RawData).Nodes[0].Nodes[6].GetOuterBytes().ToSHA1();
  }
}
