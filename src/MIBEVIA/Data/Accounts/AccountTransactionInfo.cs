/*
 * Filled by BlockConverter.GetTransactionInfo with a block's vouchers, direction flags and record
 * type.
 */
using System.Collections.Generic;

namespace MIBEVIA.Data.Accounts
{
    public class AccountTransactionInfo
    {
        public List<Amount> Vouchers;
        public bool WasReceived;
        public bool WasTransferred;
        public string RecordType;
    }
}
