using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Common;
using DORLERIA.Configuration;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Data;
using Security.Context;
using Security.P4363;
using Security.X509;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Each instance gets its own temp directory and puts the static configuration directories back
    /// on dispose, so tests that change them do not leak settings into other tests.
    /// </summary>
    public class SecurityTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "security-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Captured at construction, before any test body overwrites the static directories through
        /// program.Run or a direct assignment.
        /// </summary>
        private readonly (string, string) _configuration = (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.SecurityDirectory);

        public void Dispose()
        {
            (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.SecurityDirectory) = _configuration;
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        private static CredentialParameters Named(string name, string password)
        {
            return new CredentialParameters { Name = name, Password = PasswordFactory.FromPlainText(password) };
        }

        [Fact]
        public async Task UserCreateLoginAndLogoutAtTheShellKeepTheCredentialAndSetTheSession()
        {
            using DORLERIAShellProgram program = new DORLERIAShellProgram();
            TextReader input = Console.In;
            // An empty reader makes the shell's console loop see end of input at once, so Run
            // returns after applying the settings and the commands can then be sent through
            // ExecuteAsync.
            Console.SetIn(new StringReader(string.Empty));
            try
            {
                program.Run(new[] { "ContainerLocation=" + _dir + "/ws", "SecurityDirectory=" + _dir + "/sec" });
            }
            finally
            {
                // Restored in finally so a failing Run does not leave the empty reader behind for
                // later tests.
                Console.SetIn(input);
            }
            IInstructionContext context = program;
            // WantOutput is set so that result.Content carries the JSON checked below.
            Func<string, Task<ShellCommandResult>> run = line => program.ExecuteAsync(new ShellCommandParameters { CommandText = line, WantOutput = true });

            ShellCommandResult result = await run("UserCreate CommonName=carol Password=pw3");
            Assert.Null(result.Error);
            Assert.Contains("\"Disposition\": \"created\"", result.Content);
            Assert.True(File.Exists(_dir + "/sec/PFX/carol.pfx"));
            // Creating a user writes the PFX file but does not log in.
            Assert.Null(context.Collections.DefaultSecurity);
            // Command names match in any case, and a second create under an existing name is
            // refused.
            Assert.StartsWith("E5367-01:", (await run("usercreate CommonName=carol Password=x")).Error.Message);
            // A wrong password surfaces as the CryptographicException from opening the PFX, not as
            // a shell error code.
            Assert.IsAssignableFrom<CryptographicException>((await run("UserLogin UserName=carol Password=wrong")).Error);

            Assert.Null((await run("userlogin username=carol password=pw3")).Error);
            ISecurityContext security = context.Collections.DefaultSecurity;
            // UserName is the common name, a slash and the key identifier.
            Assert.Equal(("carol", "carol/" + security.KeyIdentifier, true), (security.CommonName, security.UserName, security.HasPrivateKey));
            Assert.Equal("carol", ((ICredential)security).Parameters.Name);
            // The workspace knows the user by either name, the context registered last winning.
            Assert.Same(security, context.Certificates.LookupContext("CAROL"));
            Assert.Same(security, context.Certificates.LookupContext(security.UserName));
            Assert.Single(context.Certificates.Contexts);
            Assert.Null(context.Certificates.LookupContext("dave"));

            Assert.Null((await run("UserLogout")).Error);
            Assert.Null(context.Collections.DefaultSecurity);
        }

        [Fact]
        public async Task PfxFilesKeepTheChainAndOpenOnlyWithTheirPassword()
        {
            DORLERIAConfiguration.SecurityDirectory = _dir;
            CertificateRequest authority = new CertificateRequest("CN=test-ca", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            authority.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The authority's validity starts a day back and runs a year past bob's, so bob's
            // certificate issued at UtcNow falls inside it.
            X509Certificate2 ca = authority.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=bob", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(X509CertificateExtensions.CreateRepositoryExtension(new[] { "http://127.0.0.1:8090/" }));
            // The private key is attached so the collection holds one member with a key.
            X509Certificate2 bob = request.Create(ca, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1), new byte[] { 7 }).CopyWithPrivateKey(key);
            PfxProtectionService protection = new PfxProtectionService();

            // The member with the key leads the chain, and a saved file gives it back whole.
            protection.Save(protection.OpenCredential(new X509Certificate2Collection { ca, bob }), Named("bob", "pw"));
            ISecurityContext security = protection.OpenCredential(Named("bob", "pw"));
            Assert.Equal("bob/" + bob.GetKeyIdentifier().ToBase32(), security.UserName);
            Assert.Equal(new[] { "CN=bob", "CN=test-ca" }, security.GetX509CertificateCollection().Select(c => c.Subject));
            Assert.Equal(new[] { "http://127.0.0.1:8090/" }, security.GetRepositoryURIs());
            Assert.Equal((bob.Thumbprint, true), (security.GetCertHashString(), security.GetX509Certificate2(true).HasPrivateKey));
            Assert.Equal(new[] { CertificateDisposition.TrustedName | CertificateDisposition.EndUser, CertificateDisposition.None },
                security.GetCertificateList().Certificates.Select(c => c.Disposition));

            // Without a key the member that issued no other leads.
            ISecurityContext remote = protection.OpenCredential(new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(ca.RawData), X509CertificateLoader.LoadCertificate(bob.RawData) });
            Assert.Equal((security.UserName, false), (remote.UserName, remote.HasPrivateKey));
            // A keyless context cannot give a certificate with a key, be saved or be exported.
            Assert.StartsWith("E5361-07:", Assert.Throws<InvalidOperationException>(() => remote.GetX509Certificate2(true)).Message);
            Assert.StartsWith("E5361-05:", Assert.Throws<InvalidOperationException>(() => protection.Save(remote, Named("bob2", "pw"))).Message);
            Assert.StartsWith("E5361-08:", (await Assert.ThrowsAsync<InvalidOperationException>(() => protection.Export(remote, new SecurityExportParameters()))).Message);

            // The export is protected with a new password, independent of the one used for the
            // saved file.
            byte[] content = await protection.Export(security, new SecurityExportParameters { Password = PasswordFactory.FromPlainText("pw2") });
            ISecurityContext imported = protection.OpenCredential(new CredentialParameters { Pkcs12Content = content, Password = PasswordFactory.Parse("pw2") });
            Assert.Equal((bob.Thumbprint, true, 2), (imported.GetCertHashString(), imported.HasPrivateKey, imported.GetX509CertificateCollection().Count));

            Assert.ThrowsAny<CryptographicException>(() => protection.OpenCredential(Named("bob", "nope")));
            // A missing file gives FileNotFoundException, and parameters with neither a name nor
            // content give ArgumentException.
            Assert.StartsWith("E5361-03:", Assert.Throws<FileNotFoundException>(() => protection.OpenCredential(Named("nobody", "pw"))).Message);
            Assert.StartsWith("E5361-04:", Assert.Throws<ArgumentException>(() => protection.OpenCredential(new CredentialParameters())).Message);

            // A chain validates up to a root of its own only.
            IChainValidator validator = X509ValidatorFactory.CreateChainValidator(new X509Certificate2Collection { ca, bob });
            validator.Build();
            Assert.Equal(new[] { "CN=bob", "CN=test-ca" }, validator.CertificateChain.Select(c => c.Subject));
            // Bob alone lacks his issuer, so the chain has no root of its own and Build fails.
            Assert.StartsWith("E5363-01:", Assert.Throws<CryptographicException>(() => new PfxChainValidator(new X509Certificate2Collection { bob }).Build()).Message);
        }
    }
}
