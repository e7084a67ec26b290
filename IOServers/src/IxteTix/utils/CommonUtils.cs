/*
 * Provides static helpers that give a multiplication factor between integer unit codes, classify a
 * code, and turn millisecond epoch timestamps into local dates.
 */
using System;

namespace IxteTix.utils
{
    public class CommonUtils
    {
        /// <summary>
        /// Codes 0 to 3 map to multipliers 1, 1000, 1000000 and 1000000000, and the result is
        /// unit1Mul / unit2Mul. For example, (1, 0) gives 1000 and (0, 2) gives 0.000001. The 4/5
        /// pair is checked before the zero test, because codes 4 and 5 leave both multipliers at 0.
        /// Any other unknown code returns 1.
        /// </summary>
        public static decimal convertUnit(int unit1, int unit2)
        {
            decimal unit1Mul = default(decimal);
            decimal unit2Mul = default(decimal);

            if (unit1 == 0)
            {
                unit1Mul = 1;
            }
            else if (unit1 == 1)
            {
                unit1Mul = 1000;
            }
            else if (unit1 == 2)
            {
                unit1Mul = 1000 * 1000;
            }
            else if (unit1 == 3)
            {
                // 1000 * 1000 * 1000 still fits in an int, so this constant expression does not
                // overflow.
                unit1Mul = 1000 * 1000 * 1000;
            }
            if (unit2 == 0)
            {
                unit2Mul = 1;
            }
            else if (unit2 == 1)
            {
                unit2Mul = 1000;
            }
            else if (unit2 == 2)
            {
                unit2Mul = 1000 * 1000;
            }
            else if (unit2 == 3)
            {
                unit2Mul = 1000 * 1000 * 1000;
            }
            if (unit1 == 4 && unit2 == 5)//attach to weighUnit
            {
                return 0.001m;
            }
            else if (unit1 == 5 && unit2 == 4)//weighUnit to attach
            {
                return 1000;
            }
            else if (unit1Mul == 0 || unit2Mul == 0)
            {
                return 1;
            }
            else
                return unit1Mul / unit2Mul; 
        }

        /// <summary>
        /// true if unit is weigh unit
        /// </summary>
        /// <param name="unit"></param>
        /// <returns></returns>
        public static bool isWeighUnit(int unit)
        {
            // Any code of 3 or less counts, including negative codes, which convertUnit treats as
            // unknown.
            return unit <= 3;
        }

        public static DateTime timestamp2DateTime(long timestamp)
        {
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime dt = start.AddMilliseconds(timestamp);
            // The timestamp is read as milliseconds after the Unix epoch in UTC, then shifted to
            // the machine's time zone.
            return dt.ToLocalTime();
            
        }

        public static string timestamp2DateTimeString(long timestamp)
        {
             // Formats the local date, so a time near midnight UTC may show a different day than
             // its UTC date.
             return timestamp2DateTime(timestamp).ToString("yyyy-MM-dd");
        }
    }
}
