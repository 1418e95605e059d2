namespace Internals.Synchronization.Tasks.Extensions {
    using System;

    internal static class TimeSpanExtensions {
        public static int GetMilliseconds(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / (10 * 1000));
        }
        public static int GetSeconds(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / (10 * 1000 * 1000));
        }
        public static int GetMinutes(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / (10 * 1000 * 1000 * (long)60));
        }
        public static int GetHours(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / (10 * 1000 * 1000 * (long)(60 * 60)));
        }
        public static int GetDays(this TimeSpan ts) {
            return Convert.ToInt32(ts.Ticks / (10 * 1000 * 1000 * (long)(60 * 60 * 24)));
        }
    }
}
