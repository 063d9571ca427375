/*
 * Supplies the transfer code, user name and location for a credential transfer.
 */
namespace Applications.Chat.Data;

public class CredentialTransferParameters
{
	public string TransferCode;
	public string UserName;
	public string Location;
}
