/*
 * Holds an amount of a named Unit as the fraction Numerator/Denominator; a new Amount starts with
 * Denominator 1, a whole number.
 */
using System.Xml.Serialization;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class Amount
        {
        public string Unit;
        public long Numerator;
        public long Denominator;

        public Amount()
            { Denominator = 1; }

        public override string ToString()
            => "Amount(" + Unit + ", " + Numerator + "/" + Denominator + ")";
        }
    }
