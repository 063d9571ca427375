/*
 * Wraps a single coin as one byte array.
 */
namespace MIBEVIA.Data.Coins
{
    public class TransferCoin
    {
        public byte[] Coin;
    }
}
