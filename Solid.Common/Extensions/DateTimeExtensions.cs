namespace Solid.Common.Extensions {
    using System;

    public static class DateTimeExtensions {
        /// <summary>
        /// Seconds since the Unix epoch (UTC).
        /// </summary>
        public static double ToUnixTime(this DateTime value) {
            // An Unspecified Kind is treated as local time by ToUniversalTime. Fractional seconds
            // are kept.
            return (value.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        public static int ToIso8601WeekOfYear(this DateTime value) {
            return System.Globalization.ISOWeek.GetWeekOfYear(value);
        }

        public static DateTime ToDateTime(this double unixTime) {
            // The result has Kind Utc. Negative values give times before 1970.
            return DateTime.UnixEpoch.AddSeconds(unixTime);
        }

        public static DateTime ToDateTime(this long unixTime) {
            return DateTime.UnixEpoch.AddSeconds(unixTime);
        }
    }
}
