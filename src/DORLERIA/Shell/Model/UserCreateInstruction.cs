using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using DORLERIA.Configuration;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using Security.Context;
using Security.Interfaces.Passwords;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Makes a user: a self-signed certificate for CommonName with a new key, naming Repository
    /// as its home if given, kept in the credential directory under Password.
    /// </summary>
    public class UserCreateInstruction : InstructionBase
    {
        public string CommonName;

        public IPasswordHandle Password;

        public IRepositoryLocator Repository;

        public SecurityStatusResult Status;

        public override Task ExecuteAsync(IInstructionContext context)
        {
            if (string.IsNullOrEmpty(CommonName))
            {
                throw new ArgumentException("E5367-02: UserCreate needs a CommonName.");
            }
            // The credential file is named by CommonName plus .pfx, so a second user with the same
            // CommonName is refused.
            if (File.Exists(Path.Combine(DORLERIAConfiguration.CredentialDirectory, CommonName + ".pfx")))
            {
                throw new InvalidOperationException("E5367-01: user " + CommonName.Quote() + " exists already.");
            }
            // Each user gets a fresh 3072-bit RSA key.
            X509Certificate2 certificate = CertificateFactory.CreateSelfSigned(CommonName, new[] { Repository?.Location }, RSA.Create(3072));
            ISecurityContext security = context.Protection.OpenCredential(new X509Certificate2Collection(certificate));
            // Saved under Password before registering, so a failed save registers nothing.
            context.Protection.Save(security, new CredentialParameters { Name = CommonName, Password = Password });
            context.Certificates.RegisterContext(security);
            // RepositoryURI is the first one the certificate names, or null when it names none.
            Status = new SecurityStatusResult
            {
                KeyID = security.KeyIdentifier,
                UserName = security.UserName,
                CommonName = security.CommonName,
                Disposition = "created",
                RepositoryURI = security.GetRepositoryURIs().FirstOrDefault(),
                HasPrivateKey = security.HasPrivateKey,
                CertHashString = security.GetCertHashString(),
            };
            return Task.CompletedTask;
        }
    }
}
