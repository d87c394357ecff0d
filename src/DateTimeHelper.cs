using System;

namespace Hmi_Bridge
{
    public static class DateTimeHelper
    {
        // Returns the current UTC date and time with millisecond precision in string format
        public static string UTCNow()
        {
            return (DateTime.UtcNow).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        // Returns the current UTC date/time in string format
        public static string Now()
        {
            return (DateTime.UtcNow).ToString();
        }

        // Returns Rome's date and time by adding 1 hour to UTC (ignores DST)
        public static string Rome()
        {
            // Fixed offset: during summer time the result is one hour behind local Rome time.
            DateTime T = DateTime.UtcNow;
            T = T.AddHours(+1);
            return T.ToString();
        }


        public static string FormatSecondsToHHMMSS(long totalSeconds)
        {

            // e.g. 3725 s gives 01h:02m:05s; 125 s gives 02m:05s without hours.
            int hours = (int)(totalSeconds / 3600);
            int minutes = (int)((totalSeconds % 3600) / 60);
            int seconds = (int)(totalSeconds % 60);

            if(hours == 0)
            {
                return $"{minutes:D2}m:{seconds:D2}s";

            }
            else
            {
                return $"{hours:D2}h:{minutes:D2}m:{seconds:D2}s";

            }
        
        }

    
    }



}
