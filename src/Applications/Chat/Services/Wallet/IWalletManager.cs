using System.Threading.Tasks;

using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// The wallet as its notification acquirer sees it.
	/// </summary>
	public interface IWalletManager
	{
		Task Initialize();

		Task<ReceiveStatus> TryDecodeReceive(object argument);
	}
}
