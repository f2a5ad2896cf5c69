/*
 * Turns data from the school management libraries into two payloads for the sync API: suspension
 * rules and timetabled class sessions. doSuspensions loads the suspension rules and keeps only the
 * "sus" and "susfs" types. For each kept rule it expands the rule's base group into every
 * descendant group, using AddEntry, GetAllChildren and PopulateChildren over the group relations
 * active on the rule's start date. It maps the rule's start and end times onto timeslot IDs from
 * one day's timetable changes, merges rules that share a time window, and sends them through the
 * shared client with one retry. getTimetable walks room timetables from an effective date until
 * classes appear and returns one Class per class, room, day and timeslot, together with the set of
 * unique class keys.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using PelreRa.RBSTimetableAPI;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using SIMS.Processes;
using System.Diagnostics;
using SIMS.Entities;
using System.Runtime.Serialization;
using System.Threading;
using System.Data.SqlTypes;
using System.IO;

namespace PelreRa
{
    partial class Program
    {

        /// <summary>
        /// Runs as one pass with no return value: the result is the SetSuspensions call at the end,
        /// or a process exit if both send attempts fail. Most load failures are logged and the pass
        /// continues, so an empty or partial list can still be sent.
        /// </summary>
        private static void doSuspensions()
        {
            // Collects one Suspension per rule and per timetable segment before consolidation;
            // this is the list finally passed to client.SetSuspensions.
            List<Suspension> suspensions = new List<Suspension>();

            // Stays null if its constructor throws, and a null value makes the whole
            // rule-processing block below be skipped.
            ManageSuspensionRules suspensionRulesProcess = null;
            DetectTimetableChange dtc;

            try
            {
                // A failure here is only logged and printed; processing continues, so later calls
                // that rely on these caches may fail in their own try blocks.
                StudentCache.Populate();
                GroupCache.Populate();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading suspension rules. Please double check the SIMS.net installation on this machine is up to date with the database version. Try launchng SIMS.net on this machine to check.");
                logEntry("Error populating cache: " + ex.Message + "\n" + ex.StackTrace);
            }

            // note: needs to be Cover Manager module to populate default values
            try
            {

                // The constructor is wrapped separately so that a failure can log whether
                // Cache.CurrentDatabase is null, which is the extra detail written by the second
                // logEntry.
                suspensionRulesProcess = new ManageSuspensionRules();

            }
            catch (Exception ex)
            {
                logEntry("Error calling new SIMS.Processes.ManageSuspensionRules(): " + ex.Message + "\n" + ex.StackTrace);
                logEntry("Cache.CurrentDatabase null? {0}", Cache.CurrentDatabase == null);
            }

            dtc = null;
            try
            {

                // dtc is the source of the per-day timetable change tables that turn rule times
                // into period descriptions; a failed construction leaves it null.
                dtc = new DetectTimetableChange(true);
            }
            catch (Exception ex)
            {

                logEntry("Error calling new SIMS.Processes.DetectTimetableChange(true): " + ex.Message + "\n" + ex.StackTrace);
            }

            // Rules are processed only when the rules object exists and the HasMethod check on dtc
            // passes; otherwise only the log line in the else branch is written.
            if (suspensionRulesProcess != null && HasMethod(dtc, "LoadTimetableChanges"))
            {
                // The load window runs from midnight today to the same date three years on, so
                // rules that ended before today are not returned by Load.
                suspensionRulesProcess.FromDateTime = DateTime.Today.Date;
                suspensionRulesProcess.ToDateTime = DateTime.Today.AddYears(3).Date;

                try
                {

                    // A failed Load is logged and reported, but the loop below still reads
                    // SuspensionRules.Value, whatever state it was left in.
                    suspensionRulesProcess.Load();
                }
                catch (Exception ex)
                {
                    logEntry("Error loading suspension rules: " + ex.Message + "\n" + ex.StackTrace);
                    Console.WriteLine("Error loading suspension rules. Please double check this SIMS user ({0}) is a member of the Cover Manager permission group.", mSimsUserName);
                }

                // Shared across all rules in the loop: once one rule has found a non-empty
                // timetable table, later rules reuse it instead of loading their own day.
                DataTable tableToUse = null;
                // Each rule is handled on its own: type check, group expansion, timetable lookup,
                // then one Suspension per segment.
                foreach (CovSuspensionRule susRule in suspensionRulesProcess.SuspensionRules.Value)
                {

                    bool susIsValid = false;

                    try
                    {
                        // The code is lower-cased before comparing, so "SUS" and "SusFS" also
                        // pass; any other type, or an exception while reading the type, leaves
                        // susIsValid false and skips the rule.
                        CovSuspensionRuleType ruletype = susRule.RuleType;
                        if (ruletype.Code.ToLower() == "sus" || ruletype.Code.ToLower() == "susfs")
                        {
                            susIsValid = true;

                        }
                    }
                    catch (Exception ex)
                    {
                        logEntry("Error getting suspension type: " + ex.Message);

                    }


                    // ElementID is the root group whose descendants become the suspended classes,
                    // and FromDate decides which group relations count.
                    if (susIsValid)
                    {

                        // The hierarchy is rebuilt for every rule because relation validity
                        // depends on this rule's start date; a relation is used only when
                        // StartDate <= suspensionDate <= EndDate, both ends inclusive.
                        int baseGroupId = susRule.ElementID;
                        DateTime suspensionDate = susRule.FromDate;

                        if (debugSuspensionRules)
                        {
                            logEntry("Processing suspension: " + susRule.ElementDescription + " (" + susRule.RuleType.Code.ToLower() + "), base_group_id: " + baseGroupId + ", Start Date: " + suspensionDate + ", End Date: " + susRule.ToDate);
                        }

                        // create the dictionary of parentID to childID (build a hierarchy)
                        // find child teaching and staff groups
                        Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();

                        // Header for a debug CSV; rows are appended only when debugSuspensionRules
                        // is on, with "d" or "s" marking which relation list each edge came from.
                        string group_debug_csv = "parentID,childID,Group\n";

                        // note: GroupID in [FROM_SCHEME] equals to SchemeID in [TO_SCHEME] and vice-versa

                        // source = "From" side - these get listed as DestinationGroups (the other field is Source Groups)
                        foreach (CovCurrElementRelation col in suspensionRulesProcess.DestinationGroups.Value)
                        {
                            // if between the suspension dates
                            if (suspensionDate >= col.StartDate && suspensionDate <= col.EndDate)
                            {
                                // Relations from DestinationGroups are stored with SchemeID as the
                                // parent and GroupID as the child.
                                AddEntry(groups, col.SchemeID, col.GroupID);

                                if (debugSuspensionRules)
                                {
                                    group_debug_csv += (col.SchemeID + "," + col.GroupID + "," + "d" + "\n");
                                }

                            }

                        }

                        // destination all staff = "To" side - these get listed as SourceGroups (the other field is DestinationGroups)
                        foreach (CovCurrElementRelation col in suspensionRulesProcess.SourceGroups.Value)
                        {
                            // if between the suspension dates
                            if (suspensionDate >= col.StartDate && suspensionDate <= col.EndDate)
                            {
                                // Relations from SourceGroups are stored the other way round,
                                // GroupID as the parent and SchemeID as the child, so that both
                                // lists feed one parent-to-child map.
                                AddEntry(groups, col.GroupID, col.SchemeID);

                                if (debugSuspensionRules)
                                {
                                    group_debug_csv += (col.GroupID + "," + col.SchemeID + "," + "s" + "\n");
                                }
                            }

                        }

                        if (debugSuspensionRules)
                        {
                            logEntry("Groups as of " + suspensionDate + ":" + "\n" + group_debug_csv);
                        }

                        // get all children the list and remove the parent so we just have the children
                        List<int> children = new List<int>();
                        // Distinct is needed because PopulateChildren can add the same ID more
                        // than once. With the map {1:[2], 2:[1]} and base 1, GetAllChildren
                        // returns [2, 1, 2, 1], which becomes [2, 1]. An exception leaves children
                        // empty.
                        try
                        {
                            // children are separate entities (staff, student groups and teaching groups), parents are always a staff group
                            children = GetAllChildren(groups, baseGroupId).Distinct().ToList();
                        }
                        catch (Exception ex)
                        {
                            logEntry("Error getting base group ID " + ex.Message);
                        }


                        // GetAllChildren always appends the base group, so this list is empty only
                        // when that call threw; such a rule produces no suspension.
                        if (children.Count > 0)
                        {
                            /*
                             * Would fail if there is no timetable near date of suspension. Use next timetable weeks.
                             */

                            int maxExtendDays = 7;
                            DataTable ruleTable = null;
                            DataSet dataSet = null;
                            // reuse the timetable found for an earlier suspension
                            if (ruleTable == null && tableToUse != null)
                            {
                                // The day search below is skipped whenever an earlier rule has
                                // already found a table.
                                ruleTable = tableToUse;
                            }

                            // x is post-incremented, so the days checked are suspensionDate+0
                            // through suspensionDate+7, eight days in all, stopping at the first
                            // day that yields rows.
                            int x = 0;
                            while (ruleTable == null && x <= maxExtendDays)
                            {
                                // get changes for this day, incremented for each loop
                                DateTime checkDate = suspensionDate.Date.AddDays(x++);
                                try
                                {
                                    // The same date is passed as start and end, so each call asks
                                    // for one day's changes; a throw is logged and that day is
                                    // treated as empty.
                                    dataSet = dtc.LoadTimetableChanges(checkDate, checkDate, true);
                                }
                                catch (Exception ex)
                                {
                                    logEntry("Error calling DTC.LoadTimetableChanges: " + ex.Message);
                                }

                                // A day is accepted only if the result holds a table named
                                // "Table1" with at least one row; otherwise the next day is tried.
                                if (dataSet != null && dataSet.Tables.Contains("Table1") && dataSet.Tables["Table1"].Rows.Count > 0)
                                {
                                    ruleTable = dataSet.Tables["Table1"];
                                }
                            }

                            if (ruleTable != null)
                            {
                                // Stored for reuse by later rules, as described at tableToUse.
                                tableToUse = ruleTable;
                                bool noSegmentColumn = false;

                                List<int> segmentsIDsToUse = new List<int>();

                                // With a segment_id column, each distinct segment is handled
                                // separately, giving one suspension per segment.
                                if (ruleTable.Columns.Contains("segment_id"))
                                {
                                    // Field<int> requires segment_id to hold non-null integers;
                                    // for example, rows with segments 1, 1 and 2 give the list [1,
                                    // 2].
                                    segmentsIDsToUse = ruleTable.AsEnumerable().Select(p => p.Field<int>("segment_id")).Distinct().ToList();
                                }
                                else
                                {
                                    //staff, class groups and rooms, nothing involving rotation dates which then has segment ids
                                    segmentsIDsToUse.Add(0);
                                    // Without the column, the single placeholder 0 makes the loop
                                    // below run once over all rows, and the flag stops it from
                                    // filtering on the missing column.
                                    noSegmentColumn = true;
                                }

                                // processingDataRows starts as every row and is narrowed to the
                                // current segment only when a segment column exists.
                                foreach (int segmentID in segmentsIDsToUse)
                                {
                                    IEnumerable<DataRow> processingDataRows = ruleTable.AsEnumerable();

                                    if (!noSegmentColumn)
                                    {
                                        processingDataRows = ruleTable.AsEnumerable().Where(p => p.Field<int>("segment_id") == segmentID);
                                    }

                                    // Both lists stay null unless the period resolution below
                                    // runs, and a null pair means no suspension is added for this
                                    // segment unless multipleTimetables is set.
                                    List<string> startTimeslotExternalIDs = null;
                                    // The From period is the earliest-ending row whose end time of
                                    // day is after the rule's start time. With periods
                                    // 09:00-10:00, 10:00-11:00 and 11:00-12:00 and a rule starting
                                    // at 10:30, the 10:00 end is not later, so the 10:00-11:00
                                    // period is chosen.
                                    List<string> endTimeslotExternalIDs = null;

                                    // get the period that a the class was scheduled, if there are multiple the one closest to the from/to dates
                                    DataRow timetablePeriodFrom = processingDataRows
                                        .Where(cr => susRule.FromDate.TimeOfDay < cr.Field<DateTime>("event_end").TimeOfDay)
                                        .OrderBy(cr => cr.Field<DateTime>("event_end")).FirstOrDefault();

                                    // The To period is the latest-starting row whose start time of
                                    // day is before the rule's end time. For a rule ending at
                                    // 11:30 in the same periods, all three starts qualify and the
                                    // one starting at 11:00 is chosen. Only the time of day is
                                    // compared, so the dates in the rows do not affect the filter.
                                    DataRow timetablePeriodTo = processingDataRows
                                        .Where(cr => susRule.ToDate.TimeOfDay > cr.Field<DateTime>("event_start").TimeOfDay)
                                        .OrderByDescending(cr => cr.Field<DateTime>("event_start")).FirstOrDefault();

                                    if (debugSuspensionRules)
                                    {
                                        logEntry("From Period: " + (timetablePeriodFrom == null ? "null" : timetablePeriodFrom.Field<string>("description")) + ", To Period: " + (timetablePeriodTo == null ? "null" : timetablePeriodTo.Field<string>("description")));
                                    }

                                    // a missing period is only taken from the start/end of the week when the suspension spans more than one day
                                    if ((timetablePeriodFrom != null && timetablePeriodTo != null) || susRule.FromDate.Date < susRule.ToDate.Date)
                                    {
                                        // get all "Period" details
                                        // get the timeslots of that period details
                                        // get the timeslot "external id" (number)
                                        if (timetablePeriodFrom != null)
                                        {
                                            // The period's description is mapped to timeslot
                                            // external IDs; the first ID in this list becomes the
                                            // suspension's start timeslot.
                                            startTimeslotExternalIDs = getSIMSPeriodID(timetablePeriodFrom.Field<string>("description"), true);
                                        }
                                        else
                                        {
                                            // With no period after the start time, a multi-day
                                            // rule falls back to the day's earliest period. First
                                            // cannot fail here, because every segment ID came from
                                            // a row and the table was accepted only with rows.
                                            startTimeslotExternalIDs = getSIMSPeriodID(processingDataRows.OrderBy(p => p.Field<DateTime>("event_start")).Select(p => p.Field<string>("description")).First(), true);
                                        }

                                        if (timetablePeriodTo != null)
                                        {
                                            // The last ID in this list becomes the suspension's
                                            // end timeslot.
                                            endTimeslotExternalIDs = getSIMSPeriodID(timetablePeriodTo.Field<string>("description"), true);
                                        }
                                        else
                                        {
                                            // The fallback for the end is the day's
                                            // latest-starting period, the mirror of the start
                                            // fallback.
                                            endTimeslotExternalIDs = getSIMSPeriodID(processingDataRows.OrderByDescending(p => p.Field<DateTime>("event_start")).Select(p => p.Field<string>("description")).First(), true);
                                        }
                                    }

                                    // A suspension is created when both timeslot lists were
                                    // resolved or when multipleTimetables is set; in the second
                                    // case the lists may be null and are not read.
                                    if ((startTimeslotExternalIDs != null && endTimeslotExternalIDs != null) || multipleTimetables)
                                    // if found periods or by times
                                    {

                                        if (debugSuspensionRules)
                                        {
                                            logEntry("Adding suspension rule:" +
                                            "\nsegmentID: " + segmentID +
                                            "\nstartdate: " + susRule.FromDate +
                                            "\nstartTimeslotExternalID: " + (startTimeslotExternalIDs == null ? "null" : startTimeslotExternalIDs.First()) +
                                            "\nenddate: " + susRule.ToDate +
                                            "\nendTimeslotExternalID: " + (endTimeslotExternalIDs == null ? "null" : endTimeslotExternalIDs.Last()) +
                                            "\nexternalID: " + susRule.RuleID +
                                            "\ndescription: " + susRule.ElementDescription +
                                            "\nclassExternalIDs: " + String.Join(", ", children) + "\n");
                                        }


                                        // Start and end keep the rule's full date and time, while
                                        // the timeslot IDs carry the period boundaries.
                                        Suspension suspension = new Suspension();
                                        suspension.startdate = susRule.FromDate;
                                        suspension.enddate = susRule.ToDate;
                                        // When multipleTimetables is set, only the log line is
                                        // written and the timeslot IDs stay unset, but the
                                        // suspension is still added below.
                                        if (multipleTimetables)
                                        {
                                            logEntry("Unable to add suspension rule as suspension rules by time is currently unsupported");
                                        }
                                        else
                                        {
                                            // The first start ID and the last end ID are used,
                                            // which makes the suspended span as wide as the
                                            // periods allow.
                                            suspension.startTimeslotExternalID = startTimeslotExternalIDs.First();
                                            suspension.endTimeslotExternalID = endTimeslotExternalIDs.Last();
                                        }

                                        // The same children list goes on every segment's
                                        // suspension for this rule.
                                        suspension.externalID = susRule.RuleID;
                                        suspension.description = susRule.ElementDescription;
                                        suspension.classExternalIDs = children;
                                        // Each segment adds its own entry, so one rule can appear
                                        // several times with different timeslots until the
                                        // consolidation below.
                                        suspensions.Add(suspension);
                                    }
                                }


                            }


                        }
                    }
                }

            }
            else
            {
                // Reached when the rules object was not built or the HasMethod check on dtc
                // failed; an empty list is still sent below.
                logEntry("SIMS.Processes.ManageSuspensionRules suspensionRulesProcess is null, not processed suspension rules");
            }

            if (debugSuspensionRules)
            {
                logEntry("{0} suspensions before consolidating", suspensions.Count);
            }

            // consolidate the suspensions a bit, e.g:
            // 1	2/11/2015 12:00:00 AM	2/11/2015 12:00:00 AM	Meeting	[53, 8, 23, 46, 77, 331, 84, 82, 186, 98, 178, 165, 46]
            // 1	3/11/2015 12:00:00 AM	3/11/2015 12:00:00 AM	Meeting	[53, 8, 23, 46, 77, 331, 84, 82, 186, 98, 178, 165, 46]
            // 1	4/11/2015 12:00:00 AM	4/11/2015 12:00:00 AM	Meeting	[53, 8, 23, 46, 77, 331, 84, 82, 186, 98, 178, 165, 46]
            // 1	5/11/2015 12:00:00 AM	5/11/2015 12:00:00 AM	Meeting	[53, 8, 23, 46, 77, 331, 84, 82, 186, 98, 178, 165, 46]
            // into
            // 1	2/11/2015 12:00:00	5/11/2015 12:00:00	    Meeting	[53, 8, 23, 46, 77, 331, 84, 82, 186, 98, 178, 165, 46]

            try
            {
                // Entries are merged when start date, end date and both timeslot IDs all match.
                // The description lists up to five names; six or more give "Grouped N", for
                // example "Grouped 6". Class IDs are merged without duplicates, and the first
                // entry's externalID is kept. If this throws, the ungrouped list is kept, because
                // the assignment never happened.
                suspensions = suspensions.GroupBy(s => new { s.startdate, s.enddate, s.startTimeslotExternalID, s.endTimeslotExternalID })
               .Select(gs => new Suspension()
               {
                   startdate = gs.Key.startdate,
                   enddate = gs.Key.enddate,
                   startTimeslotExternalID = gs.Key.startTimeslotExternalID,
                   endTimeslotExternalID = gs.Key.endTimeslotExternalID,
                   description = gs.Count() < 6 ? String.Join(", ", gs.Select(s => s.description)) : ("Grouped " + gs.Count()),
                   classExternalIDs = gs.SelectMany(s => s.classExternalIDs).Distinct().ToList(),
                   externalID = gs.Select(s => s.externalID).First(),
               }).ToList();
            }
            catch (Exception ex)
            {
                // Failure is not fatal; the ungrouped list is sent instead.
                logEntry("Unable to group suspension rules for faster processing: " + ex.Message);
            }

            if (debugSuspensionRules)
            {
                logEntry("{0} suspensions after consolidating", suspensions.Count);
            }


            if (debugSuspensionRules)
            {
                try
                {
                    // Serialize uses DataContractSerializer, so Suspension must be serializable by
                    // it; a failure only skips this debug log.
                    string toLog = Serialize(suspensions);
                    logEntry("Suspension Rules:\n" + toLog);
                }
                catch (Exception)
                {
                    logEntry("Unable to serialize suspension rules for degugging");
                }
            }

            // Timing covers only the first send attempt; the elapsed time is logged if that
            // attempt fails.
            Stopwatch suspensionStopWatch = new Stopwatch();
            suspensionStopWatch.Start();

            try
            {
                // send suspensions
                logEntry("Sending Suspensions to API (" + suspensions.Count + " entries)");
                Console.WriteLine("\nSending Suspensions to API (" + suspensions.Count + " entries)");

                // The API's return value is written to the console; any exception moves on to a
                // single retry with a new client.
                Console.WriteLine(client.SetSuspensions(suspensions));
            }
            catch (Exception ex)
            {
                suspensionStopWatch.Stop();
                // ElapsedMilliseconds / 1000 is integer division, so 2500 ms is logged as 2
                // seconds.
                logEntry("Failed sending suspensions attempt 1 after " + (suspensionStopWatch.ElapsedMilliseconds / 1000) + " seconds");
                logEntry("Error sending suspensions attempt 1: " + ex.GetType().FullName + " " + ex.Message + "\nStack Trace: " + ex.StackTrace);
                if (ex.InnerException != null)
                {
                    logEntry("Error sending suspensions attempt 1 InnerException: " + ex.InnerException.GetType().FullName + " " + ex.Message + ex.InnerException.Message + "\nStack Trace: " + ex.InnerException.StackTrace);
                }

                // The failed client is aborted before it is replaced, since it cannot be reused
                // after a failed call.
                client.Abort();

                // try again (create a new client)
                try
                {

                    // Replaces the shared client field, so later code in the program uses this new
                    // instance.
                    client = createClient();
                    client.Open();

                    logEntry("Sending Suspensions to API (" + suspensions.Count + " entries)");
                    Console.WriteLine("\nSending Suspensions to API (" + suspensions.Count + " entries)");
                    Console.WriteLine(client.SetSuspensions(suspensions));
                }
                catch (Exception ex1)
                {


                    Console.WriteLine("Error sending suspensions: " + ex1.Message);
                    logEntry("Error sending suspensions: " + ex1.GetType().FullName + " " + ex1.Message + "\nStack Trace: " + ex1.StackTrace);
                    if (ex1.InnerException != null)
                    {
                        logEntry("Error sending suspensions InnerException: " + ex1.InnerException.GetType().FullName + " " + ex1.Message + ex1.InnerException.Message + "\nStack Trace: " + ex1.InnerException.StackTrace);
                    }
                    // After the second failure the process waits 10 seconds so the message can be
                    // read, then exits with code 1 without returning to the caller.
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    Environment.Exit(1);
                }
            }

        }


        /// <summary>
        /// The result holds the descendants in the order they are reached, then the parent itself
        /// as the last item. With {10:[20,30], 20:[40]} and parent 10, it returns [20, 30, 40, 10].
        /// A parent with no entry returns just [parent].
        /// </summary>
        static List<int> GetAllChildren(Dictionary<int, List<int>> groups, int parent)
        {
            List<int> result = new List<int>();
            HashSet<int> visited = new HashSet<int>();
            PopulateChildren(groups, parent, result, visited);
            result.Add(parent);
            return result;
        }

        /// <summary>
        /// Recursive depth-first walk that appends every listed child, seen or not, but recurses
        /// into a child only once; the seen set is what ends cycles such as 1 to 2 to 1.
        /// </summary>
        static void PopulateChildren(Dictionary<int, List<int>> groups, int parent, List<int> children, HashSet<int> seen)
        {
            List<int> nextLevelChildren;

            // A group with no entry in the map is a leaf, so the recursion ends there.
            if (groups.TryGetValue(parent, out nextLevelChildren))
            {
                children.AddRange(nextLevelChildren);
                foreach (int child in nextLevelChildren)
                {
                    // avoid re-visiting an already visited parent (such as in case of circular parent-child relationships)
                    if (!seen.Contains(child))
                    {
                        // The child is marked before recursing, so a cycle that leads back to it
                        // stops at the check above.
                        seen.Add(child);
                        PopulateChildren(groups, child, children, seen);
                    }

                }

            }
        }

        /// <summary>
        /// Builds the parent-to-child map one edge at a time; adding the same edge twice stores the
        /// child twice in the list.
        /// </summary>
        static void AddEntry(Dictionary<int, List<int>> groups, int parent, int child)
        {
            List<int> children;

            // The list is created on the parent's first edge and reused afterwards, so children
            // gather under one key.
            if (!groups.TryGetValue(parent, out children))
            {
                children = new List<int>();
                groups[parent] = children;
            }

            children.Add(child);

        }

        /// <summary>
        /// Serialize an object instance to string using DataContractSerializer
        /// </summary>
        /// <param name="obj">Object instance to serialize</param>
        /// <returns>Serialized string</returns>     
        static string Serialize(object obj)
        {
            // The reader wraps the same stream, so it reads back exactly what the serializer
            // wrote; both are disposed by the using blocks.
            using (MemoryStream stream = new MemoryStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                // The serializer is built for the runtime type of obj, so a null obj throws here.
                DataContractSerializer serializer = new DataContractSerializer(obj.GetType());
                serializer.WriteObject(stream, obj);
                // WriteObject leaves the position at the end of the data; rewinding to 0 is what
                // lets ReadToEnd return the written text instead of an empty string.
                stream.Position = 0;
                return reader.ReadToEnd();
            }
        }


        /// <summary>
        /// dayMap turns a day-and-week name into the API's day number, and periodIDtoDayMap gives
        /// that name by event ID. uniqueClasses is filled with one "event room day" key per class
        /// placed on a valid day.
        /// </summary>
        private static List<Class> getTimetable(DateTime effectiveDate, Dictionary<string, int> dayMap, out HashSet<string> uniqueClasses, Dictionary<int, string> periodIDtoDayMap)
        {

            // Kept fixed so the retry limit below counts from the first date tried.
            DateTime effectiveDateStart = effectiveDate;

            List<Class> timetable = new List<Class>();

            // Keyed by "event_id room_id", this set keeps only the first row of each event and
            // room pair while later rows are skipped in order.
            HashSet<string> uniqueClassesTimetable = new HashSet<string>();
            HashSet<string> uniqueClassesOutput = new HashSet<string>();

            // These counters cap logging at 10 messages each; the post-increment compare lets
            // counts 0 to 9 through.
            int numDayNameErrors = 0;
            int numEventsWithoutDayName = 0;

            // CSV debug info (if on)
            String outCSV = "";
            if (debugClasses)
            {
                logEntry("Class code format: " + classCodeFormat);
                outCSV = "effectiveDate,period_descr,dayAndWeekName,class_code,staff_initials,staff_name,room_id,base_group_id,classDay,period,start_time,end_time\n";
            }

            // Runs at least once, then moves forward a day while no classes were built, stopping
            // after the 10 dates effectiveDate through effectiveDate+9.
            do
            {
                Console.WriteLine("Attempting effective date of {0}", effectiveDate.ToShortDateString());

                logEntry("Attempting effective date of {0}", effectiveDate.ToShortDateString());

                AllRoomsTTDetails rt = new AllRoomsTTDetails();

                // loads allocations
                // timetable should be primed using schools and rotation patterns
                try
                {
                    // A failed load is logged and the period details below are still read from
                    // this object.
                    rt.LoadTimetable(effectiveDate);
                }
                catch (Exception ex)
                {
                    logEntry("Error loading timetable AllRoomsTTDetails.LoadTimetable: " + ex.Message + "\n" + ex.StackTrace);
                }

                // Each key is a period and each value is expected to be a DataRow array of the
                // entries for that period.
                Dictionary<string, object> colDetails = rt.ReportTypeDetails.CellTemplatesDetails.PeriodDetails;

                foreach (string period in colDetails.Keys)
                {

                    DataRow[] details = null;
                    try
                    {
                        // The as cast gives null for a value that is not a DataRow array, and the
                        // foreach below then throws.
                        details = colDetails[period] as DataRow[];

                    }
                    catch (Exception ex)
                    {
                        logEntry("Error getting timetable for the period: " + ex.Message + "\n" + ex.StackTrace);
                    }

                    // A row is processed only on its first appearance of the event and room pair;
                    // repeats go to the else branch.
                    foreach (DataRow detail in details)
                    {
                        // ignore duplicate rooms
                        // maintain this list because the items need to be added to the timetable list in order!
                        string uniqueID = detail["event_id"].ToString() + " " + detail["room_id"].ToString();
                        if (!uniqueClassesTimetable.Contains(uniqueID))
                        {

                            uniqueClassesTimetable.Add(uniqueID);

                            // for debug
                            string period_descr = detail["period_descr"].ToString();

                            // used to construct the class name as specified by config (classCodeFormat)
                            string class_descr = detail["class_descr"].ToString();
                            string staff_initials = detail["staff_initials"].ToString();
                            string staff_name = detail["staff_name"].ToString();

                            // used for the call to the API to define a class session
                            string room_id = detail["room_id"].ToString();
                            string class_id = detail["class_id"].ToString();

                            // for CSV debug...
                            string start_time = "";
                            string end_time = "";

                            try
                            {
                                // A missing start_time or end_time column is ignored and leaves
                                // the empty strings, which then fail both parses below.
                                start_time = detail["start_time"].ToString();
                                end_time = detail["end_time"].ToString();

                            }
                            catch (Exception)
                            {
                            }

                            // only works if a timetable is created with times tied to the periods in question (more than 1 timetable)
                            TimeSpan? start_time_span = null;
                            TimeSpan? end_time_span = null;

                            try
                            {
                                // try using the time format of "HH:mm:ss"
                                start_time_span = TimeSpan.Parse(start_time);
                                // TimeSpan.Parse is tried first; if either value fails, both are
                                // parsed again as full date-times and only their time of day is
                                // kept. If both methods fail, the spans stay null.
                                end_time_span = TimeSpan.Parse(end_time);
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    // second chance, might be "dd/MM/yyyy HH:mm:ss"
                                    start_time_span = DateTime.Parse(start_time).TimeOfDay;
                                    end_time_span = DateTime.Parse(end_time).TimeOfDay;
                                }
                                catch (Exception)
                                {
                                    // could not get time span information (not part of the select statement in the general timetable function (doTimetable))
                                }
                            }



                            string dayAndWeekName = "";
                            int event_id = 0;

                            try
                            {
                                // An unparseable event_id stays 0, which skips the lookup by ID
                                // and falls back to matching on the period description.
                                event_id = int.Parse(detail["event_id"].ToString());
                            }
                            catch (Exception)
                            {
                            }

                            if (event_id > 0)
                            {
                                // try get the day name using the event id
                                try
                                {
                                    // A missing key throws and is swallowed, leaving the name
                                    // empty for the fallback below.
                                    dayAndWeekName = periodIDtoDayMap[event_id];
                                }
                                catch (Exception)
                                {
                                }
                            }


                            if (dayAndWeekName == "")
                            {
                                // check by "period_descr" text matching if the period could not be mapped to a day using period ID (eventID)
                                dayAndWeekName = getSIMSDayName(period_descr);

                                // Only the first 10 events without a mapped day are logged, though
                                // every one falls back to getSIMSDayName.
                                if (numEventsWithoutDayName++ < 10)
                                {
                                    logEntry("Found no day name for eventID '{0}', Period '{1}', check by period_descr returned '{2}'", event_id, period_descr, dayAndWeekName);
                                }
                            }

                            // One period description can map to several timeslot IDs, and each
                            // produces its own Class below.
                            List<string> periodIDs = getSIMSPeriodID(period_descr, false);

                            // this will not work when using multiple timetables because the period description might not correspond to a timeslot
                            int day = -1;

                            try
                            {
                                // A name missing from dayMap leaves day at -1, which drops the
                                // row; only the first 10 such misses are reported.
                                day = dayMap[dayAndWeekName];
                            }
                            catch (KeyNotFoundException)
                            {
                                // This counter is separate from numEventsWithoutDayName, so each
                                // kind of problem gets its own 10 messages.
                                if (numDayNameErrors++ < 10)
                                {
                                    Console.WriteLine("Error: could not find day called '" + dayAndWeekName + "'. This is normal if the sync is running for the first time. If not, please contact support.");
                                    logEntry("Error running doDayMapping: '" + dayAndWeekName + "' was not found in dayMap. Period: " + period_descr);
                                }


                            }

                            // the day has to be valid...

                            if (day != -1)
                            {

                                // classCodeFormat picks the class name: "classNameInitial" and
                                // "classNameTeacherName" append initials or staff name to the
                                // class description; "teacherName" and "teacherInitials" use only
                                // the staff field; any other value keeps the description.
                                string className = class_descr;
                                if (classCodeFormat == "classNameInitial")
                                {
                                    className = className + " " + staff_initials;
                                }
                                if (classCodeFormat == "classNameTeacherName")
                                {
                                    className = className + " " + staff_name;
                                }
                                if (classCodeFormat == "teacherName")
                                {
                                    className = staff_name;
                                }
                                if (classCodeFormat == "teacherInitials")
                                {
                                    className = staff_initials;
                                }

                                // Adding the day to the key lets one event and room pair count
                                // once per day in the set returned through uniqueClasses.
                                string uniqueID2 = uniqueID + " " + day.ToString();
                                if (!uniqueClassesOutput.Contains(uniqueID2))
                                {
                                    uniqueClassesOutput.Add(uniqueID2);
                                }

                                // With an empty periodIDs list, no Class is added for this row,
                                // though its key was already recorded above.
                                foreach (string periodID in periodIDs)
                                {

                                    Class c = new Class();
                                    c.day = day;
                                    c.timeslotExternalID = periodID;
                                    // room_id and class_id must parse as integers; a non-numeric
                                    // value throws out of getTimetable.
                                    c.roomExternalID = int.Parse(room_id);
                                    c.classname = className;
                                    c.externalID = int.Parse(class_id);
                                    // Start and end times are attached only in multiple-timetable
                                    // mode and may still be null if both parses failed.
                                    if (multipleTimetables)
                                    {
                                        c.startTime = start_time_span;
                                        c.endTime = end_time_span;
                                    }
                                    timetable.Add(c);

                                    if (debugClasses)
                                    {
                                        outCSV += effectiveDate + "," + period_descr + "," + dayAndWeekName + "," + class_descr + "," + staff_initials + "," + staff_name + "," + room_id + "," + class_id + "," + day + "," + periodID + "," + start_time + "," + end_time + "\n";
                                    }
                                }
                            }
                        }
                        else if (mLANREROSysname == "somethinghere")
                        {
                            // Repeat rows are logged only when mLANREROSysname equals the literal
                            // compared in the condition above; otherwise they are skipped
                            // silently.
                            logEntry("Non Unique Class: period_descr '{0}', day name '{1}', class_code '{2}'", detail["period_descr"].ToString(), getSIMSDayName(detail["period_descr"].ToString()), detail["class_descr"].ToString());
                        }

                    }

                }

                // go to next day if no classes were found, the API needs to have something in it
                effectiveDate = effectiveDate.AddDays(1);
            } while (timetable.Count == 0 && effectiveDate < effectiveDateStart.AddDays(10));

            if (debugClasses)
            {
                // The CSV holds one line per Class added across all attempted dates, each line
                // prefixed with the date it came from.
                logEntry("timetableDebugOutCSV:\n" + outCSV);
            }


            // The out value is the day-qualified key set, not the set of event and room pairs used
            // for deduplication.
            uniqueClasses = uniqueClassesOutput;
            return timetable;

        }

    }

}
