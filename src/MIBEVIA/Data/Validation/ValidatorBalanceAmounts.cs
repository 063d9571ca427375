/*
 * Wraps a single list of Amount values, named AmountsOrdered.
 */
using System.Collections.Generic;
using MIBEVIA.Data;

namespace MIBEVIA.Data.Validation
    {
    public class ValidatorBalanceAmounts
        {
        public List<Amount> AmountsOrdered;
        }
    }
