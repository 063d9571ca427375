using Applications.Chat.Data.Wallet;

using Common;

using Security.Context;


using System.Collections.Generic;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// These units match a scheme's base VoucherKinds (a scheme may override them); list order
	/// matters because the first entry becomes the default unit.
	/// </summary>
	public static class VoucherUnitFactory
	{
		/// <summary>
		/// Return set of supported unit kinds.
		/// </summary>
		public static VoucherUnitCollection GetDefaultVoucherUnits()
		{
			var kinds = new VoucherUnitCollection()
			{
				Kinds = new System.Collections.Generic.List<VoucherUnitDescriptor>()
			};
			kinds.Kinds.Add(new VoucherUnitDescriptor()
			{
				Unit = "CHF", HeaderRID = "{CHAT.R.VoucherKind.CHF}"
			});
			kinds.Kinds.Add(new VoucherUnitDescriptor()
			{
				Unit = "EUR",  HeaderRID = "{CHAT.R.VoucherKind.EUR}"
			});
			return kinds;
		}
	}
}
