// Stand-in for SIMS .net's business processes (SIMS.Processes): only the members SIMS Client uses,
// each computed from the logged-in school's data (School.cs) and the dates asked.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using SIMS.Entities;

namespace SIMS.Processes
{
    public static class Cache
    {
        public static DataSet CurrentDatabase { get; internal set; }

        internal static DataSet LoggedIn()
        {
            if (CurrentDatabase == null) throw new InvalidOperationException("Not logged in to SIMS");
            return CurrentDatabase;
        }
    }

    public static class StudentCache
    {
        public static void Populate() { Cache.LoggedIn(); }
    }

    public static class GroupCache
    {
        public static void Populate() { Cache.LoggedIn(); }
    }

    public class GlobalSettings
    {
        public ValueAttribute<bool> HalfPeriodModeAttribute { get; } = new ValueAttribute<bool>();
    }

    public class GlobalSetting
    {
        public GlobalSettings GlobalSettings { get; } = new GlobalSettings();

        public void LoadSettings()
        {
            bool halfPeriodMode;
            bool.TryParse(School.Rows(Cache.LoggedIn(), "Setting").Select(r => School.Text(r, "HalfPeriodMode")).FirstOrDefault(), out halfPeriodMode);
            GlobalSettings.HalfPeriodModeAttribute.Value = halfPeriodMode;
        }
    }

    public class TPCalendar
    {
        readonly DataSet school = Cache.LoggedIn();

        public string GetXmlEventInstances(DateTime fromDate, DateTime toDate)
        {
            return new XElement("CalendarEventInstances",
                from i in School.Instances(school)
                where i.Start.Date >= fromDate.Date && i.Start.Date <= toDate.Date
                select new XElement("CalendarEventInstance", new XElement("EventId", i.EventId), new XElement("StartDate", i.Start), new XElement("EndDate", i.End))).ToString();
        }

        public string GetXmlEventTypes()
        {
            return TableXml("CalendarEventTypes", "CalendarEventType", "EventType");
        }

        public string GetXmlEvents()
        {
            return TableXml("CalendarEvents", "CalendarEvent", "Event");
        }

        public string GetXmlDays()
        {
            return new XElement("CalendarDays",
                from i in School.Instances(school)
                group i by i.Start.Date into day
                orderby day.Key
                let ttDay = day.FirstOrDefault(i => i.TypeCode == "TTDay")
                select new XElement("CalendarDay", new XElement("CalendarDate", day.Key), new XElement("TimetableDayName", ttDay == null ? null : ttDay.Description))).ToString();
        }

        string TableXml(string name, string rowName, string table)
        {
            return new XElement(name,
                from r in School.Rows(school, table)
                select new XElement(rowName,
                    from DataColumn c in r.Table.Columns
                    where r[c] != DBNull.Value
                    select new XElement(c.ColumnName, r[c]))).ToString();
        }
    }

    public class CalendarBuilder
    {
        readonly DataSet school = Cache.LoggedIn();

        public CalendarDayCollection Days { get; } = new CalendarDayCollection();

        // Loads the days from a month before to a month after the date.
        public void Load(DateTime date)
        {
            Days.Clear();
            List<School.Instance> instances = School.Instances(school).ToList();
            for (DateTime d = date.Date.AddMonths(-1); d <= date.Date.AddMonths(1); d = d.AddDays(1))
            {
                CalendarDay day = new CalendarDay { Date = d };
                day.Events.AddRange(from i in instances
                                    where i.Start.Date == d
                                    orderby i.Start
                                    select new EventInstance { TypeCode = i.TypeCode, Description = i.Description, EventId = i.EventId });
                Days.Add(day);
            }
        }
    }

    public class ManageSuspensionRules
    {
        readonly DataSet school = Cache.LoggedIn();

        public DateTime FromDateTime { get; set; }
        public DateTime ToDateTime { get; set; }
        public ValueAttribute<List<CovSuspensionRule>> SuspensionRules { get; } = new ValueAttribute<List<CovSuspensionRule>> { Value = new List<CovSuspensionRule>() };
        public ValueAttribute<List<CovCurrElementRelation>> DestinationGroups { get; } = new ValueAttribute<List<CovCurrElementRelation>> { Value = new List<CovCurrElementRelation>() };
        public ValueAttribute<List<CovCurrElementRelation>> SourceGroups { get; } = new ValueAttribute<List<CovCurrElementRelation>> { Value = new List<CovCurrElementRelation>() };

        // Loads the rules in force between FromDateTime and ToDateTime, and the group relations.
        public void Load()
        {
            SuspensionRules.Value = (from r in School.Rows(school, "SuspensionRule")
                                     select new CovSuspensionRule
                                     {
                                         RuleID = int.Parse(School.Text(r, "RuleID")),
                                         RuleType = new CovSuspensionRuleType { Code = School.Text(r, "RuleType") },
                                         ElementID = int.Parse(School.Text(r, "ElementID")),
                                         ElementDescription = School.Text(r, "ElementDescription"),
                                         FromDate = School.Date(r, "FromDate").Value,
                                         ToDate = School.Date(r, "ToDate").Value
                                     }).Where(r => r.ToDate >= FromDateTime && r.FromDate <= ToDateTime).ToList();
            DestinationGroups.Value = Relations("DestinationGroup");
            SourceGroups.Value = Relations("SourceGroup");
        }

