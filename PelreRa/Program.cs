/*
 * Runs a console sync that, for each configured system, opens a WCF client to the timetable API,
 * finds the local SIMS install and database, logs in through TPLoginHelper, reads remote settings
 * and, when these enable it, runs the rooms, periods, date mapping, timetable, suspension, holiday
 * and cover steps before telling the API it has finished. Systems come from SettingsManager, which
 * can list several, or from Settings, which yields exactly one. Per-system values sit in static
 * fields that runSync overwrites at the top of each loop pass, and createClient and the assembly
 * resolver read them, so those fields must be set before either is used. The periods step fills
 * the day maps, and the date-mapping step fills the term list that the timetable and cover steps
 * consume. A failed connection, database lookup, report load or login skips to the next system,
 * while a failure to create a client or to send the final notice ends the process.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

using PelreRa.RBSTimetableAPI;

using TPLoginProcess;
using System.Reflection;

namespace PelreRa
{
    partial class Program
    {
        /// <summary>
        /// Win32 INI reader: it copies the value of key in section of filePath into retVal, up to
        /// size characters, falls back to def when the key is absent, and returns the number of
        /// characters copied.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        // This run Room, Timetable and Calendar Sync
        static bool runSIMSClient = false;

        // This determines if Cover should be run
        static bool runCover = false;
        /// <summary>
        /// Default horizon for the cover step; runSync restores it to 30 for each system before the
        /// "Cover Days Ahead" setting can override it.
        /// </summary>
        static int coverDaysAhead = 30;

        /// <summary>
        /// Default for the "Classcode Format" setting, restored for each system so one system's
        /// format does not carry into the next.
        /// </summary>
        static String classCodeFormat = "className";

        // Used to turn half period mode OFF
        static bool forcedNonHalfPeriodMode = false;

        // Used to turn multiple timetables off
        static bool multipleTimetables = false;

        // Debug Flags
        static bool debugPeriods = false;
        /// <summary>
        /// Like the other debug flags, these are only ever switched on by the API settings and are
        /// reset to false per system.
        /// </summary>
        static bool debugClasses = false;
        static bool debugSuspensionRules = false;
        static bool debugCover = false;
        /// <summary>
        /// Set only by the "Force Timetable Sync" setting.
        /// </summary>
        static bool forceTimetableSync = false;

        /// <summary>
        /// Reset to false for each system; no API setting key in the switch sets it.
        /// </summary>
        static bool SIMShalfPeriodMode = false;
        /// <summary>
        /// The connection fields below hold the current system's values and are overwritten at the
        /// start of every loop pass in runSync.
        /// </summary>
        static string mSimsUserName = "";
        static string mPassword = "";
        /// <summary>
        /// The assembly resolver loads SIMS dlls from this folder, so it must point at the SIMS
        /// install before any SIMS type is first needed.
        /// </summary>
        static string mSimsLocation = "";
        static string mSimsDbServer = "";
        static string mSimsDatabase = "";
        static string mLANREROSysname = "";
        static string mRBSAPIKey = "";
        /// <summary>
        /// A bare file name that runSync joins to Application.StartupPath, so the report definition
        /// must sit next to the executable.
        /// </summary>
        static string mReportFile = "Room Booking System.rptdef";
        static string mRoomsReportName = "Room Booking System - Rooms";
        static string mHolidaysReportName = "Room Booking System - Holidays";
        static string mTimetableModelsReportName = "Room Booking System - Timetable Models";
        static string mTermDatesReportName = "Room Booking System - Term Dates";
        static string mLogFile = "SIMS Client Log.txt";

        static int numWeeks = 0;

        // Connection to the timetable cover API
        static RBSTimetableAPI.TimetableClient client;

        // This ensures that SSL connection is over TLS1.2.
        // The assembly resolver is for working with the other versions on TP SIMS .net library when loaded for us via SIMS
        static Program()
        {
            // Runs before Main, so every HTTPS connection the process makes, including the API
            // client, is limited to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Registered here so the handler exists before any SIMS assembly is requested; the
            // runtime calls it only when its normal probing fails.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, e) =>
            {
                AssemblyName assemblyName = new AssemblyName(e.Name);
                // The simple name, without version or culture, is what gets mapped to a ".dll"
                // file in the SIMS folder.
                string assemblyFilename = assemblyName.Name;

                // Returning null lets the runtime carry on with its own fallback instead of
                // looking in the SIMS folder for satellite resource assemblies.
                if (assemblyFilename.EndsWith(".resources"))
                {
                    return null;
                }

                // Serializer assemblies are optional, so a null return lets the runtime generate
                // serializers rather than failing the load.
                if (assemblyFilename.Contains("XmlSerializers"))
                {
                    return null;
                }

                // Mono's Windows Forms probes for its optional UI Automation bridge
                if (assemblyFilename.StartsWith("UIAutomation"))
                {
                    return null;
                }

                // Until runSync sets mSimsLocation it is empty, and Path.Combine then yields just
                // the file name, which LoadFrom resolves against the current directory.
                Assembly myAssembly = null;
                try
                {
                    myAssembly = Assembly.LoadFrom(
                      Path.Combine(mSimsLocation, assemblyFilename + ".dll"));
                }
                catch (FileNotFoundException)
                {
                    // A missing dll ends the whole process with exit code 1 after a 10 second
                    // pause, so the message stays on screen when the console is run interactively.
                    Console.WriteLine("\n\nCould not locate " + assemblyFilename + ".dll in " + mSimsLocation + "\\\nPlease check SIMS is installed.");
                    logEntry("Could not locate " + assemblyFilename + ".dll in " + mSimsLocation + "\\\nPlease check SIMS is installed.");
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    Environment.Exit(1);
                }

                // Any other load error is not caught here and propagates from the resolver to the
                // code that triggered the load.
                return myAssembly;
            });
        }

        static void Main(string[] args)
        { 
            // Wired first so exceptions that escape runSync reach OnUnhandledException.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            Console.WriteLine("Room Booking System SIMS Export, version " + Application.ProductVersion);
            Console.WriteLine("Starting...");

            // The executable checks its own signature; runSync is only reached when the check
            // passes.
            if (!isFileSignedByLANRERO(Application.ExecutablePath))
            {
                Console.WriteLine("This file is not signed by Northwind Scheduling Ltd");
                logEntry("No digital signature, exiting... " + Application.ExecutablePath);
                Console.WriteLine("Closing in 10 seconds...");
                Thread.Sleep(10000);
                // Exit code 1 marks the unsigned case as a failure to whatever launched the
                // process.
                Environment.Exit(1);
            }

            runSync(args);
        }

        // The sync itself, which Main runs once the build is known to be signed.
        internal static void runSync(string[] args)
        {
            logEntry("Running LANRERO SIMS Sync, version " + Application.ProductVersion);

            // Cover-only mode needs exactly one argument equal to "/coveronly" after trimming; any
            // other argument list runs the full sync.
            bool coverOnly = false;
            if (args.Length == 1 && args[0].Trim() == "/coveronly")
                coverOnly = true;

            List<LANREROSystem> lanreroSystems = new List<LANREROSystem>();
            // When a settings file exists it supplies both the system list and the proxy;
            // otherwise one system is built from the stored Settings values.
            if (SettingsManager.exists())
            {
                lanreroSystems = SettingsManager.getSystems();
                setProxy(SettingsManager.getProxy());
            }
            else
            {
                // Load my custom stuff
                Settings.LoadSettings();

                // Database and server are left empty here so that the single-system discovery
                // below fills them in from the local SIMS configuration.
                lanreroSystems.Add(
                    new LANREROSystem
                    {
                        lanreroSysname = Settings.ToInsecureString(Settings.LANREROSysname),
                        lanreroAPIKey = Settings.ToInsecureString(Settings.RBSAPIKey),
                        simsUsername = Settings.ToInsecureString(Settings.SIMSUsername),
                        simsPassword = Settings.ToInsecureString(Settings.SIMSPassword),
                        simsDatabase = "",
                        simsServer = ""
                    }
                );
            }

            int systemCount = 1;
            foreach (LANREROSystem lanreroSystem in lanreroSystems)
            {
                // These static fields must be written before createClient, which reads the sysname
                // and API key from them as credentials.
                mLANREROSysname = lanreroSystem.lanreroSysname;
                mRBSAPIKey = lanreroSystem.lanreroAPIKey;
                mSimsUserName = lanreroSystem.simsUsername;
                mPassword = lanreroSystem.simsPassword;

                mSimsDbServer = lanreroSystem.simsServer;
                mSimsDatabase = lanreroSystem.simsDatabase;

                // Post-increment prints the 1-based position, e.g. "Running system 1 of 2" and
                // then "Running system 2 of 2".
                Console.WriteLine("Running system " + systemCount++ + " of " + lanreroSystems.Count);

                // Open the client for the API
                client = createClient();
                try
                {
                    // The key is trimmed only for display; the credential set in createClient uses
                    // the untrimmed value.
                    Console.WriteLine("Connecting to API for sysname \"{0}\" and licence key \"{1}\"", mLANREROSysname, mRBSAPIKey.Trim());
                    client.Open();
                }
                catch (MessageSecurityException)
                {
                    // A faulted channel cannot be reopened, so it is aborted and a new client is
                    // built for one more attempt.
                    client.Abort();
                    try
                    {
                        client = createClient();
                        client.Open();
                    }
                    catch (Exception e)
                    {
                        // The inner exception message is preferred because it usually carries the
                        // transport or security cause.
                        if (e.InnerException != null)
                        {
                            Console.WriteLine("Error opening client: " + e.InnerException.Message);
                            logEntry("Error opening client: " + e.InnerException.Message);
                        }
                        else
                        {
                            Console.WriteLine("Error opening client: " + e.Message);
                            logEntry("Error opening client: " + e.Message);
                        }
                        Console.WriteLine("Closing in 10 seconds...");
                        Thread.Sleep(10000);
                        // continue drops this system and moves on to the next one without running
                        // any sync step.
                        continue;
                    }
                }
                catch (Exception e)
                {
                    if (e.InnerException != null)
                    {
                        Console.WriteLine("Error opening client: " + e.InnerException.Message);
                        logEntry("Error opening client: " + e.InnerException.Message);
                    }
                    else
                    {
                        Console.WriteLine("Error opening client: " + e.Message);
                        logEntry("Error opening client: " + e.Message);
                    }
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    continue;
                }

                logEntry("Running sync as '{2}' from '{0}', version {1}", Environment.MachineName, Application.ProductVersion, Environment.UserDomainName + "\\" + Environment.UserName);

                // Update the client if necessary
                doUpdate();

                // Called once per system after the update check, before any further log entries
                // for that system.
                truncateLog();

                // Locate SIMS Folder
                mSimsLocation = locateSIMSFolder();

                // Locate SIMS Database
                String attemptedTo = "";
                // Discovery runs only when there is a single system with neither database field
                // set; with several systems each entry must supply its own details.
                if (lanreroSystems.Count == 1 && String.IsNullOrWhiteSpace(mSimsDatabase) && String.IsNullOrWhiteSpace(mSimsDbServer))
                {
                    getSIMSDatabase(out mSimsDatabase, out mSimsDbServer, out attemptedTo);
                }
                logEntry("SIMS username '{0}', database server '{1}', database name '{2}'", mSimsUserName, mSimsDbServer, mSimsDatabase);

                // Both values must be non-empty; attemptedTo holds the search trace, which stays
                // empty when discovery was skipped.
                if (mSimsDbServer == "" || mSimsDatabase == "")
                {
                    logEntry("Failed to find database details in all folders. Search info:\n" + attemptedTo);
                    Console.WriteLine("Failed to find SIMS database details from the connect.ini file. Please check SIMS operates correctly on this machine and try again. Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    // The client is aborted rather than closed, and the API receives no finished
                    // call for a skipped system.
                    client.Abort();
                    continue;
                }

                // Load reports
                if (!loadMySIMSReport(Path.Combine(Application.StartupPath, mReportFile), mSimsDbServer, mSimsDatabase))
                {
                    logEntry("Error loading the SIMS reports");
                    client.Abort();
                    continue;
                }
                Console.WriteLine("Loaded SIMS Reports");
                Console.WriteLine();

                // Login to server via SIMS login process
                if (!TPLoginHelper.login(mSimsUserName, mPassword, mSimsDbServer, mSimsDatabase))
                {
                    logEntry("Failed to login with the credenitals for: " + mSimsUserName);
                    Console.WriteLine("Failed to login via business objects with the credenitals for: " + mSimsUserName);
                    client.Abort();
                    continue;
                }
                Console.WriteLine("Logged in via business objects as: " + mSimsUserName);

                // This sysname is used for testing call timeouts against the API.
                if (mLANREROSysname == "testTimeout")
                {
                    // This loop makes 29 calls, from 110 to 390 seconds in steps of 10, each
                    // retried once on a fresh client if it fails, and then the normal sync carries
                    // on.
                    for (int timeOutPeriod = 110; timeOutPeriod < 400; timeOutPeriod += 10)
                    {
                        try
                        {
                            Console.Write("Trying call for " + timeOutPeriod + " seconds: ");
                            logEntry("Trying call for " + timeOutPeriod + " seconds: ");
                            Console.WriteLine(client.testWaitSeconds(timeOutPeriod));
                        }
                        catch (Exception)
                        {
                            // After a failed call the channel may be faulted, so it is replaced
                            // before the second attempt.
                            client.Abort();
                            try
                            {
                                client = createClient();
                                client.Open();
                                Console.Write("Trying call for " + timeOutPeriod + " seconds (attempt 2): ");
                                logEntry("Trying call for " + timeOutPeriod + " seconds (attempt 2): ");
                                Console.WriteLine(client.testWaitSeconds(timeOutPeriod));
                            }
                            catch (Exception e2)
                            {
                                Console.WriteLine("Error making call for " + timeOutPeriod + " seconds:" + e2.Message);
                                logEntry("Error making call for " + timeOutPeriod + " seconds:" + e2.Message);
                                // Both the outer and inner messages are logged, since either may
                                // hold the cause.
                                if (e2.InnerException != null)
                                {
                                    Console.WriteLine("Error making call for " + timeOutPeriod + " seconds:" + e2.InnerException.Message);
                                    logEntry("Error making call for " + timeOutPeriod + " seconds:" + e2.InnerException.Message);
                                }
                            }
                        }
                    }
                }

                // Each system starts from the default settings
                runSIMSClient = runCover = forcedNonHalfPeriodMode = multipleTimetables = SIMShalfPeriodMode = false;
                // The switch below can only set flags to true, so without this reset a flag turned
                // on for one system would stay on for every later system.
                debugPeriods = debugClasses = debugSuspensionRules = debugCover = forceTimetableSync = false;
                coverDaysAhead = 30;
                classCodeFormat = "className";

                // Setting values are matched exactly, so only the lowercase string "true" enables
                // a flag; "True" leaves it false, and unknown keys are ignored.
                Dictionary<string, string> settings = client.GetSettings();
                foreach (KeyValuePair<string, string> keyValuePair in settings)
                {
                    switch (keyValuePair.Key)
                    {
                        case "Run SIMS Client":
                            if (keyValuePair.Value == "true")
                                runSIMSClient = true;
                            break;
                        case "Run Cover":
                            if (keyValuePair.Value == "true")
                                runCover = true;
                            break;
                        case "Cover Days Ahead":
                            // The value is parsed as a whole number of days.
                            coverDaysAhead = Int32.Parse(keyValuePair.Value);
                            break;
                        case "Classcode Format":
                            classCodeFormat = keyValuePair.Value;
                            break;

                        case "Disable Half Period Mode":
                            if (keyValuePair.Value == "true")
                                forcedNonHalfPeriodMode = true;
                            break;

                        case "Multiple Timetables":
                            if (keyValuePair.Value == "true")
                                multipleTimetables = true;
                            break;

                        case "Debug Periods":
                            if (keyValuePair.Value == "true")
                                debugPeriods = true;
                            break;
                        case "Debug Classes":
                            if (keyValuePair.Value == "true")
                                debugClasses = true;
                            break;
                        case "Debug Suspension Rules":
                            if (keyValuePair.Value == "true")
                                debugSuspensionRules = true;
                            break;
                        case "Debug Cover":
                            if (keyValuePair.Value == "true")
                                debugCover = true;
                            break;
                        case "Force Timetable Sync":
                            if (keyValuePair.Value == "true")
                                forceTimetableSync = true;
                            break;
                        default:
                            break;
                    }
                }

                // When the client is remotely disabled, no SIMS data is read or sent, but logout
                // and the finished call still happen.
                if (runSIMSClient)
                {
                    // These start empty so that each later step gets usable empty inputs if the
                    // step meant to fill them throws first.
                    Dictionary<int, string> periodIDtoDayMap = new Dictionary<int, string>();
                    Dictionary<string, int> dayNameOrderMap = new Dictionary<string, int>();
                    List<PelreRa.RBSTimetableAPI.Term> LANREROTerms = new List<PelreRa.RBSTimetableAPI.Term>();

                    // Order matters: periods build the day maps, date mapping builds the terms,
                    // and timetable models feed the class step, so reordering would pass empty
                    // inputs along.
                    if (!coverOnly)
                    {
                        // Rooms
                        logEntry("Running Rooms");
                        // Each step has its own try/catch so that one failing step is logged with
                        // its stack trace and the remaining steps still run.
                        try
                        {
                            doRooms();
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Rooms: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }

                        // Periods
                        logEntry("Running Periods");
                        try
                        {
                            // If doPeriods throws before assigning its out parameters, both maps
                            // keep the empty dictionaries created above.
                            doPeriods(out periodIDtoDayMap, out dayNameOrderMap);
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Periods: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }

                        // DayDate Mapping
                        logEntry("Running Date Mapping");
                        try
                        {
                            // Needs dayNameOrderMap from the periods step; the terms it returns
                            // are used only by the cover step.
                            doDayDateMapping(dayNameOrderMap, out LANREROTerms);
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Date Mapping: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }

                        logEntry("Running Timetable Models");
                        List<PelreRa.RBSTimetableAPI.Timetable> LANREROTimetableModels = new List<PelreRa.RBSTimetableAPI.Timetable>();
                        // Defaults to true, so if doTimetables throws, the class step is still
                        // told to sync against whatever models list it has.
                        bool shouldSyncTimetablesModels = true;
                        try
                        {
                            shouldSyncTimetablesModels = doTimetables(out LANREROTimetableModels, dayNameOrderMap, periodIDtoDayMap);
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Timetable Models: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }

                        // Timetabled classes.
                        logEntry("Running Timetables");
                        try
                        {
                            // Uses the models list, maps and sync flag produced by the two steps
                            // before it.
                            doTimetabledClasses(LANREROTimetableModels, dayNameOrderMap, periodIDtoDayMap, shouldSyncTimetablesModels);
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Timetables: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }

                        // Sync suspension rules
                        logEntry("Running Suspensions");
                        try
                        {
                            doSuspensions();
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Suspensions: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }

                        // Holidays
                        logEntry("Running Holidays");
                        try
                        {
                            doHolidays();
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Holidays: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }
                    }
                    else
                    {
                        // In cover-only mode only suspensions run before cover, so doCover
                        // receives the empty maps and term list created above.
                        logEntry("Cover Only Mode");
                        logEntry("Running Suspensions");
                        try
                        {
                            doSuspensions();
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Suspensions: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }
                    }

                    // Cover
                    if (runCover)
                    {
                        logEntry("Running Cover");
                        try
                        {
                            // Runs in both modes whenever the "Run Cover" setting is on.
                            doCover(dayNameOrderMap, periodIDtoDayMap, LANREROTerms);
                        }
                        catch (Exception e)
                        {
                            logEntry("Error running Cover: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\n" + e.StackTrace);
                        }
                    }
                    else
                    {
                        logEntry("Cover is remotely disabled");
                        Console.WriteLine("\nCover is remotely disabled from running");
                    }
                }
                else
                {
                    logEntry("Client is remotely disabled");
                    Console.WriteLine("\nSIMS Client is remotely disabled from running");
                }

                // Logs out of the SIMS session before the API is told the run is over.
                TPLoginHelper.SIMSLogout();

                // Tell the API we are finished
                try
                {
                    logEntry("Finished");
                    Console.WriteLine("\nFinished " + mLANREROSysname);
                    // The finished notice is retried once on a fresh client; if that also fails
                    // the process exits with code 1, so no later system in the list is run.
                    client.finished();
                }
                catch (Exception)
                {
                    client.Abort();
                    try
                    {
                        client = createClient();
                        client.Open();
                        logEntry("Finished");
                        Console.WriteLine("\nFinished " + mLANREROSysname);
                        client.finished();
                    }
                    catch (Exception e)
                    {
                        if (e.InnerException != null)
                        {
                            Console.WriteLine("Error sending finished: " + e.InnerException.Message);
                            logEntry("Error sending finished: " + e.InnerException.Message);
                        }
                        else
                        {
                            Console.WriteLine("Error sending finished: " + e.Message);
                            logEntry("Error sending finished: " + e.Message);
                        }
                        Console.WriteLine("Closing in 10 seconds...");
                        Thread.Sleep(10000);
                        Environment.Exit(1);
                    }
                }

                // Close the API client
                try
                {
                    // Close failures are only printed to the console and do not stop the loop from
                    // moving on to the next system.
                    client.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error closing client connection to LANRERO API: " + e.Message);
                }
            }
        }
        #region Start up
        /// <summary>
        /// Builds a new API client carrying the current system's sysname and API key as username
        /// credentials; the client is returned unopened, so callers must Open it.
        /// </summary>
        internal static RBSTimetableAPI.TimetableClient createClient()
        {
            RBSTimetableAPI.TimetableClient client = null;
            // Build the client and enter the relevent details to get through the API's security
            try
            {
                // The constructor reads the endpoint configuration, so a configuration problem
                // surfaces here rather than on Open.
                client = new RBSTimetableAPI.TimetableClient();
            }
            // this exception appears most likely if the SIMS Client is installed to a 32 bit machine, but is compiled to run on 64 bit. 
            catch (Exception e)
            {
                logEntry("Error creating client: " + e.Message);
                Console.WriteLine("There was an error reading the configuration file. Please reinstall the SIMS Client from the Room Booking System website.");
                Console.WriteLine("Closing in 10 seconds...");
                Thread.Sleep(10000);
                // A client that cannot be built ends the whole process, not just the current
                // system.
                Environment.Exit(1);
            }
            // Read from the static fields at call time, so runSync must set them for the current
            // system before calling this.
            client.ClientCredentials.UserName.UserName = mLANREROSysname;
            client.ClientCredentials.UserName.Password = mRBSAPIKey;
            return client;
        }
        #endregion Start up
    }
}
