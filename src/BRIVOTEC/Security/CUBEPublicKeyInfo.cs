using System.Security.Cryptography;
using Common;

namespace BRIVOTEC.Security
{
[ObjectDebugCompact]

public abstract class CUBEPublicKeyInfo
	{
	protected CUBEPublicKeyInfo()
		{
		}

	/// <summary>
	/// Derived types return true only when KeyObject can sign with a private key.
	/// </summary>
	public virtual Boolean HasPrivateKey => false;
	/// <summary>
	/// Used to compare keys; for example, CreateCertificate uses it to detect a self-signature.
	/// </summary>
	public abstract String KeyIdentifier { get; }
	public virtual AsymmetricAlgorithm? KeyObject => null;
	public abstract Byte[] Encoded { get; }
	}
}
