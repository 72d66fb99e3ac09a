/*
 * Turns the gap between two tick counts into coarse English text, rounding down in each unit. A
 * future time reads as just now, a month counts as 30 days and a year as 365.
 */
using System;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
    internal static class TimeAgo
    {
        internal static string Format(long ticks, long nowTicks)
        {
            TimeSpan span = TimeSpan.FromTicks(Math.Max(0L, nowTicks - ticks));

            if (span.TotalMinutes < 1)
            {
                return "just now";
            }

            if (span.TotalHours < 1)
            {
                return Ago((int)span.TotalMinutes, "minute");
            }

            if (span.TotalDays < 1)
            {
                return Ago((int)span.TotalHours, "hour");
            }

            int days = (int)span.TotalDays;
            if (days < 30)
            {
                return Ago(days, "day");
            }

            if (days < 365)
            {
                // Example: 45 days gives 1 month ago, and 400 days gives 1 year ago.
                return Ago(days / 30, "month");
            }

            return Ago(days / 365, "year");
        }

        private static string Ago(int count, string unit)
        {
            return $"{count} {unit}{(count == 1 ? "" : "s")} ago";
        }
    }
}
