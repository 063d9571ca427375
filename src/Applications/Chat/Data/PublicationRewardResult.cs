/*
 * Describes a publication reward: the account, voucher amount and recipient as columns, plus a
 * display name, destination and publication identifier.
 */
using Applications.Chat.Data.Wallet;
using Common;

namespace Applications.Chat.Data;

public class PublicationRewardResult
{
	[ColumnDescriptor("contact-view",true)]
	public string AccountURI;
	[ColumnDescriptor("amount-right",true)]
	public VoucherAmount Amount;
	[ColumnDescriptor("contact-view",true)]
	public string Recipient;
	public string DisplayName;
	public string Destination;
	public string PublicationIdentifier;
}