        List<CovCurrElementRelation> Relations(string table)
        {
            return (from r in School.Rows(school, table)
                    select new CovCurrElementRelation
                    {
                        SchemeID = int.Parse(School.Text(r, "SchemeID")),
                        GroupID = int.Parse(School.Text(r, "GroupID")),
                        StartDate = School.Date(r, "StartDate").Value,
                        EndDate = School.Date(r, "EndDate").Value
                    }).ToList();
        }
    }

    public class DetectTimetableChange
    {
        readonly DataSet school = Cache.LoggedIn();

        public DetectTimetableChange(bool loadDefaults) { }

        // Tables Table to Table14: Table1 holds the days' period instances, Table12 the room closures
        // and Table14 the room cover.
        public DataSet LoadTimetableChanges(DateTime from, DateTime to, bool includeCover)
        {
            DataSet changes = new DataSet();
            for (int t = 0; t <= 14; t++)
            {
                changes.Tables.Add(t == 0 ? "Table" : "Table" + t);
            }
            List<School.Instance> periods = School.Instances(school)
                .Where(i => (i.TypeCode == "TTPeriod" || i.TypeCode == "TTNTPer") && i.Start.Date >= from.Date && i.Start.Date <= to.Date).ToList();
            bool segments = periods.Any(i => School.Value(i.Row, "segment_id") != DBNull.Value);
            DataTable periodTable = Columns(changes.Tables[1], "event_instance_id", typeof(int), "event_id", typeof(int), "description", typeof(string),
                "event_start", typeof(DateTime), "event_end", typeof(DateTime), "Tag", typeof(int));
            if (segments) periodTable.Columns.Add("segment_id", typeof(int));
            foreach (School.Instance i in periods)
            {
                DataRow row = periodTable.Rows.Add(School.Value(i.Row, "EventInstanceId"), i.EventId, i.Description, i.Start, i.End, School.Value(i.Row, "Tag"));
                if (segments) row["segment_id"] = School.Value(i.Row, "segment_id");
            }
            Copy("Closure", Columns(changes.Tables[12], "absence_closure_id", typeof(int), "resource_id", typeof(int), "start_date", typeof(DateTime),
                "end_date", typeof(DateTime), "IsAbsent", typeof(bool), "Description", typeof(string), "notes", typeof(string)), from, to);
            Copy("Cover", Columns(changes.Tables[14], "cover_id", typeof(int), "cover_code", typeof(string), "event_instance_id", typeof(int),
                "FirstHalfPeriod", typeof(int), "sch_room_id", typeof(int), "resource_id", typeof(int), "start_date", typeof(DateTime),
                "end_date", typeof(DateTime), "description", typeof(string)), from, to);
            return changes;
        }

        static DataTable Columns(DataTable table, params object[] columns)
        {
            for (int c = 0; c < columns.Length; c += 2)
            {
                table.Columns.Add((string)columns[c], (Type)columns[c + 1]);
            }
            return table;
        }

        // The rows of the school's table that overlap the days from and to.
        void Copy(string source, DataTable table, DateTime from, DateTime to)
        {
            foreach (DataRow r in School.Rows(school, source)
                .Where(r => School.Date(r, "start_date").Value.Date <= to.Date && School.Date(r, "end_date").Value.Date >= from.Date))
            {
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => School.Value(r, c.ColumnName)).ToArray());
            }
        }
    }

    public class ReportTypeDetails
    {
        public CellTemplatesDetails CellTemplatesDetails { get; } = new CellTemplatesDetails();
    }

    public class CellTemplatesDetails
    {
        public Dictionary<string, object> PeriodDetails { get; } = new Dictionary<string, object>();
    }

    public class AllRoomsTTDetails
    {
        readonly DataSet school = Cache.LoggedIn();

        public ReportTypeDetails ReportTypeDetails { get; } = new ReportTypeDetails();

        // The lessons of the timetable models in effect at the date, by period.
        public void LoadTimetable(DateTime effectiveDate)
        {
            DataTable lessons = new DataTable();
            foreach (string column in new[] { "event_id", "period_descr", "start_time", "end_time", "room_id", "class_id", "class_descr", "staff_initials", "staff_name" })
            {
                lessons.Columns.Add(column);
            }
            var rows = from m in School.Rows(school, "TimetableModel")
                       where School.Date(m, "timetableStartDate") <= effectiveDate && !(School.Date(m, "timetableEndDate") < effectiveDate.Date)
                       join l in School.Rows(school, "Lesson") on School.Text(m, "timetableID") equals School.Text(l, "timetableID")
                       join e in School.Rows(school, "Event") on School.Text(l, "event_id") equals School.Text(e, "EventId")
                       select lessons.Rows.Add(School.Value(l, "event_id"), School.Value(e, "Description"), School.Value(e, "DefaultStartTime"),
                           School.Value(e, "DefaultEndTime"), School.Value(l, "room_id"), School.Value(l, "class_id"),
                           School.Value(l, "class_descr"), School.Value(l, "staff_initials"), School.Value(l, "staff_name"));
            ReportTypeDetails.CellTemplatesDetails.PeriodDetails.Clear();
            foreach (var period in rows.ToList().GroupBy(r => (string)r["period_descr"]))
            {
                ReportTypeDetails.CellTemplatesDetails.PeriodDetails.Add(period.Key, period.ToArray());
            }
        }
    }
}
