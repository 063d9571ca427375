/*
 * Describes a wallet request in which Action names the operation. The other fields carry the
 * account, block, recipient, amount, transfer text, paging, and publication or message
 * identifiers.
 */
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data;

public class ChatWalletCommand : Abstract.ChatCommand
{
	public string Action; // balance, missingblocks, transactiondetail, transfertransactions
	public string AccountURI;
	public string AccountLabel;
	public string BlockKey;
	public string Destination;
	public string FileName;
	public RecordSetPaginationParameters Pagination;
	public string Recipient;
	public string ReferenceText;
	public string ReferenceURI;
	public string SchemeURI;
	public Wallet.VoucherAmount TransactionAmount;
	public string TransferText;
	public string UserName;
	public string PublicationIdentifier;
	public string MessageIdentifier;
	public string VoucherUnit;
}
