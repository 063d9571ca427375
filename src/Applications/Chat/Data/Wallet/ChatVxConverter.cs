using Applications.Chat.Services.Wallet;

namespace Applications.Chat.Data.Wallet
{
    /// <summary>
    /// Converts MIBEVIA amounts (exact fractions) to the wallet's amounts.
    /// </summary>
    public static class ChatVxConverter
    {
        public static VoucherAmount Vx2VaAmount(MIBEVIA.Data.Amount amount)
        {
            return VoucherAmountOperations.FromDecimal((decimal)amount.Numerator / amount.Denominator, amount.Unit);
        }
    }
}
