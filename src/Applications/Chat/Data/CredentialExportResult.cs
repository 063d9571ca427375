/*
 * Returns a credential export's transfer code, location, user name and QR URI.
 */
namespace Applications.Chat.Data;

public class CredentialExportResult
{
	public string TransferCode;
	public string RepositoryLocation;
	public string UserName;
	public string QRURI;
}
