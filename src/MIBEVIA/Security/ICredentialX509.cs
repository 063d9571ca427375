using System.Security.Cryptography.X509Certificates;

namespace MIBEVIA.Security
{
	/// <summary>
	/// A credential backed by an X.509 certificate, with its private key where it signs.
	/// </summary>
	public interface ICredentialX509 : ICredential
	{
		X509Certificate2 Certificate { get; }
		byte[] RawData { get; }
	}
}
