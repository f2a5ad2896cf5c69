/*
 * Builds room-cover and room-closure records for a run of days starting today and sends them in
 * one batch to the timetable API client. For each day it asks DetectTimetableChange for that day's
 * change data. It then pulls three tables from the result: one of periods, one of cover entries
 * and one of absences. Cover rows become Cover objects, either by clock time with an RBS day
 * number or by SIMS period. Non-absence rows become RoomClosure objects, either by time or by
 * period range. The lists and a shared dedupe set live across the whole day loop, and the send to
 * the API happens once after the loop, with one reconnect-and-retry before the process exits with
 * code 1.
 */
namespace PelreRa
{
    using PelreRa.RBSTimetableAPI;
    using SIMS.Entities;
    using SIMS.Processes;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    
    using System.Web;
    using System.Windows.Forms;

    internal partial class Program
    {
        // -cover code that uses the DTC class

        private static void doCover(Dictionary<string, int> dayMap, Dictionary<int, string> periodIDtoDayMap, List<PelreRa.RBSTimetableAPI.Term> terms)
        {
            // Only the date part is kept, so every day processed starts at midnight and the loop
            // can step in whole days.
            DateTime beginDay = DateTime.Today.Date;
            // The end day is exclusive: with coverDaysAhead = 3 the loop handles today, tomorrow
            // and the day after. With 0 or less, no day is processed and two empty lists are still
            // sent.
            DateTime endDay = beginDay.AddDays(coverDaysAhead);
            // Covers and closures from every processed day collect here and are sent together
            // after the loop, not per day.
            List<PelreRa.RBSTimetableAPI.Cover> covers = new List<PelreRa.RBSTimetableAPI.Cover>();
            List<PelreRa.RBSTimetableAPI.RoomClosure> closures = new List<PelreRa.RBSTimetableAPI.RoomClosure>();
            // Holds keys of the form "date|closureID" (time mode) or "date|closureID|segmentID"
            // (period mode). HashSet.Add returns false for a key already seen. A closure spanning
            // several days is returned again for each day loaded, and this set keeps each calendar
            // date of it to one entry.
            HashSet<string> existingClosures = new HashSet<string>();

            // One instance is reused for every day in the loop.
            DetectTimetableChange detectTimetableChange = new DetectTimetableChange(true);

            // The method is looked up by name before it is called. When it is absent, no day is
            // processed and nothing is sent to the API; only the "not supported" message in the
            // else branch runs.
            if (HasMethod(detectTimetableChange, "LoadTimetableChanges"))
            {
                // Each pass loads and converts one calendar day, then advances beginDay at the
                // bottom of the loop.
                while (beginDay < endDay)
                {
                    // Reset every day; any one of the three required tables missing sets it and
                    // ends the process.
                    bool hasClash = false;
                    Console.WriteLine("Processing cover for {0}", beginDay.Date.ToShortDateString());

                    DataSet set = null;
                    DataTable changeReqData = null;
                    DataTable limits = null;
                    DataTable absences = null;

                    try
                    {
                        // Asks for a single day, with start and end both set to beginDay, so every
                        // table in the returned DataSet describes only this day.
                        set = detectTimetableChange.LoadTimetableChanges(beginDay, beginDay, true);
                    }
                    catch (Exception ex)
                    {
                        // A failed load is fatal. The process logs, waits 10 seconds so the
                        // console message can be read, and exits with code 1 without sending
                        // anything gathered on earlier days.
                        logEntry("Error calling DTC.LoadTimetableChanges: " + ex.Message);
                        Console.WriteLine("Cover/closure data will not be synced and this sync will be marked as failed.");
                        logEntry("Cover/closure data will not be synced and this sync will be marked as failed.");
                        Console.WriteLine("Closing in 10 seconds...");
                        Thread.Sleep(10000);
                        Environment.Exit(1);
                    }

                    // When the call returns null the table checks are skipped and the three tables
                    // stay null. The cover and closure queries below then throw inside their own
                    // try blocks, which log the error, and the loop moves on.
                    if (set != null)
                    {
                        // The period table: it supplies event_instance_id, Tag, description,
                        // event_start, event_end and, when present, segment_id.
                        if (set.Tables.Contains("Table1"))
                        {
                            changeReqData = set.Tables["Table1"];
                        }
                        else
                        {
                            logEntry("Table1 not found");
                            hasClash = true;
                        }
                        if (set.Tables.Contains("Table14"))
                        {
                            limits = set.Tables["Table14"];
                        }
                        else
                        {
                            logEntry("Table14 not found");
                            hasClash = true;
                        }
                        if (set.Tables.Contains("Table12"))
                        {
                            absences = set.Tables["Table12"];
                        }
                        else
                        {
                            logEntry("Table12 not found");
                            hasClash = true;
                        }
                        // Any missing table is treated as a clash that must be resolved in SIMS
                        // first. Exiting here means nothing from any day reaches the API, rather
                        // than a partial sync.
                        if (hasClash)
                        {
                            Console.WriteLine("There is a cover clash on {0}. Open SIMS and go to Tools > Cover > Detect Timetable Changes to resolve.", beginDay.Date);
                            Console.WriteLine("Cover/closure data will not be synced and this sync will be marked as failed.");

                            logEntry("There is a cover clash on {0}. Open SIMS and go to Tools > Cover > Detect Timetable Changes to resolve.", beginDay.Date);
                            logEntry("Cover/closure data will not be synced and this sync will be marked as failed.");
                            Console.WriteLine("Closing in 10 seconds...");
                            Thread.Sleep(10000);
                            Environment.Exit(1);
                        }
                    }

                    // Debug dump of the three tables used, one "column: value" line per cell with
                    // a blank line between rows; other tables in the set are ignored.
                    if (debugCover && set != null)
                    {
                        foreach (DataTable table in set.Tables)
                        {
                            if (table.TableName == "Table1" || table.TableName == "Table12" || table.TableName == "Table14")
                            {
                                // The whole table is built into one string and logged as a single
                                // entry.
                                string temp = "\n\n\n\n----- Table: " + table.TableName + " ----- " + beginDay + "\n\n";
                                DataRowCollection rows = table.Rows;
                                DataColumnCollection columns = table.Columns;
                                foreach (DataRow row in rows)
                                {
                                    foreach (DataColumn col in columns)
                                    {
                                        temp += (col.ColumnName + ": " + row[col] + "\n");
                                    }
                                    temp += "\n";
                                }
                                logEntry(temp);
                            }
                        }
                    }

                    // Everything in this try shares one catch. An exception on any row stops the
                    // remaining covers for this day, but closures for the day are still processed.
                    try
                    {
                        // Pairs each cover row with its period row on event_instance_id, keeping
                        // only pairs where FirstHalfPeriod equals Tag. Rows must also have
                        // cover_code "ROOM" and non-null cover_id, sch_room_id and resource_id, so
                        // every later Field<int> read of those three columns has a value.
                        var rowsq = from pr in limits.AsEnumerable()
                                    join cr in changeReqData.AsEnumerable() on pr.Field<int>("event_instance_id") equals cr.Field<int>("event_instance_id")
                                    where ((pr.Field<int>("FirstHalfPeriod") == cr.Field<int>("Tag") && pr.Field<string>("cover_code") == "ROOM")
                                        && pr.Field<int?>("cover_id").HasValue && pr.Field<int?>("sch_room_id").HasValue && pr.Field<int?>("resource_id").HasValue)
                                    select new { T14 = pr, T1 = cr };

                        // The query is deferred, so the join actually runs here and any column or
                        // cast error surfaces inside this loop.
                        foreach (var rowPair in rowsq)
                        {
                            if (debugCover)
                            {
                                logEntry("Processing cover entry:\noldRoomExternalID: " + rowPair.T14.Field<int>("sch_room_id") +
                                ", newRoomExternalID: " + rowPair.T14.Field<int>("resource_id") + ", start_date: " + rowPair.T14.Field<DateTime>("start_date") +
                                ", end_date: " + rowPair.T14.Field<DateTime>("end_date") + "\nperiodDescription: " + rowPair.T1.Field<string>("description") +
                                ", classcode: " + rowPair.T14.Field<string>("description") + ", coverID: " + rowPair.T14.Field<int>("cover_id"));
                            }
                            // Two output shapes: with multiple timetables a cover is sent by clock
                            // time and RBS day number; otherwise it is sent as one entry per SIMS
                            // period ID.
                            if (multipleTimetables)
                            {
                                string dayAndWeekName = "";
                                int coverPeriodID = 0;
                                try
                                {
                                    // A failed read leaves coverPeriodID at 0, which skips the map
                                    // lookup and falls through to parsing the description.
                                    coverPeriodID = rowPair.T14.Field<int>("event_instance_id");
                                }
                                catch { }

                                // The lookup is in the caller-supplied periodIDtoDayMap; a missing
                                // key throws, is swallowed, and leaves dayAndWeekName empty for
                                // the fallback below.
                                if (coverPeriodID > 0)
                                {
                                    try
                                    {
                                        dayAndWeekName = periodIDtoDayMap[coverPeriodID];
                                    }
                                    catch (Exception)
                                    {
                                        if (debugCover)
                                        {
                                            logEntry("Cover by time: Couldn't find dayAndWeekName by looking up ID " + coverPeriodID);
                                        }
                                    }
                                }

                                // Fallback when the period ID is unknown: derive the day name from
                                // the period row's text description instead.
                                if (dayAndWeekName == "")
                                {
                                    dayAndWeekName = getSIMSDayName(rowPair.T1.Field<string>("description")); //converts from e.g. "17/05/2012 Lesson 3"
                                }
                                if (debugCover)
                                {
                                    logEntry("Cover by time: dayAndWeekName: " + dayAndWeekName);
                                }
                                int rbsDayNum = -1;
                                try
                                {
                                    // Translates the SIMS day/week name into the RBS day number; a
                                    // name absent from dayMap leaves rbsDayNum at -1.
                                    rbsDayNum = dayMap[dayAndWeekName];
                                }
                                catch (KeyNotFoundException)
                                { 
                                    if (debugCover)
                                    {
                                        logEntry("Cover by time: Couldn't find RBS Day Number for " + dayAndWeekName);
                                    }
                                }
                                // A cover whose day cannot be mapped is dropped, logged only in
                                // debug mode, and never sent.
                                if (rbsDayNum != -1)
                                {
                                    // date, startTime and endTime are split from the cover's
                                    // start_date and end_date. For example, start 2012-05-17 10:00
                                    // and end 11:00 become date 17 May, startTime 10:00 and
                                    // endTime 11:00. externalID carries cover_id.
                                    covers.Add(new PelreRa.RBSTimetableAPI.Cover
                                    {
                                        oldRoomExternalID = rowPair.T14.Field<int>("sch_room_id"),
                                        newRoomExternalID = rowPair.T14.Field<int>("resource_id"),
                                        date = rowPair.T14.Field<DateTime>("start_date").Date,
                                        startTime = rowPair.T14.Field<DateTime>("start_date").TimeOfDay,
                                        endTime = rowPair.T14.Field<DateTime>("end_date").TimeOfDay,
                                        rbsDayNum = rbsDayNum,
                                        classcode = rowPair.T14.Field<string>("description"),
                                        externalID = rowPair.T14.Field<int>("cover_id")
                                    });
                                    if (debugCover)
                                    {
                                        logEntry("Added cover (by time):\noldRoomExternalID: " + rowPair.T14.Field<int>("sch_room_id") +
                                        ", newRoomExternalID: " + rowPair.T14.Field<int>("resource_id") + ", start_date: " + rowPair.T14.Field<DateTime>("start_date") +
                                        ", end_date: " + rowPair.T14.Field<DateTime>("end_date") + "\nrbsDayNum: " + rbsDayNum + ", classcode: " + rowPair.T14.Field<string>("description") +
                                        ", coverID: " + rowPair.T14.Field<int>("cover_id"));
                                    }
                                }
                            }
                            else
                            {
                                // The period text can map to several SIMS period IDs; each one
                                // yields its own Cover with the same rooms, date and cover_id.
                                foreach (var period in getSIMSPeriodID(rowPair.T1.Field<string>("description"), true))
                                {
                                    // No times or day number are set in this shape; the timeslot
                                    // ID alone identifies when the cover applies.
                                    covers.Add(new PelreRa.RBSTimetableAPI.Cover
                                    {
                                        oldRoomExternalID = rowPair.T14.Field<int>("sch_room_id"),
                                        newRoomExternalID = rowPair.T14.Field<int>("resource_id"),
                                        date = rowPair.T14.Field<DateTime>("start_date").Date,
                                        timeslotExternalID = period,
                                        classcode = rowPair.T14.Field<string>("description"),
                                        externalID = rowPair.T14.Field<int>("cover_id")
                                    });
                                    if (debugCover)
                                    {
                                        logEntry("Added cover (by period):\noldRoomExternalID: " + rowPair.T14.Field<int>("sch_room_id") +
                                        ", newRoomExternalID: " + rowPair.T14.Field<int>("resource_id") + ", start_date: " + rowPair.T14.Field<DateTime>("start_date") +
                                        ", end_date: " + rowPair.T14.Field<DateTime>("end_date") + "\nperiodDescription: " + rowPair.T1.Field<string>("description") +
                                        ", period: " + period + ", classcode: " + rowPair.T14.Field<string>("description") + ", coverID: " + rowPair.T14.Field<int>("cover_id"));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged; covers already added before the failure stay
                        // in the list and are still sent.
                        logEntry("Error adding covers: " + ex.Message);
                    }

                    try
                    {
                        // Keeps rows whose IsAbsent value prints as "false" (any case) or "0", so
                        // boolean and numeric columns both work. Only those rows, room closures
                        // rather than absences, are turned into closures. A DBNull IsAbsent prints
                        // as empty and is skipped.
                        foreach (var row in from pr in absences.AsEnumerable()
                                            where (pr.Field<object>("IsAbsent").ToString().ToLower() == "false" || pr.Field<object>("IsAbsent").ToString() == "0")
                                            select new { row = pr })
                        {
                            if (debugCover)
                            {
                                logEntry("Processing closure with ID '{2}' from '{0}' to '{1}'. Description: '{3}'", row.row.Field<DateTime>("start_date"), row.row.Field<DateTime>("end_date"), row.row.Field<int>("absence_closure_id"),
                                                                                        row.row.Field<string>("Description"));
                            }
                            // Closures follow the same split as covers: clock times with an RBS
                            // day number for multiple timetables, or a start and end SIMS timeslot
                            // otherwise.
                            if (multipleTimetables)
                            {
                                // Compares dates only, so a closure from 09:00 to 15:00 on one day
                                // takes this branch and keeps its own times.
                                if (row.row.Field<DateTime>("start_date").Date == row.row.Field<DateTime>("end_date").Date)
                                {
                                    // The key has no segment part in this mode, so a closure ID
                                    // appears at most once per date across all processed days.
                                    if (existingClosures.Add(row.row.Field<DateTime>("start_date").Date.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id")))
                                    {
                                        // rbsDayNum is the startDay of a term that begins exactly
                                        // on this date, or the default value when no term starts
                                        // that day. Description and notes are joined with " - "
                                        // only when notes has text.
                                        closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                        {
                                            date = row.row.Field<DateTime>("start_date").Date,
                                            roomExternalID = row.row.Field<int>("resource_id"),
                                            startTime = row.row.Field<DateTime>("start_date").TimeOfDay,
                                            endTime = row.row.Field<DateTime>("end_date").TimeOfDay,
                                            rbsDayNum = terms.Where((t) => t.start == row.row.Field<DateTime>("start_date").Date).Select(t => t.startDay).FirstOrDefault(),
                                            description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                            externalID = row.row.Field<int>("absence_closure_id")
                                        });

                                        if (debugCover)
                                        {
                                            logEntry("Added Closure for Same Start/End Date:\ndate: " + row.row.Field<DateTime>("start_date").Date +
                                            ", start date: " + row.row.Field<DateTime>("start_date").Date + ", end date: " + row.row.Field<DateTime>("end_date").Date +
                                            ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                            ", externalID: " + row.row.Field<int>("absence_closure_id") + ", rbsDayNum: " + closures.Last().rbsDayNum);
                                        }
                                    }
                                }
                                else
                                {
                                    // Multi-day closure: the start date runs from its own start
                                    // time to 23:59:59, the end date from 00:00 to its end time,
                                    // and every day between is closed in full.
                                    if (existingClosures.Add(row.row.Field<DateTime>("start_date").Date.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id")))
                                    {
                                        closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                        {
                                            date = row.row.Field<DateTime>("start_date").Date,
                                            roomExternalID = row.row.Field<int>("resource_id"),
                                            startTime = row.row.Field<DateTime>("start_date").TimeOfDay,
                                            endTime = new TimeSpan(23, 59, 59),
                                            rbsDayNum = terms.Where((t) => t.start == row.row.Field<DateTime>("start_date").Date).Select(t => t.startDay).FirstOrDefault(),
                                            description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                            externalID = row.row.Field<int>("absence_closure_id")
                                        });

                                        if (debugCover)
                                        {
                                            logEntry("Added Closure for Start Date:\ndate: " + row.row.Field<DateTime>("start_date").Date +
                                            ", start date: " + row.row.Field<DateTime>("start_date").Date + ", end date: " + row.row.Field<DateTime>("end_date").Date +
                                            ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                            ", externalID: " + row.row.Field<int>("absence_closure_id"));
                                        }
                                    }

                                    // Written even while the loop is on an earlier day. Reloading
                                    // the same closure on later days then finds the key already
                                    // present and adds nothing.
                                    if (existingClosures.Add(row.row.Field<DateTime>("end_date").Date.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id")))
                                    {
                                        closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                        {
                                            date = row.row.Field<DateTime>("end_date").Date,
                                            roomExternalID = row.row.Field<int>("resource_id"),
                                            startTime = new TimeSpan(0, 0, 0),
                                            endTime = row.row.Field<DateTime>("end_date").TimeOfDay,
                                            rbsDayNum = terms.Where((t) => t.start == row.row.Field<DateTime>("end_date").Date).Select(t => t.startDay).FirstOrDefault(),
                                            description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                            externalID = row.row.Field<int>("absence_closure_id")
                                        });
                                        if (debugCover)
                                        {
                                            logEntry("Added Closure for End Date:\ndate: " + row.row.Field<DateTime>("end_date").Date +
                                            ", start date: " + row.row.Field<DateTime>("start_date").Date + ", end date: " + row.row.Field<DateTime>("end_date").Date +
                                            ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                            ", externalID: " + row.row.Field<int>("absence_closure_id"));
                                        }
                                    }

                                    // Exclusive of both ends. From Mon 14:00 to Thu 10:00 this
                                    // adds Tue and Wed as whole days, with Mon and Thu covered by
                                    // the two entries above.
                                    for (DateTime closureDate = row.row.Field<DateTime>("start_date").Date.AddDays(1); closureDate < row.row.Field<DateTime>("end_date").Date; closureDate = closureDate.AddDays(1))
                                    {
                                        // Each in-between date gets its rbsDayNum from the term
                                        // lookup on that date, separately from the start and end
                                        // days.
                                        if (existingClosures.Add(closureDate.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id")))
                                        {
                                            closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                            {
                                                date = closureDate.Date,
                                                roomExternalID = row.row.Field<int>("resource_id"),
                                                startTime = new TimeSpan(0, 0, 0),
                                                endTime = new TimeSpan(23, 59, 59),
                                                rbsDayNum = terms.Where((t) => t.start == closureDate.Date).Select(t => t.startDay).FirstOrDefault(),
                                                description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                                externalID = row.row.Field<int>("absence_closure_id")
                                            });

                                            if (debugCover)
                                            {
                                                logEntry("Added Closure for In Between Date:\ndate: " + closureDate.Date +
                                                ", start date: " + row.row.Field<DateTime>("start_date").Date + ", end date: " + row.row.Field<DateTime>("end_date").Date +
                                                ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                                ", externalID: " + row.row.Field<int>("absence_closure_id"));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Period mode needs the day's period rows per timetable segment.
                                // Without a segment_id column all rows form one segment, keyed 0.
                                bool singleSegment = false;
                                List<int> segmentIDs = new List<int>();
                                // One closure set is built per distinct segment, so the same
                                // closure can yield an entry for each segment on the same date.
                                if (changeReqData.Columns.Contains("segment_id"))
                                {
                                    segmentIDs = (from p in changeReqData.AsEnumerable()
                                                  select p.Field<int>("segment_id")).Distinct().ToList();
                                } else {
                                    // singleSegment stops the filter below from reading a
                                    // segment_id column that does not exist.
                                    segmentIDs.Add(0);
                                    singleSegment = true;
                                }

                                // closureStart and closureEnd are reread per segment because the
                                // boundary shifts below change them.
                                foreach (int segmentID in segmentIDs)
                                {
                                    // Full DateTime values; only their TimeOfDay is compared with
                                    // period times, while their Date decides single- or multi-day
                                    // handling.
                                    DateTime closureStart = row.row.Field<DateTime>("start_date");
                                    DateTime closureEnd = row.row.Field<DateTime>("end_date");

                                    // Period rows for this segment only; every period lookup that
                                    // follows uses this set.
                                    var periodRows = changeReqData.AsEnumerable();
                                    if (!singleSegment)
                                    {
                                        periodRows = from p in changeReqData.AsEnumerable()
                                                     where p.Field<int>("segment_id") == segmentID
                                                     select p;
                                    }
                                    // First choice for the start period is one whose start time
                                    // equals the closure's start time exactly.
                                    DataRow fromPeriod = (from cr in periodRows.AsEnumerable()
                                                         orderby cr.Field<DateTime>("event_start")
                                                         where closureStart.TimeOfDay == cr.Field<DateTime>("event_start").TimeOfDay
                                                         select cr).FirstOrDefault();

                                    // Otherwise it takes the earliest period still running at the
                                    // closure start. With periods 09:00–10:00 and 10:00–11:00, a
                                    // closure at 09:30 picks the first.
                                    if (fromPeriod == null)
                                    {
                                        fromPeriod = (from cr in periodRows.AsEnumerable()
                                                          orderby cr.Field<DateTime>("event_start")
                                                          where closureStart.TimeOfDay < cr.Field<DateTime>("event_end").TimeOfDay
                                                          select cr).FirstOrDefault();
                                    }
                                    // The end period is the latest-ending period that starts
                                    // before the closure ends. With periods ending 10:00, 11:00
                                    // and 12:00 and a closure ending 11:30, the 11:00–12:00 period
                                    // is chosen, so a partly covered period counts as closed.
                                    DataRow toPeriod = (from cr in periodRows.AsEnumerable()
                                                       orderby cr.Field<DateTime>("event_end") descending
                                                       where closureEnd.TimeOfDay > cr.Field<DateTime>("event_start").TimeOfDay
                                                       select cr).FirstOrDefault();

                                    List<string> fromPeriods = null;
                                    List<string> toPeriods = null;
                                    // Period IDs of the segment's earliest period, used as the
                                    // start of any whole day. First() throws on a segment with no
                                    // rows, and the outer catch then ends closure handling for
                                    // this day.
                                    List<string> firstPeriods = getSIMSPeriodID((from p in periodRows.AsEnumerable()
                                                                                 orderby p.Field<DateTime>("event_start")
                                                                                 select p.Field<string>("description")).First(), true);

                                    // Period IDs of the segment's latest period, used as the end
                                    // of any whole day.
                                    List<string> lastPeriods = getSIMSPeriodID((from p in periodRows.AsEnumerable()
                                                                                orderby p.Field<DateTime>("event_start") descending
                                                                                select p.Field<string>("description")).First(), true);

                                    // Continues only if both ends matched a period, or the closure
                                    // spans dates. A one-day closure wholly outside the periods
                                    // leaves both lists null and is reported as not added.
                                    if ((fromPeriod != null && toPeriod != null) || closureStart.Date < closureEnd.Date)
                                    {
                                        // A start after the last period moves the closure to begin
                                        // at the first period of the next day.
                                        if (fromPeriod != null)
                                        {
                                            fromPeriods = getSIMSPeriodID(fromPeriod.Field<string>("description"), true);
                                        }
                                        else
                                        {
                                            //take next day and all possible periods
                                            closureStart = closureStart.Date.AddDays(1);
                                            fromPeriods = firstPeriods;
                                        }
                                        // An end before the first period moves the closure to
                                        // finish at the last period of the previous day.
                                        if (toPeriod != null)
                                        {
                                            toPeriods = getSIMSPeriodID(toPeriod.Field<string>("description"), true);
                                        }
                                        else
                                        {
                                            //take prev day and all possible periods
                                            closureEnd = closureEnd.Date.AddDays(-1);
                                            toPeriods = lastPeriods;
                                        }
                                    }

                                    // Both lists are set together in the branch above, so null
                                    // here means the closure was rejected.
                                    if (fromPeriods != null && toPeriods != null)
                                    {
                                        if (debugCover)
                                        {
                                            logEntry("Closure from '{0}', to '{1}'. Segment {2}", fromPeriods.First(), toPeriods.Last(), segmentID);
                                        }

                                        // getSIMSPeriodID can return an empty list; First() and
                                        // Last() below need at least one ID.
                                        if (fromPeriods.Count > 0 && toPeriods.Count > 0)
                                        {
                                            // The boundary shifts can cross over. Take a closure
                                            // from Mon 16:00 to Tue 08:00 when the day's periods
                                            // run 09:00 to 15:30. Start moves to Tue and end moves
                                            // to Mon, so neither date test passes and nothing is
                                            // added.
                                            if (closureStart.Date == closureEnd.Date)
                                            {
                                                // Period-mode keys include the segment, so each
                                                // segment gets its own entry for the same date and
                                                // closure.
                                                if (existingClosures.Add(closureStart.Date.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id") + "|" + segmentID))
                                                {
                                                    closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                                    {
                                                        date = closureStart.Date,
                                                        roomExternalID = row.row.Field<int>("resource_id"),
                                                        startTimeslotExternalID = fromPeriods.First(),
                                                        endTimeslotExternalID = toPeriods.Last(),
                                                        description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                                        externalID = row.row.Field<int>("absence_closure_id")
                                                    });


                                                    if (debugCover)
                                                    {
                                                        logEntry("Added Closure for Same Start/End Date:\ndate: " + closureStart.Date +
                                                        ", start date: " + closureStart.Date + ", end date: " + closureEnd.Date +
                                                        ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                                        ", externalID: " + row.row.Field<int>("absence_closure_id") + "\nfromPeriodDescription: " + (fromPeriod == null ? "null" : fromPeriod.Field<string>("description")) +
                                                        ", fromPeriod: " + fromPeriods.First() + "\ntoPeriodDescription: " + (toPeriod == null ? "null" : toPeriod.Field<string>("description")) + ", toPeriod: " + toPeriods.Last());
                                                    }
                                                }
                                            }
                                            else if (closureEnd.Date > closureStart.Date)
                                            {
                                                // First day of a multi-day closure: from the matched
                                                // start period to the last period of the day.
                                                if (existingClosures.Add(closureStart.Date.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id") + "|" + segmentID))
                                                {
                                                    // The end timeslot comes from lastPeriods rather
                                                    // than toPeriods, because the closure continues past
                                                    // this day.
                                                    closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                                    {
                                                        date = closureStart.Date,
                                                        roomExternalID = row.row.Field<int>("resource_id"),
                                                        startTimeslotExternalID = fromPeriods.First(),
                                                        endTimeslotExternalID = lastPeriods.Last(),
                                                        description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                                        externalID = row.row.Field<int>("absence_closure_id")
                                                    });

                                                    if (debugCover)
                                                    {
                                                        logEntry("Added Closure for Start Date:\ndate: " + closureStart.Date +
                                                        ", start date: " + closureStart.Date + ", end date: " + closureEnd.Date +
                                                        ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                                        ", externalID: " + row.row.Field<int>("absence_closure_id") + "\nfromPeriodDescription: " + (fromPeriod == null ? "null" : fromPeriod.Field<string>("description")) +
                                                        ", fromPeriod: " + fromPeriods.First() + "\ntoPeriodDescription: " + (toPeriod == null ? "null" : toPeriod.Field<string>("description")) + ", toPeriod: " + toPeriods.Last());
                                                    }
                                                }

                                                // Last day: from the first period of the day to the
                                                // matched end period.
                                                if (existingClosures.Add(closureEnd.Date.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id") + "|" + segmentID))
                                                {
                                                    // firstPeriods and lastPeriods come from the loaded
                                                    // day's rows, so every date of the closure uses that
                                                    // one day's period layout.
                                                    closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                                    {
                                                        date = closureEnd.Date,
                                                        roomExternalID = row.row.Field<int>("resource_id"),
                                                        startTimeslotExternalID = firstPeriods.First(),
                                                        endTimeslotExternalID = toPeriods.Last(),
                                                        description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                                        externalID = row.row.Field<int>("absence_closure_id")
                                                    });
                                                    if (debugCover)
                                                    {
                                                        logEntry("Added Closure for End Date:\ndate: " + closureEnd.Date +
                                                        ", start date: " + closureStart.Date + ", end date: " + closureEnd.Date +
                                                        ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                                        ", externalID: " + row.row.Field<int>("absence_closure_id") + "\nfromPeriodDescription: " + (fromPeriod == null ? "null" : fromPeriod.Field<string>("description")) +
                                                        ", fromPeriod: " + fromPeriods.First() + "\ntoPeriodDescription: " + (toPeriod == null ? "null" : toPeriod.Field<string>("description")) + ", toPeriod: " + toPeriods.Last());
                                                    }
                                                }

                                                // Days strictly between the start and end dates are
                                                // closed from the first to the last period.
                                                for (DateTime closureDate = closureStart.Date.AddDays(1); closureDate < closureEnd.Date; closureDate = closureDate.AddDays(1))
                                                {
                                                    if (existingClosures.Add(closureDate.ToShortDateString() + "|" + row.row.Field<int>("absence_closure_id") + "|" + segmentID))
                                                    {
                                                        closures.Add(new PelreRa.RBSTimetableAPI.RoomClosure()
                                                        {
                                                            date = closureDate.Date,
                                                            roomExternalID = row.row.Field<int>("resource_id"),
                                                            startTimeslotExternalID = firstPeriods.First(),
                                                            endTimeslotExternalID = lastPeriods.Last(),
                                                            description = row.row.Field<string>("Description") + (string.IsNullOrWhiteSpace(row.row.Field<string>("notes")) ? "" : " - " + row.row.Field<string>("notes")),
                                                            externalID = row.row.Field<int>("absence_closure_id")
                                                        });

                                                        if (debugCover)
                                                        {
                                                            logEntry("Added Closure for In Between Date:\ndate: " + closureDate.Date +
                                                            ", start date: " + closureStart.Date + ", end date: " + closureEnd.Date +
                                                            ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                                            ", externalID: " + row.row.Field<int>("absence_closure_id") + "\nfromPeriodDescription: " + (fromPeriod == null ? "null" : fromPeriod.Field<string>("description")) +
                                                            ", fromPeriod: " + fromPeriods.First() + "\ntoPeriodDescription: " + (toPeriod == null ? "null" : toPeriod.Field<string>("description")) + ", toPeriod: " + toPeriods.Last());
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Only logged in debug mode; the closure is skipped for
                                        // this segment without any error.
                                        if (debugCover)
                                        {
                                            logEntry("Not Added Closure:\nstart date: " + closureStart.Date +
                                            ", end date: " + closureEnd.Date + ", roomExternalID: " + row.row.Field<int>("resource_id") + ", description: " + row.row.Field<string>("Description") +
                                            ", externalID: " + row.row.Field<int>("absence_closure_id"));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // As with covers, closures added before the failure are kept and sent.
                        logEntry("Error adding closures: " + ex.Message);
                    }

                    // Moves to the next day; the lists and dedupe set carry over.
                    beginDay = beginDay.AddDays(1);
                }

                // Sent once for the whole range: covers first, then closures, and each call's
                // return value is printed to the console.
                try
                {
                    Console.WriteLine("\nSending Cover to API (" + covers.Count + " entries)");
                    logEntry("Sending Cover to API (" + covers.Count + " entries)");
                    // The send goes through the shared client field; its result is written to the
                    // console only, not the log.
                    Console.WriteLine(client.SetCover(covers));

                    Console.WriteLine("\nSending Room Closures to API (" + closures.Count + " entries)");
                    logEntry("Sending Room Closures to API (" + closures.Count + " entries)");
                    Console.WriteLine(client.SetRoomClosures(closures));
                }
                catch (Exception)
                {
                    // Any failure, from either call, aborts the current channel. Both lists are
                    // then resent on a new client, including covers that may already have been
                    // accepted.
                    client.Abort();
                    try
                    {
                        // Replaces the shared client field, so later code in the program uses the
                        // new channel.
                        client = createClient();
                        client.Open();
                        Console.WriteLine("\nSending Cover to API (" + covers.Count + " entries)");
                        logEntry("Sending Cover to API (" + covers.Count + " entries)");
                        Console.WriteLine(client.SetCover(covers));

                        Console.WriteLine("\nSending Room Closures to API (" + closures.Count + " entries)");
                        logEntry("Sending Room Closures to API (" + closures.Count + " entries)");
                        Console.WriteLine(client.SetRoomClosures(closures));
                    }
                    catch (Exception exc)
                    {
                        // A second failure is fatal. The outer and inner exception messages go to
                        // both console and log, and then the process exits with code 1 after a
                        // 10-second pause.
                        Console.WriteLine("Error sending cover/closures to API:" + exc.Message);
                        logEntry("Error sending cover/closures to API:" + exc.Message);
                        if (exc.InnerException != null)
                        {
                            Console.WriteLine("Error sending cover/closures to API:" + exc.InnerException.Message);
                            logEntry("Error sending cover/closures to API:" + exc.InnerException.Message);
                        }
                        Console.WriteLine("Closing in 10 seconds...");
                        Thread.Sleep(10000);
                        Environment.Exit(1);
                    }
                }
            }
            else
            {
                // Reached only when the method lookup failed; the method returns normally without
                // exiting or sending anything.
                logEntry("Cover not supported: DTC.LoadTimetableChanges method not found");
                Console.WriteLine("Cover is not supported in this version of SIMS");
            }
        }
    }
}
