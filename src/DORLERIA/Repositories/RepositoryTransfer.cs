using System.Security.Cryptography;
using Common;
using CUBE4265.Data;
using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A credential handed from one device to another through a repository: the PKCS#12 file is
    /// attached under the SHA-256 of <c>transfer:&lt;code&gt;</c>, and the code fetches it back.
    /// </summary>
    public static class RepositoryTransfer
    {
        public const string ContentType = "dorleria/credential-transfer";

        private static byte[] GetAnchor(string code)
        {
            return ("transfer:" + code).ToSHA256();
        }

        /// <summary>
        /// Puts the content into the repository, signed by the user; gives the transfer code.
        /// </summary>
        public static async Task<string> Upload(IRepositoryLocator locator, ISecurityContext security, byte[] content)
        {
            string code = RandomNumberGenerator.GetBytes(20).To20String();
            await locator.AttachSigned(security, GetAnchor(code), ContentType, content);
            return code;
        }

        /// <summary>
        /// The content put under the code, read anonymously; an unknown code throws
        /// FileNotFoundException.
        /// </summary>
        public static async Task<byte[]> Download(IRepositoryLocator locator, string code)
        {
            AttachResult found = (await locator.QueryAll(null, GetAnchor(code), ContentType)).FirstOrDefault();
            return found?.Content ?? throw new FileNotFoundException("E5318-01: transfer code " + (code ?? string.Empty).Quote() + " is not known at " + locator.Location.Quote() + ".");
        }
    }
}
