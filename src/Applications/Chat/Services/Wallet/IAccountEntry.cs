using System.Threading.Tasks;

using DORLERIA.Interfaces;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// What an account needs of its entry: the scheme, the account file and, while locked, its
	/// document.
	/// </summary>
	public interface IAccountEntry
	{
		Scheme Scheme { get; }

		string FileName { get; }

		IFileAccessor Accessor { get; }

		AccountXmlDocument Document { get; }

		Task Lock(bool exclusive);

		Task UnLock();
	}
}
