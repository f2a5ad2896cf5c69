/*
 * Extension that returns the given date, or the next later date, that falls on a requested
 * weekday.
 */
using System;
using System.Linq;

namespace ExtensionMethods
{
    public static class MyExtensions
    {
        public static DateTime NextWeekDay(this DateTime date, DayOfWeek weekday)
        {
            // Offsets 0 to 6 hit each weekday exactly once, so First always finds a match; offset
            // 0 returns the date itself, time of day kept.
            return Enumerable.Range(0, 7)
                .Where(i => date.AddDays(i).DayOfWeek == weekday)
                .Select(i => date.AddDays(i))
                .First();
        }
    }
}
