/*
 * Reads rooms and timetable models from SIMS reports, turns their XML records into Room and
 * Timetable objects, and sends them through the shared static API client, then sends the classes
 * of each relevant model. doTimetables decides whether models are sent by comparing their IDs with
 * the set that timetableDatesChanged keeps on disk, and its model list then feeds
 * doTimetabledClasses. Every API call is tried once and, on any exception, retried once on a
 * freshly created and opened client after aborting the old one. A second failure logs the message
 * and exits the process after ten seconds. getEventIDDayMap walks SIMS calendar days to map
 * timetable period event IDs to the description of the day they fall on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Xml.Linq;
using System.Windows.Forms;
using System.ServiceModel;
using PelreRa.RBSTimetableAPI;

namespace PelreRa
{
    partial class Program
    {
        /// <summary>
        /// Compares only the set of externalIDs, not the dates. If the saved set is {3,4} and the
        /// current models give {4,3}, SetEquals is true, so it returns false and leaves the file
        /// untouched. With no saved file the previous set is empty, so any non-empty current list
        /// returns true. An empty list with no file returns false.
        /// </summary>
        static bool timetableDatesChanged(List<Timetable> currentTimetables)
        {
            // Removing the product version from CommonAppDataPath keeps the saved set at a path
            // that does not change when the version number changes. doTimetables builds the same
            // path to delete this file.
            string path = Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), "timetableExternalID.txt");

            var serializer = new XmlSerializer(typeof(HashSet<int>));
            HashSet<int> previousTimetables = new HashSet<int>();
            HashSet<int> thisTimetable = new HashSet<int>();
            foreach (Timetable tbl in currentTimetables)
            {
                thisTimetable.Add(tbl.externalID);
            }

            if (File.Exists(path))
            {
                using (StringReader reader = new StringReader(File.ReadAllText(path)))
                {
                    // A file that is not a valid serialized HashSet<int> makes Deserialize throw,
                    // and the exception goes to the caller.
                    previousTimetables = (HashSet<int>)serializer.Deserialize(reader);
                }

            }

            if (!thisTimetable.SetEquals(previousTimetables))
            {
                string theXML;
                using (StringWriter stringwriter = new System.IO.StringWriter())
                {
                    serializer.Serialize(stringwriter, thisTimetable);
                    theXML = stringwriter.ToString();
                }
                // The file is rewritten only when the set differs, so it always holds the set from
                // the last call that returned true.
                File.WriteAllText(path, theXML);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the rooms report and sends every record that has a roomID. Invalid XML or zero such
        /// records end the process with exit code 1 before anything is sent.
        /// </summary>
        static void doRooms()
        {
            string theXML = runSIMSReport(mRoomsReportName);
            XElement xRooms;
            try
            {
                xRooms = XElement.Parse(theXML);
            }
            catch (System.Xml.XmlException )
            {
                logEntry("Error: Rooms not valid XML. Please check the SIMS user account has the following permissions: School Administrator, Cover Manager and Third Party Reporter.");
                Console.WriteLine("No rooms returned from SIMS. Please check the SIMS user account has the following permissions: School Administrator, Cover Manager and Third Party Reporter.");
                Console.WriteLine("Closing in 10 seconds...");
                Thread.Sleep(10000);
                System.Environment.Exit(1);
                return;
            }
            List<Room> theSIMSRooms = new List<Room>();
            // Records without a roomID element are skipped. A kept record that lacks roomName or
            // roomDescription throws on .Value, and a roomID that is not an integer makes
            // int.Parse throw.
            IEnumerable<XElement> allRooms = xRooms.Descendants("Record").Where(e => e.Element("roomID") != null); ;
            foreach (XElement theRoom in allRooms)
            {
                Room aRoom = new Room();
                aRoom.name = theRoom.Element("roomName").Value;
                aRoom.description = theRoom.Element("roomDescription").Value;
                aRoom.externalID = int.Parse(theRoom.Element("roomID").Value);
                theSIMSRooms.Add(aRoom);
            }            
            // This also covers well-formed XML whose records all lack roomID.
            if (theSIMSRooms.Count == 0)
            {
                logEntry("Error: No rooms with externalID. Please check the SIMS user account has 'Third Party Reporter' permissions.");
                Console.WriteLine("Please check the SIMS user account has 'Third Party Reporter' permissions.");
                Console.WriteLine("Closing in 10 seconds...");
                Thread.Sleep(10000);
                System.Environment.Exit(1);
                return;
            }            
            try
            {
                Console.WriteLine("\nSending Rooms to API (" + theSIMSRooms.Count + " entries)");
                Console.WriteLine(client.SetRooms(theSIMSRooms));
            }
            catch (Exception)
            {
                // try recreating and resending rooms    
                client.Abort();
                // The new client is assigned to the static field, so later calls in this run use
                // it rather than the aborted one.
                try
                {
                    client = createClient();
                    client.Open();
                    Console.WriteLine("\nSending Rooms to API (" + theSIMSRooms.Count + " entries)");
                    Console.WriteLine(client.SetRooms(theSIMSRooms));
                }
                catch (Exception e)
                {
                    // Shows the inner exception's message when there is one, otherwise the outer
                    // message.
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Error sending rooms: " + e.InnerException.Message);    
                        logEntry("Error sending rooms: " + e.InnerException.Message);
                    }
                    else
                    {
                        Console.WriteLine("Error sending rooms: " + e.Message);
                        logEntry("Error sending rooms: " + e.Message);
                    }
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    // Exit ends the process, so no return statement follows.
                    System.Environment.Exit(1);
                }
            }

        }

        /// <summary>
        /// Returns true only when the models were sent, on the first try or the retry. It returns
        /// false when the report is not valid XML, which leaves timetableModels empty, or when the
        /// ID set is unchanged and forceTimetableSync is off.
        /// </summary>
        static bool doTimetables(out List<Timetable> timetableModels, Dictionary<string, int> dayMap, Dictionary<int, string> periodIDtoDayMap)
        {
            timetableModels = new List<Timetable>();
            XElement xModels;
            try
            {
                xModels = XElement.Parse(runSIMSReport(mTimetableModelsReportName));
            }
            catch (System.Xml.XmlException)
            {
                logEntry("Error: Timetable Models not valid XML");
                Console.WriteLine("No timetable models returned from SIMS");
                return false;
            }
            foreach (XElement theModel in xModels.Descendants("Record").Where(e => e.Element("timetableID") != null))
            {
                Timetable aModel = new Timetable();
                aModel.externalID = int.Parse(theModel.Element("timetableID").Value);
                aModel.description = theModel.Element("timetableDescription").Value;
                // The start date is required and parsed with the current culture. The end date is
                // set only when the element exists and is not blank, because casting a missing
                // XElement to string gives null.
                aModel.start = DateTime.Parse(theModel.Element("timetableStartDate").Value);
                if (!string.IsNullOrWhiteSpace((string)theModel.Element("timetableEndDate")))
                {
                    aModel.end = DateTime.Parse(theModel.Element("timetableEndDate").Value);
                }
                timetableModels.Add(aModel);
            }
            // Because && evaluates left to right, timetableDatesChanged runs first on every call,
            // even when forceTimetableSync is set. The saved ID set is therefore refreshed before
            // the send is attempted.
            if (!timetableDatesChanged(timetableModels) && !forceTimetableSync)
            {
                logEntry("Timetable Models unchanged (" + timetableModels.Count + " entries), not sending");
                Console.WriteLine("\nTimetable Models unchanged");
                return false;
            }
            try
            {
                Console.WriteLine("\nSending Timetable Models to API (" + timetableModels.Count + " entries)");
                Console.WriteLine(client.SetTimetables(timetableModels));
            }
            catch (Exception)
            {
                client.Abort();
                try
                {
                    client = createClient();
                    client.Open();
                    Console.WriteLine("\nSending Timetable Models to API (" + timetableModels.Count + " entries)");
                    Console.WriteLine(client.SetTimetables(timetableModels));
                }
                catch (Exception e)
                {
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Error sending timetable models: " + e.InnerException.Message);
                        logEntry("Error sending timetable models: " + e.InnerException.Message);
                    }
                    else
                    {
                        Console.WriteLine("Error sending timetable models: " + e.Message);
                        logEntry("Error sending timetable models: " + e.Message);
                    }
                    // Forget the models saved by timetableDatesChanged, so that the next sync sends them
                    File.Delete(Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), "timetableExternalID.txt"));
                    // The process exits here, so the deleted file is the only state left for the
                    // next run.
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    System.Environment.Exit(1);
                }
            }
            // Reached after either the first send or a successful retry.
            return true;
        }

        /// <summary>
        /// For each chosen model, builds its class list with getTimetable and sends it under the
        /// model's externalID. A send that fails twice exits the process, so models later in the
        /// list are not sent.
        /// </summary>
        static void doTimetabledClasses(List<Timetable> timetableModels, Dictionary<string, int> dayMap, Dictionary<int, string> periodIDtoDayMap, bool shouldSyncTimetablesModels)
        {
            // All models that have not ended when the models are synced, else only the model in effect today
            List<Timetable> modelsToSend = timetableModels.Where(m => !(m.end < DateTime.Today) && (shouldSyncTimetablesModels || m.start <= DateTime.Today)).ToList();
            // modelsToSend comes from timetableModels, so it is empty here. A Timetable with
            // externalID 0 starting today is added so that today's classes are still sent.
            if (timetableModels.Count == 0)
            {
                modelsToSend.Add(new Timetable() { externalID = 0, start = DateTime.Today });
            }
            foreach (Timetable model in modelsToSend)
            {
                HashSet<string> uniqueClasses;
                // Uses the model's start date when it lies in the future, otherwise today. For
                // example, a model starting next Monday is read from that Monday, while one that
                // started last month is read from today.
                List<Class> classes = getTimetable(model.start > DateTime.Today ? model.start : DateTime.Today, dayMap, out uniqueClasses, periodIDtoDayMap);
                string sending = "Sending Timetable " + model.externalID + " to API (" + classes.Count + " entries, " + uniqueClasses.Count + " unique classes)";
                try
                {
                    logEntry(sending);
                    Console.WriteLine("\n" + sending);
                    // The same classes list and description are reused on the retry, so the
                    // timetable is not rebuilt.
                    Console.WriteLine(client.SetClasses(model.externalID, classes));
                }
                catch (Exception)
                {
                    client.Abort();
                    try
                    {
                        client = createClient();
                        client.Open();
                        logEntry(sending);
                        Console.WriteLine("\n" + sending);
                        Console.WriteLine(client.SetClasses(model.externalID, classes));
                    }
                    catch (Exception e)
                    {
                        if (e.InnerException != null)
                        {
                            Console.WriteLine("Error sending timetable: " + e.InnerException.Message);
                            logEntry("Error sending timetable: " + e.InnerException.Message);
                        }
                        else
                        {
                            Console.WriteLine("Error sending timetable: " + e.Message);
                            logEntry("Error sending timetable: " + e.Message);
                        }
                        Console.WriteLine("Closing in 10 seconds...");
                        Thread.Sleep(10000);
                        System.Environment.Exit(1);
                    }
                }
            }
        }
        
        /// <summary>
        /// Dots are removed before parsing, so "3.5" becomes "35" and returns true. A null value
        /// throws on Replace. TryParse with default styles also accepts a sign and surrounding
        /// white space.
        /// </summary>
        public static bool IsParsableInteger(string theValue)
        {
            int result;
            //return true if parse succeeds
            return int.TryParse(theValue.Replace(".", ""), out result);
        }

        /// <summary>
        /// Maps each period event ID to the description of the TTDay event on its calendar day, and
        /// removes the matched IDs from the caller's periodIDs list. XDay starts true and is
        /// cleared once any day description starts with neither "D" nor "d" and is not an integer
        /// after dot removal. For example, "Day 1" and "2" keep it true, while "Monday" clears it.
        /// </summary>
        private static Dictionary<int, string> getEventIDDayMap(List<int> periodIDs, out bool XDay)
        {
            XDay = true;
            // Records the last calendar date examined inside the window. If no day falls in the
            // window, it stays today and the second load uses today plus one month.
            DateTime dt = DateTime.Today.Date;
            Dictionary<int, string> returnDictionary = new Dictionary<int, string>();
            SIMS.Processes.CalendarBuilder cb = new SIMS.Processes.CalendarBuilder();
                
            cb.Load(DateTime.Today);
            SIMS.Entities.CalendarDayCollection calDays = cb.Days;

            // Check from two weeks ago for the next 3 months
            DateTime startSearchDate = DateTime.Today.AddDays(-14);
            // The window runs from 14 days before today to three months after, both ends
            // inclusive. The second pass uses the same window.
            DateTime endSearchDate = DateTime.Today.AddMonths(3);
            foreach (SIMS.Entities.CalendarDay theCalDay in calDays)
            {
                // Stops scanning once every requested ID has been matched.
                if (periodIDs.Count == 0) break;
                if (theCalDay.Date >= startSearchDate && theCalDay.Date <= endSearchDate)
                        if (periodIDs.Count > 0)
                        {
                            dt = theCalDay.Date;

                            if (debugPeriods) logEntry("Checking date: " + theCalDay.Date.ToShortDateString());
                            SIMS.Entities.EventInstances theDayEvents = theCalDay.Events;
                            string day = "";
                            int eventID = 0;
                            foreach (SIMS.Entities.EventInstance ev in theDayEvents)
                            {
                                if (ev.TypeCode == "TTDay")
                                {
                                    day = ev.Description;
                                    eventID = ev.EventId;
                                    // An empty description makes Substring throw, because it asks
                                    // for one character.
                                    if (day.Substring(0, 1).ToUpper() != "D" && !IsParsableInteger(day)) XDay = false;                                       
                                    if (debugPeriods) 
                                    {
                                        logEntry("Found day '{0}' with ID '{1}'", day, eventID); 
                                        break;
                                    }
                                    else break;
                                }
                            }
                            // A day is mapped only when it has a TTDay event with a positive ID.
                            // Only the first TTDay event of the day is used, because both branches
                            // break.
                            if (day != "" && eventID > 0)
                            {
                                foreach (SIMS.Entities.EventInstance ev in theDayEvents)
                                {
                                    if (debugPeriods) logEntry("Checking day event '{3}' with ID '{4}' for period ID '{0}', code '{1}' and description '{2}'", ev.EventId, ev.TypeCode, ev.Description, day, eventID);
                                    if (ev.TypeCode == "TTPeriod" || ev.TypeCode == "TTNTPer")
                                    {
                                        // The first day on which an event ID is seen wins. Any
                                        // TTPeriod or TTNTPer event is added, even one not in
                                        // periodIDs, in which case Remove simply returns false.
                                        if (!returnDictionary.ContainsKey(ev.EventId))
                                        {
                                            periodIDs.Remove(ev.EventId);
                                            returnDictionary.Add(ev.EventId, day);
                                        }
                                    }
                                }
                            }
                        }
            }

            // If period IDs are still unmatched, this will be as they are not in the loaded range.
            // Load the calendar one month on from the last checked date and continue checks.
            if (periodIDs.Count > 0)
            {
                // Loads the calendar again, based one month after the last date checked, to reach
                // days that the first load did not cover. Days outside the original window are
                // still skipped.
                cb.Load(dt.AddMonths(1));
                foreach (SIMS.Entities.CalendarDay theCalDay in cb.Days)
                {
                    if (periodIDs.Count == 0) break;
                    if (theCalDay.Date >= startSearchDate && theCalDay.Date <= endSearchDate)
                        if (periodIDs.Count > 0)
                        {
                            if (debugPeriods) logEntry("Checking date using {0} as base: " + theCalDay.Date.ToShortDateString(), dt.AddMonths(1));
                            SIMS.Entities.EventInstances theDayEvents = theCalDay.Events;
                            string day = "";
                            int eventID = 0;
                            foreach (SIMS.Entities.EventInstance ev in theDayEvents)
                            {
                                if (ev.TypeCode == "TTDay")
                                {
                                    day = ev.Description;
                                    eventID = ev.EventId;
                                    // Same XDay rule as in the first pass, applied to the newly
                                    // loaded days.
                                    if (day.Substring(0, 1).ToUpper() != "D" && !IsParsableInteger(day)) XDay = false;
                                    if (debugPeriods) 
                                    {
                                        logEntry("Found day '{0}' with ID '{1}'", day, eventID);
                                        break;
                                    }
                                    else break;
                                }
                            }
                            if (day != "" && eventID > 0)
                                foreach (SIMS.Entities.EventInstance ev in theDayEvents)
                                {
                                    if (debugPeriods) logEntry("Checking day event '{3}' with ID '{4}' for period ID '{0}', code '{1}' and description '{2}'", ev.EventId, ev.TypeCode, ev.Description, day, eventID);
                                    if (ev.TypeCode == "TTPeriod" || ev.TypeCode == "TTNTPer")
                                    {

                                        // IDs already mapped in the first pass keep their first
                                        // day.
                                        if (!returnDictionary.ContainsKey(ev.EventId))
                                        {
                                            periodIDs.Remove(ev.EventId);
                                            returnDictionary.Add(ev.EventId, day);
                                        }
                                    }
                                }
                        }
                }
            }
            // IDs that were never found stay in the caller's periodIDs list and have no entry in
            // the returned map.
            return returnDictionary;
 

        }




    }
}
