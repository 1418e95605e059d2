namespace Internals.Synchronization.Tasks.Extensions {
    using System;

    internal static class TimeSpanExtensions {
        public static int GetMilliseconds(this TimeSpan ts) {
            // Truncates toward zero: 1.9 ms gives 1 and Timeout.InfiniteTimeSpan gives -1. Convert
            // throws OverflowException past the int range.
            return Convert.ToInt32(ts.Ticks / TimeSpan.TicksPerMillisecond);
        }
        public static int GetSeconds(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / TimeSpan.TicksPerSecond);
        }
        public static int GetMinutes(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / TimeSpan.TicksPerMinute);
        }
        public static int GetHours(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / TimeSpan.TicksPerHour);
        }
        public static int GetDays(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / TimeSpan.TicksPerDay);
        }
    }
}
