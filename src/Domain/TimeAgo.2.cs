/*
 * Turns the gap between two tick counts into rough English such as "3 hours ago"; a negative gap
 * is clamped to "just now".
 */
using System;

namespace LanleRel.ProtectSpawnerFarms.Domain;

internal static class TimeAgo
{
    internal static string Format(long ticks, long nowTicks)
    {
        var span = TimeSpan.FromTicks(Math.Max(0, nowTicks - ticks));
        if (span.TotalMinutes < 1)
            return "just now";
        if (span.TotalHours < 1)
            return Ago((int)span.TotalMinutes, "minute");
        if (span.TotalDays < 1)
            return Ago((int)span.TotalHours, "hour");
        var days = (int)span.TotalDays;
        if (days < 30)
            return Ago(days, "day");
        // Months are 30-day blocks and years are 365 days, so 45 days gives "1 month ago".
        if (days < 365)
            return Ago(days / 30, "month");
        return Ago(days / 365, "year");
    }

    private static string Ago(int count, string unit)
    {
        return $"{count} {unit}{(count == 1 ? "" : "s")} ago";
    }
}
