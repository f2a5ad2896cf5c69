// Stand-in for SIMS .net: one school's database is the XML file <ServerName>/<DatabaseName>.xml,
// read with DataSet.ReadXml. Each child of the root element is a row of the table it is named after:
//   User (Name, Password), Setting (HalfPeriodMode), Room, Holiday and TimetableModel (the fields that
//   "Room Booking System.rptdef" names), EventType (EventTypeID, Code), Event (EventId, EventTypeID,
//   Description, DisplayOrder, DefaultStartTime, DefaultEndTime), EventInstance (EventInstanceId, EventId,
//   Start, End, Tag, segment_id), Lesson (timetableID, event_id, room_id, class_id, class_descr,
//   staff_initials, staff_name), SuspensionRule (RuleID, RuleType, ElementID, ElementDescription, FromDate,
//   ToDate), DestinationGroup and SourceGroup (SchemeID, GroupID, StartDate, EndDate), Cover (the columns
//   of the room cover table) and Closure (the columns of the room closures table).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace SIMS
{
    internal static class School
    {
        public static DataSet Open(string server, string database)
        {
            DataSet school = new DataSet();
            school.ReadXml(Path.Combine(server, database + ".xml"));
            return school;
        }

        public static bool CanLogin(DataSet school, string user, string password)
        {
            return Rows(school, "User").Any(r => Text(r, "Name") == user && Text(r, "Password") == password);
        }

        public static IEnumerable<DataRow> Rows(DataSet school, string table)
        {
            return school.Tables.Contains(table) ? school.Tables[table].AsEnumerable() : Enumerable.Empty<DataRow>();
        }

        public static object Value(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column] : DBNull.Value;
        }

        public static string Text(DataRow row, string column)
        {
            return Convert.ToString(Value(row, column));
        }

        public static DateTime? Date(DataRow row, string column)
        {
            return Value(row, column) == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(Value(row, column));
        }

        // The calendar: each event instance with its event and event type.
        public static IEnumerable<Instance> Instances(DataSet school)
        {
            return from i in Rows(school, "EventInstance")
                   join e in Rows(school, "Event") on Text(i, "EventId") equals Text(e, "EventId")
                   join t in Rows(school, "EventType") on Text(e, "EventTypeID") equals Text(t, "EventTypeID")
                   select new Instance
                   {
                       Row = i,
                       EventId = int.Parse(Text(e, "EventId")),
                       Description = Text(e, "Description"),
                       TypeCode = Text(t, "Code"),
                       Start = Date(i, "Start").Value,
                       End = Date(i, "End") ?? Date(i, "Start").Value
                   };
        }

        internal class Instance
        {
            public DataRow Row;
            public int EventId;
            public string Description;
            public string TypeCode;
            public DateTime Start;
            public DateTime End;
        }
    }
}
