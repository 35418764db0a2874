/*
 * Turns service codes into numeric processing codes, and scales decimal amounts to and from whole
 * minor units by a power of ten.
 */
using System;

namespace SOLRANEX.Utilities
{
    public static class TransactionTypeUtility
    {
        /// <summary>A service code's processing code is its number ("03" is 3); -1 for none.</summary>
        public static int GetProcessingCode(string serviceCode)
        {
            return int.TryParse(serviceCode, out int processingCode) ? processingCode : -1;
        }
    }

    public static class AmountConverter
    {
        public static long ConvertToPiaster(decimal amount, int decimalFraction)
        {
            // Rounding is to even at midpoints, so 12.345 with fraction 2 gives 1234.5, then 1234.
            return (long)Math.Round(amount * (decimal)Math.Pow(10, decimalFraction));
        }

        public static decimal ConvertFromPiaster(decimal amount, int decimalFraction)
        {
            // No rounding is applied: 1234 with fraction 2 gives 12.34.
            return amount / (decimal)Math.Pow(10, decimalFraction);
        }
    }
}
