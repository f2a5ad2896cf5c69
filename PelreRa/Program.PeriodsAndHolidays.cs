/*
 * Reads the timetable calendar and cover settings through SIMS.Processes, works out the day order,
 * the timetable type and the list of distinct periods, and pushes timeslots and then holidays to
 * the remote API through the shared `client`. doPeriods pulls three XML documents (event
 * instances, event types, events), joins them into period and day queries, and fills the two
 * output maps. Its period-name parsing relies on getSIMSPeriodID and on the static half-period
 * flags, which doPeriods sets first. Both senders share one retry pattern: on failure the client
 * is aborted, rebuilt and opened, the call is retried once, and a second failure ends the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using SIMS.Processes;

namespace PelreRa
{
    partial class Program
    {
        /// <summary>
        /// Builds a map from period event ID to day name and a map from day description to a
        /// running day number, then sets the remote timetable type and timeslots. If the calendar
        /// object cannot be created, or no timeslots are found, the process exits with code 1. If
        /// any of the three XML documents fails to parse, it returns early with the maps empty.
        /// </summary>
        private static void doPeriods(out Dictionary<int, string> periodIDtoDayMap, out Dictionary<string, int> dayNameOrderMap)
        {
            List<int> SIMSPeriodEventIDs = new List<int>();
            periodIDtoDayMap = new Dictionary<int, string>();
            dayNameOrderMap = new Dictionary<string, int>();
            // Only meaningful after getEventIDDayMap has run below; it then chooses between the
            // two timetable-type branches.
            Boolean noWeekends = true;

            try
            {
                GlobalSetting gs = new GlobalSetting(); //Get Half Periods mode from SIMS Cover Settings.
                gs.LoadSettings();
                // SIMShalfPeriodMode is only ever switched on here, never off, so a false setting
                // leaves any earlier value in place.
                if (gs.GlobalSettings.HalfPeriodModeAttribute.Value)
                { SIMShalfPeriodMode = true; };
                Console.WriteLine("Half Period Mode (Cover Settings) - " + (SIMShalfPeriodMode ? forcedNonHalfPeriodMode ? "Yes (but disabled)" : "Yes" : "No"));
                logEntry("Half Period Mode (Cover Settings) - " + (SIMShalfPeriodMode ? forcedNonHalfPeriodMode ? "Yes (but disabled)" : "Yes" : "No"));
            }
            catch (Exception e)
            {
                Console.WriteLine("Error getting Half Period Mode from SIMS Cover Settings."); //Skip Half Period Mode. Log exception and continue.
                logEntry("Error getting Half Period Mode from SIMS Cover Settings. Setting Half Period Mode to false. Exception: " + e.Message);
            }


            // Only event instances between two weeks before today and three months ahead are
            // fetched, so periods and days count only if they occur in that window.
            DateTime fromDate = DateTime.Today.AddDays(-14);
            DateTime toDate = DateTime.Today.AddMonths(3);
            // For one configured system name, and only before a fixed cutoff date, the window
            // starts at a fixed earlier date instead.
            if (mLANREROSysname.ToLower() == "zalvovoschool" && DateTime.Today < new DateTime(2019, 10, 16)) //Due to a SIMS/Apollo error the timetable type has been changed, but the timetable hasn't until 16/10/2019
            {
                fromDate = new DateTime(2019, 9, 16);
            }
            TPCalendar simsTPCal = null;
            try
            {
                simsTPCal = new TPCalendar();
            }
            catch (Exception exce)
            {
                logEntry("Error calling new SIMS.Processes.TPCalendar(): " + exce.Message + "\n" + exce.StackTrace);
            }
            string eventInstances = "";
            string eventTypes = "";
            string eventInfo = "";


            // The three XML fetches depend on the calendar object; without it nothing below can
            // run, so the process waits ten seconds, letting the console message be read, and
            // exits.
            if (simsTPCal != null)
            {
                eventInstances = simsTPCal.GetXmlEventInstances(fromDate, toDate);
                eventTypes = simsTPCal.GetXmlEventTypes();
                eventInfo = simsTPCal.GetXmlEvents();
            }
            else
            {
                logEntry("tpcalendar is null, cannot get periods");
                Console.WriteLine("Unable to retreive periods from SIMS. Please check the permissions of the SIMS user account are correct.");
                Console.WriteLine("Closing in 10 seconds...");
                Thread.Sleep(10000);
                Environment.Exit(1);
            }

            XElement xmlEventInstances;
            try
            {
                // Each document is parsed separately so the log names which of the three was
                // invalid; any failure returns before either output map is filled.
                xmlEventInstances = XElement.Parse(eventInstances);
                if (debugPeriods) logEntry("eventInstances:\n" + eventInstances);
            }
            catch (System.Xml.XmlException)
            {
                logEntry("Error: Event instances not valid XML");
                Console.WriteLine("No event instances returned from SIMS");
                return;
            }
            XElement xmlEventTypes;
            try
            {
                xmlEventTypes = XElement.Parse(eventTypes);
            }
            catch (System.Xml.XmlException)
            {
                logEntry("Error: Event types not valid XML");
                Console.WriteLine("No event types returned from SIMS");
                return;
            }
            XElement xmlEventInfo;
            try
            {
                xmlEventInfo = XElement.Parse(eventInfo);
                if (debugPeriods) logEntry("events:\n" + eventInfo);
            }
            catch (System.Xml.XmlException)
            {
                logEntry("Error: Events not valid XML");
                Console.WriteLine("No events returned from SIMS");
                return;
            }
            //Allow for cases in which an EventId element is not present
            var periods = from et in xmlEventTypes.Descendants("CalendarEventType")
                          join e in xmlEventInfo.Descendants("CalendarEvent") on et.Element("EventTypeID").Value equals e.Element("EventTypeID").Value
                          where
                          (et.Element("Code").Value == "TTPeriod" || et.Element("Code").Value == "TTNTPer") && (e.Element("EventId") != null) &&
                          (xmlEventInstances.Descendants("CalendarEventInstance").Any(i => i.Element("EventId").Value == e.Element("EventId").Value))
                          select new
                          {
                              Periods = e
                          };

            // The periods query joins event types to events on EventTypeID and keeps events of the
            // two timetable-period codes that have an EventId and at least one instance in the
            // window. The query is lazy, so this loop and the two later loops each rerun the join.
            // An EventId that is not an integer makes int.Parse throw here.
            foreach (var x in periods)
            {
                SIMSPeriodEventIDs.Add(int.Parse(x.Periods.Element("EventId").Value));
            }


            // Day events are the TTDay type, need both EventId and DisplayOrder, must occur in the
            // window, and are sorted by DisplayOrder. Like periods, this query is re-evaluated
            // every time days is enumerated.
            var days = from et in xmlEventTypes.Descendants("CalendarEventType")
                       join e in xmlEventInfo.Descendants("CalendarEvent") on et.Element("EventTypeID").Value equals e.Element("EventTypeID").Value
                       where
                       et.Element("Code").Value == "TTDay" && (e.Element("EventId") != null) && (e.Element("DisplayOrder") != null) &&
                       (xmlEventInstances.Descendants("CalendarEventInstance").Any(i => i.Element("EventId").Value == e.Element("EventId").Value))
                       orderby int.Parse(e.Element("DisplayOrder").Value)
                       select new
                       {
                           Days = e
                       };
            if (debugPeriods) { foreach (var d in days) { logEntry("SIMSDays before processing: {0}, Order {1}, ID {2}", d.Days.Element("Description").Value, int.Parse(d.Days.Element("DisplayOrder").Value), d.Days.Element("EventId").Value); } }
            //Having a double timetable means that DisplayOrder is the same across different events, in that case we want to take the eventIDs and list them in numerical order and we can find 
            //the answer by finding the gaps.
            if (days.GroupBy(r => int.Parse(r.Days.Element("DisplayOrder").Value)).Any(g => g.Count() > 1))
            {
                // When DisplayOrder values repeat, the cycles are told apart by event ID. For
                // example, sorted IDs 10..14 and 40..44 have their widest gap (26) after 14, so
                // lastIDinFirstCycle becomes 14.
                int[] eventIDArray = ((from r in days select int.Parse(r.Days.Element("EventId").Value)).OrderBy(x => x)).ToArray();
                int gap = 0;
                int lastIDinFirstCycle = 0;
                try
                {
                    for (int i = 0; i < eventIDArray.Length - 1; i++)
                    {
                        if (eventIDArray[i + 1] - eventIDArray[i] > gap)
                        {
                            gap = eventIDArray[i + 1] - eventIDArray[i];
                            lastIDinFirstCycle = eventIDArray[i];
                        }
                    }
                }
                catch (Exception exc)
                {
                    logEntry("Error while finding when timetable cycle changes. Exception message: " + exc.Message);
                }
                // A widest gap of 1 means the IDs run on with no break, so no split is made and
                // days keeps its DisplayOrder order, duplicates included.
                if (gap > 1)
                {
                    // Each cycle keeps its DisplayOrder order, and the first cycle is listed
                    // before the second.
                    var firstCycle = from r in days where int.Parse(r.Days.Element("EventId").Value) <= lastIDinFirstCycle select r;
                    var secondCycle = from r in days where int.Parse(r.Days.Element("EventId").Value) > lastIDinFirstCycle select r;
                    days = from a in firstCycle.Concat(secondCycle) orderby 1 select a ;
                    if (debugPeriods) logEntry("Multiple Timetable Cycles Detected - SIMSDays Adjusted");
                }
            }
            else
            {
                days = from r in days orderby int.Parse(r.Days.Element("DisplayOrder").Value) select r;
            }
            foreach (var x in days)
            {
                try
                {
                    if (mLANREROSysname == "branovex" && DateTime.Today < new DateTime(2017, 9, 1) && x.Days.Element("Description").Value.StartsWith("0"))
                    { //If it's Monday of first week then SIMS will still have 0Mo etc., and we want that to be in the Week 1 different lessons (to appear greyed out).
                      //Continue is basically how we don't add the weeks 0Mo etc.
                        continue;
                    }
                    // Dictionary.Add throws on a repeated description and the empty catch drops
                    // it, so only the first occurrence of each day name, in the order above, is
                    // kept. A DisplayOrder that does not parse also skips that day.
                    dayNameOrderMap.Add(x.Days.Element("Description").Value, int.Parse(x.Days.Element("DisplayOrder").Value));
                    if (debugPeriods) logEntry("SIMSDays: {0}, Order {1}, ID {2}", x.Days.Element("Description").Value, int.Parse(x.Days.Element("DisplayOrder").Value), x.Days.Element("EventId").Value);
                }
                catch (Exception){}
            }
            // Renumbers days consecutively and leaves gaps for a missing weekend. With Mo1..Fr1
            // holding orders 1 to 5 and Mo2 holding 6, Fr1 sets friday, so at Mo2 (6 == prevOrder
            // + 1) dayOrder jumps from 6 to 8. If Sa1 follows Fr1 and takes 6, the jump at Mo2 is
            // by one, from 7 to 8, so Monday of week two gets 8 in both cases.
            int dayOrder = 1;
            int prevOrder = 0;
            Boolean friday = false;
            Boolean saturday = false;
            //Once RBS can handle a different amount of periods, this can go.
            foreach (string key in new List<string>(dayNameOrderMap.Keys))
            {
                // The week-boundary jump applies only when the Monday's original order follows the
                // previous day directly or restarts at 1.
                if (key.ToLower().Contains("mo") || (key.Length == 2 && key.ToLower().StartsWith("m")) || key.ToLower().Contains("llu") ) //"Mo", "Mn", "M", "Ll"
                {
                    if (friday || saturday)
                    {
                        if (dayNameOrderMap[key] == prevOrder + 1 || dayNameOrderMap[key] == 1)
                        {
                            if (friday) dayOrder = dayOrder + 2;
                            else if (saturday) dayOrder = dayOrder + 1;
                        }
                    }
                }
                // The friday flag survives a following Saturday key so that the next block can
                // turn it into saturday. Any other day clears it.
                if (key.ToLower().Contains("fr") || (key.Length == 2 && key.ToLower().StartsWith("f")) || key.ToLower().Contains("gwe")) //"Fr", "F"
                {
                    friday = true;
                }
                else if (!key.ToLower().Contains("sa"))
                {
                    friday = false;
                }
                // Saturday counts only directly after a Friday. Every other key clears saturday.
                if (friday && key.ToLower().Contains("sa"))
                {
                    friday = false;
                    saturday = true;
                }
                else
                {
                    saturday = false;
                }
                // prevOrder holds the original DisplayOrder, not the new number, because the
                // Monday test compares original orders.
                prevOrder = dayNameOrderMap[key];
                dayNameOrderMap[key] = dayOrder++;
                if (debugPeriods) logEntry("dayNameOrder: {0}, {1}", key, dayNameOrderMap[key]);
            }
            // Keys are period event IDs as integers and values are day names. Lookups below that
            // throw are caught and leave the day name empty.
            periodIDtoDayMap = getEventIDDayMap(SIMSPeriodEventIDs, out noWeekends); //noWeekends is used to determine timetable type later on. Don't use in anything else.

            if (debugPeriods)
            {
                foreach (var x in periods)
                {
                    string dayName = "";
                    try
                    {
                        // Debug only: this compares the day name parsed from the period
                        // description with the one mapped from its event ID.
                        dayName = getSIMSDayName(x.Periods.Element("Description").Value);

                    }
                    catch (Exception){}
                    try
                    {
                        logEntry("periodName: {0}, periodID: {1}, dayName using dayAndWeekName: {3}, dayName from periodID: {2}", x.Periods.Element("Description").Value, x.Periods.Element("EventId").Value, periodIDtoDayMap[int.Parse(x.Periods.Element("EventId").Value)], dayName);
                    }
                    catch (Exception)
                    {
                        logEntry("periodName: {0}, periodID: {1}, dayName using dayAndWeekName: {2}, dayName from periodID: unknown", x.Periods.Element("Description").Value, x.Periods.Element("EventId").Value, dayName);
                    }
                }
            }

            // dayNames collects the distinct days that have at least one mapped period, and it
            // drives the timetable type. uniquePeriodNames removes repeated period names across
            // days.
            HashSet<string> dayNames = new HashSet<string>();
            HashSet<string> uniquePeriodNames = new HashSet<string>();
            {
                //SIMS sometimes returns a period (or the same period with a different stinrg) for the same period on different types of days
                //This section filters out those extra strings
                foreach (var x in periods)
                {
                    string period;
                    int periodID;

                    string eventID;

                    period = x.Periods.Element("Description").Value;
                    periodID = 0;
                    eventID = x.Periods.Element("EventId").Value;

                    bool parsed = int.TryParse(eventID, out periodID);

                    string dayName = "";
                    try
                    {
                        // An event ID missing from the map leaves dayName empty, so that period
                        // adds nothing to either set.
                        dayName = periodIDtoDayMap[int.Parse(eventID)];

                    }
                    catch (Exception)
                    {
                        if (mLANREROSysname != "somethinghere") logEntry("Couldn't find day for period '{0}' (eventID: {1}). This is normal if there has recently been a new timetable cycle in SIMS. If not, check the timetable has been applied correctly in SIMS.", period, eventID);
                    }
                    if (debugPeriods)
                    { try { logEntry("uniquePeriodNames: periodName: {0}, periodID: {1}, eventID: {2}, periodExists: {3}, dayName: {4}, startTime: {5}, endTime: {6}", period, periodID, eventID, parsed, dayName, TimeSpan.Parse(x.Periods.Element("DefaultStartTime").Value), TimeSpan.Parse(x.Periods.Element("DefaultEndTime").Value)); } catch (Exception) { } }
                    if (!string.IsNullOrWhiteSpace(dayName))
                    {
                        dayNames.Add(dayName);
                    }
                    // A period needs a numeric event ID, a non-blank description and a mapped day
                    // before its parsed names are collected.
                    if (parsed == true && !string.IsNullOrWhiteSpace(period) && !string.IsNullOrWhiteSpace(dayName))
                    {
                        List<string> names = getSIMSPeriodID(period); //Get rid of a/b distinction
                        if (debugPeriods)
                        {
                            logEntry("getSIMSPeriodID({0}): {1}", period, string.Join(", ", names));
                        }
                        foreach (var p in names)
                        {
                            uniquePeriodNames.Add(p);
                        }
                    }
                }
            }
            // With four or fewer distinct days the remote timetable type is left unchanged.
            // Timeslots are still built and sent.
            if (dayNames.Count > 4)
            {
                if (days.Any(d => d.Days.Element("Description").Value.ToLower().Contains("sa") || d.Days.Element("Description").Value.ToLower().Contains("su")))
                {
                    // Weeks are counted in blocks of 7 when any day description contains "sa" or
                    // "su", otherwise in blocks of 5. For example, 10 weekday names give (9 / 5) +
                    // 1 = 2 weeks, and 14 names with weekends also give 2.
                    numWeeks = ((dayNames.Count - 1) / 7) + 1;
                }
                else
                {
                    numWeeks = ((dayNames.Count - 1) / 5) + 1;
                }

                // When the first day in order is a Sunday, the type uses the number of day events
                // rather than dayNames.Count, and it includes the weekend.
                string firstDay = days.First().Days.Element("Description").Value;
                int numDays = days.Count();
                if (firstDay.ToLower().Contains("su"))
                {
                    Console.WriteLine("\nSetting the timetable type to {0} days, including the weekend", numDays);
                    logEntry("Setting the timetable type to {0} days, including the weekend", numDays);
                    Console.WriteLine(client.SetTimetableType(numDays, true));
                }
                else
                {
                    // Weekday-only timetables send the distinct day count. Otherwise a whole
                    // number of seven-day weeks is sent, for example 2 weeks gives 14.
                    if (noWeekends)
                    {
                        Console.WriteLine("\nSetting the timetable type to " + dayNames.Count + " days, excluding the weekend");
                        logEntry("Setting the timetable type to " + dayNames.Count + " days, excluding the weekend");
                        Console.WriteLine(client.SetTimetableType(dayNames.Count, false));
                    }
                    else
                    {
                        Console.WriteLine("\nSetting the timetable type to {0} days, including the weekend", numWeeks * 7);
                        logEntry("Setting the timetable type to {0} days, including the weekend", numWeeks * 7);
                        Console.WriteLine(client.SetTimetableType(numWeeks * 7, true));
                    }
                }
            }
            else //Setting the timetabletype is important for the timeslots to match the correct day.
            {
                logEntry("Timetable type not set as only " + dayNames.Count + " returned from SIMS");
            }

            List<PelreRa.RBSTimetableAPI.Timeslot> timeslots = new List<PelreRa.RBSTimetableAPI.Timeslot>();
            int periodNum = 0;

            foreach (var p in uniquePeriodNames)
            {
                // Numeric names get a prefix, so "3" becomes "Period 3". In half-period mode the
                // last character is dropped for the test only, so "3a" becomes "Period 3a".
                string friendlyName = IsParsableInteger(p) ? "Period " + p : p;
                if (SIMShalfPeriodMode && !forcedNonHalfPeriodMode) { friendlyName = IsParsableInteger(p.Remove(p.Length - 1, 1)) ? "Period " + p : p; } // In Half Period Mode, remove the last character - this gets rid of the A and B from Days, e.g. 1A or 1B
                var mapped = new List<string>();
                mapped.Add(p);

                // number follows the set's enumeration order from 0, and each timeslot maps only
                // to its own external ID.
                PelreRa.RBSTimetableAPI.Timeslot t = new PelreRa.RBSTimetableAPI.Timeslot()
                {
                    name = friendlyName,
                    number = periodNum,
                    externalID = p,
                    mappedExternalIDs = mapped
                };

                timeslots.Add(t);

                periodNum++;
            }
            // With multipleTimetables set, timeslots are built but not sent, and no exit follows.
            if (multipleTimetables)
            {
                logEntry("Multiple Timetables mode - skip sending periods");
            }
            else if (timeslots.Count > 0)
            {

                try
                {
                    logEntry("Sending Timeslots to API (" + timeslots.Count + " entries)");
                    Console.WriteLine("\nSending Timeslots to API (" + timeslots.Count + " entries)");
                    Console.WriteLine(client.SetTimeslots(timeslots));
                }
                catch (Exception)
                {
                    // The first failure aborts the client and rebuilds it, and the call is retried
                    // once. A second failure reports the inner exception's message when there is
                    // one and ends the process.
                    client.Abort();
                    try
                    {
                        client = createClient();
                        client.Open();
                        logEntry("Sending Timeslots to API (" + timeslots.Count + " entries)");
                        Console.WriteLine("\nSending Timeslots to API (" + timeslots.Count + " entries)");
                        Console.WriteLine(client.SetTimeslots(timeslots));
                    }
                    catch (Exception ex)
                    {
                        if (ex.InnerException != null)
                        {
                            Console.WriteLine("Error sending timeslots: " + ex.InnerException.Message);
                            logEntry("Error sending timeslots: " + ex.InnerException.Message);
                        }
                        else
                        {
                            Console.WriteLine("Error sending timeslots: " + ex.Message);
                            logEntry("Error sending timeslots: " + ex.Message);
                        }
                        Console.WriteLine("Closing in 10 seconds...");
                        Thread.Sleep(10000);
                        Environment.Exit(1);
                    }
                }
            }
            else
            {
                // Reaching here means no period had a numeric ID, a mapped day and a parsable
                // name, so the process exits rather than run with no timeslots.
                logEntry("0 Timeslots Returned. Please check the timetable has been applied in SIMS via Tools > Academic Management > Apply Timetable.");
                Console.WriteLine("\nNo periods were returned from SIMS. Please check the timetable has been applied in SIMS via Tools > Academic Management > Apply Timetable.");
                Console.WriteLine("Closing in 10 seconds...");
                Thread.Sleep(10000);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Returns the first word of a period description, with the second word appended when a
        /// third word exists. For example, "Mon:Wk1:3" gives "Mon Wk1", and "Mon:3" gives "Mon".
        /// The result is an empty string when nothing matches.
        /// </summary>
        private static string getSIMSDayName(string SIMSPeriod)
        {
            string pattern =@"(\w*)[: .]*(\w*)[: ]*(\w*)"; //Matches e.g. "Fri/Raft/LP/SgA09:00/11:00" => "Fri/Raft", "SubWeek 1-6:Fri:Raft"
            string dayName = "";

            Match m = Regex.Match(SIMSPeriod, pattern, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                dayName = m.Groups[1].Value;
                if (!string.IsNullOrWhiteSpace(m.Groups[3].Value)) { dayName = dayName + " " + m.Groups[2].Value; }
            }
            return dayName;
        }

        /// <summary>
        /// Pulls the period part out of a description. The first pattern needs a day abbreviation
        /// and prefers group 5 over group 4. For example, "Mon:3" matches "Mo", then "n", then ":",
        /// and group 4 captures "3". If that finds nothing, the second pattern takes the word after
        /// a leading token that starts with D or a digit, and its groups 4 and 5 capture the same
        /// text. An empty name returns an empty list.
        /// </summary>
        private static List<string> getSIMSPeriodID(string SIMSPeriod, bool halfPeriodSuffix = false)
        {
            string pattern =@"([12ABGBP]?)[: -]*(Mo|Mn|M|Ll|Tu|We|Wd|W|Th|Gw|Fr|F|Sa|Su)(\w*)[: .]*(?:\d\d:\d\d)?[/]?(\w*\.?-*\w*)[: ]*(\w*)"; //Matches e.g. "wk2 mon p3 09:00" => "p3", "SubWeek 1-6:Fri:Raft"
            string pattern2 = @"()([D0-9](\w*)[\.]?)[: \/]*((\w*))";
            List<string> periodIds = new List<string>();
            string periodName = "";

            Match m = Regex.Match(SIMSPeriod, pattern, RegexOptions.IgnoreCase);
            if (m.Success)
            {
                if (!string.IsNullOrWhiteSpace(m.Groups[5].Value))
                { periodName = m.Groups[5].Value; }
                else if (!string.IsNullOrWhiteSpace(m.Groups[4].Value))
                { periodName = m.Groups[4].Value; }
            }

            if (periodName == "")
            {
                m = Regex.Match(SIMSPeriod, pattern2, RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    if (!string.IsNullOrWhiteSpace(m.Groups[5].Value))
                    { periodName = m.Groups[5].Value; }
                    else if (!string.IsNullOrWhiteSpace(m.Groups[4].Value))
                    { periodName = m.Groups[4].Value; }
                }
            }

            if (periodName != "") //Return all half period acceptable variations
            {
                // In active half-period mode, a name without a suffix is expanded to both halves,
                // so "3" yields "3a" and "3b", and every occurrence lands in the same two
                // timeslots.
                if (SIMShalfPeriodMode && !forcedNonHalfPeriodMode)
                {
                    if (halfPeriodSuffix) //Return all with A/B suffix
                    { periodIds.Add(periodName); }
                    else //Return all without A/B suffix
                    {
                        periodIds.Add(periodName + "a");
                        periodIds.Add(periodName + "b");
                    }
                }
                else //Return entries after cutting off a non-acceptable suffix
                {
                    // When half-period mode is detected but forced off, a lowercase a or b is
                    // removed only if the caller passes halfPeriodSuffix. EndsWith is
                    // case-sensitive, so "3A" is kept as it is.
                    if (SIMShalfPeriodMode && halfPeriodSuffix)
                    {
                        if ((periodName.EndsWith("a")) || (periodName.EndsWith("b")))
                        {
                            periodName = periodName.Substring(0, periodName.Length - 1);
                        }
                    }
                    periodIds.Add(periodName);
                }
            }

            return periodIds;
        }

        /// <summary>
        /// Runs the holidays report, turns each record that has a start date and has not yet ended
        /// into an API holiday, and sends the full list in one call, using the same
        /// single-retry-then-exit pattern as the timeslots.
        /// </summary>
        private static void doHolidays()
        {
            XElement report;
            try
            {
                report = XElement.Parse(runSIMSReport(mHolidaysReportName));
            }
            catch (System.Xml.XmlException)
            {
                logEntry("Error: Holidays not valid XML");
                Console.WriteLine("No holidays returned from SIMS");
                return;
            }

            List <PelreRa.RBSTimetableAPI.Holiday> holidays = new List<PelreRa.RBSTimetableAPI.Holiday>();
            foreach (var x in report.Descendants("Record").Where(e => e.Element("holidayStartDate") != null))
            {
                // The cutoff is yesterday, so a holiday that ended yesterday is still sent, but
                // one that ended two days ago is dropped.
                if (DateTime.Parse(x.Element("holidayEndDate").Value) >= DateTime.Today.AddDays(-1)) //Only send holidays that haven't fully finished yet (or are today)
                {
                    PelreRa.RBSTimetableAPI.Holiday holiday = new PelreRa.RBSTimetableAPI.Holiday();
                    holiday.description = x.Element("holidayType").Value;
                    holiday.start = DateTime.Parse(x.Element("holidayStartDate").Value);
                    holiday.end = DateTime.Parse(x.Element("holidayEndDate").Value);
                    try
                    {
                        // A missing or non-numeric holidayID prints a rights warning, and the
                        // holiday is still added without its externalID being set.
                        holiday.externalID = int.Parse(x.Element("holidayID").Value);
                    }
                    catch (Exception )
                    {
                        Console.WriteLine("Error: please check SIMS user has Third Party Reporting Rights");
                    }
                    holidays.Add(holiday);
                }
            }
            // An empty list is still sent. Unlike timeslots, there is no zero-entry exit here.
            try
            {
                Console.WriteLine("\nSending Holidays to API (" + holidays.Count + " entries)");
                Console.WriteLine(client.SetHolidays(holidays) + "\n");
            }
            catch (Exception)
            {
                // The client is aborted and replaced before the retry, so later calls through
                // `client` use the new instance even if the retry fails before exit.
                client.Abort();
                try
                {
                    client = createClient();
                    client.Open();
                    Console.WriteLine("\nSending Holidays to API (" + holidays.Count + " entries)");
                    Console.WriteLine(client.SetHolidays(holidays) + "\n");
                }
                catch (Exception e)
                {
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Error sending holidays: " + e.InnerException.Message);
                        logEntry("Error sending holidays: " + e.InnerException.Message);
                    }
                    else
                    {
                        Console.WriteLine("Error sending holidays: " + e.Message);
                        logEntry("Error sending holidays: " + e.Message);
                    }
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    Environment.Exit(1);
                }
            }
        }
    }
}
