/*
 * Builds the timetable day map and a per-date calendar mapping that is sent to the API. It also
 * runs the external report importer and reporter programs, finds installation and connection
 * settings in INI files, and handles logging, signature checks, crash reporting and proxy setup.
 * getSIMSRBSDayMap produces the table from day name to day number, and doDayDateMapping uses that
 * table to turn each calendar date into a term entry sent through the shared static client.
 * loadMySIMSReport and runSIMSReport both use escapeArgument and the stored credentials to build
 * command lines, and their failures are logged through logEntry. logEntry writes to a file and
 * then forwards the text to the client, rebuilding the client if sending fails. Several failure
 * paths pause for ten seconds and then end the process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Data.SqlClient;

using SIMS.Processes;
using SIMS.Entities;

using System.Windows.Forms;
using System.Xml.Linq;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using System.Globalization;


using System.Text;
using System.Linq;

using System.Xml;

using System.Diagnostics;

using System.ServiceModel;

using PelreRa.RBSTimetableAPI;
using PelreRa.Update;

using System.Xml.Schema;

namespace PelreRa
{
    internal partial class Program
    {
        private struct ttModel {
            public String description;
            public int externalID;
            public DateTime? end;
            public int classCount;
        };

        /// <summary>
        /// Builds a lookup from every accepted spelling of a timetable day name to a day number.
        /// Monday is 1 and Sunday is 7 in week one, and each later week adds 7. For each weekday it
        /// takes prefixes of length 1 to 9, capped at the full name. Each prefix is paired with a
        /// week number or a week letter, in either order and with or without a space, and
        /// D&lt;n&gt; forms are added too. Keys are only added if absent, so the earlier weekday
        /// wins a clash. Example with numWeeks 2: "Fri" maps to 5, while "Fri2", "2 Fri", "FriB"
        /// and "D12" map to 12.
        /// </summary>
        private static Dictionary<String, int> getSIMSRBSDayMap()
        {
            Dictionary<String, int> dayMap = new Dictionary<String, int>();
            // Week letters are indexed by week number minus one, so numWeeks must not exceed the
            // array length (26, or 2 in the branch below) or the index throws.
            Char[] alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
            // For this one system name the week letters are the two characters O and E instead of
            // A onward.
            if (mLANREROSysname == "somethinghere")
            {
                alpha = "OE".ToCharArray();
            }

            // Days
            for (int i = 0; i < 7; i++)
            {
                // Day or Day prefix
                for (int j = 1; j < 10; j++)
                {
                    // DayOfWeek counts from Sunday as 0, so Sunday is processed first and claims
                    // the single letter "S" before Saturday.
                    DayOfWeek day = (DayOfWeek)i;
                    int subLength = j;
                    // The cap stops Substring from running past short names. Once j passes the
                    // name length, the full name repeats and the ContainsKey checks skip it.
                    if (subLength > day.ToString().Length) subLength = day.ToString().Length;

                    String dayName = day.ToString().Substring(0, subLength);

                    // nasty handling of spec days
                    if (j == 1 && day == System.DayOfWeek.Thursday)
                    {
                        // The single letter "T" already belongs to Tuesday, which comes earlier in
                        // the loop, so Thursday's one-letter form is "Th".
                        dayName = "Th";
                    }
                    if (j == 1 && day == System.DayOfWeek.Saturday)
                    {
                        // Likewise "S" is already Sunday's, so Saturday's one-letter form is "Sa".
                        dayName = "Sa";
                    }

                    // ensure rotation is sun,mon,tue,wed,thu,fri,sat,sun,mon
                    int i2 = i == 0 ? i + 7 : i;

                    // The bare name, with no week marker, maps to the week-one number.
                    if (!dayMap.ContainsKey(dayName))
                        dayMap.Add(dayName, i2);

                    for (int weeks = 1; weeks <= numWeeks; weeks++)
                    {
                        String week = alpha[weeks - 1].ToString();
                        // Example: Wednesday (3) in week 3 gives 3 + 2*7 = 17.
                        int day2 = i2 + (((weeks - 1))*7);

                        // F1
                        if (!dayMap.ContainsKey(dayName + weeks.ToString())) dayMap.Add(dayName + weeks.ToString(), day2);
                        // 1F
                        if (!dayMap.ContainsKey(weeks.ToString() + dayName)) dayMap.Add(weeks.ToString() + dayName, day2);

                        // FA
                        if (!dayMap.ContainsKey(dayName + week)) dayMap.Add((dayName + week), day2);
                        // AF
                        if (!dayMap.ContainsKey(week + dayName)) dayMap.Add((week + dayName), day2);
                        // D<number>
                        if (!dayMap.ContainsKey("D" + day2)) dayMap.Add("D" + day2, day2);

                        // F 1
                        if (!dayMap.ContainsKey(dayName + " " + weeks.ToString())) dayMap.Add(dayName + " " + weeks.ToString(), day2);
                        // 1 F
                        if (!dayMap.ContainsKey(weeks.ToString() + " " + dayName)) dayMap.Add(weeks.ToString() + " " + dayName, day2);
                        // F A
                        if (!dayMap.ContainsKey(dayName + " " + week)) dayMap.Add(dayName + " " + week, day2);
                        // A F
                        if (!dayMap.ContainsKey(week + " " + dayName)) dayMap.Add(week + " " + dayName, day2);
                        // D <number>
                        if (!dayMap.ContainsKey("D " + day2)) dayMap.Add("D " + day2, day2);
                    }
                }
            }

            return dayMap;
        }

        /// <summary>
        /// Turns calendar days from today onward into one single-day Term per date, then sends the
        /// whole list to the API through client.SetTerms. Each Term carries the number that
        /// dayNameOrderMap gives for that date's timetable day name. termsToSend is always
        /// assigned; it stays empty and nothing is sent if the calendar XML cannot be parsed. Dates
        /// whose day name is missing from the map are reported and skipped rather than stopping the
        /// run.
        /// </summary>
        private static void doDayDateMapping(Dictionary<String, int> dayNameOrderMap,
            out List<Term> termsToSend)
        {
            termsToSend = new List<Term>();

            Boolean gotCalendarMap = true;

            // debugString collects CSV rows of date, day name and day number, and is only logged
            // when debugPeriods is set.
            String debugString = "Date,DayName,RBSday\n";

            // sift dates
            TPCalendar c = new TPCalendar();
            // The calendar arrives as an XML string. It is parsed first so that malformed data
            // ends the method before anything is sent.
            String xmlDays = c.GetXmlDays();
            XElement xmlTTDays;

            // Check well formed
            try
            {
                xmlTTDays = XElement.Parse(xmlDays);
                if (debugPeriods) logEntry(String.Format("xmlTTDays: \n{0}", xmlTTDays));
            }
            catch (XmlException)
            {
                logEntry("Error: Date Mapping not valid XML");
                Console.WriteLine("No date mapping returned from SIMS");
                return;
            }

            // Only add DatesMap to DayMap if calendar is not 'plain'
            // which is the ordered string 'MTWT FSSM TWTF SSMT WTFS MTWT'
            // Detection for this is when two consequtive dates are the same
            // day name. NB: this will not work if this was year wraps around.

            var timetableDays = from e in xmlTTDays.Descendants("CalendarDay")
                                where !e.Element("TimetableDayName").IsEmpty && !e.Element("CalendarDate").IsEmpty &&
                                DateTime.Parse(e.Element("CalendarDate").Value) >= DateTime.Today
                                select e;

            DateTime lastDateTime = new DateTime(1900, 1, 1);
            DateTime termStartDateTime = new DateTime(1900, 1, 1);
            DateTime thisDateTime = new DateTime(1900, 1, 1);

            String lastDayName = "";
            String thisDayName = "";

            String termStartDayName = "";
            int numDayNameErrors = 0;
            foreach (XElement xe in timetableDays)
            {
                thisDayName = xe.Element("TimetableDayName").Value;
                thisDateTime = DateTime.Parse(xe.Element("CalendarDate").Value);

                if (gotCalendarMap)
                {
                    // lanreroDay stays -1 when the lookup throws, and that is what keeps the date
                    // out of termsToSend.
                    int lanreroDay = -1;
                    try
                    {
                        lanreroDay = dayNameOrderMap[thisDayName];
                    }
                    catch (KeyNotFoundException)
                    {
                        // Because of the post-increment, the first ten missing names (counts 0 to
                        // 9) are printed and logged; later ones are only counted.
                        if (numDayNameErrors++ < 10)
                        {
                            Console.WriteLine("Error: could not find day called '" + thisDayName + "' for " + thisDateTime.ToString() + ". This is normal if the sync is running for the first time. If not, please contact support.");
                            logEntry("Error running doDayMapping: '" + thisDayName + "' was not found in dayMap for " + thisDateTime.ToString());
                        }
                    }

                    // set the LANRERO Day order_id that corresponds to ThisDayName of SIMS
                    if (lanreroDay != -1)
                    {
                        // Each date becomes a one-day Term whose start and end are the same date.
                        // Its startDay is the mapped number; for example, a date named "Mon2" with
                        // numWeeks 2 gets startDay 8.
                        Term t = new Term();
                        t.description = "SIMS Calendar Map";
                        t.start = thisDateTime;
                        t.end = t.start;
                        t.startDay = lanreroDay;

                        termsToSend.Add(t);
                        debugString += thisDateTime + "," + thisDayName + "," + lanreroDay + "\n";
                    }
                }
                else
                {
                    // create term start/end
                    // Calculate Term Time Dates based on the LANRERO Day maps
                    if (lastDayName == "") lastDayName = thisDayName;
                    if (dayNameOrderMap[thisDayName] !=
                        nextTermDay(dayNameOrderMap, dayNameOrderMap[lastDayName], 1) ||
                        !DateTime.Equals(thisDateTime, lastDateTime.AddDays(1)))
                    {
                        // short circuit here for weekend reported as month thru fri ... nothing a bit of sense 
                        // cannot sort out here can save for client to fudge....lat night to close it off
                        // LEAVE IN thou as nothing else is close to being accurate, say thursday month thru friday friday went to monday
                        if (thisDateTime.DayOfWeek == DayOfWeek.Monday && lastDateTime.DayOfWeek == DayOfWeek.Friday 
                            &&  dayNameOrderMap[thisDayName] == nextTermDay(dayNameOrderMap, dayNameOrderMap[lastDayName], 3))
                        {
                        }
                        else
                        {
                            // add a term Not a date gap was found
                            if (termStartDayName != "")
                            {
                                Term t = new Term();
                                t.description = "Term";
                                t.start = termStartDateTime;
                                t.end = lastDateTime;
                                t.startDay = dayNameOrderMap[termStartDayName];
                                termsToSend.Add(t);
                            }
                            // We've hit a new term
                            termStartDateTime = new DateTime(thisDateTime.Ticks);
                            termStartDayName = thisDayName;
                        }
                    }
                    lastDateTime = new DateTime(thisDateTime.Ticks);
                    lastDayName = thisDayName;
                }
            }

            // Send last term
            if (gotCalendarMap == false && termStartDayName != "")
            {
                Term t = new Term();
                t.description = "Term";
                t.start = termStartDateTime;
                t.end = lastDateTime;
                t.startDay = dayNameOrderMap[termStartDayName];
                termsToSend.Add(t);
            }

            if (debugPeriods) logEntry(debugString);

            try
            {
                // Send code
                Console.WriteLine("\nSending Date Mapping to API (" + termsToSend.Count + " entries)");
                // The value SetTerms returns is printed as it is.
                Console.WriteLine(client.SetTerms(termsToSend));
            }
            catch (Exception)
            {
                // On any failure the client is aborted, rebuilt through createClient, opened, and
                // the send is tried once more. A second failure prints and logs the inner
                // exception's message if there is one, otherwise the outer message, then waits ten
                // seconds and exits with code 1.
                client.Abort();
                try
                {
                    client = createClient();
                    client.Open();

                    Console.WriteLine("\nSending Date Mapping to API (" + termsToSend.Count + " entries)");
                    Console.WriteLine(client.SetTerms(termsToSend));

                }
                catch (Exception e2)
                {
                    if (e2.InnerException != null)
                    {
                        Console.WriteLine("Error sending date mapping: " + e2.InnerException.Message);
                        logEntry("Error sending date mapping: " + e2.InnerException.Message);
                    }
                    else
                    {
                        Console.WriteLine("Error sending date mapping: " + e2.Message);
                        logEntry("Error sending date mapping: " + e2.Message);
                    }
                    Console.WriteLine("Closing in 10 seconds...");
                    System.Threading.Thread.Sleep(10000);
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Returns the day number numToAdd steps after cur, wrapping past the largest. It relies on
        /// the map's values being the unbroken run 1..7*numWeeks that getSIMSRBSDayMap produces, so
        /// sorted index cur-1 holds cur. Example with values 1 to 14: cur 14 with numToAdd 1 gives
        /// index (13+1)%14 = 0, which is day 1; cur 5 with numToAdd 3 gives index 7, which is day
        /// 8.
        /// </summary>
        private static int nextTermDay(Dictionary<string, int> dayMap, int cur, int numToAdd)
        {
            List<int> termDayMap = dayMap.Values.Distinct().ToList();
            termDayMap.Sort();
            int curIndex = cur - 1;

            int nextIndex = (curIndex + numToAdd) % termDayMap.Count;

            return termDayMap.ElementAt(nextIndex);
        }

        /// <summary>
        /// If CurrEntities.dll is missing beside this executable but present in the installation
        /// folder, copies it over. It then starts a new instance of the program, which loads with
        /// the DLL in place, and exits this one with code 0. A copy failure is only printed, and
        /// the run continues without restarting.
        /// </summary>
        private static void checkHaveRequiredSIMSDLLs()
        {
            bool reboot = false;
            string s = "CurrEntities";
            try
            {
                if ((!File.Exists(Path.Combine(Application.StartupPath, s + ".dll"))) &&
                    File.Exists(Path.Combine(mSimsLocation, s + ".dll")))
                {
                    File.Copy(Path.Combine(mSimsLocation, s + ".dll"), Path.Combine(Application.StartupPath, s + ".dll"));
                    reboot = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error copying SIMS DLL (" + s + ".dll to local folder: " + e.Message);
            }

            if (reboot)
            {
                logEntry("Copied " + s + ".dll to local folder, restarting...");
                Process.Start(Application.ExecutablePath);
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line, where
        /// backslashes are literal unless they come before a quote. A run of n backslashes before a
        /// quote becomes 2n+1 backslashes plus the quote, and backslashes elsewhere are kept.
        /// Trailing backslashes are doubled because the caller appends the closing quote. Example:
        /// a\"b becomes a\\\"b, and C:\dir\ becomes C:\dir\\. Null gives an empty string; the
        /// surrounding quotes are added by the caller.
        /// </summary>
        private static String escapeArgument(String value)
        {
            if (value == null) return "";
            StringBuilder sb = new StringBuilder();
            // Backslashes are counted rather than copied at once, because how many to emit depends
            // on the character that follows them.
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Imports without naming a server, so no /ServerName or /DatabaseName switch is passed.
        /// </summary>
        private static Boolean loadMySIMSReport(String importFile)
        {
            return loadMySIMSReport(importFile, "", "");
        }
        /// <summary>
        /// Runs commandreportimporter.exe from the installation folder to import the report
        /// definition in importFile, then judges the result by fixed phrases in its console output.
        /// Only the success phrase returns. Every other outcome, including failure to start the
        /// process, logs the reason, waits ten seconds and exits with code 1, so callers only ever
        /// see true. database is used only when server is non-empty.
        /// </summary>
        private static Boolean loadMySIMSReport(String importFile, String server, String database)
        {
            String importSwitch = "";

            if (server != "")
            {
                importSwitch += " /ServerName:\"" + escapeArgument(server) + "\"";
                importSwitch += " /DatabaseName:\"" + escapeArgument(database) + "\"";
            }

            importSwitch += " /report:\"" + escapeArgument(importFile) + "\"";
            // A user name containing a backslash switches to /Trusted, and then neither the user
            // name nor the password is passed.
            if (mSimsUserName.Contains("\\"))
            {
                importSwitch += " /Trusted";
            }
            else
            {
                importSwitch += " /USER:\"" + escapeArgument(mSimsUserName) + "\" /PASSWORD:\"" + escapeArgument(mPassword) + "\"";
            }

            Process importProcess = new Process();
            importProcess.StartInfo.UseShellExecute = false;
            importProcess.StartInfo.CreateNoWindow = true;
            importProcess.StartInfo.RedirectStandardOutput = true;
            importProcess.StartInfo.ErrorDialog = true;
            importProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            importProcess.StartInfo.FileName = Path.Combine(mSimsLocation, "commandreportimporter.exe");
            importProcess.StartInfo.Arguments = importSwitch;

            try
            {
                importProcess.Start();
            }
            catch (Exception ex)
            {
                logEntry("Report Import: Error - " + ex.ToString());

                Console.WriteLine("Error importing report definitions. Please check the SIMS username and password is correct and try again.");
                Console.WriteLine("Closing in 10 seconds...");
                System.Threading.Thread.Sleep(10000);
                Environment.Exit(1);

                return false;
            }
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // output pipe while this process waits for it to exit.
            String response = importProcess.StandardOutput.ReadToEnd();

            importProcess.WaitForExit();
            importProcess.Close();

            // The phrases are tested in this order and the first match decides the message. Output
            // containing none of them counts as a general failure.
            if (response != null)
            {
                if (response.Contains("Report Definition Successfully Imported"))
                {
                    return true;
                }
                else if (response.Contains("Report not found"))
                {
                    logEntry("Report Import: Report not found - " + response);

                    Console.WriteLine("Error importing report definitions. The report was not found. Please try re-installing the SIMS Client.");
                    Console.WriteLine("Closing in 10 seconds...");
                    System.Threading.Thread.Sleep(10000);
                    Environment.Exit(1);
                    return false;
                }
                else if (response.Contains("Connect.ini"))
                {
                    logEntry("Report Import: Incorrect Connect.ini file - " + response);

                    Console.WriteLine("SIMS CommandLineImporter could not read the Connect.ini file. Please verify the user account used to run this program has permissions to access the Connect.ini file if it is on a network drive.");
                    Console.WriteLine("Closing in 10 seconds...");
                    System.Threading.Thread.Sleep(10000);
                    Environment.Exit(1);
                    return false;
                }
                else if (response.Contains("Login failed for user"))
                {
                    logEntry("Report Import: Login failed for user - " + response);

                    Console.WriteLine("Could not login to SIMS with the username and password provided. Please check they are correct and have appropriate permissions.");
                    Console.WriteLine("Closing in 10 seconds...");
                    System.Threading.Thread.Sleep(10000);
                    Environment.Exit(1);
                    return false;
                }
                else
                {
                    logEntry("Report Import: Import failed - " + response);

                    Console.WriteLine("Report Import Failed");
                    Console.WriteLine("Closing in 10 seconds...");
                    System.Threading.Thread.Sleep(10000);
                    Environment.Exit(1);
                    return false;
                }
            }
            else
            {
                logEntry("Report Import: Import failed - Unknown reason - importer did not respond");

                Console.WriteLine("Report Import Failed");
                Console.WriteLine("Closing in 10 seconds...");
                System.Threading.Thread.Sleep(10000);
                Environment.Exit(1);
                return false;
            }
        }
        /// <summary>
        /// Runs the report with parameters but without /ServerName or /DatabaseName switches.
        /// </summary>
        private static String runSIMSReport(String reportName, String parameters)
        {
            return runSIMSReport(reportName, "", "", parameters);
        }
        /// <summary>
        /// Runs the report against mSimsDbServer and mSimsDatabase with no parameter file.
        /// </summary>
        private static String runSIMSReport(String reportName)
        {
            return runSIMSReport(reportName, mSimsDbServer, mSimsDatabase, "");
        }
        /// <summary>
        /// Runs commandreporter.exe quietly for reportName and returns its standard output. An
        /// empty string means failure: the process would not start, its output began with
        /// &lt;CommandReporterError&gt; (exit code set to -5), or no output came back (exit code
        /// -4). Setting Environment.ExitCode does not stop the program; it only sets the code used
        /// when the program later ends.
        /// </summary>
        private static String runSIMSReport(String reportName, String server, String database, String parameters)
        {
            String exportSwitch = "";
            exportSwitch += " /report:\"" + escapeArgument(reportName) + "\"";
            exportSwitch += " /QUIET";

            if (server != "")
            {
                exportSwitch += " /ServerName:\"" + escapeArgument(server) + "\"";
                exportSwitch += " /DatabaseName:\"" + escapeArgument(database) + "\"";
            }

            if (mSimsUserName.Contains("\\"))
            {
                exportSwitch += " /Trusted";
            }
            else
            {
                exportSwitch += " /USER:\"" + escapeArgument(mSimsUserName) + "\" /PASSWORD:\"" + escapeArgument(mPassword) + "\"";
            }

            // Parameters are passed in a file named with /Paramfile. The text is written to
            // timetableparams.xml in the common application-data folder, whose path has the
            // version text removed. If writing is refused with UnauthorizedAccessException, the
            // report runs without parameters; other write errors propagate to the caller.
            if (parameters != "")
            {
                String reportParameters = "";
                try
                {
                    StreamWriter sw = new StreamWriter(Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), "timetableparams.xml"));
                    sw.WriteLine(parameters);
                    sw.Flush();
                    sw.Close();

                    reportParameters = " /Paramfile:\"" + Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), "timetableparams.xml") + "\"";
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.WriteLine("Error accessing parameters for SIMS report: " + e.Message);
                    logEntry("Error accessing parameters for SIMS report: " + e.Message);
                    reportParameters = "";
                }
                exportSwitch += reportParameters;
            }

            Process thisReport = new Process();
            thisReport.StartInfo.UseShellExecute = false;
            thisReport.StartInfo.CreateNoWindow = true;
            thisReport.StartInfo.RedirectStandardOutput = true;
            thisReport.StartInfo.ErrorDialog = true;
            thisReport.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            thisReport.StartInfo.FileName = Path.Combine(mSimsLocation, "commandreporter.exe");
            thisReport.StartInfo.Arguments = exportSwitch;
            try
            {
                thisReport.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error running commandreporter.exe: " + e.Message);
                logEntry("Error running commandreporter.exe: " + e.Message);
                return "";
            }
            String response = thisReport.StandardOutput.ReadToEnd();
            
            thisReport.WaitForExit();
            thisReport.Close();
            if (response != null)
            {
                if (response.StartsWith("<CommandReporterError>"))
                {
                    Console.WriteLine("There was an error running the SIMS report");
                    logEntry("Report Execution: Error - " + response);
                    Environment.ExitCode = -5;
                    return "";
                }
                else
                {
                    return response;
                }
            }
            else
            {
                logEntry("Report Execution Error: No information back from commandreporter");
                Environment.ExitCode = -4;
                return "";
            }
        }

        /// <summary>
        /// Reads SIMSDotNetDirectory from the Setup section of SIMS.INI in the Windows folder and
        /// returns it trimmed. It logs and returns an empty string when the file is absent or the
        /// value is empty.
        /// </summary>
        private static String locateSIMSFolder()
        {
            String windowsPath;
            String simsExeFolder = "";

            windowsPath = Environment.GetEnvironmentVariable("Windir");
            if (File.Exists(windowsPath + "\\SIMS.INI"))
            {
                simsExeFolder = ReadINI("Setup", "SIMSDotNetDirectory", windowsPath + "\\SIMS.INI");
            }

            simsExeFolder = simsExeFolder.Trim();

            if (simsExeFolder == "")
            {
                logEntry("Report Setup: Failed to find SIMS.INI in the Windows folder - SIMS may not be properly installed or there may be an issue with access rights");
            }
            return simsExeFolder;

        }
        /// <summary>
        /// Reads one value through GetPrivateProfileString with an empty default and a
        /// 255-character buffer. A missing file, section or key gives "", and longer values are cut
        /// to 254 characters.
        /// </summary>
        public static String ReadINI(String section, String key, String file)
        {
            StringBuilder retVal = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", retVal, 255,
              file);

            return retVal.ToString();
        }
        /// <summary>
        /// Finds the database server and name by following a chain of connect.ini files. It starts
        /// with connect.ini in the folder named in SIMS.INI. While a file's SIMSConnection section
        /// has a Redirect, it moves to connect.ini in that folder, for at most 20 hops. ServerName
        /// and DatabaseName are read from the file where the chain stopped, and searchfolder
        /// receives a readable trace of each file consulted. Without SIMS.INI all three outputs are
        /// empty strings.
        /// </summary>
        private static void getSIMSDatabase(out String database, out String server, out String searchfolder)
        {
            String tempsearchfolder = "";

            database = server = "";

            String windowsPath;
            String simsIni, simsExeFolder;

            windowsPath = Environment.GetEnvironmentVariable("Windir");

            simsIni = windowsPath + "\\SIMS.INI";
            if (File.Exists(simsIni))
            {
                tempsearchfolder += "Looking in " + simsIni + " for SIMSDotNetDirectory\n";

                simsExeFolder = ReadINI("Setup", "SIMSDotNetDirectory", simsIni);
                int numRedirects = 0;

                String lookInFile = Path.Combine(simsExeFolder, "connect.ini");
                // Example: if the first connect.ini redirects to folder R, and R\connect.ini has
                // no Redirect, the values come from R\connect.ini. The pre-increment caps Redirect
                // reads at 20, so a redirect cycle ends instead of looping forever.
                while (!(lookInFile == "") && (++numRedirects <= 20))
                {
                    tempsearchfolder += "Redirect to " + lookInFile + " for SIMSConnection\n";

                    String redirect = ReadINI("SIMSConnection", "Redirect", lookInFile);
                    if (redirect == "")
                    {
                        break;
                    }
                    lookInFile = Path.Combine(redirect, "connect.ini");
                }

                server = ReadINI("SIMSConnection", "ServerName", lookInFile);
                database = ReadINI("SIMSConnection", "DatabaseName", lookInFile);

                tempsearchfolder += "ServerName: " + server + " in " + lookInFile + "\n";
                tempsearchfolder += "DatabaseName: " + database + " in " + lookInFile;

            }

            searchfolder = tempsearchfolder;

            server = server.Trim();
            database = database.Trim();
        }

        /// <summary>
        /// Reports whether the object's runtime type has a public method with this name. GetMethod
        /// throws AmbiguousMatchException when several overloads share the name, and that counts as
        /// a match. objectToCheck must not be null.
        /// </summary>
        public static bool HasMethod(object objectToCheck, string methodName)
        {
            try
            {
                return objectToCheck.GetType().GetMethod(methodName) != null;
            }
            catch (System.Reflection.AmbiguousMatchException)
            {
                // ambiguous means there is more than one result,
                // which means: a method with that name exists
                return true;
            }
        }

        /// <summary>
        /// Returns true only when WinTrust.VerifyEmbeddedSignature accepts the file's embedded
        /// signature and the signing certificate's subject contains a fixed CN text. If the file
        /// has no signature, is missing or is a bad image, the error is caught and printed and the
        /// result is false. Other exception types reach the caller.
        /// </summary>
        internal static bool isFileSignedByLANRERO(string file)
        {
            bool signedByLANRERO = false;

            try
            {
                // CreateFromSignedFile extracts the signer's certificate from the file's
                // Authenticode signature and throws CryptographicException when there is none.
                X509Certificate2 cert = new X509Certificate2(X509Certificate2.CreateFromSignedFile(file));
                bool hasEmbeddedSignature = WinTrust.VerifyEmbeddedSignature(file);

                // Certificate validation is disabled for self-cert
                // Leaving `true &&` so we can add it back one day keeping code engagement as low as possible
                if (hasEmbeddedSignature && true && cert.Subject.Contains("CN=Northwind Scheduling Co"))
                {
                    signedByLANRERO = true;
                }
                if (!signedByLANRERO)
                {
                    // When the file is rejected, the three inputs are logged for diagnosis.
                    // cert.Verify() runs a chain check here only for this log entry and does not
                    // affect the result.
                    logEntry("WinTrust.VerifyEmbeddedSignature: {0}\ncert.Verify: {1}\ncert.Subject.Contains: {2}",
                        hasEmbeddedSignature,
                        cert.Verify(),
                        cert.Subject.Contains("CN=Northwind Scheduling Co")
                        );
                }
            }
            catch (CryptographicException ce)
            {
                Console.WriteLine("There is no digital signature for the file " + file + ": " + ce.Message);
            }
            catch (FileNotFoundException fnfe)
            {
                Console.WriteLine("There is no digital signature for the file " + file + ": " + fnfe.Message);
            }
            catch (System.BadImageFormatException bife)
            {
                Console.WriteLine("The digital signature is invalid for the file " + file + ": " + bife.Message);
            }

            return signedByLANRERO;
        }

        /// <summary>
        /// Appends a timestamped line to the log file in the common application-data folder, then
        /// forwards the same text to the API through client.sendMessage. If sending fails, the
        /// client is aborted and recreated, each message in the exception chain is sent, and then
        /// the original entry is sent again. Any failure during that recovery is swallowed, but a
        /// failure writing the file is not caught.
        /// </summary>
        internal static void logEntry(string entry, params object[] args)
        {
            // string.Format runs only when arguments are given, so plain entries containing
            // braces, such as XML or exception text, are written as they are.
            string message = (args == null || args.Length == 0) ? entry : string.Format(entry, args);

            using (StreamWriter file = new StreamWriter(Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), mLogFile), true))
            {
                file.WriteLine(DateTime.Now.ToString() + ":   " + message);
                file.Flush();
                file.Close();
            }

            try
            {
                client.sendMessage(message);
            }
            catch (Exception e)
            {
                // Close  connection
                try
                {
                    client.Abort();
                }
                catch (Exception)
                {
                }

                try
                {
                    client = createClient();
                    client.Open();

                    while (e != null)
                    {
                        client.sendMessage("Error sending log to API: " + e.Message);
                        e = e.InnerException;
                    }

                    client.sendMessage(message);

                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Once the log file passes 30 MiB (31,457,280 bytes), only its last 5 MiB (5,242,880
        /// bytes) is kept. That tail is copied into memory, the file is cut to that length, and the
        /// tail is written back from the start. The file must already exist, because it is opened
        /// with FileMode.Open.
        /// </summary>
        private static void truncateLog()
        {
            int maxLogsize = 1024 * 1024 * 30;
            int reducesizeto = 1024 * 1024 * 5;

            using (MemoryStream newStream = new MemoryStream(reducesizeto))
            using (FileStream SourceStream = new FileStream(Path.Combine(Application.CommonAppDataPath.Replace(Application.ProductVersion, ""), mLogFile),
                FileMode.Open, FileAccess.ReadWrite))
            {
                if (SourceStream.Length > maxLogsize)
                {
                    SourceStream.Seek(-reducesizeto, SeekOrigin.End);

                    byte[] bytes = new byte[reducesizeto];
                    SourceStream.Read(bytes, 0, reducesizeto);
                    newStream.Write(bytes, 0, reducesizeto);

                    newStream.Position = 0;
                    SourceStream.SetLength(reducesizeto);
                    SourceStream.Position = 0;

                    newStream.CopyTo(SourceStream);
                }
            }
        }

        /// <summary>
        /// Logs the exception's message, inner message, full text, stack trace and source as
        /// separate entries. It then prints a notice, waits ten seconds and exits with code 1.
        /// </summary>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;

            logEntry("Unhandled Exception Message: " + ex.Message);
            if (ex.InnerException != null)
            {
                logEntry("Unhandled Exception Inner Message: " + ex.InnerException.Message);
            }
            try
            {
                logEntry("Unhandled Exception: " + ex.ToString());
            }
            catch (Exception f)
            {
                logEntry("Error outputting unhandled exception: " + f.Message);
            }
            // StackTrace and Source can be null, so each ToString call has its own try, and a
            // failure there only logs a secondary message.
            try
            {
                logEntry("Unhandled Exception StackTrace: " + ex.StackTrace.ToString());
            }
            catch (Exception f)
            {
                logEntry("Error outputting unhandled exception StackTrace: " + f.Message);
            }
            try
            {
                logEntry("Unhandled Exception Source: " + ex.Source.ToString());
            }
            catch (Exception f)
            {
                logEntry("Error outputting unhandled exception Source: " + f.Message);
            }
            Console.WriteLine("There was an error running the SIMS Client. Please contact support. Closing in 10 seconds...");
            System.Threading.Thread.Sleep(10000);
            Environment.Exit(1);
        }

        /// <summary>
        /// Sets the process-wide WebRequest.DefaultWebProxy from the saved settings. automatic
        /// installs a WebProxy with no address, which sends requests directly; autoDetect takes the
        /// system default proxy; manual uses p.address. For the last two, the credentials are
        /// either the current user's default network credentials or p.username and p.password. If
        /// building the manual proxy throws, for example on an invalid address, the error is
        /// swallowed and the previous proxy stays.
        /// </summary>
        private static void setProxy(Proxy p)
        {

            if (p.proxyType == Proxy.ProxyType.automatic)
            {
                WebRequest.DefaultWebProxy = new WebProxy();
            }
            else if (p.proxyType == Proxy.ProxyType.autoDetect)
            {
                WebRequest.DefaultWebProxy = WebProxy.GetDefaultProxy();
                if (p.useDefaultCredentials)
                {
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                else
                {
                    WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(p.username, p.password);
                }
            }
            else if (p.proxyType == Proxy.ProxyType.manual)
            {
                try
                {
                    WebRequest.DefaultWebProxy = new WebProxy(p.address);
                    if (p.useDefaultCredentials)
                    {
                        WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                    else
                    {
                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(p.username, p.password);
                    }
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
