/*
 * Turns account records into signed updates on an IAccountValidationContext. Transfers subtract
 * their vouchers, receives add them, manifests change nothing, and any other record type throws
 * NotSupportedException.
 */
using Common;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Services;

namespace MIBEVIA
{
    internal class ValidationProcedure
    {
        private readonly MIBEVIA.Services.IAccountValidationContext _context;

        public ValidationProcedure(MIBEVIA.Services.IAccountValidationContext context)
        {
            _context = context;
        }

        public virtual void Submit(Record record)
        {
            switch (record)
            {
                case TransferRecord transfer:

                    SubmitTransfer(transfer);

                    return;

                case ReceiveRecord receive:

                    SubmitReceive(receive);

                    return;

                case ManifestRecord manifest:

                    return;

                default:

                    throw new NotSupportedException($"E4565-08: VX record [{record}] unsupported.");
            }
        }

        private void SubmitTransfer(TransferRecord record)
        {
            AddAmountsToContext(record, -1);
        }

        private void SubmitReceive(ReceiveRecord record)
        {
            AddAmountsToContext(record, 1);
        }

        /// <summary>
        /// Each voucher goes to the context one at a time with the same sign, -1 for transfers and
        /// 1 for receives.
        /// </summary>
        private void AddAmountsToContext(FinancialRecord record, int factor)
        {
            foreach (var voucher in record.Vouchers)
            {
                _context.Add(voucher, factor);
            }
        }

    }
}
