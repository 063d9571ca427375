using System;

namespace Applications.Chat.Services.Wallet
{
	internal partial class AccountEntry
	{
		/// <summary>
		/// An account file is an account-book document (".adf").
		/// </summary>
		string ValidateFileName()
		{
			var filename = Accessor.FileName;
			Check(filename != null && filename.EndsWith(".adf", StringComparison.OrdinalIgnoreCase),
				"E5373-01: account file name " + filename + " is not an account book (.adf).");
			return filename;
		}
	}
}
