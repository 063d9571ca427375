/*
 * Declares TransferRecord, a FinancialRecord that adds no members of its own.
 */
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class TransferRecord : FinancialRecord
        {
        }
    }
