/*
 * Turns loosely typed values into int, uint or double, returning the caller's fallback for null or
 * unparsable input after first mapping the exact text "True" and "False" to 1 and 0.
 */
using System;

namespace Hmi_Bridge
{
    public static class Converter
    {
        /// <summary>
        /// When value is null, null value tell to define what value return in any case
        /// </summary>
        /// <param name="value"></param>
        /// <param name="isNull"></param>
        /// <returns></returns>
        public static int ToInt(object value, int isNull)
        {
            if (value == null) return isNull;

            // Only the exact casing produced by bool.ToString() matches, so a boxed true gives 1
            // while "true" falls through to parsing and returns isNull.
            if (value.ToString() == "True") return 1;
            if (value.ToString() == "False") return 0;

            int Num = 0;

            if (int.TryParse(value.ToString(), out Num)) return Num;

            return isNull;
        }
        public static uint ToUint(object value, uint isNull)
        {
            if (value == null) return isNull;

            if (value.ToString() == "True") return 1;
            if (value.ToString() == "False") return 0;

            uint Num = 0;

            // uint.TryParse rejects negative text such as "-5", which therefore returns isNull.
            if (uint.TryParse(value.ToString(), out Num)) return Num;

            return isNull;
        }

        public static double ToDouble(object value, double isNull)
        {
            if (value == null) return isNull;

            if (value.ToString() == "True") return 1;
            if (value.ToString() == "False") return 0;

            double Num = 0;

            // Parsing follows the current culture, so whether "1.5" or "1,5" is read as intended
            // depends on the machine settings.
            if (double.TryParse(value.ToString(), out Num)) return Num;

            return isNull;
        }


    }
}
