namespace Applications.Chat.Services.Wallet.Test.Data
{
	/// <summary>
	/// The kinds of test-scheme history items; each is also the item's element name.
	/// </summary>
	internal enum ItemKind
	{
		Manifest,
		Receive,
		Transfer,
	}
}
