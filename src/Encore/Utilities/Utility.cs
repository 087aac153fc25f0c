using System;

namespace Encore.Utilities
{
    /// <summary>
    /// Number and time helpers.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Cuts a number to the given number of decimal places, without rounding.
        /// </summary>
        public static decimal Truncate(decimal number, int digits)
        {
            decimal factor = 1;
            for (int i = 0; i < digits; i++)
            {
                factor *= 10;
            }

            return Math.Truncate(number * factor) / factor;
        }

        /// <summary>
        /// Turns a time in the program's time zone into UTC.
        /// </summary>
        public static DateTime ToUTCTime(DateTime localTime, TimeSpan timeZoneOffset)
        {
            return localTime - timeZoneOffset;
        }
    }
}
