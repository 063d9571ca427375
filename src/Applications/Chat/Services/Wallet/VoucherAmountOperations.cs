using System;
using System.Linq;
using Applications.Chat.Data.Wallet;
using Common;
using System.Globalization;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// VoucherAmountOperations provides voucher amount specific operations
	/// using decimal arithmethic operations; remote implementations will generally
	/// rely on string arithmethic calculations for increased resolution.
	/// </summary>
	public static class VoucherAmountOperations
	{
		#region -- Access/Validation ----------------------------------------
		/// <summary>
		/// M4598-04: decimal to textual conversion.
		/// </summary>
		public static VoucherAmount FromDecimal(decimal argument, string unit = null) => new VoucherAmount()
		{
			AmountText = argument.ToString("N", CultureInfo.InvariantCulture),
			Unit = unit,
		};

		/// <summary>
		/// M4596-05: convert from textual amount to decimal.
		/// </summary>
		public static decimal ToDecimal(this VoucherAmount argument)
		{
			// A missing or blank amount is rejected before parsing, so it is never read as zero.
			if (String.IsNullOrWhiteSpace(argument.AmountText))
				throw new ArgumentException("E4598-18: amount argument required.");
			// Exponents, currency symbols and surrounding whitespace are not allowed; with
			// invariant culture, "-1,234.50" parses to -1234.50.
			if (!Decimal.TryParse(argument.AmountText,
				NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
				CultureInfo.InvariantCulture, out var amount))
			{
				throw new ArgumentException("E4594-08: amount malformed.");
			}
			return amount;
		}
		#endregion
		#region -- Interface ------------------------------------------------
		/// <summary>
		/// M4596-13: decimal logical multiplication.
		/// </summary>
		public static VoucherAmount Multiply(this VoucherAmount argument, decimal factor)
			=> FromDecimal(ToDecimal(argument) * factor, argument.Unit);

		/// <summary>
		/// M4602-12: validate entire voucher amount.
		/// </summary>
		public static bool Validate(this VoucherAmount argument)
		{
			var result = false;
			try
			{
				// The amount is checked first; a malformed amount is logged and returns false
				// rather than throwing.
				_ = ToDecimal(argument);
				if (String.IsNullOrWhiteSpace(argument.Unit))
					throw new ArgumentException("E4602-13: amount unit required.");
				result = true;
			}
			catch (Exception error)
			{
				Log.CreateWarning().WithHeader("E4602-12: amount validation failed: " + error.Message)
					.WithExceptionData(error).Submit();
			}
			return result;
		}
		#endregion
	}
}
