using MIBEVIA.Data.Network;

namespace MIBEVIA.Security
{
	/// <summary>
	/// A signer's identity: the key identifier (SHA-1 of the subject public key info), a display
	/// name, the validity interval and the service role.
	/// </summary>
	public interface ICredential
	{
		byte[] KeyIdentifier { get; }
		string DisplayName { get; }
		DateTime NotBefore { get; }
		DateTime NotAfter { get; }
		ServiceKind ServiceKind { get; }
	}
}
