using DORLERIA.Security.Data;

namespace Applications.Chat.Data;

/// <summary>
/// HasPrivateKey only means a key exists on this device; UPN may be "anonymous".
/// </summary>
public class CredentialStatus
{
	public bool HasPrivateKey; // there is a private key on this device
	public string UPN; // might be: "anonymous"
	public CertificateStatus Certificate;
	public bool CanExport;
	public bool CanImport;
	public string WorkspaceURI;
}
