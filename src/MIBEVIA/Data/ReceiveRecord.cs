/*
 * A FinancialRecord that adds SenderBlock and Coin as raw bytes.
 */
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class ReceiveRecord : FinancialRecord
        {
        public byte[] SenderBlock;
        public byte[] Coin;
        }
    }
