/*
 * Keeps the program and its companion files current at startup. It first reports the running
 * version to the timetable service and removes leftovers from earlier swaps. It then compares
 * version numbers and timestamps from the service with local files, downloading a newer main
 * executable, Settings.dll and config, the ClientConfig.exe tool and its config, or a newer report
 * definition as needed. Downloaded executables are kept only if isFileSignedByLANRERO accepts
 * them. A successful main executable swap relaunches the process and exits, so the later config
 * app and report checks only run in a process that is already current.
 */
using PelreRa.RBSTimetableAPI;
using System;
using System.Data.OleDb;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;

namespace PelreRa
{
    partial class Program
    {
        /// <summary>
        /// Called on the shared static client; only the first service call is guarded, so a fault
        /// from getLatestVersion, getConfigAppLatestVersion or getReportLatestModifiedTime
        /// propagates out of this method to its caller.
        /// </summary>
        private static void doUpdate()
        {
            try
            {
                // This first call doubles as the connectivity check; a faulted WCF channel cannot
                // be reopened, which is why the catch below discards it rather than retrying on
                // it.
                client.setClientVersion(Application.ProductVersion);
            }
            catch (Exception)
            {
                //Annoyingly, there is no way to reset the underlying channel once it has been abort()ed
                //Instead, create a new complete client.
                // - Add error handling to the recreation of the channel, as this could be the first
                //   point where access to the webservice is attempted since command line switches passed
                client.Abort();
                // createClient replaces the static field, so every later call in this method, and
                // anywhere else that reads client, uses the fresh instance.
                try
                {
                    client = createClient();
                    client.Open();
                    client.setClientVersion(Application.ProductVersion);
                }
                catch (Exception f)
                {
                    // Only one level of InnerException is unwrapped; WCF failures usually wrap the
                    // useful transport message one level down.
                    if (f.InnerException != null)
                    {
                        Console.WriteLine("Error setting client version: " + f.InnerException.Message);
                        logEntry("Error setting client version: " + f.InnerException.Message);
                    }
                    else
                    {
                        Console.WriteLine("Error setting client version: " + f.Message);
                        logEntry("Error setting client version: " + f.Message);
                    }
                    // Without a working service none of the version checks below can run, so the
                    // process pauses long enough for the console message to be read, then exits
                    // with code 1.
                    Console.WriteLine("Closing in 10 seconds...");
                    Thread.Sleep(10000);
                    Environment.Exit(1);
                }
            }

            //Does the file .old exist in the current directory?
            if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "SIMS Client.exe.old")))
            {
                logEntry("Exists - " + System.IO.Path.Combine(Application.StartupPath, "SIMS Client.exe.old"));
                //Yes. Delete it.
                try
                {
                    // The .old executable is a leftover from a previous swap; failure to remove it
                    // returns at once, skipping the client, config app and report checks for this
                    // run.
                    System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "SIMS Client.exe.old"));
                    logEntry("Deleted  - " + System.IO.Path.Combine(Application.StartupPath, "SIMS Client.exe.old"));
                }
                catch (Exception e)
                {
                    logEntry("Error deleting SIMS Client.exe.old: " + e.Message);
                    Console.WriteLine("There was an error deleting the old version of the client. Updates are paused until 'SIMS Client.exe.old' is removed from the file system.");
                    return;
                }
            }

            // Unlike the executable leftover, a Settings.dll.old that cannot be deleted only logs,
            // and the update carries on.
            if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "Settings.dll.old")))
            {
                //Yes. Delete it.
                try
                {
                    System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "Settings.dll.old"));
                }
                catch (Exception e)
                {
                    logEntry("Error deleting Settings.dll.old: " + e.Message);
                    //Suppress error as this is unusually locked, ignore this!!
                }
            }

            // Matches the versioned names the swap below produces, both the previous executable
            // renamed out of the way and any unused download; by the next run that old process has
            // exited, so its file can be removed. Any failure aborts the rest of the update.
            foreach (System.IO.FileInfo fi in new System.IO.DirectoryInfo(Application.StartupPath).GetFiles("SIMSClient*.exe"))
            {
                logEntry("Exists - " + fi.FullName);
                try
                {
                    System.IO.File.Delete(fi.FullName);
                    logEntry("Deleted  - " + fi.FullName);
                }
                catch (Exception e)
                {
                    logEntry("Error deleting " + fi.Name + ": " + e.Message);
                    Console.WriteLine("There was an error deleting an old version of the client, please contact support.");
                    return;
                }
            }

            // Same cleanup for the versioned config files left by the swap; a failure here also
            // ends the update for this run.
            foreach (System.IO.FileInfo fi in new System.IO.DirectoryInfo(Application.StartupPath).GetFiles("SIMSClient*.exe.config"))
            {
                logEntry("Exists - " + fi.FullName);
                try
                {
                    System.IO.File.Delete(fi.FullName);
                    logEntry("Deleted  - " + fi.FullName);
                }
                catch (Exception e)
                {
                    logEntry("Error deleting " + fi.Name + ": " + e.Message);
                    Console.WriteLine("There was an error deleting an old version of the client, please contact support.");
                    return;
                }
            }


            Version latestClientVersion = new Version(client.getLatestVersion());
            Version currentVersion = new Version(Application.ProductVersion);

            // Equal or older versions on the server skip straight to the config app check.
            if (latestClientVersion > currentVersion)
            {
                //There is a new version available - download it.
                Console.WriteLine("A newer verison (" + client.getLatestVersion() + ") is available, automatically installing update");
                logEntry("New version is available - " + client.getLatestVersion() + ", downloading update");
                Console.WriteLine("Downloading new SIMS Client...");
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    try
                    {
                        // All three files land under version-suffixed names beside the running
                        // executable, e.g. SIMSClient1.2.10.0.exe, so nothing in use is
                        // overwritten during the download.
                        webClient.DownloadFile("https://updates.vendor.example/SIMSClient/Room Booking System SIMS Client.exe",
                            System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe"));

                            webClient.DownloadFile("https://updates.vendor.example/SIMSClient/Settings.dll", 
                            System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion.ToString() + ".dll"));

                        webClient.DownloadFile("https://updates.vendor.example/SIMSClient/Room Booking System SIMS Client.exe.config.txt",
                        System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe.config"));
                    }
                    catch (Exception e)
                    {
                        // Download failures are only logged, walking the whole InnerException
                        // chain; execution still falls through to the signature check, which alone
                        // decides whether the swap goes ahead.
                        for (Exception e1 = e; e1 != null; e1 = e1.InnerException)
                        {
                            logEntry("Error downloading new SIMS Client: " + e1.Message);
                        }
                    }
                }
                logEntry("Downloaded new version, checking it is signed...");
                // Only the executable and the DLL are checked; the config file has no signature,
                // but it is discarded along with them if either check fails.
                if (!isFileSignedByLANRERO(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe"))
                    || !isFileSignedByLANRERO(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion.ToString() + ".dll")))
                {
                    logEntry("The downloaded files are not signed, deleting...");
                    // Each leftover is deleted in its own guarded block so that one locked file
                    // does not stop the others from being removed.
                    if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe")))
                    {
                        try
                        {
                            System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe"));
                        }
                        catch (Exception e)
                        {
                            logEntry("Error deleting SIMSClient" + latestClientVersion.ToString() + ".exe: " + e.Message);
                        }
                    }
                    if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe.config")))
                    {
                        try
                        {
                            System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion.ToString() + ".exe.config"));
                        }
                        catch (Exception e)
                        {
                            logEntry("Error deleting SIMSClient" + latestClientVersion.ToString() + ".exe.config: " + e.Message);
                        }
                    }
                    if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion.ToString() + ".dll")))
                    {
                        try
                        {
                            System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion.ToString() + ".dll"));
                        }
                        catch (Exception e)
                        {
                            logEntry("Error deleting Settings" + latestClientVersion.ToString() + ".dll: " + e.Message);
                        }
                    }                    
                    logEntry("Deleted!");
                    Console.WriteLine("The new version downloaded was not authentic and has been deleted. Please contact support immediately!");
                    // No return here: the process keeps running the old version and goes on to the
                    // config app and report checks.
                    Console.WriteLine("Continuting with current version");
                }
                else //It was signed by RBS
                {
                    //Switch OK unless shown otherwise in the code below
                    bool switchOK = true;
                    //Look for errors during the switch.
                    Console.WriteLine("Successfully downloaded new SIMS Client");
                    try
                    {
                        // Windows allows a running executable to be renamed in place, which frees
                        // its path for the new file; the renamed copy is what the SIMSClient*.exe
                        // cleanup removes on a later run.
                        System.IO.File.Move(Application.ExecutablePath, System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + Application.ProductVersion + ".exe"));
                    }
                    catch (Exception e)
                    {
                        logEntry("Error renaming to SIMSClient" + Application.ProductVersion + ".exe: " + e.Message + ". Trying again.");
                        // A single retry after three seconds covers a briefly held lock; a second
                        // failure marks the switch as failed but does not stop the remaining
                        // steps.
                        Thread.Sleep(3000);
                        try
                        {
                            System.IO.File.Move(Application.ExecutablePath, System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + Application.ProductVersion + ".exe"));
                        }
                        catch (Exception e1)
                        {
                            logEntry("Error renaming to SIMSClient" + Application.ProductVersion + ".exe: " + e1.Message);
                            switchOK = false;
                        }
                    }
                    try
                    {
                        // File.Move does not overwrite, so this only succeeds if the rename above
                        // freed the executable path.
                        System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion + ".exe"), Application.ExecutablePath);
                    }
                    catch (Exception e2)
                    {
                        logEntry("Error renaming to " + Application.ExecutablePath + ": " + e2.Message + ". Trying again.");
                        Thread.Sleep(3000);
                        try
                        {
                            System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion + ".exe"), Application.ExecutablePath);
                        }
                        catch (Exception e3)
                        {
                            logEntry("Error renaming to " + Application.ExecutablePath + ": " + e3.Message);
                            switchOK = false;
                        }
                    }
                    try
                    {
                        // The config swap mirrors the executable swap: move the current config
                        // aside under the old version name, then move the new one into place, each
                        // with one delayed retry.
                        System.IO.File.Move(Application.ExecutablePath + ".config", System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + Application.ProductVersion + ".exe.config"));
                    }
                    catch (Exception e)
                    {
                        logEntry("Error renaming to SIMSClient" + Application.ProductVersion + ".exe.config: " + e.Message + ". Trying again.");
                        Thread.Sleep(3000);
                        try
                        {
                            System.IO.File.Move(Application.ExecutablePath + ".config", System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + Application.ProductVersion + ".exe.config"));
                        }
                        catch (Exception e1)
                        {
                            logEntry("Error renaming to SIMSClient" + Application.ProductVersion + ".exe.config: " + e1.Message);
                            switchOK = false;
                        }
                    }
                    try
                    {
                        System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion + ".exe.config"), Application.ExecutablePath + ".config");
                    }
                    catch (Exception e2)
                    {
                        logEntry("Error renaming to " + Application.ExecutablePath + ".config: " + e2.Message + ". Trying again.");
                        Thread.Sleep(3000);
                        try
                        {
                            System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "SIMSClient" + latestClientVersion + ".exe.config"), Application.ExecutablePath + ".config");
                        }
                        catch (Exception e3)
                        {
                            logEntry("Error renaming to " + Application.ExecutablePath + ".config: " + e3.Message);
                            switchOK = false;
                        }
                    }

                    Version currentSettingsVersion = new Version("0.0.0.0");
                    Version newSettingsVersion = new Version("0.0.0.0");
                    try
                    {
                        // GetAssemblyName reads the version from the file's metadata without
                        // loading the assembly into this process.
                        currentSettingsVersion = System.Reflection.AssemblyName.GetAssemblyName(System.IO.Path.Combine(Application.StartupPath, "Settings.dll")).Version;
                    }
                    catch (Exception) { }
                    try
                    {
                        newSettingsVersion = System.Reflection.AssemblyName.GetAssemblyName(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion + ".dll")).Version;
                    }
                    catch (Exception) { }

                    // Settings.dll is only replaced when its own assembly version rises,
                    // independently of the client version, so a client update can ship an
                    // unchanged DLL.
                    if (newSettingsVersion > currentSettingsVersion)
                    {
                        logEntry("Attemping to copy new settings.dll");
                        try
                        {
                            // The old DLL is parked under its own assembly version, e.g.
                            // Settings1.0.0.0.dll, not under the client version; there is no retry
                            // here, and a failure still lets the next move try to place the new
                            // file.
                            System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "Settings.dll"), System.IO.Path.Combine(Application.StartupPath, "Settings" + currentSettingsVersion + ".dll"));
                        }
                        catch (Exception e)
                        {
                            logEntry("Error renaming to Settings" + currentSettingsVersion + ".dll: " + e.Message);
                            switchOK = false;
                        }
                        try
                        {
                            // If the move aside failed because Settings.dll still exists, this
                            // move also fails, since File.Move will not replace an existing file.
                            System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion + ".dll"), System.IO.Path.Combine(Application.StartupPath, "Settings.dll"));
                        }
                        catch (Exception e2)
                        {
                            logEntry("Error renaming to " + System.IO.Path.Combine(Application.StartupPath, "Settings.dll") + ": " + e2.Message);
                            switchOK = false;
                        }
                    }
                    else
                    {
                        // The unused download is removed so it does not linger beside the live
                        // DLL; a failed delete is only logged.
                        logEntry("There has been no update to settings.dll, removing Settings" + latestClientVersion + ".dll");
                        if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion + ".dll")))
                        {
                            try
                            {
                                System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "Settings" + latestClientVersion + ".dll"));
                            }
                            catch (Exception e)
                            {
                                logEntry("Error deleting Settings" + latestClientVersion + ".dll: " + e.Message);
                            }
                        }
                    }

                    // switchOK stays true only if every rename above succeeded, including the
                    // retries.
                    if (switchOK) //Everything copied - now launch new client and quit current version
                    {
                        logEntry("Launching new version");
                        // ExecutablePath now names the new file, so this starts the updated
                        // version; exiting immediately hands over to it before it runs its own
                        // cleanup of the renamed old executable.
                        System.Diagnostics.Process.Start(Application.ExecutablePath);
                        //Now quit
                        Environment.Exit(0);
                    }
                    else
                    {
                        // The process continues with the code already loaded in memory and moves
                        // on to the config app and report checks.
                        Console.WriteLine("There was an error switching files to the new version. Continuing with old version...");
                        logEntry("There was an error switching files to the new version. Continuing with old version...");
                    }
                }


            }

            //Check if the config app is new, if so download and replace old file then continue
            Version configAppNewVersion = new Version(client.getConfigAppLatestVersion());
            Version currentConfigAppVersion = new Version("0.0.0.0");
            try
            {
                currentConfigAppVersion = System.Reflection.AssemblyName.GetAssemblyName(
                    System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe")
                    ).Version;
            }
            catch (Exception) { }
            // Removing the previous .old copy first matters because the rename to .old below
            // cannot overwrite it; a failure here is only logged.
            if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe.old")))
            {
                try
                {
                    System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe.old"));
                }
                catch (Exception e)
                {
                    logEntry("Error deleting ClientConfig.exe.old: " + e.Message);
                }
            }
            // The config app is swapped in place without a relaunch, since this process does not
            // run it.
            if (configAppNewVersion > currentConfigAppVersion)
            {
                //There is a new version available - download it.
                Console.WriteLine("A newer verison (" + client.getConfigAppLatestVersion() + ") of the configuration app is available, automatically installing update");
                logEntry("New version of config app is available - " + client.getConfigAppLatestVersion() + ", downloading update");
                Console.WriteLine("Downloading new Config App...");
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    try
                    {
                        // The download goes to a temporary name so the live ClientConfig.exe stays
                        // intact until the signature has been checked.
                        webClient.DownloadFile("https://updates.vendor.example/SIMSClient/ClientConfig.exe",
                            System.IO.Path.Combine(Application.StartupPath, "NewClientConfig.exe"));
                    }
                    catch (Exception e)
                    {
                        for (Exception e1 = e; e1 != null; e1 = e1.InnerException)
                        {
                            logEntry("Error downloading new Config App: " + e1.Message);
                        }
                    }
                }
                logEntry("Downloaded new version, checking it is signed...");
                // A failed download leaves no file or a partial one; either way this check decides
                // whether it is installed or deleted.
                if (!isFileSignedByLANRERO(System.IO.Path.Combine(Application.StartupPath, "NewClientConfig.exe")))
                {
                    logEntry("The downloaded file is not signed, deleting...");
                    try
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(Application.StartupPath, "NewClientConfig.exe"));
                        logEntry("Deleted!");
                    }
                    catch (Exception e)
                    {
                        logEntry("Error deleting NewClientConfig.exe: " + e.Message);
                    }
                    Console.WriteLine("The new config app version downloaded was not authentic and has been deleted. Please contact support immediately!");
                }
                else //It was signed by RBS
                {
                    Console.WriteLine("Successfully downloaded new Config App");
                    //First rename current app to .old
                    try
                    {
                        // A failure here, for example when ClientConfig.exe does not exist yet, is
                        // only logged, and the next move still runs.
                        System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe"), System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe.old"));
                    }
                    catch (Exception e)
                    {
                        logEntry("Error renaming ClientConfig.exe to ClientConfig.exe.old: " + e.Message);
                    }
                    try
                    {
                        // Succeeds only when ClientConfig.exe is absent, either moved aside above
                        // or never installed; otherwise the new file stays as NewClientConfig.exe
                        // and is replaced by the next download.
                        System.IO.File.Move(System.IO.Path.Combine(Application.StartupPath, "NewClientConfig.exe"), System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe"));
                    }
                    catch (Exception e)
                    {
                        logEntry("Error renaming NewClientConfig.exe to ClientConfig.exe: " + e.Message);
                    }
                }
            }
            // The config app's config is fetched only when missing; an existing file is never
            // refreshed by this method.
            if (!System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe.config")))
            {
                Console.WriteLine("Downloading Config App Config File...");
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    try
                    {
                        webClient.DownloadFile("https://updates.vendor.example/SIMSClient/ClientConfig.exe.config.txt",
                            System.IO.Path.Combine(Application.StartupPath, "ClientConfig.exe.config"));
                    }
                    catch (Exception e)
                    {
                        for (Exception e1 = e; e1 != null; e1 = e1.InnerException)
                        {
                            logEntry("Error downloading new Config App Config File: " + e1.Message);
                        }
                    }
                }
            }

            //Check if there is a new report to download
            string tempReportLocation = System.IO.Path.Combine(Application.StartupPath, mReportFile);
            // The server's modified time is compared with the local file's last write time rather
            // than a version number, because the report definition carries no version.
            DateTime newReportDate = client.getReportLatestModifiedTime();
            // This default only survives if GetLastWriteTime throws, such as for an invalid path;
            // for a file that is simply absent it returns a 1601 date, which also forces a
            // download.
            DateTime currentReportDate = DateTime.Parse("2000-01-01");
            try
            {
                currentReportDate = System.IO.File.GetLastWriteTime(tempReportLocation);
            }
            catch (Exception) { }
            // After a download the local write time is the download moment, normally later than
            // the server time, so the same report is not fetched again on the next run.
            if (newReportDate > currentReportDate)
            {
                //Download new file
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    try
                    {
                        // The target is a fixed file name rather than tempReportLocation, so the
                        // date check above only tracks this download while mReportFile names the
                        // same file.
                        webClient.DownloadFile("https://updates.vendor.example/SIMSClient/Room Booking System.RptDef",
                            System.IO.Path.Combine(Application.StartupPath, "Room Booking System.RptDef"));
                        Console.WriteLine("Downloaded new report definition");
                        logEntry("Downloaded new report definition");
                    }
                    catch (Exception e)
                    {
                        for (Exception e1 = e; e1 != null; e1 = e1.InnerException)
                        {
                            logEntry("Error downloading new report definition " + e1.Message);
                        }
                        Console.WriteLine("Error downloading new report definition");
                    }
                }
            }
        }
    }
}
