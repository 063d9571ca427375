/*
 * Pairs two byte arrays, a sender secret and a minter token.
 */
namespace MIBEVIA.Data.Coins
{
    public class CoinTransferToken
    {
        public byte[] SenderSecret;
        public byte[] MinterToken;
    }
}
