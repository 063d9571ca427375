/*
 * Formats a record as a debug line: its type name in brackets, padded to 20 columns. For transfers
 * and receipts the line continues with their vouchers as 'unit number' text; other records show
 * only the name.
 */
using System.Linq;
using System.Text;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using Common;

namespace MIBEVIA.Converters
{
    public static class RecordConverter
    {
        public static string ToDebugString(this Record record)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("[{0,-20}]", record.GetType().Name);
            switch (record)
            {
                case TransferRecord record0:
                    sb.Append(" " + record0.Vouchers.Select(a => a.ToAmountString()).ToSeparatorList());
                    break;
                case ReceiveRecord record1:
                    sb.Append(" " + record1.Vouchers.Select(a => a.ToAmountString()).ToSeparatorList());
                    break;
            }
            return sb.ToString();
        }
    }
}
