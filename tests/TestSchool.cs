/*
 * Builds a school database as an XML tree with one element per table row. Save writes it as
 * school.xml in a fresh server folder. All dates derive from Today and Monday, so expected values
 * in the tests move with the day they run. The constructor fills PeriodInstances while adding
 * event instances, and AddCover reads it. A cover start must therefore be a weekday period start
 * between two weeks before today and 100 days on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ExtensionMethods;

// A school for the SIMS stand-in (stubs/SIMS/School.cs), dated from today: a two-week timetable of days
// "Mon A" to "Fri B" with periods 1 to 3 (9:00, 10:00, 11:00, 50 minutes each), two rooms, two holidays,
// two timetable models with their lessons, two suspension rules, room cover and a room closure.
public class TestSchool
{
    public const string Database = "school", User = "admin";
    public static readonly string[] Days = { "Mon A", "Tue A", "Wed A", "Thu A", "Fri A", "Mon B", "Tue B", "Wed B", "Thu B", "Fri B" };
    public static readonly DateTime Today = TodayAwayFromMidnight();
    // The next Monday, in week A; the suspensions and cover are on the Tuesday after, the closure from Monday to Wednesday.
    public static readonly DateTime Monday = Today.AddDays(1).NextWeekDay(DayOfWeek.Monday);
    /// <summary>
    /// Each school gets its own folder, so schools built in one test never share a database file.
    /// </summary>
    public readonly string Server = Harness.NewFolder("school");
    public readonly XElement Data = new XElement("School");
    /// <summary>
    /// Maps each period's start time to its event instance ID.
    /// </summary>
    public readonly Dictionary<DateTime, int> PeriodInstances = new Dictionary<DateTime, int>();
    public string Password = "secret";

    public TestSchool(bool halfPeriodMode = false)
    {
        Add("User", "Name", User, "Password", "secret");
        Add("Setting", "HalfPeriodMode", halfPeriodMode);
        Add("Room", "roomID", 1, "roomName", "R1", "roomDescription", "Room 1");
        Add("Room", "roomID", 2, "roomName", "R2", "roomDescription", "Room 2");
        Add("Holiday", "holidayID", 1, "holidayType", "Christmas", "holidayStartDate", Today.AddDays(10), "holidayEndDate", Today.AddDays(20));
        Add("Holiday", "holidayID", 2, "holidayType", "Half Term", "holidayStartDate", Today.AddDays(-30), "holidayEndDate", Today.AddDays(-20));
        Add("EventType", "EventTypeID", 1, "Code", "TTDay");
        Add("EventType", "EventTypeID", 2, "Code", "TTPeriod");
        for (int day = 0; day < Days.Length; day++)
        {
            // Day events take IDs 1 to 10 in Days order. Period events use PeriodEvent IDs from
            // 101 to 193, so the two ranges never overlap.
            Add("Event", "EventId", day + 1, "EventTypeID", 1, "Description", Days[day], "DisplayOrder", day + 1);
            for (int period = 1; period <= 3; period++)
            {
                Add("Event", "EventId", PeriodEvent(Days[day], period), "EventTypeID", 2, "Description", Days[day] + ":" + period,
                    "DefaultStartTime", (8 + period) + ":00:00", "DefaultEndTime", (8 + period) + ":50:00");
            }
        }
        // Instance IDs start at 10001. Each weekday takes four in turn: its day instance, then
        // periods 1 to 3.
        int instance = 10000;
        // The range runs from two weeks back to 100 days on, so past and future dates both resolve
        // to a day of the cycle.
        for (DateTime date = Today.AddDays(-14); date <= Today.AddDays(100); date = date.AddDays(1))
        {
            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday) continue;
            Add("EventInstance", "EventInstanceId", ++instance, "EventId", Array.IndexOf(Days, DayName(date)) + 1, "Start", date);
            for (int period = 1; period <= 3; period++)
            {
                PeriodInstances[date.AddHours(8 + period)] = ++instance;
                Add("EventInstance", "EventInstanceId", instance, "EventId", PeriodEvent(DayName(date), period), "Start", date.AddHours(8 + period),
                    "End", date.AddHours(8 + period).AddMinutes(50), "Tag", 1);
            }
        }
        Add("TimetableModel", "timetableID", 1, "timetableDescription", "Current", "timetableStartDate", Today.AddDays(-30), "timetableEndDate", Today.AddDays(60));
        Add("TimetableModel", "timetableID", 2, "timetableDescription", "Next", "timetableStartDate", Today.AddDays(61));
        Add("Lesson", "timetableID", 1, "event_id", PeriodEvent("Mon A", 1), "room_id", 1, "class_id", 501, "class_descr", "7A/Ma", "staff_initials", "AB", "staff_name", "Mr A Brown");
        Add("Lesson", "timetableID", 1, "event_id", PeriodEvent("Tue B", 2), "room_id", 2, "class_id", 502, "class_descr", "8B/En", "staff_initials", "CD", "staff_name", "Ms C Dee");
        Add("Lesson", "timetableID", 2, "event_id", PeriodEvent("Wed A", 3), "room_id", 2, "class_id", 601, "class_descr", "9C/Sc", "staff_initials", "EF", "staff_name", "Mrs E Fox");
        DateTime tuesday = Monday.AddDays(1);
        Add("SuspensionRule", "RuleID", 1, "RuleType", "SUS", "ElementID", 50, "ElementDescription", "Trip", "FromDate", tuesday.AddHours(9), "ToDate", tuesday.AddHours(12));
        Add("SuspensionRule", "RuleID", 2, "RuleType", "SUS", "ElementID", 60, "ElementDescription", "Exam", "FromDate", tuesday.AddHours(9), "ToDate", tuesday.AddHours(12));
        Add("DestinationGroup", "SchemeID", 50, "GroupID", 51, "StartDate", Today.AddDays(-100), "EndDate", Today.AddDays(100));
        Add("SourceGroup", "SchemeID", 61, "GroupID", 60, "StartDate", Today.AddDays(-100), "EndDate", Today.AddDays(100));
        AddCover(70, tuesday.AddHours(10));
        // The closure starts with Monday's period 2 and ends with the end of Wednesday's period 2.
        Add("Closure", "absence_closure_id", 80, "resource_id", 1, "start_date", Monday.AddHours(10), "end_date", Monday.AddDays(2).AddHours(10).AddMinutes(50),
            "IsAbsent", false, "Description", "Flood", "notes", "Burst pipe");
    }

    // The program reads the clock itself: a run begun close to midnight waits for the new day, so its dates and the school's stay alike.
    static DateTime TodayAwayFromMidnight()
    {
        // For example, at 23:55 five minutes are left, so the thread sleeps five minutes and a
        // second, then returns the new date.
        TimeSpan left = DateTime.Today.AddDays(1) - DateTime.Now;
        if (left < TimeSpan.FromMinutes(10)) System.Threading.Thread.Sleep(left + TimeSpan.FromSeconds(1));
        return DateTime.Today;
    }

    public static string DayName(DateTime date)
    {
        // Days since Monday are taken modulo 14 and kept non-negative, then divided by 7 to pick
        // week A or B, and the weekday is added. For Monday plus 8: 8 / 7 = 1, then 5 + 2 - 1 = 6,
        // giving "Tue B". Three days before Monday gives 11, so that Friday is "Fri B". Only
        // weekday dates are passed in.
        return Days[(((date - Monday).Days % 14 + 14) % 14) / 7 * 5 + (int)date.DayOfWeek - 1];
    }

    public static int PeriodEvent(string day, int period)
    {
        // Ten IDs per day in Days order, plus the period: "Tue B" period 2 is 100 + 60 + 2 = 162.
        return 100 + 10 * Array.IndexOf(Days, day) + period;
    }

    // Room 1's class moved to room 2 for the period that starts at start.
    public void AddCover(int coverID, DateTime start)
    {
        // The dictionary lookup throws if start is not a recorded period start. The cover lasts
        // that period's 50 minutes.
        Add("Cover", "cover_id", coverID, "cover_code", "ROOM", "event_instance_id", PeriodInstances[start], "FirstHalfPeriod", 1, "sch_room_id", 1,
            "resource_id", 2, "start_date", start, "end_date", start.AddMinutes(50), "description", "7A/Ma");
    }

    public void Add(string table, params object[] columns)
    {
        XElement row = new XElement(table);
        // Columns come as name, value pairs. A DateTime is written as yyyy-MM-ddTHH:mm:ss and a
        // bool in lower case.
        for (int c = 0; c < columns.Length; c += 2)
        {
            object value = columns[c + 1];
            row.Add(new XElement((string)columns[c], value is DateTime ? ((DateTime)value).ToString("s") : value is bool ? value.ToString().ToLower() : value));
        }
        Data.Add(row);
    }

    public void Save()
    {
        Data.Save(Path.Combine(Server, Database + ".xml"));
    }
}
