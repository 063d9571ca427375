/*
 * Converts between 'unit number' text, amounts held as reduced fractions, and digests, and folds
 * financial records into a BalanceAccumulator. Parse reads the text and hands the decimal to
 * DecimalToRational. DecimalToRational scales the value by a maximum denominator, cancels small
 * primes and finishes with GCD. The format methods divide back as a double and print four
 * decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;
using MIBEVIA.Services;
using Common;

namespace MIBEVIA.Converters
{
    public static class AmountConverter
    {
        public static byte[] ComputeDigestOfAmounts(this IEnumerable<Amount> bamounts)
        {
            // The whole sequence is encoded once, and the outer bytes of that encoding, not each
            // amount separately, go to ToSHA256.
            return VxDerSerializer.EncodeAmounts(bamounts).GetOuterBytes().ToSHA256();
        }

        public static IEnumerable<Amount> Clone(this IEnumerable<Amount> argument)
        {
            // ToList makes the copies at once, and each element of the result is a new Amount.
            return argument.Select(Clone).ToList();
        }

        public static Amount Clone(this Amount amount)
        {
            return new Amount { Unit = amount.Unit, Numerator = amount.Numerator, Denominator = amount.Denominator };
        }

        public static BalanceAccumulator WithRecords(this BalanceAccumulator ba, IEnumerable<Record> records)
        {
            // A null record list adds nothing; the same accumulator is returned either way, so
            // calls can be chained.
            if (records != null)
            {
                foreach (var record in records)
                    ba.AddRecord(record);
            }
            return ba;
        }

        public static void AddRecord(this BalanceAccumulator ba, Record record)
        {
            int sign;
            IEnumerable<Amount> vouchers = null;
            // Transfers subtract their vouchers and receipts add them; any other record leaves
            // vouchers null, so AddRange is skipped and the 0 sign only satisfies definite
            // assignment.
            switch (record)
            {
                case TransferRecord tferRecord:
                    sign = -1;
                    vouchers = tferRecord.Vouchers;
                    break;
                case ReceiveRecord recvRecord:
                    sign = +1;
                    vouchers = recvRecord.Vouchers;
                    break;
                default:
                    sign = 0;
                    break;
            }
            if (vouchers != null)
                ba.AddRange(vouchers, sign);
        }

        #region 文字列をAmountに変換（文字列は'usd 2.53'、'unit number'の形式であることを期待）
        public static Amount ParseWithUnit(string unit, string number)
        {
            return Parse(unit + " " + number);
        }

        public static Amount Parse(string argument)
        {
            // The pattern isn't anchored and allows no sign, so text after the first 'unit number'
            // pair is ignored and a negative value fails with E5065-41.
            var match = Regex.Match(argument, @"(?<unit>\w+)\s+(?<value>\d+(?:\.\d+)?)");
            if (!match.Success)
                throw new ArgumentException("E5065-41: amount argument " + argument.Quote() + " was not accepted.");
            // Invariant culture keeps '.' as the decimal separator on any locale.
            var value = decimal.Parse(match.Groups["value"].Value, System.Globalization.CultureInfo.InvariantCulture);
            var amount = new Amount { Unit = match.Groups["unit"].Value, };
            (amount.Numerator, amount.Denominator) = DecimalToRational(value);
            return amount;
        }
        #endregion

        // 最大公約数を求める関数
        public static long GCD(this long a, long b)
        {
            // With a zero operand the other's absolute value is the answer, so GCD(0, 0) is 0.
            if (a == 0)
                return Math.Abs(b);
            if (b == 0)
                return Math.Abs(a);
            a = Math.Abs(a);
            b = Math.Abs(b);
            // Euclid's loop on absolute values: GCD(6325, 2500) steps through remainders 1325,
            // 1175, 150, 125 and 25, returning 25.
            while (b != 0)
            {
                var r = b;
                b = a % b;
                a = r;
            }
            return a;
        }

        // 小数を分数に変換する関数
        public static (long num, long den) DecimalToRational(decimal argument, int maxd = 10000)
        {
            // The scaled value must be whole: with the default 10000, 0.00005 gives 0.5 and
            // throws. The cast below throws OverflowException when the scaled value exceeds the
            // range of long.
            var temp = argument * maxd;
            var fractional = temp - Math.Floor(temp);
            if (decimal.Zero != fractional)
                throw new ArgumentException("E5065-43: amount fraction denominator excess.");
            var integral = (long)temp;
            long den = maxd;
            // The index advances only when maxd has run out of the current prime. Each factor
            // shared with the scaled value is cancelled from both, and the loop stops at the first
            // factor that value lacks. For 2.53, 25300/10000 becomes 6325/2500 after two factors
            // of 2, and GCD 25 then gives 253/100.
            for (var i = 0; 0 < maxd && i < _primes.Length;)
            {
                var d = _primes[i];
                if (maxd % d == 0)
                {
                    maxd /= d;
                    if (integral % d != 0)
                        break;
                    integral /= d;
                    den /= d;
                }
                else
                    i++;
            }
            // GCD removes whatever the loop left, including factors above 13; a zero value ends as
            // 0/1.
            var gcd = GCD(integral, den);
            var num = integral / gcd;
            den /= gcd;
            return (num, den);
        }

        #region Numeric
        public static string ToAmountNumber(this Amount amount)
        {
            // Uses the current culture and exactly four decimals, so 253/100 prints as 2.5300.
            return ((double)amount.Numerator / amount.Denominator).ToString("0.0000");
        }
        #endregion // Numeric

        #region String
        public static string ToAmountString(this Amount amount)
        {
            return amount.Unit + " " + ((double)amount.Numerator / amount.Denominator).ToString("0.0000");
        }

        public static string ToAmountString(this IEnumerable<Amount> vouchers, int format = 0)
        {
            // Empty input prints as ∅. Format 1 right-aligns each number in 16 columns before its
            // unit; any other format value gives 'unit number'.
            if (!vouchers.Any())
                return "∅";
            switch (format)
            {
                case 1:
                    return vouchers
                        .Select(a => string.Format("{0,16} {1}", a.ToAmountNumber(), a.Unit))
                        .ToSeparatorList();
                default:
                    return vouchers
                        .Select(a => a.ToAmountString())
                        .ToSeparatorList();
            }
        }
        #endregion // String

        #region Helpers
        static private int[] _primes = {
            2, 3, 5, 7, 11, 13
        };
        #endregion // Helpers
    }
}
