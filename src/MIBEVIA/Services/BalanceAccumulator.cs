/*
 * Keeps running per-unit totals as exact fractions, keyed by Amount.Unit. Add adds or subtracts
 * one amount, AddRange applies the same sign to many, AreFundsAvailable compares requested
 * vouchers against the totals or checks that no total is negative, and Amounts turns the totals
 * back into Amount values.
 */
using RationalNumber = Fractions.Fraction;
using Common;
using MIBEVIA.Data;

namespace MIBEVIA.Services
{
    public class BalanceAccumulator
    {
        #region fields

        /// <summary>
        /// Maps each unit to its signed running total. The copy constructor builds a new dictionary
        /// from it, so later Adds do not change the source.
        /// </summary>
        public readonly Dictionary<string, RationalNumber> _sums;

        #endregion

        #region properties

        public IEnumerable<Amount> Amounts => GetAmounts();

        #endregion

        #region methods

        public BalanceAccumulator()
        {
            _sums = new();
        }

        public BalanceAccumulator(BalanceAccumulator existing)
        {
            _sums = new(existing._sums);
        }

        /// <summary>
        /// A null sequence leaves every total empty.
        /// </summary>
        public BalanceAccumulator(IEnumerable<Amount>? amounts)
            : this()
        {
            if (amounts != null)
            {
                foreach (var amount in amounts)
                {
                    Add(amount, 1);
                }
            }
        }

        private string GetDisplayValue(RationalNumber value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Any factor other than 1 or -1 throws. A unit seen for the first time starts at zero.
        /// Example: with a total of 1/2 for a unit, adding 1/4 of it with factor -1 leaves 1/4.
        /// </summary>
        public void Add(Amount amount, int factor)
        {
            if (factor is not 1 and not -1)
            {
                throw new ArgumentException();
            }

            if (_sums.TryGetValue(amount.Unit, out var sum) == false)
            {
                sum = RationalNumber.Zero;
            }

            var value = new RationalNumber(amount.Numerator, amount.Denominator);

            _sums[amount.Unit] = sum.Add(value.Multiply(factor));
        }

        public void AddRange(IEnumerable<Amount> amounts, int factor)
        {
            foreach (var amount in amounts)
            {
                Add(amount, factor);
            }
        }

        /// <summary>
        /// With vouchers, each one is compared to its unit's total on its own: a negative voucher
        /// throws, a unit with no total counts as zero, and the first shortfall returns false. An
        /// empty list returns true. Without vouchers, the result is true only if no total is
        /// negative.
        /// </summary>
        public bool AreFundsAvailable(IEnumerable<Amount>? vouchers)
        {
            if (vouchers != null)
            {
                foreach (var voucher in vouchers)
                {
                    var value = new RationalNumber(voucher.Numerator, voucher.Denominator);

                    if (value < 0)
                    {
                        throw new ArgumentException("E2141-13: amount most be positive.");
                    }

                    if (_sums.TryGetValue(voucher.Unit, out var sum) == false)
                    {
                        sum = new RationalNumber(0);
                    }

                    if (value > sum)
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                foreach (var amount in _sums.Values)
                {
                    if (amount < 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        private IEnumerable<Amount> GetAmounts()
        {
            // The numerator and denominator are explicitly converted to long, so values outside
            // the long range fail here.
            return _sums.Select(e => new Amount { Unit = e.Key, Numerator = (long)e.Value.Numerator, Denominator = (long)e.Value.Denominator });
        }

        #endregion
    }
}
