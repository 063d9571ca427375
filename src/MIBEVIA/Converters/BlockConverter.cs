/*
 * Renders a block as one debug line and summarizes its records into an AccountTransactionInfo. The
 * line joins the block's sequence, its ID through To20String, and the text references of its first
 * financial record. It also carries a sign for that record's kind and the vouchers of all
 * financial records, formatted by AmountConverter.
 */
using System;
using System.Linq;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Services;
using Common;
using static MIBEVIA.Converters.RecordConverter;

namespace MIBEVIA.Converters
{
    public static class BlockConverter
    {
        #region String
        public static string ToDebugString(this IBlockInfo binfo)
        {
            var block = binfo.Block;
            string refText = null;
            string vouchers = null;
            var r0list = block.Records
                .Select(r => r.ToDebugString())
                .ToSeparatorList();
            var fnrecord = block.Records.OfType<FinancialRecord>()
                .FirstOrDefault();
            // Only the first financial record supplies the references and the sign, but vouchers
            // are gathered from every financial record. With none, both columns stay null and
            // print empty.
            if (fnrecord != null)
            {
                if (fnrecord.References != null)
                    refText = fnrecord.References
                        .Where(r => r.TypeID == ReferenceElement.RefText).Select(r => r.TextContent)
                        .ToSeparatorList();
                vouchers = block.Records.OfType<FinancialRecord>().SelectMany(r => r.Vouchers)
                    .ToAmountString(1);
            }
            return string.Format("  {0,3}│{1}│{2,-12}│{3}{4}",
                "#" + binfo.Block.Sequence,
                binfo.ID.To20String(),
                refText,
                fnrecord is TransferRecord ? "-" : fnrecord is ReceiveRecord ? "+" : " ",
                vouchers);
        }
        #endregion //String

        #region Queries
        public static AccountTransactionInfo GetTransactionInfo(this IBlockInfo binfo)
        {
            var info = new AccountTransactionInfo();
            // Later records overwrite earlier ones, so with a transfer and a receipt in one block
            // both flags are set, but the vouchers and type come from whichever is last. A
            // manifest record only sets the type.
            foreach (var record in binfo.Records)
            {
                switch (record)
                {
                    case TransferRecord rec:
                        info.WasTransferred = true;
                        info.Vouchers = rec.Vouchers.ToList();
                        info.RecordType = "Transfer";
                        break;
                    case ReceiveRecord rec:
                        info.WasReceived = true;
                        info.Vouchers = rec.Vouchers.ToList();
                        info.RecordType = "Receive";
                        break;
                    case ManifestRecord rec:
                        {
                            info.RecordType = "Manifest";
                            break;
                        }
                }
            }
            return info;
        }
        #endregion // Queries
    }
}
